/*
 * Sorts clickable world objects into map marker icons, works out whether each marker is hidden,
 * restricted, unaffordable or available, and builds a title and detail line for it. Private game
 * fields and methods are read through Harmony field references and method delegates, all built
 * once in the static initializers. ForPickup and ForSite pick the icon. Read computes a
 * MarkerState from the game's manager singletons, and Describe turns that state into text. Read
 * and Describe share Cost, ProvokeRestriction and DungeonRestriction, so changing one of these
 * changes both the marker state and its wording.
 */
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.Spawner;
using SuperFantasyKingdom.Spells;
using System;
using UnityEngine;
using UnityEngine.Localization;

namespace ScoutsMap;

internal static class EncounterTargets
{
    /// <summary>
    /// Each accessor binds to a private field by name when the class is first touched; a name the
    /// game type lacks makes FieldRefAccess throw, which fails the whole static initialization
    /// rather than one lookup.
    /// </summary>
    private static readonly AccessTools.FieldRef<WorldSpell, SpellType> SpellId = Field<WorldSpell, SpellType>("m_SpellType");
    private static readonly AccessTools.FieldRef<WorldSpell, LocalizedString> SpellError = Field<WorldSpell, LocalizedString>("stringError");
    private static readonly AccessTools.FieldRef<WorldMonster, LocalizedString> ProvokeAnother = Field<WorldMonster, LocalizedString>("provokeAnother");
    private static readonly AccessTools.FieldRef<WorldMonster, LocalizedString> ProvokeImpossible = Field<WorldMonster, LocalizedString>("provokeImpossible");
    private static readonly AccessTools.FieldRef<WorldMonster, LocalizedString> ProvokeDay = Field<WorldMonster, LocalizedString>("provokeDay");
    private static readonly AccessTools.FieldRef<WorldMonster, LocalizedString> ProvokeRush = Field<WorldMonster, LocalizedString>("provokeRush");
    private static readonly AccessTools.FieldRef<WorldRelic, string> RelicOffer = Field<WorldRelic, string>("m_Relic");
    /// <summary>
    /// WorldItem's offer id comes from a field also named m_Relic, declared on WorldItem rather
    /// than WorldRelic.
    /// </summary>
    private static readonly AccessTools.FieldRef<WorldItem, string> ItemOffer = Field<WorldItem, string>("m_Relic");
    private static readonly AccessTools.FieldRef<DropRelic, string> RelicDrop = Field<DropRelic, string>("m_Identifier");
    private static readonly AccessTools.FieldRef<DropUnit, string> UnitDrop = Field<DropUnit, string>("m_Unit");
    private static readonly AccessTools.FieldRef<WorldUnit, string> UnitOffer = Field<WorldUnit, string>("m_UnitIdentifier");
    private static readonly AccessTools.FieldRef<WorldUnit, LocalizedString> UnitError = Field<WorldUnit, LocalizedString>("stringError");
    private static readonly AccessTools.FieldRef<WorldHero, string> HeroId = Field<WorldHero, string>("m_Hero");
    private static readonly AccessTools.FieldRef<WorldHero, int> HeroKills = Field<WorldHero, int>("m_Kills");
    private static readonly AccessTools.FieldRef<WorldHero, int> HeroRequired = Field<WorldHero, int>("m_Required");
    private static readonly AccessTools.FieldRef<WorldHero, LocalizedString> HeroError = Field<WorldHero, LocalizedString>("stringRequired");
    private static readonly AccessTools.FieldRef<Trap, string> Captured = Field<Trap, string>("m_Captured");
    /// <summary>
    /// Read as an int and compared with the current day in Read; any value above 0 also drops the
    /// pirate price in Cost and changes the title to "Pirate return".
    /// </summary>
    private static readonly AccessTools.FieldRef<BuildingWorldPirates, int> PirateReturn = Field<BuildingWorldPirates, int>("m_IsPlundering");
    private static readonly AccessTools.FieldRef<BuildingWorldWonder, bool> WonderPending = Field<BuildingWorldWonder, bool>("m_SpawnTomorrow");
    /// <summary>
    /// The active state of this object tells Read whether a pending wonder reward is showing yet.
    /// </summary>
    private static readonly AccessTools.FieldRef<BuildingWorldWonder, GameObject> WonderReady = Field<BuildingWorldWonder, GameObject>("question");
    private static readonly AccessTools.FieldRef<BuildingWorldWonder, ResourceAmount> WonderCost = Field<BuildingWorldWonder, ResourceAmount>("costs");
    private static readonly AccessTools.FieldRef<BuildingHospital, LocalizedString> HospitalError = Field<BuildingHospital, LocalizedString>("stringNoDead");
    private static readonly AccessTools.FieldRef<BuildingHospital, LocalizedString> HospitalTitle = Field<BuildingHospital, LocalizedString>("stringHospital");
    private static readonly AccessTools.FieldRef<BuildingTrade, ResourceAmount> TradeCost = Field<BuildingTrade, ResourceAmount>("cost");
    private static readonly AccessTools.FieldRef<WorldResource, ResourceType> Resource = Field<WorldResource, ResourceType>("resource");
    private static readonly AccessTools.FieldRef<Destroyable, RaceEvent> SalvageRequirement = Field<Destroyable, RaceEvent>("canUpgrade");
    private static readonly AccessTools.FieldRef<UnitQuest, string> CageUnit = Field<UnitQuest, string>("entityIdentifier");
    private static readonly AccessTools.FieldRef<UnitQuest, string> CageAchievement = Field<UnitQuest, string>("requiredAchievement");
    private static readonly AccessTools.FieldRef<UnitQuest, GameObject> CageHint = Field<UnitQuest, GameObject>("questionMark");
    private static readonly AccessTools.FieldRef<UnitQuest, GameObject> CageReadyIcon = Field<UnitQuest, GameObject>("exclamationMark");
    /// <summary>
    /// Delegates are bound once to private pricing methods; each call runs the game's own method on
    /// the given instance, so prices follow live game values.
    /// </summary>
    private static readonly Func<WorldUnit, int> RecruitPrice = AccessTools.MethodDelegate<Func<WorldUnit, int>>(AccessTools.DeclaredMethod(typeof(WorldUnit), "GetCoinCost"));
    private static readonly Func<BuildingHospital, int> RevivePrice = AccessTools.MethodDelegate<Func<BuildingHospital, int>>(AccessTools.DeclaredMethod(typeof(BuildingHospital), "GetCosts"));
    private static readonly Func<BuildingWorldPirates, ResourceAmount> PiratePrice = AccessTools.MethodDelegate<Func<BuildingWorldPirates, ResourceAmount>>(AccessTools.DeclaredMethod(typeof(BuildingWorldPirates), "GetCost"));

