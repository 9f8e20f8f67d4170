// Stand-in for UnityEngine.Transform and RectTransform (hierarchy and plain transform math).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        internal bool m_replaced;
        Vector3 m_localPosition;
        Quaternion m_localRotation = Quaternion.identity;
        Vector3 m_localScale = Vector3.one;

        internal void CopyTo(Transform t)
        {
            t.m_parent = m_parent;
            t.m_children = m_children;
            t.m_localPosition = m_localPosition;
            t.m_localRotation = m_localRotation;
            t.m_localScale = m_localScale;
            if (m_parent != null) { int i = m_parent.m_children.IndexOf(this); if (i >= 0) m_parent.m_children[i] = t; }
            foreach (Transform c in m_children) c.m_parent = t;
        }

        public Transform parent
        {
            get { return m_parent; }
            set { SetParent(value, true); }
        }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
        public bool hasChanged { get; set; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            for (Transform a = p; a != null; a = a.m_parent) if (a == this) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = p;
            if (p != null) p.m_children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                m_localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            hasChanged = true;
            if (gameObject != null) gameObject.RefreshActiveState();
            OnParentChanged();
        }
        internal virtual void OnParentChanged() { }
        static float Div(float a, float b) => b == 0 ? a : a / b;

        public void DetachChildren() { foreach (Transform c in m_children.ToArray()) c.SetParent(null, true); }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }
        /// <summary>
        /// In this stub a transform without a parent reports sibling index 0. Unity instead returns
        /// its position among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => m_parent != null ? m_parent.m_children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            // Without a parent this stub returns without reordering anything. Unity instead moves
            // a root object among the scene's root objects.
            if (m_parent == null) return;
            var l = m_parent.m_children;
            l.Remove(this);
            l.Insert(Math.Max(0, Math.Min(index, l.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                if (part == "..") next = cur.m_parent;
                else foreach (Transform c in cur.m_children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }
        public Transform FindChild(string n) => Find(n);

        // ---- local ----
        public Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = value.normalized; hasChanged = true; } }
        public Vector3 localScale { get { return m_localScale; } set { m_localScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get { return m_localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }

        // ---- world ----
        public Vector3 position
        {
            get { return m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition); }
            set { localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }
        public Matrix4x4 localToWorldMatrix => m_parent == null ? Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale) : m_parent.localToWorldMatrix * Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScaleSafe, p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScaleSafe;
            return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
        }
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScaleSafe, v);
        public Vector3 InverseTransformVector(Vector3 v) { Vector3 l = Quaternion.Inverse(rotation) * v, s = lossyScaleSafe; return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z)); }
        Vector3 lossyScaleSafe => lossyScale;

        public void Translate(Vector3 t) => Translate(t, Space.Self);
        public void Translate(Vector3 t, Space relativeTo) { position += relativeTo == Space.World ? t : TransformDirection(t); }
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
        public void Translate(Vector3 t, Transform relativeTo) { position += relativeTo != null ? relativeTo.TransformDirection(t) : t; }
        public void Rotate(Vector3 euler) => Rotate(euler, Space.Self);
        public void Rotate(Vector3 euler, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(euler);
            if (relativeTo == Space.Self) localRotation = m_localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = m_localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Transform target) { if (target != null) LookAt(target.position, Vector3.up); }
        public void LookAt(Transform target, Vector3 worldUp) { if (target != null) LookAt(target.position, worldUp); }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { Vector3 d = worldPosition - position; if (d.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(d, worldUp); }

        internal override Component CloneForInstantiate() => throw new InvalidOperationException("Transforms are cloned with their GameObject");
        internal override void OnEngineDestroy() { m_destroyed = true; }
    }

    public partial class RectTransform : Transform
    {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_anchoredPosition, m_sizeDelta = new Vector2(100, 100), m_pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get { return m_anchorMin; } set { m_anchorMin = value; Changed(); } }
        public Vector2 anchorMax { get { return m_anchorMax; } set { m_anchorMax = value; Changed(); } }
        /// <summary>
        /// In this stub the anchored position is kept in its own field. Setting localPosition or
        /// position never updates it. In Unity it is read back from the transform's actual
        /// placement, so the two always agree.
        /// </summary>
        public Vector2 anchoredPosition { get { return m_anchoredPosition; } set { m_anchoredPosition = value; Changed(); } }
        /// <summary>
        /// This setter keeps only x and y and drops z. Unity's anchoredPosition3D setter also
        /// writes z into localPosition.
        /// </summary>
        public Vector3 anchoredPosition3D { get { return new Vector3(m_anchoredPosition.x, m_anchoredPosition.y, localPosition.z); } set { m_anchoredPosition = value; Changed(); } }
        public Vector2 sizeDelta { get { return m_sizeDelta; } set { m_sizeDelta = value; Changed(); } }
        public Vector2 pivot { get { return m_pivot; } set { m_pivot = value; Changed(); } }

        public Vector2 offsetMin
        {
            get { return m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot); }
            set { Vector2 d = value - offsetMin; m_sizeDelta -= d; m_anchoredPosition += Vector2.Scale(d, Vector2.one - m_pivot); Changed(); }
        }
        public Vector2 offsetMax
        {
            get { return m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot); }
            set { Vector2 d = value - offsetMax; m_sizeDelta += d; m_anchoredPosition += Vector2.Scale(d, m_pivot); Changed(); }
        }

        // Size of the parent rect; the root of a UI tree spans the screen.
        Vector2 ParentSize => parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentSize, m_anchorMax - m_anchorMin) + m_sizeDelta;
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        void Changed()
        {
            // keep localPosition consistent with the anchoring (pivot point relative to the parent's pivot)
            Vector2 ps = ParentSize;
            Vector2 parentPivot = parent is RectTransform p ? p.pivot : Vector2.zero;
            Vector2 anchorPoint = new Vector2(Mathf.LerpUnclamped(m_anchorMin.x, m_anchorMax.x, m_pivot.x), Mathf.LerpUnclamped(m_anchorMin.y, m_anchorMax.y, m_pivot.y));
            Vector2 lp = Vector2.Scale(anchorPoint - parentPivot, ps) + m_anchoredPosition;
            localPosition = new Vector3(lp.x, lp.y, localPosition.z);
        }
        internal override void OnParentChanged() => Changed();

        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0);
            corners[1] = new Vector3(r.xMin, r.yMax, 0);
            corners[2] = new Vector3(r.xMax, r.yMax, 0);
            corners[3] = new Vector3(r.xMax, r.yMin, 0);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 sd = m_sizeDelta;
            sd[i] = size - ParentSize[i] * (m_anchorMax[i] - m_anchorMin[i]);
            sizeDelta = sd;
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            Vector2 amin = m_anchorMin, amax = m_anchorMax;
            amin[axis] = end ? 1 : 0; amax[axis] = amin[axis];
            m_anchorMin = amin; m_anchorMax = amax;
            Vector2 sd = m_sizeDelta; sd[axis] = size; m_sizeDelta = sd;
            Vector2 ap = m_anchoredPosition;
            ap[axis] = end ? -inset - size * (1 - m_pivot[axis]) : inset + size * m_pivot[axis];
            m_anchoredPosition = ap;
            Changed();
        }
        /// <summary>
        /// This is empty here because every setter and parent change already recomputes
        /// localPosition on the spot. In Unity the call forces the pending recalculation of the
        /// rect's internal data.
        /// </summary>
        public void ForceUpdateRectTransforms() { }
    }
}
