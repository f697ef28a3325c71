// Stand-in of the Unity engine, written from the mod's calls: the object model and Unity's null rules.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Gives engine objects an id from one shared counter, a name that components take from their
    /// game object, and Unity's null rules, where a destroyed object equals null and reads as
    /// false; destroying, cloning and finding are passed on to Scene and Cloner.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class NonSerializedAttribute : Attribute { }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        [SerializeField] private string _name = "";
        internal bool _destroyed;

        public string name
        {
            get => this is Component c && c._gameObject is not null ? c._gameObject.name : _name;
            set { if (this is Component c && c._gameObject is not null) c._gameObject.name = value; else _name = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().Name})";
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);

        internal static bool Alive(Object o) => o is not null && !o._destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj, float t = 0f) => Scene.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => Scene.DestroyNow(obj);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Scene.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject._keep = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent, null, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Cloner.Clone(original, parent, null, null, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Cloner.Clone(original, null, position, rotation, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => Cloner.Clone(original, parent, position, rotation, false);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
            => Cloner.Clone(original, null, position, rotation, false);

        /// <summary>The active objects' components of that type, as Unity finds them (inactive ones left out).</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Scene.Find<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Scene.Find<T>(includeInactive).ToArray();
        /// <summary>
        /// The sort mode is ignored here, while Unity sorts the result by instance id when asked
        /// for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => Scene.Find<T>(false).ToArray();
        public static T FindObjectOfType<T>() where T : Object => Scene.Find<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => Scene.Find<T>(false).FirstOrDefault();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
