// Stand-in of the Unity engine, written from the mod's calls: Instantiate's deep clone. Serialized fields (public,
// or marked [SerializeField]) are copied; references into the cloned hierarchy are pointed at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();

        internal static T Clone<T>(T original, Transform parent, Vector3? pos, Quaternion? rot, bool worldStays) where T : Object
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopyFields(so, copy, new Dictionary<object, object>());
                copy.name = so.name + "(Clone)";
                return (T)(Object)copy;
            }
            if (original is not GameObject && original is not Component)
            {
                // Clones of these other objects keep their source's name here, unlike Unity, whose
                // Instantiate appends "(Clone)" to the name of any object it copies.
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<object, object>());
                return (T)copy;
            }
            var srcGo = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = Shell(srcGo, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component src) CopyFields(src, (Component)pair.Value, map);
            root.name = srcGo.name + "(Clone)";
            var t = root.transform;
            var st = srcGo.transform;
            if (parent != null)
            {
                t._parent = parent;
                parent._children.Add(t);
                if (worldStays)
                {
                    t.position = st.position;
                    t.rotation = st.rotation;
                }
            }
            if (pos.HasValue) t.position = pos.Value;
            if (rot.HasValue) t.rotation = rot.Value;
            GameObject.s_hierarchy++;
            foreach (var go in map.Values.OfType<GameObject>()) Scene.Register(go);
            foreach (var c in map.Values.OfType<MonoBehaviour>()) Scene.Added(c, false);
            Scene.AwakeTree(root);
            return original is GameObject ? (T)(Object)root : (T)map[original];
        }

        /// <summary>The hierarchy's objects and components, empty, with the source-to-copy map filled in.</summary>
        private static GameObject Shell(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, false) { _active = src._active, layer = src.layer, tag = src.tag };
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (var c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy._gameObject = go;
                go._components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform._children)
            {
                if (child._destroyed) continue;
                var cg = Shell(child.gameObject, map);
                cg.transform._parent = go.transform;
                go.transform._children.Add(cg.transform);
            }
            return go;
        }

        private static FieldInfo[] Serialized(Type type)
        {
            if (_fields.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || f.IsDefined(typeof(System.NonSerializedAttribute))) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    if (!Serializable(f.FieldType)) continue;
                    list.Add(f);
                }
            return _fields[type] = list.ToArray();
        }

        private static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            // Arrays and lists of arrays or lists count as serializable here, unlike Unity, which
            // does not serialize such nested collections.
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract) return false;
            // Any struct counts as serializable here, unlike Unity, which serializes a custom
            // struct only when it is marked [Serializable].
            return t.IsValueType || t.IsDefined(typeof(SerializableAttribute));
        }

        private static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth = 0)
        {
            foreach (var f in Serialized(src.GetType()))
                f.SetValue(dst, Copy(f.GetValue(src), map, depth));
        }

        private static object Copy(object v, Dictionary<object, object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string: return v;
            }
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum) return v;
            if (depth > 10) return null;
            if (v is Array a)
            {
                var copy = Array.CreateInstance(type.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(Copy(a.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (v is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in list) copy.Add(Copy(item, map, depth + 1));
                return copy;
            }
            var clone = type.IsValueType ? v : CreateInstance(type);
            if (type.IsValueType && Serialized(type).Length == 0) return v;
            CopyFields(v, clone, map, depth + 1);
            return clone;
        }

        private static object CreateInstance(Type type)
        {
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }
    }
}
