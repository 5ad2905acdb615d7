/*
 * One test a job of shared/JOBS.md, through Plugin in the start example's stand-in game.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using ScoutsMap.Start;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace ScoutsMap.Tests;

/// <summary>
/// Each test gets a fresh scene through GameTest; Game reuses the current test's scene or starts
/// one with the default config.
/// </summary>
public sealed class JobTests : GameTest
{
    /// <summary>
    /// True only when Harmony lists the plug-in's id among the owners of patches on that method; an
    /// unpatched method gives null patch info, which ?. and == true turn into false.
    /// </summary>
    private static bool Patched(Type type, string method) =>
        Harmony.GetPatchInfo(AccessTools.Method(type, method))?.Owners.Contains("calsatro.scoutsmap") == true;

    private static Vector2 ScreenOf(Component item) => StandInGame.ScreenOf(item);

    /// <summary>
    /// Dispose sets the version back to 0.8.071, the case that must not warn; both a higher version
    /// and text that is not a version number must log "&lt;version&gt; is untested".
    /// </summary>
    [Theory]
    [InlineData("0.8.071", false)]
    [InlineData("0.9.2", true)]
    [InlineData("early access", true)]
    public void J1_LoadPatchesAndLogsReadyWarningOfNewerOrUnreadableVersions(string version, bool warned)
    {
        Application.version = version;
        StandInGame game = Start();
        Assert.Contains("Scout's Map ready.", Log.ToString());
        Assert.Equal(warned, Log.ToString().Contains($"{version} is untested"));
        Assert.True(game.Plugin.enabled);
        // Each of the three game methods (the click, the marker Init and the camera Update) must
        // carry the plug-in's patch.
        Assert.True(Patched(typeof(GameInputManager), "GameClick") && Patched(typeof(UIMarker), "Init") && Patched(typeof(GameCamera), "Update"));
    }

    [Fact]
    public void J1_StartFailureLogsUndoesPatchesAndDisables()
    {
        // A config folder that cannot be made: binding the settings fails.
        string blocked = Path.Combine(Folder, "blocked");
        File.WriteAllText(blocked, "");
        // The scene is built directly rather than through Start, which would write the config
        // under Folder instead of the blocked path.
        var game = new StandInGame(blocked);
        game.Frames(2);
        Assert.Contains("Scout's Map could not start: ", Log.ToString());
        Assert.False(game.Plugin.enabled);
        // After the failed start, the GameClick patch must be gone again and no badge may exist.
        Assert.False(Patched(typeof(GameInputManager), "GameClick"));
        Assert.Empty(game.Badges);
    }

    [Fact]
    public void J2_ConfigFileGetsEveryKeyAndEditsAreHonouredOnNextLoad()
    {
        Start();
        string text = File.ReadAllText(ConfigPath);
        // Every MarkerGroup name plus the seven named settings must begin a line as "key = "; the
        // leading newline rules out a match in the middle of a line.
        foreach (string key in Enum.GetNames(typeof(MarkerGroup)).Concat(new[] { "UnitBuildingUpgrades", "StarRewardIcons",
            "OnScreenBadges", "EdgeArrows", "HideUnavailable", "EdgeArrowLimit", "BadgeSizePercent" }))
            Assert.Contains($"\n{key} = ", text);
        // Shops is written as FALSE in capitals, the badge size as 120 and OnScreenBadges as
        // Sometimes; on reload, the shop must have no badge and the quest badge's scale must be
        // 1.2 to three decimals.
        File.WriteAllText(ConfigPath, text.Replace("Shops = true", "Shops = FALSE")
            .Replace("BadgeSizePercent = 100", "BadgeSizePercent = 120").Replace("OnScreenBadges = Always", "OnScreenBadges = Sometimes"));
        StandInGame game = Start();
        Assert.Null(game.BadgeOf(game.Shop));
        Assert.Equal(1.2f, game.BadgeOf(game.Quest).transform.localScale.x, 3);
    }

    [Fact]
    public void J3_BadgesStandAboveTargetsInViewShowTheirStateAndKeepApart()
    {
        StandInGame game = Game;
        // Edge arrows are left out: the five on-screen targets must have one badge each, compared
        // as sorted icon kinds so that order does not matter.
        MarkerBadge[] badges = game.Badges.Where(badge => !badge.IsEdge).ToArray();
        Assert.Equal(new[] { MarkerIcon.Treasure, MarkerIcon.Road, MarkerIcon.Shop, MarkerIcon.Quest, MarkerIcon.Witch }.OrderBy(kind => kind),
            badges.Select(badge => badge.Target.Kind).OrderBy(kind => kind));
        Assert.All(badges, badge => Assert.True(ScreenOf(badge).y > ScreenOf(badge.Target.Clickable).y));
        // The child named Unavailable must be active exactly when the badge's state is anything
        // but Available.
        Assert.All(badges, badge => Assert.Equal(badge.State != MarkerState.Available, badge.transform.Find("Unavailable").gameObject.activeSelf));
        Assert.Equal(MarkerState.Cost, game.BadgeOf(game.Witch).State);
        Assert.Null(game.BadgeOf(game.Hospital));
        // Every ordered pair of on-screen badges must be at least 36 screen units apart on x or on
        // y, so two overlapping squares fail.
        foreach (MarkerBadge badge in badges)
            foreach (MarkerBadge other in badges.Where(other => other != badge))
                Assert.True(Math.Abs(ScreenOf(badge).x - ScreenOf(other).x) >= 36f || Math.Abs(ScreenOf(badge).y - ScreenOf(other).y) >= 36f);
        // The quest's question mark pushes its badge aside.
        Assert.NotEqual(ScreenOf(game.Quest).x, ScreenOf(game.BadgeOf(game.Quest)).x);
    }

    [Fact]
    public void J4_EdgeArrowPinnedToTheFrameTurnsToItsTarget()
    {
        // The scene is built by hand so that the post's sprite can be cleared and its game marker
        // made before any frame runs.
        var game = new StandInGame(Folder);
        // The game marks the post itself, and its renderer has no sprite: the art's own symbol shows.
        game.TradingPost.GetComponent<SpriteRenderer>().sprite = null;
        StandInGame.UiChild(game.MarkerContainer.transform, "Post marker", typeof(UIMarker)).GetComponent<UIMarker>().Init(game.TradingPost.gameObject, null);
        game.Frames(2);
        MarkerBadge post = game.BadgeOf(game.TradingPost);
        Assert.NotNull(post.transform.Find("Encounter").GetComponent<Image>().sprite);
        Assert.True(post.IsEdge);
        // Pinned at the right edge, within 40 units of Screen.width; its Bearing child must be
        // within 10 degrees of no turn about z.
        Assert.True(ScreenOf(post).x > Screen.width - 40f);
        Assert.InRange(post.transform.Find("Bearing").localRotation.zAngle, -10f, 10f);
    }

    [Fact]
    public void J4_EdgeArrowLimitKeepsAvailableTargetsFirstThenTheNearest()
    {
        // With a limit of 4 and four more witches at x 20, 24, 28 and 32 (y 8), the trading post
        // must still hold a slot, so the witch at x 32, the farthest, is the one left out.
        StandInGame game = Start("[MarkerDisplay]\nEdgeArrowLimit = 4\n");
        for (int i = 0; i < 4; i++)
            game.Site<BuildingWitch>("Far witch", 20f + 4f * i, 8f);
        game.Frames(16);
        MarkerBadge[] edges = game.Badges.Where(badge => badge.IsEdge).ToArray();
        Assert.Equal(4, edges.Length);
        Assert.Contains(edges, badge => badge.Target.Clickable == game.TradingPost);
        Assert.DoesNotContain(edges, badge => badge.Target.Position.x == 32f);
    }

    [Fact]
    public void J5_TooltipShowsTitleAndDetailBesideTheHoveredBadgeUntilItGoes()
    {
        StandInGame game = Game;
        Vector2 quest = ScreenOf(game.BadgeOf(game.Quest));
        game.PointAt(quest);
        // The title is on the first line; the detail follows inside rich-text size 15 and colour
        // tags.
        Assert.Equal("Lost sheep\n<size=15><color=#FFD994>Quest in progress · 40%</color></size>", game.TooltipText);
        RectTransform tooltip = Object.FindObjectsOfType<Image>().Single(image => image.name == "Scout's Map tooltip").rectTransform;
        var corners = new Vector3[4];
        tooltip.GetWorldCorners(corners);
        // No badge's centre may lie strictly inside the tooltip's rectangle, whose corners 0 and 2
        // are bottom left and top right.
        Assert.All(game.Badges, badge => Assert.False(ScreenOf(badge).x > corners[0].x && ScreenOf(badge).x < corners[2].x &&
            ScreenOf(badge).y > corners[0].y && ScreenOf(badge).y < corners[2].y));
        // Pointing at (5, 5) must hide the tooltip; after hovering the quest again, switching to
        // gamepad input must hide it within one frame.
        game.PointAt(new Vector2(5f, 5f));
        Assert.False(tooltip.gameObject.activeSelf);
        game.PointAt(quest);
        GamepadManager.Instance.gamepadInUse = true;
        game.Frames();
        Assert.False(tooltip.gameObject.activeSelf);
    }

    [Fact]
    public void J6_ClickMovesTheCameraToAvailableTargetsOnly()
    {
        StandInGame game = Game;
        // The witch is in the Cost state, so a click on it leaves the camera at (0, 0, -10); a
        // click on the shop moves it to (-4, 1) and keeps z at -10.
        game.Click(ScreenOf(game.BadgeOf(game.Witch)));
        Assert.Equal(new Vector3(0f, 0f, -10f), game.Camera.transform.position);
        game.Click(ScreenOf(game.BadgeOf(game.Shop)));
        Assert.Equal(new Vector3(-4f, 1f, -10f), game.Camera.transform.position);
    }

    [Fact]
    public void J7_ClicksAndDragsOnBadgesDoNotReachTheGame()
    {
        StandInGame game = Game;
        Vector2 shop = ScreenOf(game.BadgeOf(game.Shop));
        // The game must not get a click on the shop badge but must get one 150 units below it.
        Assert.False(game.GameGetsClick(shop));
        Assert.True(game.GameGetsClick(shop + new Vector2(0f, -150f)));
        int clicks = game.GameInput.clicks;
        // A GameClick called directly with an input context must still raise the click count by
        // one.
        game.GameInput.GameClick(new InputAction.CallbackContext(true, new InputControl(VirtualInputManager.Instance.cursor)));
        Assert.Equal(clicks + 1, game.GameInput.clicks);

        // FieldRefAccess reads the camera's private drag origin: a press on the quest badge must
        // leave it at zero, while a press at (300, 200) must set it there.
        var dragOrigin = AccessTools.FieldRefAccess<GameCamera, Vector3>("m_DragOrigin");
        Input.mousePosition = ScreenOf(game.BadgeOf(game.Quest));
        Input.SetMouseButton(true);
        game.Frames();
        Assert.Equal(Vector3.zero, dragOrigin(game.Camera));
        Input.SetMouseButton(false);
        game.PointAt(new Vector2(300f, 200f));
        Input.SetMouseButton(true);
        game.Frames();
        Input.SetMouseButton(false);
        Assert.Equal(new Vector3(300f, 200f), dragOrigin(game.Camera));

        // The calendar shortcut laid over the badge takes the click back to the game.
        game.CalendarBadge.position = shop;
        Assert.True(game.GameGetsClick(shop));
    }

    [Fact]
    public void J8_GameMarkerImageHiddenWhileTheBadgeStandsForIt()
    {
        // With edge arrows off, the game's marker image starts disabled, and after the camera
        // moves to (-1, 20) it must be enabled again by the next frame.
        StandInGame game = Start("[MarkerDisplay]\nEdgeArrows = Off\n");
        Assert.False(game.NativeMarkerImage.enabled);
        game.Camera.SetPosition(new Vector3(-1f, 20f));
        game.Frames();
        Assert.True(game.NativeMarkerImage.enabled);
    }

    [Fact]
    public void J9_WhileDetailsHeldShowsOnlyWhileTheActionIsHeld()
    {
        // The trading post lies off screen, as an edge arrow in J4, so here its badge may exist
        // only in frames where Details.held is true.
        StandInGame game = Start("[MarkerDisplay]\nEdgeArrows = While Details Held\n");
        Assert.Null(game.BadgeOf(game.TradingPost));
        game.Details.held = true;
        game.Frames();
        Assert.True(game.BadgeOf(game.TradingPost).IsEdge);
        game.Details.held = false;
        game.Frames();
        Assert.Null(game.BadgeOf(game.TradingPost));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void J10_StarRewardShowsTheStarIconWhileStarRewardIconsIsOn(bool on)
    {
        // When StarRewardIcons is on, the quest's Encounter image must be the star resource icon
        // and otherwise must not be; the shop's image must not be the star in either case.
        StandInGame game = Start($"[MarkerAppearance]\nStarRewardIcons = {(on ? "true" : "false")}\n");
        Sprite star = RaceManager.Instance.GetResourceData(ResourceType.star).icon;
        Sprite Symbol(ClickableSprite target) => game.BadgeOf(target).transform.Find("Encounter").GetComponent<Image>().sprite;
        Assert.Equal(on, Symbol(game.Quest) == star);
        Assert.True(Symbol(game.Shop) != star);
    }

    [Fact]
    public void J11_NewMarkerContainerRebindsRescansAndDropsDestroyedTargets()
    {
        StandInGame game = Game;
        // A board added after start has no badge even after 16 frames; once UIManager's
        // markerContainer is swapped for a new world canvas, one frame must give it a badge whose
        // grandparent is the new container's parent and drop the destroyed shop.
        BuildingBoard board = game.Target<BuildingBoard>("Board", 2f, 1f);
        game.Frames(16);
        Assert.Null(game.BadgeOf(board));
        CanvasGroup container = StandInGame.NewWorldCanvas("Next scene UI");
        StandInGame.Set(UIManager.Instance, "markerContainer", container);
        Object.Destroy(game.Shop.gameObject);
        game.Frames();
        Assert.Same(container.transform.parent, game.BadgeOf(board).transform.parent.parent);
        Assert.DoesNotContain(game.Badges, badge => badge.Target.Kind == MarkerIcon.Shop);
    }

    [Fact]
    public void J12_UnloadUndoesPatchesRestoresMarkerImagesAndDestroysTheOverlay()
    {
        StandInGame game = Game;
        MarkerBadge badge = game.BadgeOf(game.Shop);
        Sprite plate = badge.GetComponent<Image>().sprite;
        // With no frame run, destroying the plug-in's object must remove the GameClick patch,
        // re-enable the game's marker image, and leave the badge and its plate sprite comparing
        // equal to null, as destroyed Unity objects do.
        Object.Destroy(game.Plugin.gameObject);
        Assert.False(Patched(typeof(GameInputManager), "GameClick"));
        Assert.True(game.NativeMarkerImage.enabled);
        Assert.True(badge == null && plate == null);
    }
}