    /// <summary>
    /// Thin wrapper that keeps the field declarations above short; it adds no caching or checks of
    /// its own.
    /// </summary>
    private static AccessTools.FieldRef<T, F> Field<T, F>(string name)
    {
        return AccessTools.FieldRefAccess<T, F>(name);
    }

    /// <summary>
    /// Reasons a monster cannot be provoked, in the order ProvokeRestriction tests them; Unknown
    /// means a spawner singleton is missing.
    /// </summary>
    private enum ProvokeBlock
    {
        None,
        AlreadyProvoked,
        BossDead,
        AfterWork,
        Rush,
        Unknown
    }

    /// <summary>
    /// Returns the icon for a collectible or one-off encounter, or null when the target is none of
    /// these. Cases are tried top to bottom. A WorldResource gets Rare only when its resource field
    /// is superMetal, and a Destroyable matches only when its name marks it as high-value salvage;
    /// anything else falls through to null.
    /// </summary>
    internal static MarkerIcon? ForPickup(ClickableSprite target)
    {
        switch (target)
        {
            case DropChest: return MarkerIcon.Treasure;
            case WorldHermit: return MarkerIcon.Hermit;
            case WorldRewardGiver: return MarkerIcon.Reward;
            case WorldSpell: return MarkerIcon.Spell;
            case WorldMonster: return MarkerIcon.Provoke;
            case Trap: return MarkerIcon.Capture;
            case DropRelic or WorldRelic: return MarkerIcon.Relic;
            case WorldItem: return MarkerIcon.Item;
            case DropUnit or WorldUnit: return MarkerIcon.Recruit;
            case WorldApple: return MarkerIcon.Apple;
            case WorldSuperMetal: return MarkerIcon.Rare;
            case WorldResource resource when Resource(resource) == ResourceType.superMetal: return MarkerIcon.Rare;
            case Destroyable destroyable when IsHighValueSalvage(destroyable): return MarkerIcon.Salvage;
            default: return null;
        }
    }

