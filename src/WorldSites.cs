/*
 * Classifies clickable sites on the world map for a map overlay: it picks a marker icon per site
 * type, works out whether a site is hidden, restricted, unaffordable or available, and builds a
 * title and a detail line for it. Private game fields are read through Harmony field references
 * that are resolved by name once, when the class is first used. Read and Describe share
 * Restriction and Cost, so a marker's state and its text come from the same checks. Trading posts
 * are judged by their overlay's trade buttons, so Read must receive that overlay as its
 * interaction argument; TradingOverlay can find it.
 */
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.Spawner;
using SuperFantasyKingdom.UI;
using SuperFantasyKingdom.Weather;
using UnityEngine;
using UnityEngine.Localization;
namespace ScoutsMap
{
    internal static class WorldSites
    {
        /// <summary>
        /// Each reference below reads or writes a private field on a live game object directly,
        /// without reflection on every call; the string must match the field's declared name.
        /// </summary>
        static readonly AccessTools.FieldRef<BuildingSpotWorld, ResourceType> PlotResource =
            Field<BuildingSpotWorld, ResourceType>("resource");
        static readonly AccessTools.FieldRef<RepairableBuilding, BuildingCity> RepairedBuilding =
            Field<RepairableBuilding, BuildingCity>("toSpawn");

        static readonly AccessTools.FieldRef<BuildingWorldStartingResource, ResourceAmount[]> RestoreCosts =
            Field<BuildingWorldStartingResource, ResourceAmount[]>("cost");
        static readonly AccessTools.FieldRef<BuildingWorldStartingResource, int> RestoreStars =
            Field<BuildingWorldStartingResource, int>("requiredStars");
        static readonly AccessTools.FieldRef<BuildingWorldStartingResource, LocalizedString> RestoreTitle =
            Field<BuildingWorldStartingResource, LocalizedString>("stringTitle");
        static readonly AccessTools.FieldRef<BuildingMiniBoss, ResourceType> MiniBossCost =
            Field<BuildingMiniBoss, ResourceType>("resourceType");
        static readonly AccessTools.FieldRef<BuildingMiniBoss, LocalizedString> MiniBossTitle =
            Field<BuildingMiniBoss, LocalizedString>("stringTitle");
        /// <summary>
        /// The three camp strings supply localized restriction messages, which Restriction uses
        /// only when asked to describe.
        /// </summary>
        static readonly AccessTools.FieldRef<BuildingMiniBoss, LocalizedString> CampOnlyDay =
            Field<BuildingMiniBoss, LocalizedString>("stringOnlyDuringDay");
        static readonly AccessTools.FieldRef<BuildingMiniBoss, LocalizedString> CampBossDay =
            Field<BuildingMiniBoss, LocalizedString>("stringBossDay");
        static readonly AccessTools.FieldRef<BuildingMiniBoss, LocalizedString> CampOneBattle =
            Field<BuildingMiniBoss, LocalizedString>("stringOnlyOneAtATime");
        static readonly AccessTools.FieldRef<UIBuildingWorldOverlay, BuildingWorld> OverlayTarget =
            Field<UIBuildingWorldOverlay, BuildingWorld>("buildingWorld");
        static readonly AccessTools.FieldRef<UIBuildingOverlayElementTradingPost, ResourceAmount> TradeResource =
            Field<UIBuildingOverlayElementTradingPost, ResourceAmount>("resource");
        /// <summary>
        /// Once this flag is set, Read hides the experience shrine; the seer flag below does the
        /// same for the seer.
        /// </summary>
        static readonly AccessTools.FieldRef<BuildingExperience, bool> ExperienceUsed =
            Field<BuildingExperience, bool>("m_IsUsed");
        static readonly AccessTools.FieldRef<BuildingEye, bool> SeerUsed =
            Field<BuildingEye, bool>("m_IsUsed");
        static readonly AccessTools.FieldRef<BuildingWorldGuest, Actors> GuestActor =
            Field<BuildingWorldGuest, Actors>("guest");
        static readonly AccessTools.FieldRef<BuildingTrainingGrounds, bool> TrainingTomorrow =
            Field<BuildingTrainingGrounds, bool>("m_Tomorrow");
        static readonly AccessTools.FieldRef<BuildingWizardTower, ResourceAmount> WeatherCost =
            Field<BuildingWizardTower, ResourceAmount>("cost");
        /// <summary>
        /// Number of traps already bought; Cost uses it to raise the trapper's price.
        /// </summary>
        static readonly AccessTools.FieldRef<BuildingWorldTrapper, int> TrapsBought =
            Field<BuildingWorldTrapper, int>("m_TrapAmount");
        static readonly AccessTools.FieldRef<BuildingUnit, string> UnitId = Field<BuildingUnit, string>("unitIdentifier");
        static readonly AccessTools.FieldRef<BuildingUnit, ResourceType> UnitCurrency =
            Field<BuildingUnit, ResourceType>("m_Cost");
        static readonly AccessTools.FieldRef<BuildingUnit, bool> UnitBought = Field<BuildingUnit, bool>("m_Bought");
        static readonly AccessTools.FieldRef<BuildingCloudColor, bool> CloudColorUnlocked =
            Field<BuildingCloudColor, bool>("m_IsUpgraded");
        static readonly AccessTools.FieldRef<RaceUnlockablePlaceholder, Transform> UnlockedPlot =
            Field<RaceUnlockablePlaceholder, Transform>("buildingButton");
        static readonly AccessTools.FieldRef<RaceUnlockablePlaceholder, Transform> SecondUnlockedPlot =
            Field<RaceUnlockablePlaceholder, Transform>("buildingButton2");
        static readonly AccessTools.FieldRef<RaceUnlockablePlaceholder, GameObject> ReplacementSite =
            Field<RaceUnlockablePlaceholder, GameObject>("enableAfterAndNextDay");
        static readonly AccessTools.FieldRef<RaceUnlockablePlaceholder, RaceEvent> SiteRequirement =
            Field<RaceUnlockablePlaceholder, RaceEvent>("requirement");
        static readonly AccessTools.FieldRef<RaceUnlockablePlaceholder, string> UpgradeText =
            Field<RaceUnlockablePlaceholder, string>("text");
        static readonly AccessTools.FieldRef<RaceUnlockablePlaceholder, ResourceAmount> UpgradeCost =
            Field<RaceUnlockablePlaceholder, ResourceAmount>("cost");

