/*
 * Draws clickable badges for tracked map sites on the world UI canvas each frame, and keeps mouse
 * clicks and drags that start on a badge from reaching the game. LateUpdate checks that markers
 * may be shown and binds a root rectangle next to the game's marker container. It rescans targets
 * every quarter second, then places each marker above its sprite or, if it cannot fit there,
 * queues it for an edge arrow drawn afterwards. Regular badges, edge badges and the hover tooltip
 * share one occupied list, so each placement avoids the ones made before it. Harmony patches add
 * event markers to the same discovered and markers collections and block game input on badges.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ScoutsMap
{
  /// <summary>
  /// An execution order of 100 makes LateUpdate run after scripts at the default order, so camera
  /// and canvas positions for the frame are already settled when badges are placed.
  /// </summary>
  [BepInPlugin(Id, "Scout's Map", "0.6.3")]
  [DefaultExecutionOrder(100)]
  public sealed class Plugin : BaseUnityPlugin
  {
    private const string Id = "calsatro.scoutsmap";
    /// <summary>
    /// Reads the game's private markerContainer canvas group, which BindFrame uses as the host
    /// whose rectangle and fade the badges follow.
    /// </summary>
    private static readonly AccessTools.FieldRef<UIManager, CanvasGroup> MarkerContainer =
      AccessTools.FieldRefAccess<UIManager, CanvasGroup>("markerContainer");
    /// <summary>
    /// The tooltip manager's label is read only to borrow its font and sprite asset for this
    /// overlay's tooltip.
    /// </summary>
    private static readonly AccessTools.FieldRef<TooltipManager, TextMeshProUGUI> TooltipText =
      AccessTools.FieldRefAccess<TooltipManager, TextMeshProUGUI>("text");
    /// <summary>
    /// Whether this input action is held is passed to both the group and display filters, and is
    /// read again when a badge is clicked.
    /// </summary>
    private const string DetailsAction = "Game/WorkerMenu";
    /// <summary>
    /// Set only after patching succeeds and cleared in OnDestroy; every patch returns early while
    /// this is null.
    /// </summary>
    private static Plugin instance;
    /// <summary>
    /// Gives the draw order, and earlier entries claim screen space first. Expired entries are
    /// removed while LateUpdate walks the list.
    /// </summary>
    private readonly List<MarkerTarget> markers = new List<MarkerTarget>();
    /// <summary>
    /// Keyed by instance id so one game object is tracked once; Track uses Add, which throws on a
    /// duplicate key, so callers check ContainsKey first.
    /// </summary>
    private readonly Dictionary<int, MarkerTarget> discovered = new Dictionary<int, MarkerTarget>();
    private readonly CalendarShortcutBounds calendarShortcut = new CalendarShortcutBounds();
    /// <summary>
    /// Rebuilt every frame from native indicator bounds plus the calendar shortcut; badges and the
    /// tooltip are kept out of these areas.
    /// </summary>
    private readonly List<MarkerBounds> reservedAreas = new List<MarkerBounds>();
    /// <summary>
    /// Cleared every frame, then filled by regular badges, then edge badges, then checked by the
    /// tooltip, so this order decides who wins space.
    /// </summary>
    private readonly List<MarkerPoint> occupied = new List<MarkerPoint>();
    /// <summary>
    /// Caches sprite bounds for GetVisualTop; it is cleared whenever BindFrame rebuilds the root.
    /// </summary>
    private readonly Dictionary<Sprite, Bounds> spriteMeshBounds = new Dictionary<Sprite, Bounds>();
    /// <summary>
    /// The screen slot holds the projection of the marker's Position, not of its visual top.
    /// </summary>
    private readonly List<(MarkerTarget marker, MarkerState state, Vector3 screen)> edgeMarkers =
      new List<(MarkerTarget marker, MarkerState state, Vector3 screen)>();
    /// <summary>
    /// Reused buffer for GetWorldCorners, so no array is allocated per frame.
    /// </summary>
    private readonly Vector3[] corners = new Vector3[4];
    private readonly List<RaycastResult> hits = new List<RaycastResult>();
    private Harmony harmony;
    private MarkerArt art;
    private RectTransform root;
    private CanvasGroup host;
    private Camera uiCamera;
    /// <summary>
    /// Unscaled time of the next target rescan; zero forces a rescan on the next frame.
    /// </summary>
    private float rescanAt;
    private MarkerGroups groups;
    private MarkerDisplay display;
    private NativeIndicators nativeIndicators;
    /// <summary>
    /// Set on every rebind so the costly scene-wide search runs once per new host.
    /// </summary>
    private bool scanSceneSites;
    private MarkerBadge hovered;
    /// <summary>
    /// Setting this to Hidden makes DrawTooltip rebuild its text on the next frame.
    /// </summary>
    private MarkerState tooltipState;
    private float tooltipWidth;
    private float tooltipRefreshAt;
    private RectTransform tooltip;
    private TextMeshProUGUI tooltipLabel;
    private void Awake()
    {
      string version = Application.version;
      // A version string that does not parse also triggers the warning; startup continues either
      // way.
      if (!Version.TryParse(version, out Version gameVersion) || gameVersion > new Version("0.8.071"))
        Logger.LogWarning($"Super Fantasy Kingdom {version} is untested for this mod. Last tested on 0.8.071. If you encounter an issue while playing with this mod, report it at https://github.com/CALSATRO-Super-Fantasy-Kingdom/scouts-map/issues");
      // Created before the try block so the catch can undo any patches already applied.
      harmony = new Harmony(Id);
      try
      {
        groups = new MarkerGroups(Config);
        display = new MarkerDisplay(Config);
        // Catalog restrictions must be known before patching game classes.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(EncounterTargets).TypeHandle);
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(WorldSites).TypeHandle);
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(NativeIndicators).TypeHandle);
        nativeIndicators = new NativeIndicators();
        art = new MarkerArt();
        // Applies every HarmonyPatch class in the assembly, including the nested patch classes at
        // the end of this class.
        harmony.PatchAll(typeof(Plugin).Assembly);
        // Assigned only after patching, so patches invoked during startup stay inert until the
        // plugin is complete.
        instance = this;
        Logger.LogInfo("Scout's Map ready.");
      }
      catch (Exception error)
      {
        // On failure, partial patches and art are released and the component is disabled, so
        // LateUpdate never runs with half-built state.
        harmony.UnpatchSelf();
        art?.Dispose();
        art = null;
        enabled = false;
        Logger.LogError($"Scout's Map could not start: {error}");
      }
    }

    /// <summary>
    /// Passing false to every marker hands the game's own marker images back before the root and
    /// art go away.
    /// </summary>
    private void OnDestroy()
    {
      instance = null;
      harmony?.UnpatchSelf();
      foreach (MarkerTarget marker in markers)
        marker.ReplaceNativeImage(false);
      if (root != null)
        Destroy(root.gameObject);
      art?.Dispose();
    }

    /// <summary>
    /// Markers show only during active, non-cutscene play with the world UI interactable and the
    /// camera at rest; a forced pause is allowed only in road mode.
    /// </summary>
    private static bool CanShow()
    {
      GameManager game = GameManager.Instance;
      UIManager ui = UIManager.Instance;
      GameCamera camera = GameCamera.Instance;
      return game != null && game.IsGameRunning() && !game.IsGameOver() && ui != null && !ui.IsHiddenByUser() && ui.IsWorldInteractable() && (!game.IsForcedPause() || ui.IsInRoadMode()) && !ui.DisplayAnyControlsEnabled() && camera != null && !camera.IsCutscene() && !camera.IsMoving() && !DialogueManager.Instance.IsInDialogue();
    }

    /// <summary>
    /// Any missing link in the chain (no gamepad manager, player input or action) counts as not
    /// held.
    /// </summary>
    private static bool IsDetailsHeld()
    {
      GamepadManager gamepad = GamepadManager.Instance;
      return gamepad != null && gamepad.GetPlayerInput()?.actions?.FindAction(DetailsAction, false)?.IsPressed() == true;
    }

    /// <summary>
    /// Hides the root whenever showing is not allowed or no host can be bound, and otherwise
    /// redraws every marker, then edge arrows, then the tooltip.
    /// </summary>
    private void LateUpdate()
    {
      if (!CanShow() || !BindFrame())
      {
        if (root != null && root.gameObject.activeSelf)
          root.gameObject.SetActive(false);
        return;
      }
      // Unscaled time keeps rescans going while the game's time scale is paused.
      if (Time.unscaledTime >= rescanAt)
      {
        RefreshTargets();
        calendarShortcut.Refresh();
        rescanAt = Time.unscaledTime + 0.25f;
      }
      if (!root.gameObject.activeSelf)
        root.gameObject.SetActive(true);
      Camera camera = GameCamera.Instance.GetCamera();
      if (camera == null)
        return;
      MarkerBounds frame = GetFrame();
      // The map can be scaled and the camera measured away from the scene center.
      Vector2 frameCenter = RectTransformUtility.WorldToScreenPoint(uiCamera, root.position);
      // uiSize is screen pixels per canvas unit; for example, a canvas at scale 2 gives 2, and
      // with a BadgeScale of 1.5 the badge's screen scale, badgeScale, becomes 3.
      float uiSize = (RectTransformUtility.WorldToScreenPoint(uiCamera, root.TransformPoint(Vector3.right)) - frameCenter).magnitude;
      // A zero or negative size means the canvas is collapsed, so nothing can be placed.
      if (uiSize <= 0f)
        return;
      float sizeMultiplier = display.BadgeScale;
      float badgeScale = uiSize * sizeMultiplier;
      nativeIndicators.Project(camera);
      reservedAreas.Clear();
      reservedAreas.AddRange(nativeIndicators.ScreenBounds);
      calendarShortcut.AddTo(reservedAreas);
      occupied.Clear();
      edgeMarkers.Clear();
      bool detailsHeld = IsDetailsHeld();
      // Removing an expired entry steps i back so the entry that slides into its slot is not
      // skipped.
      for (int i = 0; i < markers.Count; i++)
      {
        MarkerTarget marker = markers[i];
        if (marker.Expired)
        {
          if (marker.Badge != null)
            Destroy(marker.Badge.gameObject);
          discovered.Remove(marker.InstanceId);
          markers.RemoveAt(i);
          i--;
        }
        else
          DrawMarker(marker, frame, camera, badgeScale, sizeMultiplier, detailsHeld);
      }
      // Edge arrows run after all regular badges so they take only the space left over; the
      // tooltip comes last.
      DrawEdgeMarkers(frame, badgeScale, sizeMultiplier);
      DrawTooltip(frame, uiSize, badgeScale);
    }

    /// <summary>
    /// Returns true without work while the same host stays bound; a new host tears down the old
    /// root and resets all per-host caches.
    /// </summary>
    private bool BindFrame()
    {
      CanvasGroup source = MarkerContainer(UIManager.Instance);
      // An inactive container means the game is not showing world markers, so the overlay is
      // hidden as well.
      if (source == null || !source.gameObject.activeInHierarchy)
        return false;
      if (root != null && host == source)
        return true;
      // Use the world UI canvas without reparenting its compass children.
      Canvas canvas = source.GetComponentInParent<Canvas>();
      if (canvas == null || canvas.GetComponent<GraphicRaycaster>() == null)
        return false;
      if (root != null)
        Destroy(root.gameObject);
      host = source;
      // Screen space overlay canvases need a null camera for RectTransformUtility conversions.
      uiCamera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
      root = new GameObject("Scout's Map", typeof(RectTransform)).GetComponent<RectTransform>();
      root.SetParent(host.transform.parent, false);
      // The sibling slot right after the host makes badges draw on top of the game's markers.
      root.SetSiblingIndex(host.transform.GetSiblingIndex() + 1);
      root.anchorMin = Vector2.zero;
      root.anchorMax = Vector2.one;
      root.offsetMin = root.offsetMax = Vector2.zero;
      // Forces an immediate target rescan and a new scene scan for the new host.
      rescanAt = 0f;
      scanSceneSites = true;
      spriteMeshBounds.Clear();
      nativeIndicators.Clear();
      return true;
    }

    /// <summary>
    /// Returns the screen rectangle where the host and the safe area overlap; for example, a host
    /// spanning 0 to 1920 with a safe area ending at 1880 gives a right edge of 1880.
    /// </summary>
    private MarkerBounds GetFrame()
    {
      ((RectTransform)host.transform).GetWorldCorners(corners);
      Vector2 bottomLeft = RectTransformUtility.WorldToScreenPoint(uiCamera, corners[0]);
      Vector2 topRight = RectTransformUtility.WorldToScreenPoint(uiCamera, corners[2]);
      Rect safeArea = Screen.safeArea;
      return new MarkerBounds(
        Mathf.Max(safeArea.xMin, bottomLeft.x),
        Mathf.Max(safeArea.yMin, bottomLeft.y),
        Mathf.Min(safeArea.xMax, topRight.x),
        Mathf.Min(safeArea.yMax, topRight.y));
    }

    private void RefreshTargets()
    {
      // Keep neighbouring tiles visible immediately after world setup starts.
      if (RoadBuilder.Instance != null)
        foreach (Transform road in UIManager.Instance.GetRoadButtons())
          if (road.TryGetComponent(out UIArrowRoad roadButton) && !discovered.ContainsKey(roadButton.GetInstanceID()))
            Track(MarkerTarget.ForRoad(roadButton, RoadBuilder.Instance));
      // Generated world sites must not prevent scene sites on later returns.
      if (WorldManager.Instance != null)
      {
        foreach (BuildingWorld building in WorldManager.Instance.GetBuildingsWorld())
          TrackSite(building);
        TrackSite(WorldManager.Instance.GetWorldHero());
      }
      if (DepositManager.Instance != null)
        foreach (RepairableBuilding repairable in DepositManager.Instance.GetRepairableBuildings())
          TrackSite(repairable);
      if (scanSceneSites)
      {
        scanSceneSites = false;
        nativeIndicators.TrackOtherSceneIndicators();
        // The true argument includes inactive objects, so sites that are still disabled are
        // tracked too.
        foreach (BuildingBoard board in FindObjectsOfType<BuildingBoard>(true)) TrackSite(board);
        foreach (UnitQuest quest in FindObjectsOfType<UnitQuest>(true)) TrackSite(quest);
        foreach (BuildingSpotWorld spot in FindObjectsOfType<BuildingSpotWorld>(true)) TrackSite(spot);
        foreach (RepairableBuilding repairable in FindObjectsOfType<RepairableBuilding>(true)) TrackSite(repairable);
        foreach (BuildingCloudColor cloud in FindObjectsOfType<BuildingCloudColor>(true)) TrackSite(cloud);
      }
    }

    /// <summary>
    /// Native indicators are told about every site on each rescan, even ones already in discovered.
    /// </summary>
    private void TrackSite(ClickableSprite target)
    {
      if (target == null)
        return;
      nativeIndicators.TrackSite(target);
      if (discovered.ContainsKey(target.GetInstanceID()))
        return;
      Track(MarkerTarget.ForSite(target));
    }

    /// <summary>
    /// Factory methods may return null, and such targets are skipped.
    /// </summary>
    private void Track(MarkerTarget target)
    {
      if (target == null)
        return;
      discovered.Add(target.InstanceId, target);
      // Low-priority event markers stay last, so sites tracked later go ahead of them.
      int lowPriority = markers.FindIndex(ClaimsSpaceLast);
      markers.Insert(lowPriority < 0 ? markers.Count : lowPriority, target);
    }

    /// <summary>
    /// Apple, Rare and Salvage markers lose overlap conflicts to every other kind.
    /// </summary>
    private static bool ClaimsSpaceLast(MarkerTarget target) =>
      target.Kind == MarkerIcon.Apple || target.Kind == MarkerIcon.Rare || target.Kind == MarkerIcon.Salvage;

    /// <summary>
    /// A marker passes group, state, depth and placement filters in turn; each rejection hides the
    /// badge and picks whether the game's native image stays replaced.
    /// </summary>
    private void DrawMarker(MarkerTarget marker, MarkerBounds frame, Camera camera, float badgeScale,
      float sizeMultiplier, bool detailsHeld)
    {
      if (!groups.Enabled(marker, detailsHeld))
      {
        HideMarker(marker, false);
        return;
      }
      // When a marker relies on the game's native marker and the host group has faded out, the
      // marker is treated as Hidden without reading its state.
      MarkerState state = marker.NeedsNativeMarker && host.alpha <= 0.01f ? MarkerState.Hidden : marker.Read();
      if (!display.ShowsState(state))
      {
        HideMarker(marker, state == MarkerState.Hidden && marker.NeedsNativeMarker);
        return;
      }
      Vector3 screen = camera.WorldToScreenPoint(marker.Position);
      // A zero or negative z means the point is behind the camera, so no sensible screen position
      // exists.
      if (screen.z <= 0f)
      {
        HideMarker(marker, true);
        return;
      }
      Vector3 visual = camera.WorldToScreenPoint(marker.GetVisualTop(spriteMeshBounds));
      MarkerPoint point = default;
      // A marker counts as on screen only if its base or top projects inside the camera and a
      // badge fits above the top within the frame.
      bool visible =
        (camera.pixelRect.Contains(screen) || camera.pixelRect.Contains(visual)) &&
        MarkerLayout.TryPlaceAbove(frame, new(visual.x, visual.y), badgeScale, out point);
      // The first argument is true for edge placement, letting the display setting allow or forbid
      // arrows separately from regular badges.
      if (!display.ShowsPlacement(!visible, detailsHeld))
      {
        HideMarker(marker, false);
        return;
      }
      if (!visible)
      {
        edgeMarkers.Add((marker, state, screen));
        return;
      }
      // Moves the badge out of reserved areas where possible; if it cannot, the badge is hidden.
      if (!MarkerLayout.TryKeepClear(frame, point, badgeScale, reservedAreas, out MarkerPoint adjusted))
      {
        HideMarker(marker, false);
        return;
      }
      // Claims the final spot in occupied; the offset passed on points from the badge to the
      // sprite's projected top.
      if (MarkerLayout.TryReserve(adjusted, badgeScale, occupied))
        ShowMarker(marker, state, adjusted, new Vector2(visual.x - adjusted.X, visual.y - adjusted.Y),
          false, sizeMultiplier);
      else
      {
        HideMarker(marker, true);
      }
    }

    /// <summary>
    /// A limit of zero or less shows every edge marker; otherwise only the first limit markers
    /// after sorting get arrows.
    /// </summary>
    private void DrawEdgeMarkers(MarkerBounds frame, float badgeScale, float sizeMultiplier)
    {
      int limit = display.EdgeArrowLimit;
      Vector2 center = new(Screen.width / 2f, Screen.height / 2f);
      if (limit > 0 && edgeMarkers.Count > limit)
        edgeMarkers.Sort((left, right) =>
        {
          // Priority combines Available state and squared distance from the screen center; ties
          // fall back to instance id so the order does not flicker between frames.
          int order = MarkerLayout.CompareEdgePriority(
            left.state == MarkerState.Available, ((Vector2)left.screen - center).sqrMagnitude,
            right.state == MarkerState.Available, ((Vector2)right.screen - center).sqrMagnitude);
          return order == 0 ? left.marker.InstanceId.CompareTo(right.marker.InstanceId) : order;
        });
      int shown = 0;
      foreach ((MarkerTarget marker, MarkerState state, Vector3 screen) in edgeMarkers)
      {
        if (limit > 0 && shown >= limit)
        {
          HideMarker(marker, false);
          continue;
        }
        // Edge spots are searched from the target's screen point toward the center and must avoid
        // both occupied and reserved areas.
        if (MarkerLayout.TryPlaceEdge(frame, screen.x, screen.y, center.x, center.y, badgeScale, occupied,
          out MarkerPoint point, reservedAreas))
        {
          // The offset from the badge to the target's projected point is passed as the bearing.
          ShowMarker(marker, state, point, (Vector2)screen - new Vector2(point.X, point.Y), true, sizeMultiplier);
          shown++;
        }
        else
          HideMarker(marker, true);
      }
    }

    /// <summary>
    /// The badge is created on first show and reused afterwards; the native image is always
    /// replaced while a badge is visible.
    /// </summary>
    private void ShowMarker(MarkerTarget marker, MarkerState state, MarkerPoint point, Vector2 bearing,
      bool isEdge, float sizeMultiplier)
    {
      marker.ReplaceNativeImage(true);
      Vector2 position = new(point.X, point.Y);
      RectTransformUtility.ScreenPointToLocalPointInRectangle(root, position, uiCamera,
        out Vector2 anchored);
      // Badges are parented to root, so they are destroyed with it when BindFrame rebinds.
      if (marker.Badge == null)
        marker.Badge = MarkerBadge.Create(this, root, marker, art);
      marker.Badge.Show(state, anchored, bearing, groups.UseStarIcon(marker), isEdge, sizeMultiplier);
    }

    private static void HideMarker(MarkerTarget marker, bool replaceNative)
    {
      marker.ReplaceNativeImage(replaceNative);
      if (marker.Badge != null && marker.Badge.gameObject.activeSelf)
        marker.Badge.gameObject.SetActive(false);
    }

    /// <summary>
    /// Every condition is checked again at click time, because state may have changed since the
    /// badge was last drawn; only Available targets move the camera.
    /// </summary>
    internal void Focus(MarkerBadge badge)
    {
      bool detailsHeld = IsDetailsHeld();
      MarkerTarget target = badge.Target;
      if (!CanShow() || !badge.isActiveAndEnabled || !display.ShowsPlacement(badge.IsEdge, detailsHeld) ||
        !groups.Enabled(target, detailsHeld) || target.Read() != MarkerState.Available)
        return;
      GameCamera.Instance.SetPosition(target.Position);
    }

    /// <summary>
    /// A new hover ends the previous badge's hover, and the state reset makes the tooltip rebuild
    /// its text.
    /// </summary>
    internal void Hover(MarkerBadge badge)
    {
      if (hovered != null && hovered != badge)
        hovered.SetHover(false);
      hovered = badge;
      hovered.SetHover(true);
      tooltipState = MarkerState.Hidden;
    }

    /// <summary>
    /// An end-hover from a badge that is no longer the hovered one is ignored, so late events
    /// cannot close the current tooltip.
    /// </summary>
    internal void EndHover(MarkerBadge badge)
    {
      if (hovered != badge)
        return;
      badge.SetHover(false);
      hovered = null;
      if (tooltip != null)
        tooltip.gameObject.SetActive(false);
    }

    /// <summary>
    /// Using a gamepad cancels any mouse hover. The tooltip objects are built lazily once the
    /// game's tooltip font is available.
    /// </summary>
    private void DrawTooltip(MarkerBounds frame, float scale, float badgeScale)
    {
      if (hovered == null)
        return;
      if (GamepadManager.Instance != null && GamepadManager.Instance.IsGamepadInUse())
      {
        EndHover(hovered);
        return;
      }
      if (tooltip == null)
      {
        if (TooltipManager.Instance == null)
          return;
        TextMeshProUGUI source = TooltipText(TooltipManager.Instance);
        if (source == null || source.font == null)
          return;
        Image background = new GameObject("Scout's Map tooltip", typeof(RectTransform), typeof(Image))
          .GetComponent<Image>();
        background.transform.SetParent(root, false);
        background.sprite = art.Panel;
        background.type = Image.Type.Sliced;
        background.pixelsPerUnitMultiplier = 2f;
        background.color = new Color32(0xE8, 0xD8, 0xBF, 0xFF);
        background.raycastTarget = false;
        tooltip = background.rectTransform;
        tooltipLabel = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        tooltipLabel.transform.SetParent(tooltip, false);
        tooltipLabel.font = source.font;
        tooltipLabel.spriteAsset = source.spriteAsset;
        tooltipLabel.fontSize = 17;
        tooltipLabel.color = new Color32(0xFF, 0xF3, 0xD5, 0xFF);
        tooltipLabel.alignment = TextAlignmentOptions.CaplineLeft;
        tooltipLabel.raycastTarget = false;
        tooltipLabel.rectTransform.anchorMin = Vector2.zero;
        tooltipLabel.rectTransform.anchorMax = Vector2.one;
        tooltipLabel.rectTransform.offsetMin = new(10f, 6f);
        tooltipLabel.rectTransform.offsetMax = new(-10f, -6f);
        tooltipState = MarkerState.Hidden;
      }
      // Width in canvas units is the frame width over scale, minus 68, capped at 264; for example,
      // a 1920 pixel frame at scale 2 gives 892, capped to 264, and a 276 pixel frame gives
      // exactly 70.
      float frameWidth = Mathf.Min(264f, (frame.Right - frame.Left) / scale - 68f);
      if (frameWidth < 70f)
      {
        tooltip.gameObject.SetActive(false);
        return;
      }
      // Text and size are rebuilt on a state or width change and at least every quarter second, so
      // tooltip text that changes over time stays current.
      if (hovered.State != tooltipState || !Mathf.Approximately(tooltipWidth, frameWidth) ||
        Time.unscaledTime >= tooltipRefreshAt)
      {
        tooltipState = hovered.State;
        tooltipWidth = frameWidth;
        tooltipRefreshAt = Time.unscaledTime + 0.25f;
        (string primary, string secondary) = hovered.Target.GetTooltip(tooltipState);
        tooltipLabel.text = secondary == null
          ? primary
          : $"{primary}\n<size=15><color=#FFD994>{secondary}</color></size>";
        // The width is clamped between 70 and the frame width, and the height is measured at that
        // width so wrapped lines are counted.
        float textWidth = Mathf.Clamp(tooltipLabel.GetPreferredValues().x + 1f, 70f, frameWidth);
        float height = tooltipLabel.GetPreferredValues(tooltipLabel.text, textWidth, 0f).y;
        // The added 20 and 12 match the label's 10 and 6 unit insets on each side.
        tooltip.sizeDelta = new Vector2(textWidth + 20f, height + 12f);
      }
      Vector2 anchor = RectTransformUtility.WorldToScreenPoint(uiCamera, hovered.Rect.position);
      // Sizes are multiplied by scale to turn canvas units into screen pixels before placement
      // against the frame.
      if (!MarkerLayout.TryPlaceTooltip(frame, new(anchor.x, anchor.y), tooltip.sizeDelta.x * scale,
        tooltip.sizeDelta.y * scale, badgeScale, occupied, out MarkerPoint point, reservedAreas))
      {
        tooltip.gameObject.SetActive(false);
        return;
      }
      RectTransformUtility.ScreenPointToLocalPointInRectangle(root, new(point.X, point.Y), uiCamera, out Vector2 position);
      tooltip.anchoredPosition = position;
      // Moving the tooltip to the last sibling draws it above every badge.
      tooltip.SetAsLastSibling();
      if (!tooltip.gameObject.activeSelf)
        tooltip.gameObject.SetActive(true);
    }

    internal bool ReservedAreaAt(Vector2 screen)
    {
      GameCamera gameCamera = GameCamera.Instance;
      // With no game camera, a null camera is passed to the native indicator check.
      return calendarShortcut.Contains(screen) || nativeIndicators.Contains(gameCamera != null ? gameCamera.GetCamera() : null, screen);
    }

    /// <summary>
    /// Only the topmost UI raycast hit counts, so a badge covered by other UI does not block the
    /// game click.
    /// </summary>
    private bool BadgeAt(Vector2 screen)
    {
      EventSystem eventSystem = EventSystem.current;
      if (root == null || !root.gameObject.activeInHierarchy || eventSystem == null || !CanShow())
        return false;
      PointerEventData data = new(eventSystem) { position = screen };
      hits.Clear();
      eventSystem.RaycastAll(data, hits);
      return hits.Count > 0 && hits[0].gameObject.TryGetComponent(out MarkerBadge _);
    }

    // Marker discovery happens while the newly generated sites enable Sprite Renderers.
    [HarmonyPatch(typeof(UIMarker), nameof(UIMarker.Init), typeof(GameObject), typeof(Sprite))]
    private static class NativeEventMarker
    {
      /// <summary>
      /// Only markers created without an icon and with a private image are handled. Apple, Rare and
      /// Salvage targets are appended, and other kinds go to the front so they claim space first.
      /// </summary>
      private static void Postfix(UIMarker __instance, GameObject o, Sprite icon, Image ___image)
      {
        if (instance == null || o == null || icon != null || ___image == null)
          return;
        MarkerTarget target = MarkerTarget.ForEvent(o);
        if (target == null)
          return;
        instance.nativeIndicators.TrackSite(target.Clickable);
        // An object that is already tracked only gets the native marker attached, so it is never
        // added to the lists twice.
        if (instance.discovered.TryGetValue(target.InstanceId, out MarkerTarget existing))
          existing.AttachNativeMarker(__instance, ___image);
        else
        {
          target.AttachNativeMarker(__instance, ___image);
          instance.discovered.Add(target.InstanceId, target);
          if (ClaimsSpaceLast(target))
            instance.markers.Add(target);
          else
            instance.markers.Insert(0, target);
        }
      }
    }

    // Mouse clicks on a badge must not reach the game's click handler.
    [HarmonyPatch(typeof(GameInputManager), nameof(GameInputManager.GameClick), typeof(InputAction.CallbackContext))]
    private static class MouseSpellClick
    {
      /// <summary>
      /// Only performed, non-virtual mouse clicks are checked; returning false skips the game's
      /// click when the pointer is over a badge.
      /// </summary>
      private static bool Prefix(InputAction.CallbackContext context)
      {
        if (instance == null || !context.performed || context.control?.device is not Mouse mouse ||
          (VirtualInputManager.Instance != null && VirtualInputManager.Instance.IsVirtualInput(context)))
          return true;
        return !instance.BadgeAt(mouse.position.ReadValue());
      }
    }

    [HarmonyPatch(typeof(GameCamera), "Update")]
    private static class CameraDrag
    {
      private static bool Prefix(GameCamera __instance, ref Vector3 ___m_DragOrigin)
      {
        // Focusing a badge must not continue as a world drag.
        if (instance == null || __instance.IsMoving() || !Input.GetMouseButtonDown(0) ||
          !instance.BadgeAt(Input.mousePosition))
          return true;
        // Resetting the drag origin and skipping this frame's Update keeps a badge click from
        // starting a world drag.
        ___m_DragOrigin = Vector3.zero;
        return false;
      }
    }
  }
}