    /// <summary>
    /// Returns the icon for a building or fixed site; every type not listed here is passed on to
    /// WorldSites.ForSite.
    /// </summary>
    internal static MarkerIcon? ForSite(ClickableSprite target)
    {
        switch (target)
        {
            case BuildingQuest or BuildingBoard: return MarkerIcon.Quest;
            case WorldHero: return MarkerIcon.Hero;
            case BuildingWorldPirates: return MarkerIcon.Pirate;
            case BuildingWorldWonder: return MarkerIcon.Wonder;
            case BuildingWitch: return MarkerIcon.Witch;
            case BuildingHospital: return MarkerIcon.Hospital;
            case BuildingTrade: return MarkerIcon.Trade;
            case UnitQuest: return MarkerIcon.Cage;
            default: return WorldSites.ForSite(target);
        }
    }

    /// <summary>
    /// Only a quest whose reward is the race's star resource has a star reward.
    /// </summary>
    internal static bool HasStarReward(ClickableSprite target) => target is BuildingQuest quest
        && quest.GetReward() != null && quest.GetReward() == RaceManager.Instance.GetResourceData(ResourceType.star);

    /// <summary>
    /// A BuildingQuest counts only when it is not finished and has a task that is done; the null
    /// check keeps a task-less quest from throwing. A board counts when any of its three goals is
    /// finished. Every other target gives false.
    /// </summary>
    internal static bool IsQuestTurnIn(ClickableSprite target)
    {
        if (target is BuildingQuest quest)
        {
            return !quest.IsFinished()
                && quest.GetQuestTask() != null
                && quest.GetQuestTask().IsDone();
        }

        return target is BuildingBoard board
            && (board.IsCityFinished() || board.IsCombatFinished() || board.IsDefenseFinished());
    }

