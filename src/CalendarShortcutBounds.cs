/*
 * Finds the companion calendar plugin through the BepInEx chainloader and resolves its badge
 * MonoBehaviour type once. Each Refresh then re-collects the live instances of that type. AddTo
 * and Contains turn each cached instance into a screen-space rectangle through TryGetBounds,
 * either appending it to the caller's reserved list or hit-testing a point. Until Refresh finds
 * the plugin, shortcuts stays empty, so AddTo adds nothing and Contains returns false.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ScoutsMap
{
    internal sealed class CalendarShortcutBounds
    {
        private Type shortcutType;
        private UnityEngine.Object[] shortcuts = Array.Empty<UnityEngine.Object>();
        private readonly Vector3[] corners = new Vector3[4];

        internal void Refresh()
        {
            // The type lookup is retried on every Refresh until it succeeds; after that only the
            // instance list is rebuilt.
            if (shortcutType == null &&
                Chainloader.PluginInfos.TryGetValue("sfk.visitorcalendar", out PluginInfo plugin) &&
                plugin.Instance != null)
            {
                Type type = plugin.Instance.GetType().Assembly.GetType("VisitorCalendar.DayBadge");
                if (type != null && typeof(MonoBehaviour).IsAssignableFrom(type))
                {
                    shortcutType = type;
                }
            }

            if (shortcutType != null)
            {
                // The array is a snapshot, so badges destroyed later stay in it until the next
                // Refresh; TryGetBounds's null check skips them.
                shortcuts = UnityEngine.Object.FindObjectsOfType(shortcutType);
            }
        }

        internal void AddTo(List<MarkerBounds> reserved)
        {
            foreach (UnityEngine.Object item in shortcuts)
            {
                if (TryGetBounds(item as MonoBehaviour, out MarkerBounds bounds))
                {
                    reserved.Add(bounds);
                }
            }
        }

        internal bool Contains(Vector2 screen)
        {
            MarkerPoint point = new MarkerPoint(screen.x, screen.y);
            foreach (UnityEngine.Object item in shortcuts)
            {
                if (TryGetBounds(item as MonoBehaviour, out MarkerBounds bounds) && bounds.Contains(point))
                {
                    return true;
                }
            }

            return false;
        }

        private bool TryGetBounds(MonoBehaviour shortcut, out MarkerBounds bounds)
        {
            bounds = default;
            if (shortcut == null || !shortcut.isActiveAndEnabled ||
                !(shortcut.transform is RectTransform rect))
            {
                return false;
            }

            Canvas canvas = rect.GetComponentInParent<Canvas>();
            if (canvas == null || !canvas.isActiveAndEnabled)
            {
                return false;
            }

            Canvas rootCanvas = canvas.rootCanvas;
            // Screen Space Overlay canvases need a null camera for WorldToScreenPoint; other
            // render modes project through the root canvas's camera.
            Camera camera = rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null
                : rootCanvas.worldCamera;
            rect.GetWorldCorners(corners);
            // The box spans the min and max of all four projected corners, so rotated rects are
            // fully covered; corners (10,20), (10,50), (40,50), (40,20) give x 10–40, y 20–50.
            Vector2 first = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
            float xMin = first.x;
            float xMax = first.x;
            float yMin = first.y;
            float yMax = first.y;
            for (int i = 1; i < corners.Length; i++)
            {
                Vector2 point = RectTransformUtility.WorldToScreenPoint(camera, corners[i]);
                xMin = Mathf.Min(xMin, point.x);
                xMax = Mathf.Max(xMax, point.x);
                yMin = Mathf.Min(yMin, point.y);
                yMax = Mathf.Max(yMax, point.y);
            }

            bounds = new MarkerBounds(xMin, yMin, xMax, yMax);
            // A rect with zero width or height returns false even though bounds was filled in.
            return xMax > xMin && yMax > yMin;
        }
    }
}
