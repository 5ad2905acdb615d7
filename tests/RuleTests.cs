/*
 * The rules the jobs rest on: placement, settings, the state and description branches of the
 * targets, the projection of the game's indicators and the choice of art.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using ScoutsMap.Start;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.Spawner;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.Localization;
using Xunit;

namespace ScoutsMap.Tests;

/// <summary>
/// Pure geometry cases for MarkerLayout, checked against one fixed frame at scale 1 with no game
/// objects involved.
/// </summary>
public sealed class LayoutRules
{
    /// <summary>
    /// The frame spans 0 to 1000 across and 0 to 800 upward, and the expected coordinates in the
    /// cases below are read against those limits.
    /// </summary>
    private static readonly MarkerBounds Frame = new(0f, 0f, 1000f, 800f);

    [Fact]
    public void PlaceAboveCentresOverTheTopAndFailsPastTheFrame()
    {
        // At scale 1 the marker lifts 20 above the point, from y 200 to 220, with x unchanged;
        // from y 780 the same lift would reach the 800 top edge, and placement fails.
        Assert.True(MarkerLayout.TryPlaceAbove(Frame, new(100f, 200f), 1f, out MarkerPoint point));
        Assert.Equal((100f, 220f), (point.X, point.Y));
        Assert.False(MarkerLayout.TryPlaceAbove(Frame, new(100f, 780f), 1f, out _));
    }

    [Fact]
    public void KeepClearMovesToTheNearestClearSpotWithinReachOrFails()
    {
        var preferred = new MarkerPoint(100f, 220f);
        // A box well away from the preferred point leaves the point where it is.
        Assert.True(MarkerLayout.TryKeepClear(Frame, preferred, 1f, new[] { new MarkerBounds(300f, 0f, 400f, 50f) }, out MarkerPoint point));
        Assert.Equal((100f, 220f), (point.X, point.Y));
        // Taking the box as x 90 to 130, the nearest clear spot is x 71, 19 left of its 90 edge
        // and a 29 step from 100, which is shorter than the 49 step to 149 on the right.
        Assert.True(MarkerLayout.TryKeepClear(Frame, preferred, 1f, new[] { new MarkerBounds(90f, 190f, 130f, 250f) }, out point));
        Assert.Equal((71f, 220f), (point.X, point.Y));
        // Widening the box to 60 to 160 would need a 59 step left or a 79 step right, and the call
        // fails, so the reach is shorter than both.
        Assert.False(MarkerLayout.TryKeepClear(Frame, preferred, 1f, new[] { new MarkerBounds(60f, 190f, 160f, 250f) }, out _));
    }

    [Fact]
    public void ReserveBlocksPointsWithinTheGapOnBothAxes()
    {
        var occupied = new List<MarkerPoint> { new(100f, 100f) };
        // The point (130, 110) is 30 across and 10 up from the occupied (100, 100), inside the gap
        // on both axes, so it is refused; (100, 140) is 40 up, outside the vertical gap, so it is
        // taken.
        Assert.False(MarkerLayout.TryReserve(new(130f, 110f), 1f, occupied));
        Assert.True(MarkerLayout.TryReserve(new(100f, 140f), 1f, occupied));
        // An accepted point is appended to the shared list, so the count goes from 1 to 2.
        Assert.Equal(2, occupied.Count);
    }

    [Fact]
    public void EdgeAnchorsTowardTheTargetAndSlidesAlongTheSideWhenTaken()
    {
        var occupied = new List<MarkerPoint>();
        // For a target at x 2000, past the right side, the first marker sits 16 inside the 1000
        // edge at the target's height of 400; the identical second call finds that spot in the
        // shared list and slides 36 along the side to y 436.
        Assert.True(MarkerLayout.TryPlaceEdge(Frame, 2000f, 400f, 500f, 400f, 1f, occupied, out MarkerPoint first));
        Assert.True(MarkerLayout.TryPlaceEdge(Frame, 2000f, 400f, 500f, 400f, 1f, occupied, out MarkerPoint second));
        Assert.Equal((984f, 400f, 984f, 436f), (first.X, first.Y, second.X, second.Y));
        // In a frame only 20 wide, no side marker can be placed.
        Assert.False(MarkerLayout.TryPlaceEdge(new MarkerBounds(0f, 0f, 20f, 800f), 2000f, 400f, 10f, 400f, 1f, occupied, out _));
    }

    [Fact]
    public void TooltipGoesTowardTheMiddleThenAroundOccupiedBadgesAndFailsWhenTooLarge()
    {
        // For a 200 by 100 tooltip, each placement below sits 23 beyond the tooltip's half size
        // from the badge.
        var badge = new MarkerPoint(200f, 400f);
        Assert.True(MarkerLayout.TryPlaceTooltip(Frame, badge, 200f, 100f, 1f, new List<MarkerPoint>(), out MarkerPoint point));
        // The badge is left of the middle at x 500, so the tooltip goes right: 200 + 100 + 23 =
        // 323.
        Assert.Equal((323f, 400f), (point.X, point.Y));
        Assert.True(MarkerLayout.TryPlaceTooltip(Frame, badge, 200f, 100f, 1f, new List<MarkerPoint> { new(323f, 400f) }, out point));
        // With (323, 400) occupied, the tooltip moves below instead: 400 − 50 − 23 = 327.
        Assert.Equal((200f, 327f), (point.X, point.Y));
        // A tooltip 1200 wide is wider than the 1000 frame, and placement fails.
        Assert.False(MarkerLayout.TryPlaceTooltip(Frame, badge, 1200f, 100f, 1f, new List<MarkerPoint>(), out _));
    }

    [Fact]
    public void EdgePriorityPutsAvailableFirstThenTheNearest()
    {
        // An available target 900 away ranks ahead of an unavailable one 1 away; between two
        // unavailable targets, the one 9 away ranks after the one 1 away.
        Assert.True(MarkerLayout.CompareEdgePriority(true, 900f, false, 1f) < 0);
        Assert.True(MarkerLayout.CompareEdgePriority(false, 9f, false, 1f) > 0);
    }
}

/// <summary>
/// Each case writes a config file to ConfigPath before building the ConfigFile that the settings
/// read.
/// </summary>
public sealed class SettingRules : GameTest
{
    /// <summary>
    /// Builds a bare object named after T that carries a T component and wraps it as an event
    /// target, so group checks can be made by component type alone.
    /// </summary>
    private static MarkerTarget Of<T>() where T : ClickableSprite => MarkerTarget.ForEvent(new GameObject(typeof(T).Name, typeof(T)));

    [Fact]
    public void GroupsNormaliseSpellingsFallBackToTheDefaultAndNarrowUnitUpgrades()
    {
        // The values test parsing: upper-case TRUE, the details-held value without spaces, and the
        // unreadable value maybe in two different groups.
        File.WriteAllText(ConfigPath, "[Markers]\nShops = TRUE\nTrades = whiledetailsheld\nRestoration = maybe\n" +
            "RareFinds = maybe\nUnitBuildingUpgrades = false\n");
        var groups = new MarkerGroups(new ConfigFile(ConfigPath));
        Assert.True(groups.Enabled(Of<BuildingShop>(), false));
        MarkerTarget trade = Of<BuildingTrade>();
        // The trade group is off when the second argument is false and on when it is true, which
        // matches the details-held value.
        Assert.Equal((false, true), (groups.Enabled(trade, false), groups.Enabled(trade, true)));
        // An unreadable value falls back to a default that differs by target, on here for the
        // building spot and off for the apple even with the second argument true.
        Assert.True(groups.Enabled(Of<BuildingSpotWorld>(), false));
        Assert.False(groups.Enabled(Of<WorldApple>(), true));
        MarkerTarget unit = Of<BuildingUnit>();
        // UnitBuildingUpgrades = false does not affect a unit building that has not been bought;
        // once m_Bought is set, the same building reads off.
        Assert.True(groups.Enabled(unit, false));
        StandInGame.Set(unit.Clickable, "m_Bought", true);
        Assert.False(groups.Enabled(unit, false));
    }

    [Fact]
    public void DisplayFiltersPlacementsByModeAndStatesByHideUnavailable()
    {
        // The two modes use different spellings: the details-held value is written here with
        // spaces.
        File.WriteAllText(ConfigPath, "[MarkerDisplay]\nOnScreenBadges = Off\nEdgeArrows = While Details Held\nHideUnavailable = true\n");
        var display = new MarkerDisplay(new ConfigFile(ConfigPath));
        // With the first argument false, badges stay off even when details are held; with it true,
        // edge arrows show only when the second argument is true.
        Assert.False(display.ShowsPlacement(false, true));
        Assert.Equal((false, true), (display.ShowsPlacement(true, false), display.ShowsPlacement(true, true)));
        // HideUnavailable keeps Available and drops Cost.
        Assert.Equal((true, false), (display.ShowsState(MarkerState.Available), display.ShowsState(MarkerState.Cost)));
        // This test never writes this file, so every display setting takes its default, which
        // shows Cost and never Hidden.
        var defaults = new MarkerDisplay(new ConfigFile(Path.Combine(Folder, "defaults.cfg")));
        Assert.Equal((true, false), (defaults.ShowsState(MarkerState.Cost), defaults.ShowsState(MarkerState.Hidden)));
    }
}

/// <summary>
/// Each case builds a game world, changes one condition at a time, and checks the state or tooltip
/// each change produces.
/// </summary>
public sealed class TargetRules : GameTest
{
    [Fact]
    public void FogHidesCoveredTargetsWhileProvokeNeedsOnlyToBeUncovered()
    {
        StandInGame game = Game;
        // The hospital reads Hidden from the start.
        Assert.Equal(MarkerState.Hidden, MarkerTarget.ForSite(game.Hospital).Read());
        // Fresh spawner instances start each provoke condition clear.
        ProvokedSpawner.Instance = new ProvokedSpawner();
        BossSpawner.Instance = new BossSpawner();
        MonsterSpawner.Instance = new MonsterSpawner();
        WorldMonster monster = game.Target<WorldMonster>("Wolf", 1f, 0f);
        monster.entityType = "wolf";
        WorldHermit hermit = game.Target<WorldHermit>("Hermit", 2f, 0f);
        // With both sprites switched off, the monster still reads Available while the hermit reads
        // Hidden, so provoking does not need a drawn sprite.
        monster.GetComponent<SpriteRenderer>().enabled = hermit.GetComponent<SpriteRenderer>().enabled = false;
        MarkerTarget provoke = MarkerTarget.ForEvent(monster.gameObject);
        Assert.Equal((MarkerState.Available, MarkerState.Hidden), (provoke.Read(), MarkerTarget.ForEvent(hermit.gameObject).Read()));
        // The chained assignment sets both flags to true, which restricts provoking.
        ProvokedSpawner.Instance.provoked = BossSpawner.Instance.bossDead = true;
        Assert.Equal(MarkerState.Restricted, provoke.Read());
        Assert.Equal("Another monster is already provoked", provoke.GetTooltip(MarkerState.Restricted).Detail);
        // A fog tile on the monster's cell turns the restricted target into Hidden.
        game.Fog.SetTile(game.Fog.WorldToCell(monster.transform.position), new UnityEngine.Tilemaps.TileBase());
        Assert.Equal(MarkerState.Hidden, provoke.Read());
    }

    [Fact]
    public void ShopIsInSetupThroughItsSetupDaysWhileItsCountdownShows()
    {
        StandInGame game = Game;
        // An apple's renderer stands in place of the shop's countdown display, and its enabled
        // flag is toggled below.
        SpriteRenderer countdown = game.Target<WorldApple>("Countdown", 9f, 9f).GetComponent<SpriteRenderer>();
        StandInGame.Set(game.Shop, "daysToSetup", 3);
        StandInGame.Set(game.Shop, "daysUntilWork", countdown);
        MarkerTarget shop = MarkerTarget.ForSite(game.Shop);
        // With 3 setup days on the current day, the shop is in Setup and its tooltip names day 4.
        Assert.Equal(MarkerState.Setup, shop.Read());
        Assert.Equal(("Market", "Opens on day 4"), shop.GetTooltip(MarkerState.Setup));
        countdown.enabled = false;
        // Hiding the countdown on the same day turns Setup into Hidden.
        Assert.Equal(MarkerState.Hidden, shop.Read());
        // Day 4 is the named opening day, and the shop reads Available.
        DaytimeManager.Instance.day = 4;
        Assert.Equal(MarkerState.Available, shop.Read());
    }

    [Fact]
    public void RoadReportsNightThenDayOneGloryLevelStarsAndCostInThatOrder()
    {
        StandInGame game = Game;
        // Each requirement is set above what the game currently has, so meeting them one by one
        // shows the order in which they are checked.
        Road road = RoadBuilder.Instance.GetRoad("north");
        (road.requiredGlory, road.requiredKingdomLevel, road.requiredStars) = (5, 2, 4);
        MarkerTarget target = MarkerTarget.ForRoad(game.RoadArrow, RoadBuilder.Instance);
        DaytimeManager time = DaytimeManager.Instance;
        (time.night, time.day) = (true, 1);
        var seen = new List<MarkerState> { target.Read() };
        time.night = false;
        seen.Add(target.Read());
        time.day = 2;
        seen.Add(target.Read());
        WorldManager.Instance.glory = 5;
        seen.Add(target.Read());
        RaceDataManager.Instance.kingdomLevel = 2;
        seen.Add(target.Read());
        RaceDataManager.Instance.stars = 4;
        seen.Add(target.Read());
        // Lowering wood to 4, one short of the 5 that the tooltip names, turns Available into
        // Cost.
        ResourceManager.Instance.stock[ResourceType.wood] = 4;
        seen.Add(target.Read());
        Assert.Equal(new[] { MarkerState.Night, MarkerState.DayOne, MarkerState.Glory, MarkerState.Level, MarkerState.Stars,
            MarkerState.Available, MarkerState.Cost }, seen);
        Assert.Equal(("Road expansion", "Requires 5 wood"), target.GetTooltip(MarkerState.Cost));
    }

    [Fact]
    public void DungeonRestrictionReasonsFollowTheirOrder()
    {
        StandInGame game = Game;
        BuildingDungeon dungeon = game.Site<BuildingDungeon>("Dungeon", 2f, 2f);
        (dungeon.task, dungeon.reward) = (new QuestTask(), new ResourceData());
        // The local function returns the detail only for a Restricted read, so a null in the list
        // marks any other state.
        string Reason() => EncounterTargets.Read(dungeon) == MarkerState.Restricted
            ? EncounterTargets.Describe(dungeon, MarkerState.Restricted).Detail : null;
        DaytimeManager time = DaytimeManager.Instance;
        var reasons = new List<string>();
        time.night = true;
        reasons.Add(Reason());
        (time.night, time.day) = (false, 28);
        reasons.Add(Reason());
        (time.morning, time.day, dungeon.task.done) = (true, 29, true);
        reasons.Add(Reason());
        dungeon.task.done = false;
        reasons.Add(Reason());
        (time.day, dungeon.unit) = (10, 2);
        reasons.Add(Reason());
        dungeon.inside = true;
        reasons.Add(Reason());
        (dungeon.unit, WorldManager.Instance.dungeonPlanned) = (0, true);
        reasons.Add(Reason());
        Assert.Equal(new[] { "Unavailable at night", "Available in the morning", null, "Unavailable on the final day",
            "Expedition starts tomorrow", "Expedition in progress", "Another expedition is planned" }, reasons);
    }

    [Fact]
    public void WitchIsPricedInStarsByBonfireAndHiddenAfterFour()
    {
        StandInGame game = Game;
        (RaceDataManager.Instance.bonfires, RaceDataManager.Instance.stars) = (1, 12);
        Assert.Equal(MarkerState.Cost, EncounterTargets.Read(game.Witch));
        Assert.Equal("Requires 13 base", EncounterTargets.Describe(game.Witch, MarkerState.Cost).Detail);
        RaceDataManager.Instance.stars = 13;
        Assert.Equal(MarkerState.Available, EncounterTargets.Read(game.Witch));
        // At 4 bonfires the witch reads Hidden whatever the stars.
        RaceDataManager.Instance.bonfires = 4;
        Assert.Equal(MarkerState.Hidden, EncounterTargets.Read(game.Witch));
    }

    [Fact]
    public void CampRestrictionsComeInOrderThenItsCostAndItHidesOnceRepaired()
    {
        StandInGame game = Game;
        BuildingWorldCamp camp = game.Site<BuildingWorldCamp>("Camp", 1f, 1f);
        // A world camp's icon is the restore icon.
        Assert.Equal(MarkerIcon.Restore, MarkerTarget.ForSite(camp).Kind);
        StandInGame.Set(camp, "resourceType", ResourceType.food);
        // The camp's own localized text is the reason while loading, before the boss-day check.
        StandInGame.Set(camp, "stringOnlyDuringDay", new LocalizedString("Only by day"));
        (MonsterSpawner.Instance, CombatManager.Instance) = (new MonsterSpawner(), new CombatManager { miniBoss = true });
        DaytimeManager time = DaytimeManager.Instance;
        (time.loading, time.bossDay) = (true, true);
        // Each step reads the state and then describes that same state, so the detail tracks
        // whichever check currently fails; the last detail, 1 food, is the camp's cost once no
        // restriction applies.
        var details = new List<string> { WorldSites.Describe(camp, WorldSites.Read(camp, camp)).Detail };
        time.loading = false;
        details.Add(WorldSites.Describe(camp, WorldSites.Read(camp, camp)).Detail);
        time.bossDay = false;
        details.Add(WorldSites.Describe(camp, WorldSites.Read(camp, camp)).Detail);
        CombatManager.Instance.miniBoss = false;
        details.Add(WorldSites.Describe(camp, WorldSites.Read(camp, camp)).Detail);
        Assert.Equal(new[] { "Only by day", "Unavailable on boss days", "Another miniboss is already active", "1 food" }, details);
        // A camp marked as repaired reads Hidden.
        camp.repairedOnDay = 2;
        Assert.Equal(MarkerState.Hidden, WorldSites.Read(camp, camp));
    }

    [Fact]
    public void TradingPostIsAvailableWithAnAffordableTradeRestrictedWithNoneAndHiddenWithoutTrades()
    {
        StandInGame game = Game;
        MarkerTarget post = MarkerTarget.ForSite(game.TradingPost);
        Assert.Equal((MarkerIcon.TradingPost, MarkerState.Available), (post.Kind, post.Read()));
        // Food at 4 is one short of the 5 the tooltip requires, and the post reads Restricted.
        ResourceManager.Instance.stock[ResourceType.food] = 4;
        Assert.Equal(MarkerState.Restricted, post.Read());
        Assert.Equal(("Trading Post", "Requires 5 of a resource the Trading Post accepts"), post.GetTooltip(MarkerState.Restricted));
        // Clearing the overlay's trade buttons leaves the post with no trades, and it reads
        // Hidden.
        game.TradingPost.GetComponentsInChildren<UIBuildingWorldOverlay>(true)[0].buttons.Clear();
        Assert.Equal(MarkerState.Hidden, post.Read());
    }

    [Fact]
    public void UnitBuildingCostsUntilBoughtThenOpensOnlyForAPlacedUnit()
    {
        StandInGame game = Game;
        BuildingUnit building = game.Site<BuildingUnit>("Barracks", 1f, 1f);
        StandInGame.Set(building, "unitIdentifier", "archer");
        StandInGame.Set(building, "m_Cost", ResourceType.gold);
        // The upgrade cost comes from the unit manager's table, keyed by the building's unit
        // identifier.
        UnitManager.Instance.upgradeCosts["archer"] = 30;
        MarkerTarget target = MarkerTarget.ForSite(building);
        Assert.Equal((MarkerIcon.Site, MarkerState.Cost), (target.Kind, target.Read()));
        Assert.Equal(("Archer", "Requires 30 gold"), target.GetTooltip(MarkerState.Cost));
        StandInGame.Set(building, "m_Bought", true);
        Assert.Equal(MarkerState.Restricted, target.Read());
        (UnitManager.Instance.units[0].gridPosition, ResourceManager.Instance.stock[ResourceType.gold]) = (1, 30);
        Assert.Equal(MarkerState.Available, target.Read());
    }
}

public sealed class IndicatorAndArtRules : GameTest
{
    [Fact]
    public void IndicatorsProjectDrawnRenderersOnTheCameraLayersOnly()
    {
        StandInGame game = Game;
        // Tracks the quest site's question mark and then projects it through the game camera.
        var indicators = new NativeIndicators();
        indicators.TrackSite(game.Quest);
        Camera camera = game.Camera.GetCamera();
        SpriteRenderer mark = game.Quest.transform.Find("QuestionMark").GetComponent<SpriteRenderer>();
        Vector2 centre = camera.WorldToScreenPoint(mark.bounds.center);
        indicators.Project(camera);
        // The sprite's projected centre is contained, but a point 40 pixels to its right is not.
        Assert.Equal((true, false), (indicators.Contains(camera, centre), indicators.Contains(camera, centre + new Vector2(40f, 0f))));
        (mark.gameObject.layer, camera.cullingMask) = (5, ~(1 << 5));
        indicators.Project(camera);
        Assert.False(indicators.Contains(camera, centre));
        (mark.gameObject.layer, mark.color) = (0, Color.clear);
        indicators.Project(camera);
        Assert.False(indicators.Contains(camera, centre));
    }

    [Fact]
    public void ArtGivesFramesByFamilyAndSymbolsInColourOrGrey()
    {
        // The art is disposable, so the using declaration releases it when the case ends.
        using var art = new MarkerArt();
        // Frames are shared by family: road and water use the same frame, apple and treasure use
        // the same frame, and the road plate differs from the shop's.
        Assert.Equal(art.Frame(MarkerIcon.Road), art.Frame(MarkerIcon.Water));
        Assert.Equal(art.Frame(MarkerIcon.Apple), art.Frame(MarkerIcon.Treasure));
        Assert.True(art.Frame(MarkerIcon.Road).Plate != art.Frame(MarkerIcon.Shop).Plate);
        Color32[] colour = art.Symbol(MarkerIcon.Treasure, true).texture.GetPixels32();
        Color32[] grey = art.Symbol(MarkerIcon.Treasure, false).texture.GetPixels32();
        // The coloured treasure symbol contains these exact pixel values, while the grey version
        // contains the other set and no pixel with the coloured red and green pair.
        Assert.Contains(colour, pixel => pixel.r == 217 && pixel.g == 147 && pixel.b == 58);
        Assert.Contains(grey, pixel => pixel.r == 147 && pixel.g == 158 && pixel.b == 172);
        Assert.DoesNotContain(grey, pixel => pixel.r == 217 && pixel.g == 147);
    }
}
