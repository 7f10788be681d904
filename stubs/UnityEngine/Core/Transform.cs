// Stand-in for UnityEngine's Transform (no Unity here): hierarchy and local/world pose.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        /// <summary>
        /// Enumerates a copy of the child list taken when the loop starts, so every child is still
        /// visited even if children are reparented during a foreach; Unity walks the live list by
        /// index, where reparenting a child skips the next one.
        /// </summary>
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        // A RectTransform derives its local position from its anchors (RectTransform overrides this).
        internal virtual Vector3 LocalPos { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Vector3 localPosition { get => LocalPos; set => LocalPos = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value.Normalized(); }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => m_Parent == null ? LocalPos : m_Parent.TransformPoint(LocalPos);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Multiplies scales axis by axis and ignores parent rotation; Unity derives lossyScale
        /// from the world matrix, so a rotated, non-uniformly scaled parent gives other values
        /// there.
        /// </summary>
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(LocalPos, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { m_LocalRotation = r.Normalized(); LocalPos = p; }
        // Euler angles in local space (Unity's default Space.Self).
        public void Rotate(float x, float y, float z) => localRotation = m_LocalRotation * Quaternion.Euler(x, y, z);
        public void Rotate(Vector3 eulers) => Rotate(eulers.x, eulers.y, eulers.z);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_Parent || p == this) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot parent a transform under its own child."); return; }
            var go = gameObject;
            bool was = go.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                m_LocalRotation = p == null ? wr : (Quaternion.Inverse(p.rotation) * wr).Normalized();
                LocalPos = p == null ? wp : p.InverseTransformPoint(wp);
                var ps = p == null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (was != go.activeInHierarchy) EngineLoop.ActiveChanged(go, !was);
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        internal void SetParentRaw(Transform p)
        {
            m_Parent?.m_Children.Remove(this);
            m_Parent = p;
            p?.m_Children.Add(this);
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.m_Parent) if (t == p) return true;
            return false;
        }
        // Direct-child path lookup: "A/B" finds child A then its child B.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform found = null;
                foreach (var c in t.m_Children) if (c.name == part) { found = c; break; }
                if (found == null) return null;
                t = found;
            }
            return t;
        }
        /// <summary>
        /// A transform with no parent is left as it is here; Unity moves a root transform to the
        /// end of the scene's root order.
        /// </summary>
        public void SetAsLastSibling()
        {
            if (m_Parent == null) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Add(this);
        }

        // Swaps t for a fresh transform of another kind (RectTransform), keeping pose, parent and children.
        internal static Transform Replace(Transform t, Transform with)
        {
            var go = t.m_GameObject;
            var lp = t.LocalPos;
            with.m_GameObject = go;
            with.m_LocalRotation = t.m_LocalRotation;
            with.m_LocalScale = t.m_LocalScale;
            with.m_Parent = t.m_Parent;
            if (t.m_Parent != null) t.m_Parent.m_Children[t.m_Parent.m_Children.IndexOf(t)] = with;
            foreach (var c in t.m_Children) { c.m_Parent = with; with.m_Children.Add(c); }
            t.m_Children.Clear();
            t.m_Parent = null;
            t.m_Destroyed = true;
            go.m_Components[0] = with;
            with.LocalPos = lp;
            return with;
        }
    }
}