    /// <summary>
    /// A chain of type checks where only the first matching branch runs. A branch may return early,
    /// and any branch that doesn't return falls through to the shared price check at the end. The
    /// witch and monster branches return on every path, so cost is never checked for them here.
    /// </summary>
    internal static MarkerState Read(ClickableSprite target)
    {
        if (target is BuildingQuest quest)
        {
            // A quest with no task or no reward gets no marker.
            if (quest.IsFinished() || quest.GetQuestTask() == null || quest.GetReward() == null)
            {
                return MarkerState.Hidden;
            }

            // A dungeon is restricted whenever DungeonRestriction gives a reason; a null reason
            // lets it continue to the price check.
            if (quest is BuildingDungeon dungeon && DungeonRestriction(dungeon) != null)
            {
                return MarkerState.Restricted;
            }
        }
        else if (target is BuildingWorldPirates raid)
        {
            int today = DaytimeManager.Instance.CurrentDay();
            // Hidden while m_IsPlundering is later than today, on day 1 or earlier, or before the
            // race has the tavern event flag. Example: with today = 5 and a value of 7 it stays
            // hidden; on day 7 it can show.
            if (PirateReturn(raid) > today || today <= 1 || !RaceDataManager.Instance.HasRaceEventFlag(RaceEvent.PIRATES_HEAD_TO_TAVERN_04))
            {
                return MarkerState.Hidden;
            }
        }
        else if (target is BuildingWorldWonder wonder)
        {
            // A wonder with a reward pending stays hidden until its question object is active.
            if (WonderPending(wonder) && !IsShowing(WonderReady(wonder)))
            {
                return MarkerState.Hidden;
            }
        }
        else if (target is BuildingWitch)
        {
            // Hidden once four or more bonfires are unlocked. Otherwise the star count is compared
            // with WitchCost's amount: with 2 bonfires the amount is 14, so 14 stars or more gives
            // Available.
            if (RaceDataManager.Instance.GetBonfiresUnlocked() >= 4)
            {
                return MarkerState.Hidden;
            }

            return RaceDataManager.Instance.GetStars() >= WitchCost().amount ? MarkerState.Available : MarkerState.Cost;
        }
        else if (target is WorldSpell pickupSpell)
        {
            var spell = GetSpell(pickupSpell);
            if (spell == null)
            {
                return MarkerState.Hidden;
            }

            // The spell's combat flag is passed so the slot check matches its kind; no free slot
            // gives Restricted.
            if (!SpellManager.Instance.CanAddSpell(spell.IsCombatSpell()))
            {
                return MarkerState.Restricted;
            }
        }
        else if (target is WorldMonster monster)
        {
            // A monster with no entity type is hidden; otherwise only the provoke rules decide,
            // with no price involved.
            if (string.IsNullOrEmpty(monster.GetEntityType()))
            {
                return MarkerState.Hidden;
            }

            return ProvokeRestriction() != ProvokeBlock.None ? MarkerState.Restricted : MarkerState.Available;
        }
        else if (target is Trap trap)
        {
            // A trap with no captured id is empty and gets no marker.
            if (string.IsNullOrEmpty(Captured(trap)))
            {
                return MarkerState.Hidden;
            }
        }
        else if (target is WorldItem item)
        {
            if (GetItem(item) == null)
            {
                return MarkerState.Hidden;
            }
        }
        else if (target is WorldRelic relicOffer)
        {
            // Hidden when the relic id is empty or does not resolve through addressables.
            if (GetRelic(RelicOffer(relicOffer)) == null)
            {
                return MarkerState.Hidden;
            }
        }
        else if (target is WorldUnit recruit)
        {
            var unit = GetUnit(UnitOffer(recruit));
            if (unit == null)
            {
                return MarkerState.Hidden;
            }

            // A unit the manager refuses is restricted; an accepted one goes on to the recruit
            // price check.
            if (!UnitManager.Instance.CanAddUnit(unit, true, false))
            {
                return MarkerState.Restricted;
            }
        }
        else if (target is WorldHero heroEncounter)
        {
            if (GetHero(heroEncounter) == null)
            {
                return MarkerState.Hidden;
            }

            // Restricted until kills reach the required count; equal counts pass.
            if (HeroKills(heroEncounter) < HeroRequired(heroEncounter))
            {
                return MarkerState.Restricted;
            }
        }
        else if (target is BuildingHospital)
        {
            // Restricted when no unit qualifies for revival; otherwise the revive price decides
            // between Cost and Available.
            if (!HasReviveTarget())
            {
                return MarkerState.Restricted;
            }
        }
        else if (target is WorldApple)
        {
            if (UnitManager.Instance.GetLowestLevelUnit() == null)
            {
                return MarkerState.Restricted;
            }
        }
        else if (target is UnitQuest cage)
        {
            // A cage is hidden when it has no achievement, its unit quest is already solved, or
            // neither its hint nor its ready icon is active. It is restricted while the
            // achievement is still locked.
            var permanent = PermanentDataManager.Instance;
            string achievement = CageAchievement(cage);
            if (string.IsNullOrEmpty(achievement) || permanent.GetSolvedUnitQuests().Contains(achievement) ||
                (!IsShowing(CageHint(cage)) && !IsShowing(CageReadyIcon(cage))))
            {
                return MarkerState.Hidden;
            }

            if (!permanent.GetUnlockedAchievements().Contains(achievement))
            {
                return MarkerState.Restricted;
            }
        }
        else if (target is Destroyable salvage && SalvageRequirement(salvage) != RaceEvent.NONE && !RaceDataManager.Instance.HasRaceEventFlag(SalvageRequirement(salvage)))
        {
            // Salvage whose canUpgrade event is set but not yet reached by the race is restricted;
            // RaceEvent.NONE means no requirement.
            return MarkerState.Restricted;
        }

        // Only a price whose type is not none is tested with CanBeBuilt; an unaffordable price
        // gives Cost, and everything else is Available.
        ResourceAmount price = Cost(target);
        return price.type != ResourceType.none && !ResourceManager.Instance.CanBeBuilt(price) ? MarkerState.Cost : MarkerState.Available;
    }

