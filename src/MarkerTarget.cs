using System.Collections.Generic;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Tilemaps;
using UnityEngine.UI;

namespace ScoutsMap;

// One inspectable world target plus the state needed to draw its marker.
internal sealed class MarkerTarget
{
    /// <summary>
    /// Private game fields are reached by name, so each name must match the game's field exactly. A
    /// renamed field makes these lookups fail when the class is first used, not at the call site.
    /// </summary>
    private static readonly AccessTools.FieldRef<UIArrowRoad, string> RoadId = AccessTools.FieldRefAccess<UIArrowRoad, string>("m_RoadIdentifier");
    private static readonly AccessTools.FieldRef<UIArrowRoad, LocalizedString> TooLate = AccessTools.FieldRefAccess<UIArrowRoad, LocalizedString>("stringTooLate");
    private static readonly AccessTools.FieldRef<UIArrowRoad, LocalizedString> NeedGlory = AccessTools.FieldRefAccess<UIArrowRoad, LocalizedString>("stringNotEnoughGlory");
    private static readonly AccessTools.FieldRef<UIArrowRoad, LocalizedString> NeedLevel = AccessTools.FieldRefAccess<UIArrowRoad, LocalizedString>("stringNotEnoughKingdomLevel");
    private static readonly AccessTools.FieldRef<UIArrowRoad, LocalizedString> NeedStars = AccessTools.FieldRefAccess<UIArrowRoad, LocalizedString>("stringNotEnoughStars");
    private static readonly AccessTools.FieldRef<BuildingShop, int> ShopSetup = AccessTools.FieldRefAccess<BuildingShop, int>("daysToSetup");
    private static readonly AccessTools.FieldRef<BuildingObjectShop, int> ObjectShopSetup = AccessTools.FieldRefAccess<BuildingObjectShop, int>("daysToSetup");
    private static readonly AccessTools.FieldRef<BuildingGuildOld, int> GuildSetup = AccessTools.FieldRefAccess<BuildingGuildOld, int>("daysToSetup");
    private static readonly AccessTools.FieldRef<BuildingShop, SpriteRenderer> ShopCountdown = AccessTools.FieldRefAccess<BuildingShop, SpriteRenderer>("daysUntilWork");
    private static readonly AccessTools.FieldRef<BuildingObjectShop, SpriteRenderer> ObjectShopCountdown = AccessTools.FieldRefAccess<BuildingObjectShop, SpriteRenderer>("daysUntilWork");
    private static readonly AccessTools.FieldRef<BuildingGuildOld, SpriteRenderer> GuildCountdown = AccessTools.FieldRefAccess<BuildingGuildOld, SpriteRenderer>("daysUntilWork");
    private static readonly AccessTools.FieldRef<BuildingShop, LocalizedString> ShopTitle = AccessTools.FieldRefAccess<BuildingShop, LocalizedString>("stringTitle");
    private static readonly AccessTools.FieldRef<BuildingObjectShop, LocalizedString> ObjectShopTitle = AccessTools.FieldRefAccess<BuildingObjectShop, LocalizedString>("stringTitle");
    private static readonly AccessTools.FieldRef<BuildingGuildOld, LocalizedString> GuildTitle = AccessTools.FieldRefAccess<BuildingGuildOld, LocalizedString>("stringTitle");
    private static readonly AccessTools.FieldRef<BuildingGuildOld, LocalizedString> GuildFull = AccessTools.FieldRefAccess<BuildingGuildOld, LocalizedString>("stringError");
    private static readonly AccessTools.FieldRef<ClickableSprite, BoxCollider2D> TargetCollider = AccessTools.FieldRefAccess<ClickableSprite, BoxCollider2D>("boxCollider2D");
    private static readonly AccessTools.FieldRef<ClickableSprite, SpriteRenderer> TargetSprite = AccessTools.FieldRefAccess<ClickableSprite, SpriteRenderer>("spriteRenderer");

    internal readonly ClickableSprite Clickable;
    private readonly ClickableSprite interaction;
    internal readonly MarkerIcon Kind;
    internal readonly int InstanceId;
    private readonly UIArrowRoad roadArrow;
    private UIMarker nativeMarker;
    private Image nativeImage;
    private bool originalImageEnabled;
    private readonly Road road;
    internal MarkerBadge Badge;
    /// <summary>
    /// A city takes priority over a pier. A plain road keeps the Road icon.
    /// </summary>
    internal MarkerIcon Icon => Kind == MarkerIcon.Road ? (road.city ? MarkerIcon.City : road.pier != null ? MarkerIcon.Water : Kind) : Kind;
    internal Vector3 Position => Clickable.transform.position;

