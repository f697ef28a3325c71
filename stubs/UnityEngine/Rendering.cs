// Stand-in of the Unity engine, written from the mod's calls: meshes, renderers, lights, cameras, textures and the
// screen. Nothing is drawn: these keep the values they are given; the screen is blank.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum KeyCode { None, LeftAlt = 308, RightAlt = 307 }

    public class Mesh : Object
    {
        [SerializeField] private Vector3[] _vertices = new Vector3[0];
        [SerializeField] private Bounds _bounds;
        /// <summary>
        /// Unlike Unity, where readability follows the mesh's import settings, this stub always
        /// reports the mesh as readable.
        /// </summary>
        public bool isReadable => true;
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set { _vertices = value ?? new Vector3[0]; RecalculateBounds(); }
        }
        public Bounds bounds { get => _bounds; set => _bounds = value; }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            _bounds = b;
        }
        /// <summary>Host side: the placeholder box mesh of the given size, centred on the origin.</summary>
        public static Mesh Box(Vector3 size, string name = "box")
        {
            var e = size * 0.5f;
            var m = new Mesh { name = name };
            m.vertices = new[] { -1, 1 }.SelectMany(x => new[] { -1, 1 }.SelectMany(y => new[] { -1, 1 }
                .Select(z => new Vector3(x * e.x, y * e.y, z * e.z)))).ToArray();
            return m;
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader in this stub; Unity's Shader.Find returns null for a shader
        /// it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        [SerializeField] private Color _color = Color.white;
        [SerializeField] private Shader _shader;
        public Material(Shader shader) { _shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { _shader = source._shader; _color = source._color; name = source.name; }
        private Material() { }
        public Color color { get => _color; set => _color = value; }
        public Shader shader => _shader;
        /// <summary>
        /// Only these two names count as present here, whatever the shader; in Unity the answer
        /// depends on the shader. SetColor below likewise drops every property but _Color.
        /// </summary>
        public bool HasProperty(string property) => property == "_Color" || property == "_EmissionColor";
        public void SetColor(string property, Color value) { if (property == "_Color") _color = value; }
    }

    public class MeshFilter : Component
    {
        [SerializeField] private Mesh _mesh;
        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }
        /// <summary>
        /// Unity's mesh getter makes and returns a copy of the shared mesh; this stub returns the
        /// shared mesh itself.
        /// </summary>
        public Mesh mesh { get => _mesh; set => _mesh = value; }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool _enabled = true;
        [SerializeField] private Material[] _materials = new Material[0];
        public bool enabled { get => _enabled; set => _enabled = value; }
        public Material sharedMaterial { get => _materials.FirstOrDefault(); set => _materials = new[] { value }; }
        /// <summary>
        /// Unity's material getter gives this renderer its own copy of the material; this stub
        /// returns the shared one, so changes reach every user of it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value ?? new Material[0]; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        [field: SerializeField] public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        /// <summary>World bounds: the local bounds of the mesh it draws, carried through the transform.</summary>
        public Bounds bounds => World(transform, LocalBounds());
        protected virtual Bounds LocalBounds()
        {
            var mf = GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
        internal static Bounds World(Transform t, Bounds local)
        {
            var e = local.extents;
            var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh _mesh;
        [SerializeField] private Transform[] _bones = new Transform[0];
        [SerializeField] private Transform _rootBone;
        [SerializeField] private Bounds _localBounds;
        public Mesh sharedMesh { get => _mesh; set { _mesh = value; if (value != null) _localBounds = value.bounds; } }
        public Transform[] bones { get => (Transform[])_bones.Clone(); set => _bones = value ?? new Transform[0]; }
        public Transform rootBone { get => _rootBone; set => _rootBone = value; }
        public Bounds localBounds { get => _localBounds; set => _localBounds = value; }
        [field: SerializeField] public bool updateWhenOffscreen { get; set; }
        protected override Bounds LocalBounds() => _localBounds;
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] _positions = new Vector3[0];
        [field: SerializeField] public bool useWorldSpace { get; set; } = true;
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
        [field: SerializeField] public float widthMultiplier { get; set; } = 1f;
        [field: SerializeField] public int numCapVertices { get; set; }
        [field: SerializeField] public Color startColor { get; set; } = Color.white;
        [field: SerializeField] public Color endColor { get; set; } = Color.white;
    }

    public class ParticleSystemRenderer : Renderer { }
    [field: SerializeField] public class ParticleSystemForceField : Behaviour { public float endRange { get; set; } }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        [SerializeField] private LOD[] _lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = lods ?? new LOD[0];
    }

    public class Light : Behaviour
    {
        [field: SerializeField] public LightType type { get; set; } = LightType.Point;
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public float range { get; set; } = 10f;
        [field: SerializeField] public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
        [field: SerializeField] public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// Takes the first camera Scene.Find returns, with no check of the MainCamera tag that
        /// Unity's Camera.main requires.
        /// </summary>
        public static Camera main => Scene.Find<Camera>(false).FirstOrDefault();
    }

    public class Animator : Behaviour
    {
        private readonly System.Collections.Generic.Dictionary<string, float> _floats = new System.Collections.Generic.Dictionary<string, float>();
        [field: SerializeField] public float speed { get; set; } = 1f;
        public void SetFloat(string name, float value) => _floats[name] = value;
        /// <summary>
        /// Reads back any name set before, with no declared parameters; Unity warns for a parameter
        /// the controller does not have.
        /// </summary>
        public float GetFloat(string name) => _floats.TryGetValue(name, out var v) ? v : 0f;
    }

    public class Texture : Object
    {
        [field: SerializeField] public FilterMode filterMode { get; set; }
        [field: SerializeField] public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        internal int _w, _h;
        internal byte[] _rgba;
        /// <summary>
        /// Format and mipChain are ignored: the buffer always holds four bytes per pixel, with no
        /// mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            _w = width; _h = height; _rgba = new byte[width * height * 4];
        }
        public int width => _w;
        public int height => _h;
        /// <summary>Copies screen pixels into the texture; the stand-in's screen is blank (black).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx >= _w || ty >= _h) continue;
                    int i = (ty * _w + tx) * 4;
                    _rgba[i] = _rgba[i + 1] = _rgba[i + 2] = 0;
                    _rgba[i + 3] = 255;
                }
        }
        public void Apply() { }
        /// <summary>
        /// Unlike Unity, which applies the texture's wrap mode, coordinates outside the texture are
        /// not clamped or wrapped here.
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            int i = (y * _w + x) * 4;
            return new Color(_rgba[i] / 255f, _rgba[i + 1] / 255f, _rgba[i + 2] / 255f, _rgba[i + 3] / 255f);
        }
        public byte[] EncodeToPNG() => Encode(w => w.WritePng);
        public byte[] EncodeToJPG(int quality = 75) => Encode(w => (d, wi, he, c, s) => w.WriteJpg(d, wi, he, c, s, quality));

        private delegate void Writer(byte[] data, int w, int h, StbImageWriteSharp.ColorComponents c, Stream s);
        private byte[] Encode(Func<StbImageWriteSharp.ImageWriter, Writer> pick)
        {
            // Unity's rows run bottom-up; image files top-down.
            var flipped = new byte[_rgba.Length];
            for (int y = 0; y < _h; y++) Array.Copy(_rgba, (_h - 1 - y) * _w * 4, flipped, y * _w * 4, _w * 4);
            using var ms = new MemoryStream();
            pick(new StbImageWriteSharp.ImageWriter())(flipped, _w, _h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                tex._w = img.Width; tex._h = img.Height;
                tex._rgba = new byte[img.Data.Length];
                for (int y = 0; y < img.Height; y++) Array.Copy(img.Data, (img.Height - 1 - y) * img.Width * 4, tex._rgba, y * img.Width * 4, img.Width * 4);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, name = texture?.name ?? "" };
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        /// <summary>
        /// The mode is ignored and the size changes at once.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode mode)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class Input
    {
        /// <summary>Host side: the keys held now and the wheel's turn this frame.</summary>
        public static readonly System.Collections.Generic.HashSet<KeyCode> Held = new System.Collections.Generic.HashSet<KeyCode>();
        public static Vector2 Wheel;
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static Vector2 mouseScrollDelta => Wheel;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.UI
{
    [field: SerializeField] public class Graphic : MonoBehaviour { public Color color { get; set; } = Color.white; }
    public class MaskableGraphic : Graphic { }
    [field: SerializeField] public class Image : MaskableGraphic { public Sprite sprite { get; set; } }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Host side: how each named scene is built.</summary>
        public static readonly System.Collections.Generic.Dictionary<string, System.Action> Builders = new System.Collections.Generic.Dictionary<string, System.Action>();
        /// <summary>
        /// A name with no builder throws KeyNotFoundException here; Unity reports a scene it cannot
        /// load as an error instead.
        /// </summary>
        public static void LoadScene(string sceneName) => UnityEngine.Scene.LoadScene(Builders[sceneName]);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine.Serialization
{
    [System.AttributeUsage(System.AttributeTargets.Field)]
    public sealed class FormerlySerializedAsAttribute : System.Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { }
    }
}