    /// <summary>
    /// The state passed in is expected to come from Read for the same target, since Restricted
    /// switches to the restriction text. Otherwise a price wins over status text, and targets with
    /// neither get a null detail.
    /// </summary>
    internal static (string Title, string Detail) Describe(ClickableSprite target, MarkerState state)
    {
        // Arms are tried in order. A failed id lookup falls back to a fixed English name, and any
        // unmatched target, including salvage, is titled "Coastal salvage".
        string name = target switch
        {
            BuildingQuest quest => quest.GetTitle(),
            BuildingBoard => "Quest board",
            WorldSpell spell => GetSpell(spell)?.GetTitle() ?? "Spell pickup",
            WorldMonster monster => GetUnit(monster.GetEntityType())?.GetName(true) ?? "Monster",
            Trap trap => GetUnit(Captured(trap))?.GetName(true) ?? "Captured monster",
            DropRelic drop => GetRelic(RelicDrop(drop))?.GetTitle() ?? "Dropped relic",
            WorldRelic offer => GetRelic(RelicOffer(offer))?.GetTitle() ?? "Relic offer",
            WorldItem offer => GetItem(offer)?.GetTitle() ?? "Item offer",
            DropUnit unit => GetUnit(UnitDrop(unit))?.GetName(true) ?? "Unit reward",
            WorldUnit unit => GetUnit(UnitOffer(unit))?.GetName(true) ?? "Recruitable unit",
            WorldHero hero => GetHero(hero)?.GetName(true) ?? "Hero encounter",
            BuildingWorldPirates raid => PirateReturn(raid) > 0 ? "Pirate return" : "Pirate expedition",
            BuildingWorldWonder wonder => WonderPending(wonder) ? "Wonder reward" : "Wonder",
            BuildingWitch => "Witch’s bonfire",
            BuildingHospital hospital => Localize(HospitalTitle(hospital), "Hospital"),
            BuildingTrade trade => trade.name.StartsWith("TradeAlchemist", StringComparison.Ordinal) ? "Alchemist" : "Resource trade",
            WorldApple => "XP apple",
            WorldSuperMetal => "Super Metal",
            WorldResource => "Shards",
            UnitQuest cage => GetUnit(CageUnit(cage))?.GetName(true) ?? "Unit cage",
            _ => "Coastal salvage"
        };

        if (state == MarkerState.Restricted)
        {
            return (name, Restriction(target));
        }

        ResourceAmount price = Cost(target);
        // Example: a recruit costing 30 gold in Cost state reads "Requires 30" plus the gold name,
        // and in any other state just "30" plus the name.
        if (price.type != ResourceType.none)
        {
            return (name, FormatCost(price, state == MarkerState.Cost));
        }

        // Status text for targets with no price; types not listed get no detail line.
        return target switch
        {
            BuildingQuest quest => (name, IsQuestTurnIn(quest) ? "Ready to turn in" : QuestProgress(quest)),
            BuildingBoard board => (name, IsQuestTurnIn(board) ? "Ready to turn in" : "Open objectives"),
            BuildingWorldPirates or BuildingWorldWonder or Trap => (name, "Ready to collect"),
            WorldMonster monster => (name, $"Provoke (level {monster.GetLevel()})"),
            WorldHero => (name, "Ready to unlock"),
            UnitQuest => (name, "Achievement complete"),
            _ => (name, null)
        };
    }