    internal Vector3 GetVisualTop(Dictionary<Sprite, Bounds> spriteMeshBounds)
    {
        SpriteRenderer sprite = SpriteRenderer;
        if (sprite != null && sprite.enabled && sprite.gameObject.activeInHierarchy && sprite.sprite != null)
        {
            // Sliced and tiled sprites are drawn larger than their mesh, so only the renderer's
            // world bounds show their real size.
            if (sprite.drawMode != SpriteDrawMode.Simple) return TopCenter(sprite.bounds, Position.z);

            Sprite currentSprite = sprite.sprite;
            // Mesh vertices give a tighter box than the sprite rect. The box is computed once per
            // Sprite and cached by the caller, so every target sharing that sprite reuses it.
            if (!spriteMeshBounds.TryGetValue(currentSprite, out Bounds bounds))
            {
                Vector2[] vertices = currentSprite.vertices;
                // A sprite with no vertices falls back to its rect bounds, so the loop never reads
                // vertices[0] of an empty array.
                bounds = vertices.Length == 0 ? currentSprite.bounds : new Bounds(vertices[0], Vector3.zero);
                for (int i = 1; i < vertices.Length; i++) bounds.Encapsulate(vertices[i]);
                spriteMeshBounds.Add(currentSprite, bounds);
            }

            Vector3 top = bounds.center;
            // The cached box is unflipped, so its local centre is mirrored to match how the sprite
            // is drawn.
            if (sprite.flipX) top.x = -top.x;
            if (sprite.flipY) top.y = -top.y;
            Transform transform = sprite.transform;
            top = transform.TransformPoint(top);
            // Adds the vertical reach of both half-extents after rotation and scale, which gives
            // the top of the oriented box. Unrotated at scale 2 with extents.y 0.5, this adds 1.
            top.y += Mathf.Abs(transform.TransformVector(Vector3.right * bounds.extents.x).y) +
                Mathf.Abs(transform.TransformVector(Vector3.up * bounds.extents.y).y);
            // Only x and y move. The target's own depth is kept.
            top.z = Position.z;
            return top;
        }

        BoxCollider2D collider = TargetCollider(interaction);
        // With no visible sprite, the active collider's top is used, and failing that the target's
        // pivot.
        return collider != null && collider.isActiveAndEnabled ? TopCenter(collider.bounds, Position.z) : Position;
    }

    private static Vector3 TopCenter(Bounds bounds, float z) => new(bounds.center.x, bounds.max.y, z);

    internal Sprite EntitySprite => Clickable is BuildingSpotWorld site ? (WorldSites.RestoreIcon(site) ?? SpriteRenderer?.sprite) : (Clickable is BuildingWorld && roadArrow == null) || Clickable is BuildingBoard || Clickable is RepairableBuilding || Clickable is BuildingCloudColor ? SpriteRenderer?.sprite : EncounterTargets.GetSymbol(Clickable);

    internal bool NeedsNativeMarker { get; }
    internal bool Expired => Clickable == null;
    internal bool IsQuestTurnIn => EncounterTargets.IsQuestTurnIn(Clickable);
    internal MarkerGroup Group => MarkerGroups.Get(Kind, Kind == MarkerIcon.Quest && IsQuestTurnIn);

    private SpriteRenderer SpriteRenderer
    {
        get
        {
            SpriteRenderer renderer = TargetSprite(Clickable);
            // Falls back to the interaction object's renderer only when Clickable has none
            // assigned.
            return renderer is not null || interaction == null ? renderer : TargetSprite(interaction);
        }
    }

    private MarkerTarget(ClickableSprite clickable, MarkerIcon kind, bool needsNativeMarker = false, UIArrowRoad arrow = null, Road road = null)
    {
        Clickable = clickable;
        // Trading posts take input and colliders from their overlay, while Clickable still
        // supplies identity and position.
        interaction = clickable is BuildingTradingPost post ? WorldSites.TradingOverlay(post) : clickable;
        InstanceId = clickable.GetInstanceID();
        Kind = kind;
        NeedsNativeMarker = needsNativeMarker;
        roadArrow = arrow;
        this.road = road;
    }