        /// <summary>
        /// Shortens the generic Harmony call used by every field above.
        /// </summary>
        static AccessTools.FieldRef<T, F> Field<T, F>(string name) => AccessTools.FieldRefAccess<T, F>(name);

        /// <summary>
        /// Takes the types that EncounterTargets.ForSite passes on: the kinds of the Restoration
        /// group restore, the other sites that Describe titles are services. Null means the target
        /// gets no site marker.
        /// </summary>
        internal static MarkerIcon? ForSite(ClickableSprite target)
        {
            // Cases are checked in order and the first matching type wins; a null target matches
            // no type pattern and gets null.
            switch (target)
            {
                case BuildingTradingPost _: return MarkerIcon.TradingPost;
                case BuildingSpotWorld _:
                case RepairableBuilding _:
                case RaceUnlockablePlaceholder _:
                case BuildingWorldStartingResource _:
                case BuildingWorldCamp _: return MarkerIcon.Restore;
                case BuildingWorldGuest _:
                case BuildingExperience _:
                case BuildingEye _:
                case BuildingMonsterHunter _:
                case BuildingTrainingGrounds _:
                case BuildingWizardTower _:
                case BuildingWorldMonsterBell _:
                case BuildingWorldTrapper _:
                case BuildingSuperPortal _:
                case BuildingUnit _:
                case BuildingCloudColor _: return MarkerIcon.Site;
            }
            return null;
        }

        /// <summary>
        /// A unit building counts as an upgrade once its unit is bought, after the first hire.
        /// </summary>
        internal static bool IsUnitBuildingUpgrade(ClickableSprite target) => target is BuildingUnit unit && UnitBought(unit);

        /// <summary>
        /// Searches all child overlays, including inactive ones, and keeps the one whose target
        /// field points back at this post; returns null if none does.
        /// </summary>
        internal static UIBuildingWorldOverlay TradingOverlay(BuildingTradingPost post)
        {
            foreach (var overlay in post.GetComponentsInChildren<UIBuildingWorldOverlay>(true))
            {
                if (OverlayTarget(overlay) == post) return overlay;
            }
            return null;
        }

        /// <summary>
        /// Only resource-sized plots get an icon; other plots, or a resource with no data entry,
        /// give null.
        /// </summary>
        internal static Sprite RestoreIcon(BuildingSpotWorld plot) =>
            plot.size == BuildingSize.Resource
                ? RaceManager.Instance.GetResourceData(PlotResource(plot))?.icon
                : null;