    /// <summary>
    /// Picks the reason text for a restricted target, preferring the game's own localized string
    /// and falling back to fixed English when it is null or empty.
    /// </summary>
    private static string Restriction(ClickableSprite target)
    {
        if (target is WorldSpell spell)
        {
            return Localize(SpellError(spell), "No spell slot available");
        }
        if (target is WorldMonster monster)
        {
            // ProvokeRestriction runs again here, so the text matches the current game state;
            // Unknown and None both get the generic wording.
            return ProvokeRestriction() switch
            {
                ProvokeBlock.AlreadyProvoked => Localize(ProvokeAnother(monster), "Another monster is already provoked"),
                ProvokeBlock.BossDead => Localize(ProvokeImpossible(monster), "Provocation is unavailable"),
                ProvokeBlock.AfterWork => Localize(ProvokeDay(monster), "Provoke during work hours"),
                ProvokeBlock.Rush => Localize(ProvokeRush(monster), "Unavailable during a glory rush"),
                _ => "Provocation is unavailable"
            };
        }
        if (target is WorldUnit recruit)
        {
            string unit = GetUnit(UnitOffer(recruit))?.GetName(true) ?? "unit";
            LocalizedString error = UnitError(recruit);
            // The localized error is formatted with the unit's name, or "unit" when the lookup
            // fails.
            return error == null || error.IsEmpty ? "This unit cannot join your roster" : error.GetLocalizedString(unit);
        }
        if (target is WorldHero hero)
        {
            // Example: 10 required and 7 kills gives "Defeat 3 more enemies". The localized form
            // receives the remaining count and the hero's name as its arguments.
            int remaining = HeroRequired(hero) - HeroKills(hero);
            LocalizedString error = HeroError(hero);
            return error == null || error.IsEmpty
                ? $"Defeat {remaining} more enemies"
                : error.GetLocalizedString(remaining, GetHero(hero)?.GetName(true) ?? "Hero");
        }
        if (target is BuildingHospital hospital)
        {
            return Localize(HospitalError(hospital), "No unit can be revived");
        }
        // May return null when no dungeon rule applies right now.
        if (target is BuildingDungeon dungeon)
        {
            return DungeonRestriction(dungeon);
        }
        if (target is WorldApple)
        {
            return "No unit can gain experience";
        }
        if (target is UnitQuest)
        {
            return "Complete the unit’s achievement";
        }
        // Fallback reason for salvage and any other restricted type.
        return "A discovery requirement is still unmet";
    }

    /// <summary>
    /// Returns default for targets with no price. Items and relics are priced in the items
    /// resource, and a failed lookup gives 0. Pirates are priced only while m_IsPlundering is 0 or
    /// less, a wonder only while no reward is pending, and super metal at a fixed 12.
    /// </summary>
    private static ResourceAmount Cost(ClickableSprite target)
    {
        switch (target)
        {
            case WorldItem item:
                return new ResourceAmount(ResourceType.items, GetItem(item)?.GetCost() ?? 0);
            case WorldRelic relic:
                return new ResourceAmount(ResourceType.items, GetRelic(RelicOffer(relic))?.GetCost() ?? 0);
            case WorldUnit recruit:
                return new ResourceAmount(ResourceType.gold, RecruitPrice(recruit));
            case BuildingHospital hospital:
                return new ResourceAmount(ResourceType.gold, RevivePrice(hospital));
            case BuildingTrade trade:
                return TradeCost(trade);
            case BuildingWorldPirates raid when PirateReturn(raid) <= 0:
                return PiratePrice(raid);
            case BuildingWorldWonder wonder when !WonderPending(wonder):
                return WonderCost(wonder);
            case BuildingWitch:
                return WitchCost();
            case WorldSuperMetal:
                return new ResourceAmount(ResourceType.superMetal, 12);
            default:
                return default;
        }
    }