    internal static MarkerTarget ForEvent(GameObject target)
    {
        if (!target.TryGetComponent(out ClickableSprite clickable)) return null;

        // Shops and sites take priority. Only other pickups are created with a native marker.
        MarkerTarget site = ForSite(clickable);
        if (site != null) return site;

        MarkerIcon? pickup = EncounterTargets.ForPickup(clickable);
        return pickup.HasValue ? new MarkerTarget(clickable, pickup.Value, true) : null;
    }

    internal static MarkerTarget ForSite(ClickableSprite target)
    {
        if (target is BuildingShop or BuildingObjectShop or BuildingGuildOld) return new MarkerTarget(target, MarkerIcon.Shop);

        MarkerIcon? kind = EncounterTargets.ForSite(target);
        return kind.HasValue ? new MarkerTarget(target, kind.Value) : null;
    }

    internal void AttachNativeMarker(UIMarker marker, Image image)
    {
        // Some events repeat after options update. Keep a target's original enabled state only.
        if (nativeMarker == marker) return;

        // Restores the previous marker's image before the new one is stored, so switching markers
        // never leaves the old image hidden.
        ReplaceNativeImage(false);
        nativeMarker = marker;
        nativeImage = image;
        originalImageEnabled = image.enabled;
    }

    internal static MarkerTarget ForRoad(UIArrowRoad arrow, RoadBuilder builder)
    {
        string id = RoadId(arrow);
        // A missing or empty identifier yields no target rather than a lookup.
        Road target = string.IsNullOrEmpty(id) ? null : builder.GetRoad(id);
        return target == null ? null : new MarkerTarget(arrow, MarkerIcon.Road, false, arrow, target);
    }

    internal void ReplaceNativeImage(bool replace)
    {
        // Writes only on a change. The image is shown only if it started enabled and is not being
        // replaced.
        if (nativeImage != null && nativeImage.enabled != (originalImageEnabled && !replace))
            nativeImage.enabled = originalImageEnabled && !replace;
    }

    internal MarkerState Read()
    {
        if (Expired) return MarkerState.Hidden;
        if (Kind == MarkerIcon.Road) return ReadRoad();

        if (!Clickable.isActiveAndEnabled || interaction == null || !interaction.isActiveAndEnabled) return MarkerState.Hidden;

        // Provoke targets only need to be outside the fog. Other targets with a native marker skip
        // the visibility check, but shops always need a visible sprite.
        if (Kind == MarkerIcon.Provoke ? !IsUncovered() :
            ((nativeMarker == null || Kind == MarkerIcon.Shop) && !IsExposed())) return MarkerState.Hidden;
        // Counts as setup through daysToSetup inclusive. With a value of 3, days 1 to 3 show Setup
        // and the tooltip says "Opens on day 4".
        if (Kind == MarkerIcon.Shop && DaytimeManager.Instance.CurrentDay() <= SetupDay)
        {
            SpriteRenderer countdown = Clickable switch
            {
                BuildingShop shop => ShopCountdown(shop),
                BuildingObjectShop shop => ObjectShopCountdown(shop),
                BuildingGuildOld guild => GuildCountdown(guild),
                _ => null
            };
            // If the countdown sprite is not shown, the shop is hidden rather than reported as in
            // setup.
            return countdown != null && countdown.enabled && countdown.gameObject.activeInHierarchy &&
                countdown.sprite != null ? MarkerState.Setup : MarkerState.Hidden;
        }

        BoxCollider2D collider = TargetCollider(interaction);
        if (!interaction.IsInteractable() || collider == null || !collider.isActiveAndEnabled) return MarkerState.Hidden;
        return Kind switch
        {
            MarkerIcon.Treasure or MarkerIcon.Hermit or MarkerIcon.Reward => MarkerState.Available,
            MarkerIcon.Shop => Clickable is BuildingGuildOld && Clickable is not BuildingBlackMarket &&
                UnitManager.Instance.GetCurrentHungryUnitsAmount() == 16 ? MarkerState.Restricted : MarkerState.Available,
            MarkerIcon.TradingPost or MarkerIcon.Restore or MarkerIcon.Site => WorldSites.Read(Clickable, interaction),
            _ => EncounterTargets.Read(Clickable)
        };
    }

