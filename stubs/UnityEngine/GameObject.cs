// Stand-in of the Unity engine, written from the mod's calls: game objects and their components.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        [SerializeField] internal bool _active = true;
        internal bool _keep;
        [SerializeField] private int _layer;
        [SerializeField] private string _tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool register)
        {
            this.name = name;
            var t = new Transform();
            t._gameObject = this;
            _components.Add(t);
            if (register) Scene.Register(this);
        }

        public Transform transform => (Transform)_components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any layer number is kept here, unlike Unity, which accepts only layers 0 to 31.
        /// </summary>
        public int layer { get => _layer; set => _layer = value; }
        /// <summary>
        /// Any tag is accepted here, unlike Unity, where setting a tag that is not defined in the
        /// project throws.
        /// </summary>
        public string tag { get => _tag; set => _tag = value; }
        public bool CompareTag(string t) => _tag == t;
        public bool activeSelf => _active;
        /// <summary>Bumped whenever an object is activated, deactivated, moved under another parent or destroyed.</summary>
        internal static int s_hierarchy;
        private int _activeAt = -1;
        private bool _activeNow;
        public bool activeInHierarchy
        {
            get
            {
                if (_activeAt != s_hierarchy)
                {
                    _activeNow = _active && !_destroyed && (transform._parent is null || transform._parent.gameObject.activeInHierarchy);
                    _activeAt = s_hierarchy;
                }
                return _activeNow;
            }
        }

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            s_hierarchy++;
            Scene.ActiveChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            _components.Add(c);
            Scene.Added(c);
            return c;
        }

        public T GetComponent<T>() => Each<T>(false, true).FirstOrDefault();
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => type.IsInstanceOfType(c) && Alive(c));
        public T[] GetComponents<T>() => Each<T>(false, true).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => Each<T>(true, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Each<T>(true, includeInactive).ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
            => Each<Component>(true, includeInactive).Where(type.IsInstanceOfType).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false) => Parents(includeInactive).SelectMany(g => g.Each<T>(false, true)).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => Parents(includeInactive).SelectMany(g => g.Each<T>(false, true)).ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        private IEnumerable<GameObject> Parents(bool includeInactive)
        {
            for (var t = transform; t is not null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }

        /// <summary>This object's components of type T, then (deep) its children's, depth first.</summary>
        internal IEnumerable<T> Each<T>(bool deep, bool includeInactive)
        {
            if (_destroyed || !includeInactive && !activeInHierarchy) yield break;
            foreach (var c in _components.ToArray())
                if (c is T t && !c._destroyed) yield return t;
            if (!deep) yield break;
            foreach (var child in transform._children.ToArray())
                foreach (var t in child.gameObject.Each<T>(true, includeInactive)) yield return t;
        }

        /// <summary>
        /// Only a whole name matches here, unlike Unity, which treats a name containing '/' as a
        /// path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Scene.Objects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        /// <summary>
        /// Every primitive gets a unit box mesh here, and cylinders, planes and quads get a
        /// BoxCollider, unlike Unity, which gives each primitive its own mesh, a CapsuleCollider to
        /// a cylinder and a MeshCollider to a plane or quad.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(Vector3.one, type.ToString());
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public bool CompareTag(string t) => _gameObject.CompareTag(t);
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && mb._awoken && gameObject.activeInHierarchy)
                    Scene.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started;
        internal int _mask;
        internal readonly List<Coroutine> _coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => Scene.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine._stopped = true; }
        public void StopAllCoroutines() { foreach (var c in _coroutines) c._stopped = true; }
    }
}