    /// <summary>
    /// Grows by one per unlocked bonfire: 0 bonfires cost 12, and 3 cost 15.
    /// </summary>
    private static ResourceAmount WitchCost() =>
        new(ResourceType.@base, RaceDataManager.Instance.GetBonfiresUnlocked() + 12);

    /// <summary>
    /// NaN or infinite progress gives "Open quest". Otherwise the value is clamped to 0..1 and
    /// floored to a percent, so 0.456 shows 45% and 1.3 shows 100%.
    /// </summary>
    private static string QuestProgress(BuildingQuest quest)
    {
        float progress = quest.GetProgressPercentage();
        return float.IsNaN(progress) || float.IsInfinity(progress)
            ? "Open quest"
            : $"Quest in progress · {Mathf.FloorToInt(Mathf.Clamp01(progress) * 100f)}%";
    }

    /// <summary>
    /// The order of checks matters. Night blocks first, then day 28 outside morning or loading. A
    /// dungeon ready to turn in returns null before the day 29 block, so it can still be handed in
    /// then. After that come this dungeon's own expedition and one planned elsewhere.
    /// </summary>
    private static string DungeonRestriction(BuildingDungeon dungeon)
    {
        DaytimeManager time = DaytimeManager.Instance;
        int today = time.CurrentDay();
        if (time.IsNight())
        {
            return "Unavailable at night";
        }
        if (today == 28 && !time.IsMorningOrLoading())
        {
            return "Available in the morning";
        }
        if (IsQuestTurnIn(dungeon))
        {
            return null;
        }
        if (today == 29)
        {
            return "Unavailable on the final day";
        }
        if (dungeon.GetUnit() > 0)
        {
            // A positive GetUnit value yields an expedition message, split by IsInDaHouse.
            return dungeon.IsInDaHouse() ? "Expedition in progress" : "Expedition starts tomorrow";
        }
        return WorldManager.Instance.IsDungeonPlaned() ? "Another expedition is planned" : null;
    }

    /// <summary>
    /// Uses the race's display name for the resource, or the enum name when the race has no data
    /// for it.
    /// </summary>
    internal static string FormatCost(ResourceAmount price, bool blocked)
    {
        ResourceData resource = RaceManager.Instance.GetResourceData(price.type);
        string name = resource != null ? resource.GetName() : price.type.ToString();
        return blocked ? $"Requires {price.amount} {name}" : $"{price.amount} {name}";
    }