    private bool IsExposed()
    {
        SpriteRenderer renderer = SpriteRenderer;
        return IsUncovered() && renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy &&
            renderer.sprite != null;
    }

    private bool IsUncovered()
    {
        Tilemap fog = RaceManager.Instance.GetFogTilemap();
        // A fog tile at the target's cell means it is still covered. With no fog tilemap, every
        // target counts as covered.
        return fog != null && !fog.HasTile(fog.WorldToCell(Position));
    }

    private MarkerState ReadRoad()
    {
        // A road with no parts, or with an inactive road or arrow, is never marked.
        if (road == null || !road.gameObject.activeSelf || road.parts.Count == 0 || !roadArrow.gameObject.activeSelf)
            return MarkerState.Hidden;
        // Order sets which single reason is reported. Night wins over every requirement, and cost
        // is checked only after all of them pass.
        if (DaytimeManager.Instance.IsNight()) return MarkerState.Night;
        // Day one blocks only roads that need glory.
        if (DaytimeManager.Instance.CurrentDay() <= 1 && road.requiredGlory > 0) return MarkerState.DayOne;
        if (WorldManager.Instance.GetGlory() < road.requiredGlory) return MarkerState.Glory;
        if (RaceDataManager.Instance.GetKingdomLevel() < road.requiredKingdomLevel) return MarkerState.Level;
        if (RaceDataManager.Instance.GetStars() < road.requiredStars) return MarkerState.Stars;
        return ResourceManager.Instance.CanBeBuilt(road.GetCost()) ? MarkerState.Available : MarkerState.Cost;
    }

    internal (string Title, string Detail) GetTooltip(MarkerState state)
    {
        string title;
        switch (Kind)
        {
            case MarkerIcon.Treasure:
                title = "Treasure chest";
                break;
            case MarkerIcon.Hermit:
                title = "Hermit";
                break;
            case MarkerIcon.Reward:
                title = "World reward";
                break;
            case MarkerIcon.Road:
                title = road.city ? "City expansion" : road.pier != null ? "Water access" : "Road expansion";
                break;
            case MarkerIcon.Shop:
                title = Clickable switch
                {
                    BuildingShop shop => Localize(ShopTitle(shop), "Shop"),
                    BuildingObjectShop shop => Localize(ObjectShopTitle(shop), "Shop"),
                    BuildingBlackMarket market => Localize(GuildTitle(market), "Black Market"),
                    BuildingGuildOld guild => Localize(GuildTitle(guild), "Guild"),
                    _ => "Shop"
                };
                break;
            case MarkerIcon.TradingPost:
            case MarkerIcon.Restore:
            case MarkerIcon.Site:
                // These kinds build their whole tooltip elsewhere, with no shared detail text.
                return WorldSites.Describe(Clickable, state);
            default:
                return EncounterTargets.Describe(Clickable, state);
        }
        // States without a case, such as Available and Hidden, get no detail line.
        string detail = state switch
        {
            MarkerState.Setup => $"Opens on day {SetupDay + 1}",
            MarkerState.DayOne => "Available from day 2",
            MarkerState.Night => Localize(TooLate(roadArrow), "Unavailable at night"),
            MarkerState.Glory => Localize(NeedGlory(roadArrow), $"Requires {road.requiredGlory} glory"),
            MarkerState.Level => Localize(NeedLevel(roadArrow), $"Requires kingdom level {road.requiredKingdomLevel}"),
            MarkerState.Stars => Localize(NeedStars(roadArrow), $"Requires {road.requiredStars} stars"),
            MarkerState.Cost => EncounterTargets.FormatCost(road.GetCost(), true),
            MarkerState.Restricted when Clickable is BuildingGuildOld guild =>
                Localize(GuildFull(guild), "No room to recruit another unit"),
            _ => null
        };
        return (title, detail);
    }

    /// <summary>
    /// Any non-shop type yields -1.
    /// </summary>
    private int SetupDay => Clickable switch
    {
        BuildingShop shop => ShopSetup(shop),
        BuildingObjectShop shop => ObjectShopSetup(shop),
        BuildingGuildOld guild => GuildSetup(guild),
        _ => -1
    };

    /// <summary>
    /// The plain English fallback is used when the localized string is unset or has no entry.
    /// </summary>
    private static string Localize(LocalizedString text, string fallback) => text != null && !text.IsEmpty
        ? text.GetLocalizedString()
        : fallback;
}
