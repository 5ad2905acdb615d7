/*
 * Binds one visibility setting per MarkerGroup in the Markers section, stored as the strings
 * "true", "false" or "While Details Held", plus a UnitBuildingUpgrades setting and a star-icon
 * toggle under MarkerAppearance. Get maps a marker icon to its group. Enabled then checks that
 * group's setting together with the extra unit building setting. UseStarIcon combines the toggle
 * with EncounterTargets.HasStarReward. VisibilityChoices turns case variants and the spaceless
 * spelling into the canonical strings before the base list check.
 */
using BepInEx.Configuration;

namespace ScoutsMap;

internal sealed class MarkerGroups
{
    private const string Show = "true", Hide = "false", ShowWhileDetailsHeld = "While Details Held";
    /// <summary>
    /// Appended to every visibility description so the config file explains all three modes.
    /// </summary>
    private const string VisibilityModes =
        $" {Show} = show normally; {Hide} = hide; {ShowWhileDetailsHeld} = show while the game's Details action is held.";
    /// <summary>
    /// Indexed by (int)group in both Add and Enabled, so any group that Enabled reads must have
    /// been added in the constructor, or its entry is null.
    /// </summary>
    private readonly ConfigEntry<string>[] entries = new ConfigEntry<string>[
        System.Enum.GetValues(typeof(MarkerGroup)).Length];
    private readonly ConfigEntry<string> unitBuildingUpgrades;
    private readonly ConfigEntry<bool> starRewardIcons;

    internal MarkerGroups(ConfigFile config)
    {
        // The enum member name becomes the config key, so renaming a group changes its key in the
        // config file.
        void Add(MarkerGroup group, string description, string visibility = Show)
            => entries[(int)group] = Visibility(group.ToString(), description, visibility);
        ConfigEntry<string> Visibility(string key, string description, string visibility = Show) => config.Bind(
            "Markers", key, visibility, new ConfigDescription(description + VisibilityModes,
                new VisibilityChoices(visibility)));
        Add(MarkerGroup.Expansions, "Road, city and water expansions.");
        Add(MarkerGroup.Shops, "Markets, guild shops and merchant buildings.");
        Add(MarkerGroup.Trades, "Trading Posts and resource exchanges.");
        Add(MarkerGroup.OpenQuests, "Discovered unfinished quests and quest boards with open objectives.");
        Add(MarkerGroup.QuestTurnIns, "Quest sites and quest boards with an objective ready to turn in.");
        Add(MarkerGroup.Restoration, "Restorable plots, starting-resource sites and camps.");
        Add(MarkerGroup.Services, "Guest callers, Witch bonfires, hospitals and other world services.");
        Add(MarkerGroup.Treasure, "Treasure chests and item offers.");
        Add(MarkerGroup.Encounters, "Hermits and capturable monsters.");
        Add(MarkerGroup.Monsters, "Monsters available to provoke or temporarily blocked.");
        Add(MarkerGroup.Recruiting, "Recruit, unit reward and hero encounters.");
        Add(MarkerGroup.Magic, "Spells and relics.");
        Add(MarkerGroup.Rewards, "World rewards, pirate expeditions and Wonders.");
        // The only group hidden by default.
        Add(MarkerGroup.RareFinds, "XP apples, shards, Super Metal and high-value salvage.", Hide);
        Add(MarkerGroup.UnitCages, "Discovered unit achievement quests and ready claims.");
        // Kept outside the entries array because it narrows Services markers instead of forming a
        // group of its own.
        unitBuildingUpgrades = Visibility("UnitBuildingUpgrades",
            "Visibility of unit building markers after the first hire, within the Services setting.");
        starRewardIcons = config.Bind("MarkerAppearance", "StarRewardIcons", true,
            "Use a star icon when the native encounter has a verified star reward.");
    }

    internal bool Enabled(MarkerTarget target, bool detailsHeld)
    {
        var group = entries[(int)target.Group];
        // Both checks must pass. Example: with Services "true" and UnitBuildingUpgrades "false",
        // an upgrade target is hidden but any other Services target is shown.
        return IsVisible(group.Value, detailsHeld)
            && (IsVisible(unitBuildingUpgrades.Value, detailsHeld)
                || !WorldSites.IsUnitBuildingUpgrade(target.Clickable));
    }

    /// <summary>
    /// Uses an exact string comparison against the constants that Clamp returns for the accepted
    /// spellings.
    /// </summary>
    private static bool IsVisible(string visibility, bool detailsHeld)
        => visibility == Show || visibility == ShowWhileDetailsHeld && detailsHeld;

    internal bool UseStarIcon(MarkerTarget target) => starRewardIcons.Value
        && EncounterTargets.HasStarReward(target.Clickable);

    internal static MarkerGroup Get(MarkerIcon icon, bool questTurnIn)
    {
        // Quest splits on questTurnIn, and any icon not listed falls through to Services.
        return icon switch
        {
            MarkerIcon.Road => MarkerGroup.Expansions,
            MarkerIcon.Shop => MarkerGroup.Shops,
            MarkerIcon.Trade or MarkerIcon.TradingPost => MarkerGroup.Trades,
            MarkerIcon.Quest => questTurnIn ? MarkerGroup.QuestTurnIns : MarkerGroup.OpenQuests,
            MarkerIcon.Restore => MarkerGroup.Restoration,
            MarkerIcon.Treasure or MarkerIcon.Item => MarkerGroup.Treasure,
            MarkerIcon.Hermit or MarkerIcon.Capture => MarkerGroup.Encounters,
            MarkerIcon.Provoke => MarkerGroup.Monsters,
            MarkerIcon.Recruit or MarkerIcon.Hero => MarkerGroup.Recruiting,
            MarkerIcon.Spell or MarkerIcon.Relic => MarkerGroup.Magic,
            MarkerIcon.Reward or MarkerIcon.Pirate or MarkerIcon.Wonder => MarkerGroup.Rewards,
            MarkerIcon.Apple or MarkerIcon.Rare or MarkerIcon.Salvage => MarkerGroup.RareFinds,
            MarkerIcon.Cage => MarkerGroup.UnitCages,
            _ => MarkerGroup.Services
        };
    }

    private sealed class VisibilityChoices : AcceptableValueList<string>
    {
        /// <summary>
        /// The list is the default, then its true/false opposite, then While Details Held. A
        /// "false" default gives "false", "true", "While Details Held".
        /// </summary>
        internal VisibilityChoices(string defaultValue) : base(
            defaultValue, defaultValue == Show ? Hide : Show, ShowWhileDetailsHeld) { }

        /// <summary>
        /// "TRUE" becomes "true" and "whiledetailsheld" becomes "While Details Held". Non-strings
        /// and unmatched text go to the base list's own handling.
        /// </summary>
        public override object Clamp(object value)
        {
            if (value is string text)
            {
                if (string.Equals(text, Show, System.StringComparison.OrdinalIgnoreCase))
                    return Show;
                if (string.Equals(text, Hide, System.StringComparison.OrdinalIgnoreCase))
                    return Hide;
                if (string.Equals(text, ShowWhileDetailsHeld, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(text, "WhileDetailsHeld", System.StringComparison.OrdinalIgnoreCase))
                    return ShowWhileDetailsHeld;
            }
            return base.Clamp(value);
        }
    }
}
