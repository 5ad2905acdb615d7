/*
 * Binds the MarkerDisplay config section: separate visibility modes for on-screen badges and edge
 * arrows, each limited to Always, While Details Held or Off, plus a switch that hides markers that
 * are not available, a cap on edge arrows and a badge size percentage. Callers pass whether the
 * Details action is held to ShowsPlacement for either placement kind, filter marker states through
 * ShowsState, and read EdgeArrowLimit and BadgeScale for layout.
 */
using BepInEx.Configuration;

namespace ScoutsMap;

internal sealed class MarkerDisplay
{
    private const string Always = "Always", WhileDetailsHeld = "While Details Held", Off = "Off";
    private readonly ConfigEntry<string> onScreenBadges;
    private readonly ConfigEntry<string> edgeArrows;
    private readonly ConfigEntry<bool> hideUnavailable;
    private readonly ConfigEntry<int> edgeArrowLimit;
    private readonly ConfigEntry<int> badgeSizePercent;

    internal MarkerDisplay(ConfigFile config)
    {
        // Both placement settings share this section, the Always default and the same three
        // accepted values.
        ConfigEntry<string> Visibility(string key, string description) => config.Bind("MarkerDisplay", key, Always,
            new ConfigDescription(description,
                new AcceptableValueList<string>(Always, WhileDetailsHeld, Off)));
        onScreenBadges = Visibility("OnScreenBadges", "Show Scout's Map badges above visible destinations.");
        edgeArrows = Visibility("EdgeArrows", "Show Scout's Map arrows for off-screen or HUD-obscured destinations.");
        hideUnavailable = config.Bind("MarkerDisplay", "HideUnavailable", false,
            "Hide Scout's Map badges for known destinations that are currently unavailable.");
        edgeArrowLimit = config.Bind("MarkerDisplay", "EdgeArrowLimit", 0, new ConfigDescription(
            "Maximum number of Scout's Map edge arrows. 0 uses all available space.",
            new AcceptableValueList<int>(0, 4, 8, 12, 16)));
        badgeSizePercent = config.Bind("MarkerDisplay", "BadgeSizePercent", 100, new ConfigDescription(
            "Badge and click target size as a percentage of the normal game-scaled size.",
            new AcceptableValueList<int>(100, 80, 85, 90, 95, 105, 110, 115, 120, 125)));
    }

    internal int EdgeArrowLimit => edgeArrowLimit.Value;
    /// <summary>
    /// Converts the percentage to a multiplier, so 85 gives 0.85 and 125 gives 1.25.
    /// </summary>
    internal float BadgeScale => badgeSizePercent.Value / 100f;

    internal bool ShowsPlacement(bool isEdge, bool detailsHeld)
    {
        var placement = isEdge ? edgeArrows : onScreenBadges;
        // Because && binds tighter than ||, Off never passes, and While Details Held passes only
        // while detailsHeld is true.
        return placement.Value == Always || placement.Value == WhileDetailsHeld && detailsHeld;
    }

    /// <summary>
    /// Hidden never passes; with HideUnavailable on, only Available passes, so any other state is
    /// hidden as well.
    /// </summary>
    internal bool ShowsState(MarkerState state) => state != MarkerState.Hidden
        && (!hideUnavailable.Value || state == MarkerState.Available);
}