        /// <summary>
        /// Type-specific checks run first and may return early; a case that breaks, or a guard that
        /// fails, falls through to the shared restriction check and then the cost check.
        /// </summary>
        internal static MarkerState Read(ClickableSprite target, ClickableSprite interaction)
        {
            switch (target)
            {
                // A resource plot whose resource has no data entry has nothing to show, so it is
                // hidden.
                case BuildingSpotWorld plot when plot.size == BuildingSize.Resource &&
                     RaceManager.Instance.GetResourceData(PlotResource(plot)) == null: return MarkerState.Hidden;
                case BuildingWorldStartingResource resource:
                    // Hidden once upgraded or when it has no cost; this guard also keeps Cost from
                    // indexing an empty or null array.
                    if (resource.GetUpgrade() != 0 || RestoreCosts(resource) == null ||
                        RestoreCosts(resource).Length == 0) return MarkerState.Hidden;
                    if (ResourceManager.Instance.GetStars() < RestoreStars(resource)) return MarkerState.Restricted;
                    break;
                case BuildingWorldCamp camp:
                    // A camp that reports a positive repair day is already retaken and is hidden.
                    if (camp.RepairedOnDay() > 0) return MarkerState.Hidden;
                    break;
                case BuildingExperience experience when ExperienceUsed(experience): return MarkerState.Hidden;
                case BuildingEye seer when SeerUsed(seer): return MarkerState.Hidden;
                // Hidden until either the color is unlocked or the race event flag for cloud color
                // is set.
                case BuildingCloudColor color when !CloudColorUnlocked(color) &&
                     !RaceDataManager.Instance.HasRaceEventFlag(RaceEvent.CloudColor): return MarkerState.Hidden;
                case BuildingTradingPost _:
                    // Trading posts skip Restriction and Cost entirely; interaction must be the
                    // post's overlay, since another type throws on this cast and null fails inside
                    // ReadTrades.
                    return ReadTrades((UIBuildingWorldOverlay)interaction);
            }
            if (Restriction(target) != null) return MarkerState.Restricted;
            var cost = Cost(target);
            // A cost of type none counts as free, so the site is Available without an
            // affordability check.
            return cost.type != ResourceType.none && !ResourceManager.Instance.CanBeBuilt(cost)
                ? MarkerState.Cost : MarkerState.Available;
        }

        /// <summary>
        /// Returns Available as soon as any trade button's resource passes CanBeBuilt for 5 units,
        /// Restricted when trade buttons exist but none passes, and Hidden when there are none.
        /// Example: buttons for wood and stone, and only 5 stone affordable, give Available on the
        /// stone button. Buttons of other types are ignored.
        /// </summary>
        static MarkerState ReadTrades(UIBuildingWorldOverlay overlay)
        {
            if (overlay.buttons == null) return MarkerState.Hidden;
            bool exists = false;
            foreach (var button in overlay.buttons)
            {
                if (!(button is UIBuildingOverlayElementTradingPost trade)) continue;
                exists = true;
                if (ResourceManager.Instance.CanBeBuilt(new ResourceAmount(TradeResource(trade).type, 5)))
                    return MarkerState.Available;
            }
            return exists ? MarkerState.Restricted : MarkerState.Hidden;
        }

