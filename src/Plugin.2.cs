/*
 * Draws this plugin's own clickable badges on the game UI for event markers, road buttons,
 * buildings and other world sites, and keeps the game from also acting on clicks and drags that
 * land on a badge. Harmony patches pick up native event markers as they are created. Each
 * LateUpdate, when the game allows it, the code binds an overlay root beside the native marker
 * container and rescans sources every 0.25 s. It then places each marker above its target, or
 * queues it for the frame edge when the target is off screen. Points reserved in the shared
 * occupied list let later markers, edge markers and the tooltip avoid overlap. Badges report hover
 * back through Hover and EndHover, which drive the tooltip.
 */
using System.Collections.Generic;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ScoutsMap
{
    [BepInEx.BepInPlugin("calsatro.scoutsmap", "Scout's Map", "0.4.2")]
    public sealed class Plugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id, so UnpatchSelf removes only the patches made under this id.
        /// </summary>
        private const string Id = "calsatro.scoutsmap";
        /// <summary>
        /// Set only at the end of a successful Awake and cleared first in OnDestroy; every patch
        /// checks it for null, so the patches do nothing before startup or after teardown.
        /// </summary>
        private static Plugin instance;

        private Harmony harmony;
        private MarkerArt art;
        private RectTransform root;
        private CanvasGroup host;
        private Camera uiCamera;
        /// <summary>
        /// Unscaled time of the next RefreshTargets; BindFrame resets it to 0 so a new binding
        /// scans on its first frame.
        /// </summary>
        private float rescanAt;
        /// <summary>
        /// Draw order: earlier entries reserve screen space first and win collisions, so Apple,
        /// Rare and Salvage markers are kept at the end.
        /// </summary>
        private readonly List<MarkerTarget> markers = new List<MarkerTarget>();
        /// <summary>
        /// Keyed by the Unity instance id of the source object so each object is tracked once; an
        /// expired marker's entry is removed, so the same object can be found again later.
        /// </summary>
        private readonly Dictionary<int, MarkerTarget> discovered = new Dictionary<int, MarkerTarget>();
        /// <summary>
        /// Screen points reserved during the current frame; cleared at the start of each LateUpdate
        /// pass.
        /// </summary>
        private readonly List<MarkerPoint> occupied = new List<MarkerPoint>();
        private readonly Dictionary<Sprite, Bounds> spriteMeshBounds = new Dictionary<Sprite, Bounds>();
        /// <summary>
        /// Markers in front of the camera that could not be placed above their target; they are
        /// laid out only after every other marker has reserved its point.
        /// </summary>
        private readonly List<(MarkerTarget Marker, MarkerState State, Vector3 Projected)> edgeMarkers = new();
        /// <summary>
        /// Buffers reused on every call instead of being allocated each frame.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        private readonly List<RaycastResult> hits = new List<RaycastResult>();
        private MarkerGroups groups;
        private bool scanSceneSites;
        private MarkerBadge hovered;
        private MarkerState tooltipState;
        private float tooltipWidth, tooltipRefreshAt;
        private RectTransform tooltip;
        private TextMeshProUGUI tooltipLabel;

        private static readonly HarmonyLib.AccessTools.FieldRef<UIManager, CanvasGroup> MarkerContainer = HarmonyLib.AccessTools.FieldRefAccess<UIManager, CanvasGroup>("markerContainer");
        private static readonly AccessTools.FieldRef<TooltipManager, TextMeshProUGUI> TooltipText = AccessTools.FieldRefAccess<TooltipManager, TextMeshProUGUI>("text");

        [HarmonyPatch(typeof(UIMarker), nameof(UIMarker.Init), typeof(GameObject), typeof(Sprite))]
        private static class NativeEventMarker
        {
            /// <summary>
            /// Runs after UIMarker.Init. Only calls with a null icon are handled. ___image is the
            /// private image field that Harmony injects by name. If the object is already known,
            /// the new native marker is attached to the existing target, so no second entry is
            /// created.
            /// </summary>
            private static void Postfix(UIMarker __instance, GameObject o, Sprite icon, Image ___image)
            {
                if (instance == null || o == null || icon != null || ___image == null) return;
                MarkerTarget target = MarkerTarget.ForEvent(o);
                if (target == null) return;
                if (instance.discovered.TryGetValue(target.InstanceId, out MarkerTarget previous))
                    previous.AttachNativeMarker(__instance, ___image);
                else
                {
                    target.AttachNativeMarker(__instance, ___image);
                    instance.discovered.Add(target.InstanceId, target);
                    // Apple, Rare and Salvage are appended at the end; any other event kind goes
                    // to index 0 and so reserves space before sites and roads.
                    if (target.Kind == MarkerIcon.Apple || target.Kind == MarkerIcon.Rare || target.Kind == MarkerIcon.Salvage)
                        instance.markers.Add(target);
                    else
                        instance.markers.Insert(0, target);
                }
            }
        }

        [HarmonyPatch(typeof(GameInputManager), nameof(GameInputManager.GameClick), typeof(InputAction.CallbackContext))]
        private static class MouseSpellClick
        {
            /// <summary>
            /// Returning false skips GameClick. Only performed clicks from a real mouse are
            /// filtered, and virtual input always passes through, so the game ignores a click only
            /// when a badge is under the pointer.
            /// </summary>
            private static bool Prefix(InputAction.CallbackContext context)
            {
                if (instance == null || !context.performed || context.control?.device is not Mouse mouse) return true;
                if (VirtualInputManager.Instance != null && VirtualInputManager.Instance.IsVirtualInput(context))
                    return true;
                return !instance.BadgeAt(mouse.position.ReadValue());
            }
        }

        [HarmonyPatch(typeof(GameCamera), "Update")]
        private static class CameraDrag
        {
            private static bool Prefix(GameCamera __instance, ref Vector3 ___m_DragOrigin)
            {
                // On a fresh left press over a badge while the camera is still, the drag origin is
                // zeroed and the whole GameCamera.Update is skipped for that frame, so no camera
                // drag starts from a badge click.
                if (instance != null && !__instance.IsMoving() && Input.GetMouseButtonDown(0) && instance.BadgeAt(Input.mousePosition))
                {
                    ___m_DragOrigin = Vector3.zero;
                    return false;
                }
                return true;
            }
        }

        private void Awake()
        {
            // Created before the try block so the catch can always call UnpatchSelf.
            harmony = new Harmony(Id);
            try
            {
                groups = new MarkerGroups(Config);
                // Running these static constructors here means any exception they throw is caught
                // by this block instead of surfacing later inside a patch or a frame.
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(EncounterTargets).TypeHandle);
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(WorldSites).TypeHandle);
                art = new MarkerArt();
                harmony.PatchAll(typeof(Plugin).Assembly);
                // Assigned only after PatchAll succeeds, so patches stay inert until setup is
                // complete.
                instance = this;
                Logger.LogInfo("Scout's Map ready.");
            }
            catch (System.Exception exception)
            {
                harmony.UnpatchSelf();
                art?.Dispose();
                art = null;
                // A disabled behaviour gets no LateUpdate calls, so a failed start leaves the
                // plugin idle.
                enabled = false;
                Logger.LogError($"Scout's Map could not start: {exception}");
            }
        }

        private void OnDestroy()
        {
            instance = null;
            harmony?.UnpatchSelf();
            // Passes false to every tracked marker, the same value DrawMarker uses when a marker's
            // group is disabled.
            foreach (MarkerTarget marker in markers) marker.ReplaceNativeImage(false);
            if (root != null) Destroy(root.gameObject);
            art?.Dispose();
        }

        private static bool CanShow()
        {
            GameManager game = GameManager.Instance;
            UIManager ui = UIManager.Instance;
            GameCamera cam = GameCamera.Instance;
            // A forced pause still allows markers only while road mode is on; a moving camera, a
            // cutscene, dialogue or an open controls display hides them all.
            return game != null && game.IsGameRunning() && !game.IsGameOver() && ui != null && !ui.IsHiddenByUser() && ui.IsWorldInteractable() && (!game.IsForcedPause() || ui.IsInRoadMode()) && !ui.DisplayAnyControlsEnabled() &&
                   cam != null && !cam.IsCutscene() && !cam.IsMoving() && !DialogueManager.Instance.IsInDialogue();
        }

        private void LateUpdate()
        {
            if (!CanShow() || !BindFrame())
            {
                // Only the root is hidden; tracked markers and badges are kept for when showing is
                // allowed again.
                if (root != null && root.gameObject.activeSelf) root.gameObject.SetActive(false);
                return;
            }
            // Unscaled time keeps rescanning on schedule while the game is paused.
            if (Time.unscaledTime >= rescanAt) { RefreshTargets(); rescanAt = Time.unscaledTime + 0.25f; }
            if (!root.gameObject.activeSelf) root.gameObject.SetActive(true);

            Camera sceneCamera = GameCamera.Instance.GetCamera();
            if (sceneCamera == null) return;
            MarkerBounds frame = GetFrame();
            Vector2 center = RectTransformUtility.WorldToScreenPoint(uiCamera, root.position);
            // Screen pixels per local unit of the root along x, e.g. a canvas scaled by 1.5 gives
            // 1.5; layout uses it to turn UI sizes into pixel sizes, and a value of zero or less
            // skips the frame.
            float scale = (RectTransformUtility.WorldToScreenPoint(uiCamera, root.TransformPoint(Vector3.right)) - center).magnitude;
            if (scale <= 0f) return;

            occupied.Clear();
            edgeMarkers.Clear();
            // The index advances only when nothing was removed, because RemoveAt shifts the next
            // marker into slot i.
            for (int i = 0; i < markers.Count;)
            {
                MarkerTarget marker = markers[i];
                if (marker.Expired)
                {
                    if (marker.Badge != null) Destroy(marker.Badge.gameObject);
                    discovered.Remove(marker.InstanceId);
                    markers.RemoveAt(i);
                    continue;
                }
                DrawMarker(marker, frame, sceneCamera, scale);
                i++;
            }
            foreach ((MarkerTarget marker, MarkerState state, Vector3 projected) in edgeMarkers)
            {
                // Edge slots are chosen around the screen centre. The bearing passed to the badge
                // is the vector from the placed point to the target's projected position.
                if (MarkerLayout.TryPlaceEdge(frame, projected.x, projected.y, Screen.width / 2f, Screen.height / 2f, scale, occupied, out MarkerPoint point))
                    ShowMarker(marker, state, point, (Vector2)projected - new Vector2(point.X, point.Y));
                else
                    HideMarker(marker);
            }
            DrawTooltip(frame, scale);
        }

        /// <summary>
        /// Returns true at once while the native container is unchanged. When it changes, a fresh
        /// root is built as the next sibling after the container, so it draws above the native
        /// markers. The rescan timer, the one-time scene scan and the sprite bounds cache are reset
        /// for the new binding.
        /// </summary>
        private bool BindFrame()
        {
            CanvasGroup current = MarkerContainer(UIManager.Instance);
            if (current == null || !current.gameObject.activeInHierarchy) return false;
            if (root != null && host == current) return true;
            Canvas canvas = current.GetComponentInParent<Canvas>();
            if (canvas == null || canvas.GetComponent<GraphicRaycaster>() == null) return false;
            if (root != null) Destroy(root.gameObject);
            host = current;
            // RectTransformUtility expects a null camera for screen-space overlay canvases.
            uiCamera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            root = new GameObject("Scout's Map", typeof(RectTransform)).GetComponent<RectTransform>();
            root.SetParent(host.transform.parent, false);
            root.SetSiblingIndex(host.transform.GetSiblingIndex() + 1);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = root.offsetMax = Vector2.zero;
            rescanAt = 0f;
            scanSceneSites = true;
            spriteMeshBounds.Clear();
            return true;
        }

        private MarkerBounds GetFrame()
        {
            ((RectTransform)host.transform).GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left at index 0 and top-right at index 2; the result is
            // the container's screen rectangle clipped to the safe area.
            Vector2 min = RectTransformUtility.WorldToScreenPoint(uiCamera, corners[0]);
            Vector2 max = RectTransformUtility.WorldToScreenPoint(uiCamera, corners[2]);
            Rect safe = Screen.safeArea;
            return new MarkerBounds(Mathf.Max(safe.xMin, min.x), Mathf.Max(safe.yMin, min.y), Mathf.Min(safe.xMax, max.x), Mathf.Min(safe.yMax, max.y));
        }

        private void RefreshTargets()
        {
            // Road arrows are keyed by the arrow component's own instance id.
            if (RoadBuilder.Instance != null)
                foreach (Transform button in UIManager.Instance.GetRoadButtons())
                    if (button.TryGetComponent(out UIArrowRoad arrow) && !discovered.ContainsKey(arrow.GetInstanceID()))
                        Track(MarkerTarget.ForRoad(arrow, RoadBuilder.Instance));
            if (WorldManager.Instance != null)
            {
                foreach (BuildingWorld site in WorldManager.Instance.GetBuildingsWorld())
                    if (site != null && !discovered.ContainsKey(site.GetInstanceID())) Track(MarkerTarget.ForSite(site));
                TrackSite(WorldManager.Instance.GetWorldHero());
            }
            if (DepositManager.Instance != null)
                foreach (RepairableBuilding repairableBuilding in DepositManager.Instance.GetRepairableBuildings()) TrackSite(repairableBuilding);
            // The scene-wide searches include inactive objects and run only on the first refresh
            // after each bind; later refreshes poll only the managers above.
            if (scanSceneSites)
            {
                scanSceneSites = false;
                foreach (BuildingBoard board in FindObjectsOfType<BuildingBoard>(true)) TrackSite(board);
                foreach (UnitQuest unit in FindObjectsOfType<UnitQuest>(true)) TrackSite(unit);
                foreach (BuildingSpotWorld spot in FindObjectsOfType<BuildingSpotWorld>(true)) TrackSite(spot);
                foreach (RepairableBuilding repairableBuilding in FindObjectsOfType<RepairableBuilding>(true)) TrackSite(repairableBuilding);
                foreach (BuildingCloudColor cloudColor in FindObjectsOfType<BuildingCloudColor>(true)) TrackSite(cloudColor);
            }
        }

        private void TrackSite(ClickableSprite target)
        {
            if (target != null && !discovered.ContainsKey(target.GetInstanceID())) Track(MarkerTarget.ForSite(target));
        }

        private void Track(MarkerTarget target)
        {
            if (target == null) return;
            // Dictionary.Add throws on a duplicate key, which is why every caller checks
            // ContainsKey first; a null from a MarkerTarget factory is ignored above.
            discovered.Add(target.InstanceId, target);
            // Apple, Rare and Salvage event markers stay last, so sites tracked later go ahead of them.
            int lowPriority = markers.FindIndex(marker => marker.Kind == MarkerIcon.Apple || marker.Kind == MarkerIcon.Rare || marker.Kind == MarkerIcon.Salvage);
            markers.Insert(lowPriority < 0 ? markers.Count : lowPriority, target);
        }

        private void DrawMarker(MarkerTarget marker, MarkerBounds frame, Camera camera, float scale)
        {
            // A disabled group hides the badge but keeps the marker tracked, so re-enabling the
            // group shows it again without a rescan.
            if (!groups.Enabled(marker.Group))
            {
                marker.ReplaceNativeImage(false);
                HideMarker(marker);
                return;
            }
            // Markers tied to a native marker are treated as hidden while the native container is
            // almost fully transparent (alpha at most 0.01).
            MarkerState state = marker.NeedsNativeMarker && host.alpha <= 0.01f ? MarkerState.Hidden : marker.Read();
            marker.ReplaceNativeImage(marker.NeedsNativeMarker || state != MarkerState.Hidden);
            if (state != MarkerState.Hidden)
            {
                Vector3 center = camera.WorldToScreenPoint(marker.Position);
                // A non-positive z means the target is behind the camera; such markers are hidden
                // and never go to the edge.
                if (center.z > 0f)
                {
                    Vector3 label = camera.WorldToScreenPoint(marker.GetVisualTop(spriteMeshBounds));
                    // A target counts as on screen if either its centre or its visual top falls
                    // inside the camera's pixel rect. If space above is then taken, the marker is
                    // hidden rather than moved to the edge.
                    if ((camera.pixelRect.Contains(center) || camera.pixelRect.Contains(label)) && MarkerLayout.TryPlaceAbove(frame, new MarkerPoint(label.x, label.y), scale, out MarkerPoint point))
                    {
                        if (MarkerLayout.TryReserve(point, scale, occupied)) ShowMarker(marker, state, point, Vector2.down);
                        else HideMarker(marker);
                        return;
                    }
                    edgeMarkers.Add((marker, state, center));
                    return;
                }
            }
            HideMarker(marker);
        }

        private void ShowMarker(MarkerTarget marker, MarkerState state, MarkerPoint point, Vector2 bearing)
        {
            Vector2 screen = new Vector2(point.X, point.Y);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(root, screen, uiCamera, out Vector2 local);
            // Badges are created lazily on their first show and reused afterwards.
            if (marker.Badge == null) marker.Badge = MarkerBadge.Create(this, root, marker, art);
            marker.Badge.Show(state, local, bearing);
        }

        private static void HideMarker(MarkerTarget marker)
        {
            if (marker.Badge != null && marker.Badge.gameObject.activeSelf) marker.Badge.gameObject.SetActive(false);
        }

        internal void Focus(MarkerTarget marker)
        {
            // Repeats the visibility and group checks because a badge click can arrive outside
            // this frame's checks; the camera only moves for markers whose state is Available.
            if (CanShow() && groups.Enabled(marker.Group) && marker.Read() == MarkerState.Available) GameCamera.Instance.SetPosition(marker.Position);
        }

        internal void Hover(MarkerBadge badge)
        {
            if (hovered != null && hovered != badge) hovered.SetHover(false);
            hovered = badge;
            hovered.SetHover(true);
            // Resetting to Hidden forces the tooltip text to be rebuilt on the next frame unless
            // the new badge's state is itself Hidden.
            tooltipState = MarkerState.Hidden;
        }

        internal void EndHover(MarkerBadge badge)
        {
            // Ignores a late end-hover from a badge that is no longer the hovered one.
            if (hovered != badge) return;
            badge.SetHover(false);
            hovered = null;
            if (tooltip != null) tooltip.gameObject.SetActive(false);
        }

        private void DrawTooltip(MarkerBounds frame, float scale)
        {
            if (hovered == null) return;
            // Hover ends as soon as a gamepad is in use.
            if (GamepadManager.Instance != null && GamepadManager.Instance.IsGamepadInUse())
            {
                EndHover(hovered);
                return;
            }
            if (tooltip == null)
            {
                if (TooltipManager.Instance == null) return;
                // The tooltip is built once, copying the font and sprite asset of the game's own
                // tooltip text; until that text exists, nothing is drawn.
                TextMeshProUGUI native = TooltipText(TooltipManager.Instance);
                if (native == null || native.font == null) return;
                Image panel = new GameObject("Scout's Map tooltip", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
                panel.transform.SetParent(root, false);
                panel.sprite = art.Panel;
                panel.type = Image.Type.Sliced;
                panel.pixelsPerUnitMultiplier = 2f;
                panel.color = new Color32(0xE8, 0xD8, 0xBF, 0xFF);
                panel.raycastTarget = false;
                tooltip = panel.rectTransform;
                tooltipLabel = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
                tooltipLabel.transform.SetParent(tooltip, false);
                tooltipLabel.font = native.font;
                tooltipLabel.spriteAsset = native.spriteAsset;
                tooltipLabel.fontSize = 17f;
                tooltipLabel.color = new Color32(0xFF, 0xF3, 0xD5, 0xFF);
                tooltipLabel.alignment = TextAlignmentOptions.MidlineLeft;
                tooltipLabel.raycastTarget = false;
                tooltipLabel.rectTransform.anchorMin = Vector2.zero;
                tooltipLabel.rectTransform.anchorMax = Vector2.one;
                tooltipLabel.rectTransform.offsetMin = new Vector2(10f, 6f);
                tooltipLabel.rectTransform.offsetMax = new Vector2(-10f, -6f);
                tooltipState = MarkerState.Hidden;
            }
            // Width limit in local units: 264, or the frame width minus 68, whichever is less. A
            // 1920 px frame at scale 2 gives min(264, 892) = 264; a 200 px frame at scale 2 gives
            // 32, below 70, so the tooltip is hidden.
            float maximumWidth = Mathf.Min(264f, (frame.Right - frame.Left) / scale - 68f);
            if (maximumWidth < 70f) { tooltip.gameObject.SetActive(false); return; }
            // Text and size are rebuilt when the state or width limit changes, and otherwise every
            // 0.25 s so changing details stay current.
            if (hovered.State != tooltipState || !Mathf.Approximately(tooltipWidth, maximumWidth) || Time.unscaledTime >= tooltipRefreshAt)
            {
                tooltipState = hovered.State;
                tooltipWidth = maximumWidth;
                tooltipRefreshAt = Time.unscaledTime + 0.25f;
                (string name, string detail) = hovered.Target.GetTooltip(tooltipState);
                tooltipLabel.text = detail == null ? name : $"{name}\n<size=15><color=#FFD994>{detail}</color></size>";
                float width = Mathf.Clamp(tooltipLabel.GetPreferredValues().x + 1f, 70f, maximumWidth);
                float height = tooltipLabel.GetPreferredValues(tooltipLabel.text, width, 0f).y;
                // The added 20 and 12 match the label's 10 and 6 unit insets on each side.
                tooltip.sizeDelta = new Vector2(width + 20f, height + 12f);
            }
            Vector2 anchor = RectTransformUtility.WorldToScreenPoint(uiCamera, hovered.Rect.position);
            // The size is multiplied by scale to get pixels, and placement avoids points already
            // reserved by badges; if no spot fits, the tooltip is hidden.
            if (!MarkerLayout.TryPlaceTooltip(frame, new MarkerPoint(anchor.x, anchor.y), tooltip.sizeDelta.x * scale, tooltip.sizeDelta.y * scale, scale, occupied, out MarkerPoint point)) { tooltip.gameObject.SetActive(false); return; }
            RectTransformUtility.ScreenPointToLocalPointInRectangle(root, new Vector2(point.X, point.Y), uiCamera, out Vector2 local);
            tooltip.anchoredPosition = local;
            // Moving the tooltip to the last sibling draws it above every badge under the root.
            tooltip.SetAsLastSibling();
            if (!tooltip.gameObject.activeSelf) tooltip.gameObject.SetActive(true);
        }

        private bool BadgeAt(Vector2 screen)
        {
            EventSystem eventSystem = EventSystem.current;
            if (root == null || !root.gameObject.activeInHierarchy || eventSystem == null || !CanShow()) return false;
            PointerEventData pointer = new PointerEventData(eventSystem) { position = screen };
            hits.Clear();
            eventSystem.RaycastAll(pointer, hits);
            // RaycastAll returns hits sorted front to back, so this is true only when the
            // frontmost UI element under the point is one of this plugin's badges.
            return hits.Count > 0 && hits[0].gameObject.TryGetComponent(out MarkerBadge _);
        }
    }
}
