// Stand-in for the engine's RectTransform: a rect computed from the parent's rect, the anchors, the pivot and
// sizeDelta, with the local position derived from anchoredPosition; size changes send
// OnRectTransformDimensionsChange.
using System;
using System.Linq;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        [SerializeField] private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField] private Vector2 m_AnchoredPosition;
        [NonSerialized] private Vector2 m_lastSize = new Vector2(float.NaN, float.NaN);

        internal override void CopyLocalFrom(Transform t)
        {
            base.CopyLocalFrom(t);
            if (t is RectTransform r)
            {
                m_AnchorMin = r.m_AnchorMin; m_AnchorMax = r.m_AnchorMax; m_Pivot = r.m_Pivot;
                m_SizeDelta = r.m_SizeDelta; m_AnchoredPosition = r.m_AnchoredPosition;
            }
        }

        internal override void ReplaceTransform(Transform old)
        {
            var local = old.LocalPos;
            base.ReplaceTransform(old);
            LocalPos = local;
        }

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        private Vector2 AnchorReference
        {
            get
            {
                var pr = ParentRect;
                return new Vector2(
                    pr.x + pr.width * (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x),
                    pr.y + pr.height * (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y));
            }
        }

        internal override Vector3 LocalPos
        {
            get { var a = AnchorReference; return new Vector3(a.x + m_AnchoredPosition.x, a.y + m_AnchoredPosition.y, base.LocalPos.z); }
            set { var a = AnchorReference; m_AnchoredPosition = new Vector2(value.x - a.x, value.y - a.y); base.LocalPos = new Vector3(0, 0, value.z); }
        }

        public Rect rect
        {
            get
            {
                var pr = ParentRect;
                var size = new Vector2(pr.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x, pr.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 anchorMin { get => m_AnchorMin; set { m_AnchorMin = value; Resized(); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { m_AnchorMax = value; Resized(); } }
        public Vector2 pivot { get => m_Pivot; set { m_Pivot = value; Resized(); } }
        public Vector2 sizeDelta { get => m_SizeDelta; set { m_SizeDelta = value; Resized(); } }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set { m_AnchoredPosition = value; Resized(); } }
        public Vector3 anchoredPosition3D
        {
            get => new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, base.LocalPos.z);
            set { m_AnchoredPosition = value; base.LocalPos = new Vector3(0, 0, value.z); Resized(); }
        }
        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                var d = value - offsetMin;
                m_SizeDelta -= d;
                m_AnchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot);
                Resized();
            }
        }
        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                var d = value - offsetMax;
                m_SizeDelta += d;
                m_AnchoredPosition += Vector2.Scale(d, m_Pivot);
                Resized();
            }
        }

        public enum Edge { Left, Right, Top, Bottom }
        public enum Axis { Horizontal, Vertical }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var pr = ParentRect;
            var sd = m_SizeDelta;
            sd[i] = size - (i == 0 ? pr.width : pr.height) * (m_AnchorMax[i] - m_AnchorMin[i]);
            sizeDelta = sd;
        }

        /// <summary>
        /// Passing a null array or one with fewer than four elements throws here. Unity instead
        /// logs an error and returns, leaving the array untouched. GetWorldCorners inherits the
        /// same difference because it calls this method first.
        /// </summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            var m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
        }

        internal override void OnParentChanged() => Resized();

        /// <summary>Sends OnRectTransformDimensionsChange where a rect's size changed, here and below.</summary>
        internal void Resized()
        {
            OnTransformChanged();
            var size = rect.size;
            if (size != m_lastSize || float.IsNaN(m_lastSize.x))
            {
                bool first = float.IsNaN(m_lastSize.x);
                m_lastSize = size;
                if (!first && gameObject != null && gameObject.activeInHierarchy)
                    foreach (var mb in gameObject.GetComponents<MonoBehaviour>().ToList())
                        if (mb.isActiveAndEnabled) mb.Call("OnRectTransformDimensionsChange");
            }
            foreach (Transform child in this)
                if (child is RectTransform rt) rt.Resized();
        }
    }
}