        /// <summary>
        /// The title comes from the site's type; the detail is the restriction text when the state
        /// is Restricted, otherwise the formatted cost, marked as unaffordable when the state is
        /// Cost.
        /// </summary>
        internal static (string Title, string Detail) Describe(ClickableSprite target, MarkerState state)
        {
            string title;
            switch (target)
            {
                case BuildingSpotWorld plot:
                    title = plot.size == BuildingSize.Resource
                        ? "Restore " + (RaceManager.Instance.GetResourceData(PlotResource(plot))?.GetName() ?? "resource site")
                        : "Restore building site";
                    break;
                // Falls back to a generic name when the repaired building is unset or has no
                // title.
                case RepairableBuilding repair: title = "Restore " + (RepairedBuilding(repair)?.GetTitle() ?? "damaged building"); break;
                case RaceUnlockablePlaceholder site: title = UnlockableTitle(site); break;
                case BuildingWorldStartingResource resource: title = Localize(RestoreTitle(resource), "Starting resource site"); break;
                case BuildingWorldCamp camp: title = Localize(MiniBossTitle(camp), "Occupied camp"); break;
                case BuildingTradingPost trading: title = trading.GetTitle(); break;
                // The guest's title comes from its dialogue actor; a missing actor or an empty
                // string gives the fallback.
                case BuildingWorldGuest guest: title = Localize(DialogueManager.Instance.GetActor(GuestActor(guest))?.stringTitle, "Guest caller"); break;
                case BuildingExperience _: title = "Experience shrine"; break;
                case BuildingEye _: title = "Seer"; break;
                case BuildingMonsterHunter _: title = "Monster Hunter"; break;
                case BuildingTrainingGrounds _: title = "Training Grounds"; break;
                case BuildingWizardTower _: title = "Wizard Tower"; break;
                case BuildingWorldMonsterBell _: title = "Monster Bell"; break;
                case BuildingWorldTrapper _: title = "Trapper"; break;
                case BuildingSuperPortal _: title = "Recruitment portal"; break;
                // A unit the manager does not know gives the generic title.
                case BuildingUnit unit: title = UnitManager.Instance.GetUnit(UnitId(unit))?.GetName(true) ?? "Unit recruitment"; break;
                case BuildingCloudColor _: title = "Cloud color"; break;
                default: title = "World item"; break;
            }
            // Describe mode makes Restriction return fuller text for starting resources and camps.
            if (state == MarkerState.Restricted) return (title, Restriction(target, true));
            var cost = Cost(target);
            // Free sites get no detail, except building plots, which prompt the player to pick a
            // building.
            return (title, cost.type == ResourceType.none
                ? (target is BuildingSpotWorld ? "Choose a building" : null)
                : EncounterTargets.FormatCost(cost, state == MarkerState.Cost));
        }

        /// <summary>
        /// Returns null when nothing blocks the site, otherwise a reason. The describe flag changes
        /// the wording only for starting resources and camps. The trading post case always returns
        /// text; Read never reaches it, so only Describe shows it for a Restricted post.
        /// </summary>
        static string Restriction(ClickableSprite target, bool describe = false)
        {
            switch (target)
            {
                case BuildingTradingPost _:
                    return "Requires 5 of a resource the Trading Post accepts";
                case RaceUnlockablePlaceholder site:
                    RaceEvent requirement = SiteRequirement(site);
                    // NONE means no prerequisite; any other event must already be flagged.
                    return requirement == RaceEvent.NONE || RaceDataManager.Instance.HasRaceEventFlag(requirement)
                        ? null : "Complete this site’s prerequisite first";
                case BuildingWorldStartingResource resource:
                    // Example: a site needing 3 stars while the player has 2 gives a 3-star cost
                    // marked unaffordable in describe mode, or the short message otherwise.
                    return ResourceManager.Instance.GetStars() >= RestoreStars(resource)
                        ? null : (describe ? EncounterTargets.FormatCost(new ResourceAmount(ResourceType.star, RestoreStars(resource)), true) : "More stars required");
                case BuildingWorldCamp camp:
                    // Loading, combat being over and zero difficulty all share the daytime
                    // message; the boss-day and active-miniboss checks come after it.
                    if (DaytimeManager.Instance.IsLoading() || CombatManager.Instance.IsCombatOver() || MonsterSpawner.Instance.GetCurrentDifficulty() == 0)
                        return describe ? Localize(CampOnlyDay(camp), "Available during the day") : "Available during the day";
                    if (DaytimeManager.Instance.IsBossDay()) return describe ? Localize(CampBossDay(camp), "Unavailable on boss days") : "Unavailable on boss days";
                    return CombatManager.Instance.IsMiniBoss() ? (describe ? Localize(CampOneBattle(camp), "Another miniboss is already active") : "Another miniboss is already active") : null;
                case BuildingWorldGuest guest:
                    // Restricted when this guest's actor is already the next scheduled guest,
                    // compared as an integer.
                    return WorldManager.Instance.GetNextGuest() == (int)GuestActor(guest) ? "Guest already scheduled" : null;
                case BuildingMonsterHunter _:
                    return DaytimeManager.Instance.IsMorningOrLoading() ? "Available after the morning" : null;
                case BuildingTrainingGrounds grounds:
                    // Needs a lowest-level unit and at least two hungry units; once those hold, a
                    // training already set for tomorrow still blocks it.
                    return UnitManager.Instance.GetLowestLevelUnit() == null ||
                        UnitManager.Instance.GetCurrentHungryUnitsAmount() < 2
                        ? "Requires two units and a unit that can train" : TrainingTomorrow(grounds) ? "Available tomorrow" : null;
                case BuildingWizardTower _:
                    // Only useful when tomorrow's real weather is something other than None.
                    return WeatherManager.Instance.GetRealWeatherTomorrow() != WeatherTypes.None ? null : "Tomorrow’s weather is already clear";
                case BuildingSuperPortal _:
                    // Recruitment is blocked when the hungry unit count equals 16.
                    return UnitManager.Instance.GetCurrentHungryUnitsAmount() == 16 ? "No room to recruit another unit" : null;
                case BuildingUnit unit:
                    UnitBase existing = UnitManager.Instance.GetUnit(UnitId(unit));
                    // A negative upgrade cost reads as unavailable. An unbought unit passes; a
                    // bought one also needs its unit present at grid position 1 or higher.
                    // Example: a bought unit at grid position 0 is restricted.
                    return UnitManager.Instance.GetUpgradeCost(UnitId(unit), UnitCurrency(unit)) >= 0 &&
                        (!UnitBought(unit) || existing != null && existing.GetGridPosition() >= 1)
                        ? null : "Unit unavailable for recruitment or upgrade";
            }
            return null;
        }

