// Stand-in of the Unity engine, written from the mod's calls: the transform hierarchy and its maths.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        [SerializeField] private Vector3 _lp;
        [SerializeField] private Quaternion _lr = Quaternion.identity;
        [SerializeField] private Vector3 _ls = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent is not null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        /// <summary>
        /// A transform with no parent gives 0 here. In Unity, a root's sibling index is its place
        /// among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent is null ? 0 : _parent._children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // A transform with no parent is left unchanged here. Unity instead moves a root object
            // to the given place among the scene's root objects.
            if (_parent is null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Mathf.Clamp(index, 0, _parent._children.Count), this);
        }
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        /// <summary>When it or its place under its parent last changed, by a world-wide count: world shapes are kept till then.</summary>
        internal static long s_moves;
        private long _moved;
        internal long LastMoved() { long m = 0; for (var t = this; t is not null; t = t._parent) m = System.Math.Max(m, t._moved); return m; }
        internal bool _logged;
        private void Moved()
        {
            _moved = ++s_moves;
            if (_logged) return;
            _logged = true;
            Physics._moved.Add(this);
        }

        public Vector3 localPosition { get => _lp; set { _lp = value; Moved(); } }
        public Quaternion localRotation { get => _lr; set { _lr = Quaternion.Normalize(value); Moved(); } }
        public Vector3 localScale { get => _ls; set { _ls = value; Moved(); } }
        public Vector3 localEulerAngles { get => _lr.eulerAngles; set { _lr = Quaternion.Euler(value); Moved(); } }

        public Vector3 position
        {
            get => _parent is null ? _lp : _parent.TransformPoint(_lp);
            set { _lp = _parent is null ? value : _parent.InverseTransformPoint(value); Moved(); }
        }
        public Quaternion rotation
        {
            get => _parent is null ? _lr : _parent.rotation * _lr;
            set { _lr = Quaternion.Normalize(_parent is null ? value : Quaternion.Inverse(_parent.rotation) * value); Moved(); }
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// This multiplies the local scales axis by axis up the chain. Unity derives lossyScale
        /// from the world matrix, so under a rotated parent with unequal scales the two results can
        /// differ.
        /// </summary>
        public Vector3 lossyScale => _parent is null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
        public void SetLocalPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            _lp = position;
            localRotation = rotation;
            Moved();
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = _lp + _lr * Vector3.Scale(_ls, p);
            return _parent is null ? v : _parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent is not null) p = _parent.InverseTransformPoint(p);
            return Unscale(Quaternion.Inverse(_lr) * (p - _lp), _ls);
        }
        public Vector3 TransformVector(Vector3 v)
        {
            var w = _lr * Vector3.Scale(_ls, v);
            return _parent is null ? w : _parent.TransformVector(w);
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            if (_parent is not null) v = _parent.InverseTransformVector(v);
            return Unscale(Quaternion.Inverse(_lr) * v, _ls);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        private static Vector3 Unscale(Vector3 v, Vector3 s)
            => new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        public void Translate(Vector3 translation, Space relativeTo = Space.Self)
            => position += relativeTo == Space.World ? translation : TransformDirection(translation);
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = _lr * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) localRotation = _lr * q;
            else rotation = q * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(d, worldUp);
        }
        public void LookAt(Transform target) => LookAt(target.position);

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t is not null; t = t._parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t._children)
                    if (c.name == part && !c._destroyed) { next = c; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, _parent)) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            bool was = gameObject.activeInHierarchy;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            GameObject.s_hierarchy++;
            Moved();
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                var ps = p is null ? Vector3.one : p.lossyScale;
                _ls = Unscale(ws, ps);
            }
            Scene.ActiveChanged(gameObject, was);
        }
        public void DetachChildren()
        {
            foreach (var c in _children.ToArray()) c.SetParent(null, true);
        }
    }
}
