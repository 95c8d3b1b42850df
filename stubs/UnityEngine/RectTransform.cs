// Stand-in for UnityEngine's UI layout objects (RectTransform, Canvas, CanvasGroup, RectTransformUtility),
// plain: a RectTransform computes its rect and local position from its anchors, pivot, size and parent rect
// as Unity does; canvases draw in screen space, where world x and y are screen pixels.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        private Vector2 min = new Vector2(0.5f, 0.5f), max = new Vector2(0.5f, 0.5f), pivotPoint = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchorMin { get => min; set => KeepAnchored(() => min = value); }
        public Vector2 anchorMax { get => max; set => KeepAnchored(() => max = value); }
        public Vector2 pivot { get => pivotPoint; set => KeepAnchored(() => pivotPoint = value); }

        /// <summary>The pivot's offset from its anchor reference point, in the parent's space.</summary>
        public Vector2 anchoredPosition
        {
            get { Vector2 reference = AnchorReference(); return new Vector2(localPosition.x - reference.x, localPosition.y - reference.y); }
            set { Vector2 reference = AnchorReference(); localPosition = new Vector3(reference.x + value.x, reference.y + value.y, localPosition.z); }
        }

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += new Vector2(offset.x * (1f - pivot.x), offset.y * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += new Vector2(offset.x * pivot.x, offset.y * pivot.y);
            }
        }

        /// <summary>The rectangle in local space: the anchors' share of the parent rect plus sizeDelta, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Rect area = ParentRect();
                float width = area.width * (max.x - min.x) + sizeDelta.x, height = area.height * (max.y - min.y) + sizeDelta.y;
                return new Rect(-pivotPoint.x * width, -pivotPoint.y * height, width, height);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect area = ParentRect();
            sizeDelta = axis == Axis.Horizontal
                ? new Vector2(size - area.width * (max.x - min.x), sizeDelta.y)
                : new Vector2(sizeDelta.x, size - area.height * (max.y - min.y));
        }

        /// <summary>Corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }

        private Rect ParentRect() => parent is RectTransform area ? area.rect : default;

        private Vector2 AnchorReference()
        {
            Rect area = ParentRect();
            return new Vector2(area.x + area.width * (min.x + (max.x - min.x) * pivotPoint.x),
                area.y + area.height * (min.y + (max.y - min.y) * pivotPoint.y));
        }

        /// <summary>Changing anchors or pivot keeps anchoredPosition, moving the object, as in Unity.</summary>
        private void KeepAnchored(System.Action change)
        {
            Vector2 position = anchoredPosition;
            change();
            anchoredPosition = position;
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class RectTransformUtility
    {
        /// <summary>Whether the screen point falls inside rect, seen along the view axis.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector3 local = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            Rect r = rect.rect;
            return local.x >= r.x && local.x <= r.x + r.width && local.y >= r.y && local.y <= r.y + r.height;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }
}
