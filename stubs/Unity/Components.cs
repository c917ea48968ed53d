// Stand-in for UnityEngine (Unity engine): Transform and RectTransform (real hierarchy math and rect layout). Not the engine; see README.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        internal Transform() { }

        internal virtual Vector3 GetLocalPosition() => m_localPosition;
        internal virtual void SetLocalPosition(Vector3 v) => m_localPosition = v;

        public Vector3 localPosition { get => GetLocalPosition(); set => SetLocalPosition(value); }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = Quaternion.Normalized(value); } // as Unity, kept unit
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Transform parent { get => m_parent; set => SetParent(value, true); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(GetLocalPosition(), m_localRotation, m_localScale);
                return m_parent == null ? m : m_parent.localToWorldMatrix * m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => m_parent == null ? GetLocalPosition() : m_parent.localToWorldMatrix.MultiplyPoint3x4(GetLocalPosition());
            set => SetLocalPosition(m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value));
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = Quaternion.Normalized(m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value);
        }

        public Vector3 lossyScale
        {
            get
            {
                Matrix4x4 m = Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * localToWorldMatrix;
                return new Vector3(m.m00, m.m11, m.m22);
            }
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_parent || m_destroyed) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError($"SetParent: '{parent.name}' is a child of '{name}'; not reparented.");
                return;
            }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            Attach(parent);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                localScale = parent == null ? ws : Divide(ws, parent.lossyScale);
            }
            Messages.Refresh(m_go);
        }

        internal static Vector3 Divide(Vector3 a, Vector3 b) =>
            new Vector3(b.x != 0f ? a.x / b.x : a.x, b.y != 0f ? a.y / b.y : a.y, b.z != 0f ? a.z / b.z : a.z);

        // Raw re-linking, no messages.
        internal void Attach(Transform parent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        public int childCount => m_children.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, whereas Unity
        /// throws its own exception reporting that the transform child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => m_children[index];
        /// <summary>
        /// A transform with no parent always reports index 0 here, whereas Unity gives its position
        /// among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // With no parent this does nothing in this stub, whereas Unity moves a root transform
            // within the scene's list of root objects.
            if (m_parent == null) return;
            List<Transform> list = m_parent.m_children;
            list.Remove(this);
            list.Insert(index < 0 ? 0 : index > list.Count ? list.Count : index, this);
        }

        public bool IsChildOf(Transform parent)
        {
            if (parent is null) return false;
            for (Transform t = this; t != null; t = t.m_parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        // Direct children, one path segment at a time ("a/b/c"); inactive ones too.
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.m_children) if (c.m_go.m_name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchoredPosition, m_sizeDelta = new Vector2(100f, 100f), m_pivot = new Vector2(0.5f, 0.5f);

        internal RectTransform() { }

        public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }
        public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }
        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }
        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }
        public Vector2 pivot { get => m_pivot; set => m_pivot = value; }

        public Vector2 offsetMin
        {
            get => new Vector2(m_anchoredPosition.x - m_sizeDelta.x * m_pivot.x, m_anchoredPosition.y - m_sizeDelta.y * m_pivot.y);
            set
            {
                Vector2 d = value - offsetMin;
                m_sizeDelta -= d;
                m_anchoredPosition += new Vector2(d.x * (1f - m_pivot.x), d.y * (1f - m_pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(m_anchoredPosition.x + m_sizeDelta.x * (1f - m_pivot.x), m_anchoredPosition.y + m_sizeDelta.y * (1f - m_pivot.y));
            set
            {
                Vector2 d = value - offsetMax;
                m_sizeDelta += d;
                m_anchoredPosition += new Vector2(d.x * m_pivot.x, d.y * m_pivot.y);
            }
        }

        private Vector2 ParentSize => m_parent is RectTransform p ? p.rect.size : Vector2.zero;

        public Rect rect
        {
            get
            {
                Vector2 ps = ParentSize;
                float w = m_sizeDelta.x + (m_anchorMax.x - m_anchorMin.x) * ps.x;
                float h = m_sizeDelta.y + (m_anchorMax.y - m_anchorMin.y) * ps.y;
                return new Rect(-m_pivot.x * w, -m_pivot.y * h, w, h);
            }
        }

        // Where anchoredPosition is measured from, in the parent's local space.
        private Vector2 AnchorReference()
        {
            if (m_parent is not RectTransform p) return Vector2.zero;
            Rect pr = p.rect;
            float ax = m_anchorMin.x + (m_anchorMax.x - m_anchorMin.x) * m_pivot.x;
            float ay = m_anchorMin.y + (m_anchorMax.y - m_anchorMin.y) * m_pivot.y;
            return new Vector2(pr.xMin + pr.width * ax, pr.yMin + pr.height * ay);
        }

        internal override Vector3 GetLocalPosition()
        {
            Vector2 r = AnchorReference();
            return new Vector3(r.x + m_anchoredPosition.x, r.y + m_anchoredPosition.y, m_localPosition.z);
        }

        internal override void SetLocalPosition(Vector3 v)
        {
            Vector2 r = AnchorReference();
            m_anchoredPosition = new Vector2(v.x - r.x, v.y - r.y);
            m_localPosition = new Vector3(0f, 0f, v.z);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            Matrix4x4 m = localToWorldMatrix;
            fourCornersArray[0] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0f));
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 ps = ParentSize;
            if (axis == Axis.Horizontal) m_sizeDelta.x = size - ps.x * (m_anchorMax.x - m_anchorMin.x);
            else m_sizeDelta.y = size - ps.y * (m_anchorMax.y - m_anchorMin.y);
        }
    }
}
