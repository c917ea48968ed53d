// Stand-in for UnityEngine.EventSystems (Unity engine): current event system, selection and a plain UI raycast. Not the engine; see README.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public class EventSystem : MonoBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();
        private GameObject selected;

        public static EventSystem current
        {
            get
            {
                systems.RemoveAll(s => s == null);
                return systems.Count > 0 ? systems[0] : null;
            }
            set
            {
                // A system that is not yet in the list is ignored silently here, while Unity logs
                // an error when current is set to an unknown event system.
                if (systems.Remove(value)) systems.Insert(0, value);
            }
        }

        public GameObject currentSelectedGameObject => selected ? selected : null;

        /// <summary>
        /// This only stores the object, unlike Unity, which sends the deselect event to the old
        /// selection and the select event to the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => this.selected = selected;

        private void OnEnable() { if (!systems.Contains(this)) systems.Add(this); }
        private void OnDisable() => systems.Remove(this);

        // The mouse is over a UI object that takes raycasts (the game's mouse position is ZInput's).
        public bool IsPointerOverGameObject()
        {
            // This raycasts afresh on each call, while Unity's IsPointerOverGameObject asks the
            // current input module, which answers from the last pointer event it processed.
            var hits = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = ZInput.pointerPosition }, hits);
            return hits.Count > 0;
        }

        // Plain raycast: every active raycastTarget Graphic whose RectTransform's world rect holds the
        // position (screen pixels = world units, as on an overlay canvas), not under a CanvasGroup that
        // blocks no raycasts; topmost (last in hierarchy order) first.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            var found = new List<(List<int> Key, GameObject Go)>();
            var roots = new List<Transform>();
            var corners = new Vector3[4];
            foreach (Graphic graphic in FindObjectsByType<Graphic>(FindObjectsSortMode.None))
            {
                if (!graphic || !graphic.isActiveAndEnabled || !graphic.raycastTarget) continue;
                RectTransform rt = graphic.rectTransform;
                if (!rt || !Blocks(rt)) continue;
                rt.GetWorldCorners(corners);
                float xMin = Mathf.Min(Mathf.Min(corners[0].x, corners[1].x), Mathf.Min(corners[2].x, corners[3].x));
                float xMax = Mathf.Max(Mathf.Max(corners[0].x, corners[1].x), Mathf.Max(corners[2].x, corners[3].x));
                float yMin = Mathf.Min(Mathf.Min(corners[0].y, corners[1].y), Mathf.Min(corners[2].y, corners[3].y));
                float yMax = Mathf.Max(Mathf.Max(corners[0].y, corners[1].y), Mathf.Max(corners[2].y, corners[3].y));
                Vector2 p = eventData.position;
                if (p.x < xMin || p.x > xMax || p.y < yMin || p.y > yMax) continue;
                found.Add((HierarchyKey(rt, roots), graphic.gameObject));
            }
            found.Sort((a, b) => Compare(b.Key, a.Key));
            // Hits are appended to the caller's list without clearing it first, while Unity's
            // RaycastAll clears the list before filling it.
            foreach (var hit in found) raycastResults.Add(new RaycastResult { gameObject = hit.Go });
        }

        private static bool Blocks(Transform t)
        {
            for (; t; t = t.parent)
            {
                if (t.TryGetComponent(out CanvasGroup group) && !group.blocksRaycasts) return false;
            }
            return true;
        }

        // Sibling indices from the root down; roots in the order first met.
        private static List<int> HierarchyKey(Transform t, List<Transform> roots)
        {
            var key = new List<int>();
            for (; t.parent; t = t.parent) key.Insert(0, t.GetSiblingIndex());
            int root = roots.IndexOf(t);
            if (root < 0) { roots.Add(t); root = roots.Count - 1; }
            key.Insert(0, root);
            return key;
        }

        private static int Compare(List<int> a, List<int> b)
        {
            for (int i = 0; i < a.Count && i < b.Count; i++)
            {
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            }
            return a.Count.CompareTo(b.Count);
        }
    }
}