    /// <summary>
    /// Stops at the first unit that is dead, not a hero, has ranks, and sits at grid position 0 or
    /// higher other than 98 and 99. Null entries are skipped.
    /// </summary>
    private static bool HasReviveTarget()
    {
        foreach (UnitBase unit in UnitManager.Instance.GetAllUnits())
        {
            if (unit != null && unit.IsDead() && !unit.IsHero() && unit.HasRanks() && unit.GetGridPosition() >= 0 && unit.GetGridPosition() != 98 && unit.GetGridPosition() != 99)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Matched by name prefix with ordinal comparison, so Unity's "(Clone)" suffix on instance
    /// names does not affect it.
    /// </summary>
    private static bool IsHighValueSalvage(Destroyable target) =>
        target.name.StartsWith("DestroyableFloatsamChest", StringComparison.Ordinal) ||
        target.name.StartsWith("DestroyableFloatsamShards", StringComparison.Ordinal) ||
        target.name.StartsWith("DestroyableSuperMetal", StringComparison.Ordinal);

    /// <summary>
    /// Null-safe; activeInHierarchy is also false when any parent object is inactive.
    /// </summary>
    private static bool IsShowing(GameObject indicator) => indicator != null && indicator.activeInHierarchy;

    /// <summary>
    /// Checks run in enum order. A missing spawner gives Unknown before any other check. A glory
    /// rush blocks only outside morning or loading and only while the bonus glory is above 0.
    /// </summary>
    private static ProvokeBlock ProvokeRestriction()
    {
        if (ProvokedSpawner.Instance == null || BossSpawner.Instance == null || MonsterSpawner.Instance == null)
        {
            return ProvokeBlock.Unknown;
        }
        if (ProvokedSpawner.Instance.IsProvoked())
        {
            return ProvokeBlock.AlreadyProvoked;
        }
        if (BossSpawner.Instance.IsBossDead())
        {
            return ProvokeBlock.BossDead;
        }
        if (!DaytimeManager.Instance.IsWorkTime())
        {
            return ProvokeBlock.AfterWork;
        }
        return !DaytimeManager.Instance.IsMorningOrLoading() && MonsterSpawner.Instance.GetBonusGlory() > 0f
            ? ProvokeBlock.Rush
            : ProvokeBlock.None;
    }

    /// <summary>
    /// Returns the sprite shown inside the marker; types without a lookup, and failed lookups, give
    /// null.
    /// </summary>
    internal static Sprite GetSymbol(ClickableSprite target) => target switch
    {
        WorldMonster monster => GetUnit(monster.GetEntityType())?.GetIcon(),
        WorldSpell spell => GetSpell(spell)?.GetIcon(),
        Trap trap => GetUnit(Captured(trap))?.GetIcon(),
        DropRelic drop => GetRelic(RelicDrop(drop))?.GetIcon(),
        WorldRelic offer => GetRelic(RelicOffer(offer))?.GetIcon(),
        WorldItem offer => GetItem(offer)?.GetIcon(),
        DropUnit unit => GetUnit(UnitDrop(unit))?.GetIcon(),
        WorldUnit unit => GetUnit(UnitOffer(unit))?.GetIcon(),
        WorldHero hero => GetHero(hero)?.GetIcon(),
        UnitQuest cage => GetUnit(CageUnit(cage))?.GetIcon(),
        _ => null
    };

    /// <summary>
    /// The id is an enum value, so there is no empty check before the SpellManager lookup.
    /// </summary>
    private static SpellBase GetSpell(WorldSpell target) => SpellManager.Instance.GetSpell(SpellId(target));

    /// <summary>
    /// An empty id skips the addressables lookup and returns null, which callers turn into Hidden
    /// or a fallback name.
    /// </summary>
    private static Item GetItem(WorldItem target) => string.IsNullOrEmpty(ItemOffer(target)) ? null : AddressablesManager.Instance.GetItem(ItemOffer(target));

    private static Unit GetUnit(string id) => string.IsNullOrEmpty(id) ? null : AddressablesManager.Instance.GetUnit(id);

    private static Relic GetRelic(string id) => string.IsNullOrEmpty(id) ? null : AddressablesManager.Instance.GetRelic(id);

    private static Hero GetHero(WorldHero target) => string.IsNullOrEmpty(HeroId(target)) ? null : AddressablesManager.Instance.GetHero(HeroId(target));

    /// <summary>
    /// Returns the fallback when the localized string is null or has no entry; otherwise resolves
    /// it with no format arguments.
    /// </summary>
    private static string Localize(LocalizedString text, string fallback) => text == null || text.IsEmpty ? fallback : text.GetLocalizedString();
}