        /// <summary>
        /// Sites with no matching case, or whose guard fails, return default(ResourceAmount).
        /// </summary>
        static ResourceAmount Cost(ClickableSprite target)
        {
            switch (target)
            {
                case BuildingSpotWorld plot when plot.size == BuildingSize.Resource:
                    // Example: after 2 rebuilds in total, restoring a resource plot costs 3 gems.
                    return new ResourceAmount(ResourceType.gem, 1 + WorldManager.Instance.GetTotalAmountOfRebuilds());
                case RepairableBuilding repair: return repair.cost;
                // Placeholders carry a cost only when they have upgrade text.
                case RaceUnlockablePlaceholder site when !string.IsNullOrEmpty(UpgradeText(site)): return UpgradeCost(site);
                // Uses only the first listed cost; Read has already checked that the array is
                // non-null and non-empty.
                case BuildingWorldStartingResource resource: return RestoreCosts(resource)[0];
                // One unit of the camp's configured resource.
                case BuildingWorldCamp camp: return new ResourceAmount(MiniBossCost(camp), 1);
                case BuildingTrainingGrounds _: return new ResourceAmount(ResourceType.gold, 1);
                case BuildingWizardTower wizard: return WeatherCost(wizard);
                // Example: on day 4 the bell costs 10 food.
                case BuildingWorldMonsterBell _: return new ResourceAmount(ResourceType.food, 6 + DaytimeManager.Instance.CurrentDay());
                // The first trap has no cost here; after 2 are bought the next costs 5 wood.
                case BuildingWorldTrapper trapper when TrapsBought(trapper) > 0: return new ResourceAmount(ResourceType.wood, 3 + TrapsBought(trapper));
                // Can be negative, but Restriction then marks the site Restricted first, so Read
                // never checks that amount.
                case BuildingUnit unit: return new ResourceAmount(UnitCurrency(unit),
                    UnitManager.Instance.GetUpgradeCost(UnitId(unit), UnitCurrency(unit)));
                // 100 gems until unlocked, then free.
                case BuildingCloudColor color: return CloudColorUnlocked(color)
                    ? default : new ResourceAmount(ResourceType.gem, 100);
            }
            return default;
        }

        /// <summary>
        /// Maps the site object's name to a title; any other name gives the generic title.
        /// </summary>
        static string UnlockableTitle(RaceUnlockablePlaceholder site)
        {
            switch (site.name)
            {
                case "WizardDestroyed": return "Restore the Wizard’s building";
                case "ResearcherDestroyed": return "Restore the Researcher’s building";
                case "BuilderDestroyed": return "Restore the Builder’s building";
                case "GnomesDestroyed": return "Restore the Gnomes’ building";
                case "DemolisherDestroyed": return "Restore the Demolisher’s building";
                case "MerchantDestroyed": return "Restore the Merchant’s building";
                case "DoctorDestroyed": return "Restore the Doctor’s building";
                case "GateClosed": return "Open the gate";
                case "TreeStump": return "Tree stump";
                case "TombstoneEve": return "Tombstone";
                case "Sword": return "Sword";
                case "Boulder":
                case "Boulder.1": return "Clear boulder";
            }
            return "World unlock";
        }

        /// <summary>
        /// Null or empty localized strings fall back to the given English text.
        /// </summary>
        static string Localize(LocalizedString text, string fallback) =>
            text == null || text.IsEmpty ? fallback : text.GetLocalizedString();
    }
}
