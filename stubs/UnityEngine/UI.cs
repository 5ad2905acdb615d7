/*
 * Stand-in for the engine's UI (UnityEngine.UI, UnityEngine.EventSystems, TMPro): graphics with a
 * screen rectangle, a raycaster that finds the graphics under a point topmost first, and an event
 * system whose pointer handling sends enter, exit, down, up and click to the handlers under the
 * mouse. Text is measured, not drawn.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera);
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    /// <summary>
    /// Hits the active, enabled raycast-target graphics of its canvas whose rectangle holds the
    /// point and whose filters, on the graphic or above it, let it through.
    /// </summary>
    public sealed class GraphicRaycaster : Behaviour
    {
        internal IEnumerable<GameObject> Raycast(Vector2 screen)
        {
            Camera camera = GetComponent<Canvas>().EventCamera;
            var corners = new Vector3[4];
            // Later objects in the hierarchy draw on top, so they come first.
            return gameObject.Tree().Reverse().Where(item => item.activeInHierarchy && item.TryGetComponent(out Graphic graphic) &&
                graphic.enabled && graphic.raycastTarget && Contains(graphic.rectTransform, screen, camera, corners) &&
                item.transform.SelfAndParents().SelectMany(parent => parent.gameObject.Components.OfType<ICanvasRaycastFilter>())
                    .All(filter => filter.IsRaycastLocationValid(screen, camera)));
        }

        private static bool Contains(RectTransform rect, Vector2 screen, Camera camera, Vector3[] corners)
        {
            rect.GetWorldCorners(corners);
            Vector2 low = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
            Vector2 high = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
            return screen.x >= low.x && screen.x <= high.x && screen.y >= low.y && screen.y <= high.y;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public class BaseEventData
    {
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position { get; set; }
        public InputButton button { get; set; }
        public Camera pressEventCamera { get; set; }
        public Camera enterEventCamera { get; set; }
    }

    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }

    /// <summary>
    /// Each frame it moves the hover to the topmost graphic under Input.mousePosition and turns a
    /// left button press and release on the same object into a click.
    /// </summary>
    public sealed class EventSystem : MonoBehaviour
    {
        private GameObject hovered, pressed;
        public static EventSystem current { get; private set; }

        private void OnEnable() => current = this;

        private void OnDisable()
        {
            if (current == this)
                current = null;
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) =>
            raycastResults.AddRange(FindObjectsOfType<GraphicRaycaster>().Where(raycaster => raycaster.isActiveAndEnabled)
                .SelectMany(raycaster => raycaster.Raycast(eventData.position))
                .Select(item => new RaycastResult { gameObject = item }));

        private void Update()
        {
            var data = new PointerEventData(this) { position = Input.mousePosition };
            var hits = new List<RaycastResult>();
            RaycastAll(data, hits);
            GameObject top = hits.Count > 0 ? hits[0].gameObject : null;
            if (top != hovered)
            {
                Send<IPointerExitHandler>(hovered, handler => handler.OnPointerExit(data));
                hovered = top;
                Send<IPointerEnterHandler>(hovered, handler => handler.OnPointerEnter(data));
            }
            if (Input.GetMouseButtonDown(0))
            {
                pressed = top;
                Send<IPointerDownHandler>(pressed, handler => handler.OnPointerDown(data));
            }
            if (Input.GetMouseButtonUp(0))
            {
                Send<IPointerUpHandler>(pressed, handler => handler.OnPointerUp(data));
                if (pressed != null && pressed == top)
                    Send<IPointerClickHandler>(top, handler => handler.OnPointerClick(data));
                pressed = null;
            }
        }

        /// <summary>
        /// Goes to the handlers of the nearest object, from the target up, that has any.
        /// </summary>
        private static void Send<T>(GameObject target, System.Action<T> send)
        {
            if (target == null)
                return;
            foreach (Transform item in target.transform.SelfAndParents())
            {
                T[] handlers = item.gameObject.Components.OfType<T>().ToArray();
                foreach (T handler in handlers)
                    send(handler);
                if (handlers.Length > 0)
                    return;
            }
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { CaplineLeft }
    public sealed class TMP_FontAsset : Object { }
    public sealed class TMP_SpriteAsset : Object { }

    /// <summary>
    /// Measures each character as half the font size wide and each line as 1.2 font sizes tall,
    /// leaving out rich-text tags.
    /// </summary>
    public sealed class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }

        public Vector2 GetPreferredValues() => GetPreferredValues(text, 0f, 0f);

        /// <summary>
        /// A positive width wraps each line at that width.
        /// </summary>
        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            string[] lines = Regex.Replace(value ?? "", "<[^>]*>", "").Split('\n');
            float character = fontSize / 2f, widest = lines.Max(line => line.Length) * character;
            int count = lines.Sum(line => width > 0f ? System.Math.Max(1, (int)System.Math.Ceiling(line.Length * character / width)) : 1);
            return new Vector2(width > 0f ? System.Math.Min(widest, width) : widest, count * fontSize * 1.2f);
        }
    }
}
