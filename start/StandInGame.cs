/*
 * The game's part of the start example, shared with the tests: a small scene of the stand-in
 * game with the managers the plug-in asks, a world UI canvas, a camera and a handful of targets,
 * and the plug-in loaded into it as the mod loader loads it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Tilemaps;
using UnityEngine.UI;

namespace ScoutsMap.Start;

public sealed class StandInGame
{
    public readonly Plugin Plugin;
    public readonly GameCamera Camera;
    public readonly CanvasGroup MarkerContainer;
    public readonly Image NativeMarkerImage;
    public readonly InputAction Details = new("Game/WorkerMenu");
    public readonly GameInputManager GameInput = new();
    public readonly Tilemap Fog;
    public readonly BuildingShop Shop;
    public readonly BuildingQuest Quest;
    public readonly BuildingWitch Witch;
    public readonly BuildingTradingPost TradingPost;
    public readonly BuildingHospital Hospital;
    public readonly UIArrowRoad RoadArrow;
    public readonly DropChest Chest;
    public readonly RectTransform CalendarBadge;
    private readonly Sprite square;

    /// <summary>
    /// Loads the plug-in first, as the loader does at start-up, then builds the scene. The config
    /// file lies in configFolder.
    /// </summary>
    public StandInGame(string configFolder)
    {
        Paths.ConfigPath = configFolder;
        Chainloader.Load<VisitorCalendar.CalendarPlugin>();
        Plugin = Chainloader.Load<Plugin>();
        var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        square = Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 16f, 0, SpriteMeshType.FullRect, Vector4.zero);

        Camera = new GameObject("Main Camera", typeof(UnityEngine.Camera), typeof(GameCamera)).GetComponent<GameCamera>();
        Camera.transform.position = new Vector3(0f, 0f, -10f);
        MarkerContainer = NewWorldCanvas("World UI");
        Transform canvas = MarkerContainer.transform.parent;
        new GameObject("EventSystem", typeof(EventSystem));
        CalendarBadge = UiChild(canvas, "Calendar", typeof(VisitorCalendar.DayBadge));
        CalendarBadge.anchoredPosition = new Vector2(880f, 470f);
        CalendarBadge.sizeDelta = new Vector2(80f, 80f);
        var tooltipText = UiChild(canvas, "Tooltip", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        tooltipText.font = new TMP_FontAsset();

        var actions = new GameObject("Input", typeof(PlayerInput)).GetComponent<PlayerInput>();
        actions.actions = new InputActionAsset(Details);
        Fog = new GameObject("Fog", typeof(Tilemap)).GetComponent<Tilemap>();
        Sprite small = Sprite.Create(texture, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 16f, 0, SpriteMeshType.FullRect, Vector4.zero);
        var star = new ResourceData { title = "stars", icon = small };
        GameManager.Instance = new GameManager();
        UIManager.Instance = new UIManager(MarkerContainer);
        TooltipManager.Instance = new TooltipManager(tooltipText);
        DialogueManager.Instance = new DialogueManager();
        GamepadManager.Instance = new GamepadManager { playerInput = actions };
        VirtualInputManager.Instance = new VirtualInputManager();
        DaytimeManager.Instance = new DaytimeManager { day = 3 };
        RaceManager.Instance = new RaceManager { fog = Fog };
        RaceManager.Instance.resources[ResourceType.star] = star;
        RaceManager.Instance.resources[ResourceType.wood] = new ResourceData { title = "wood" };
        RaceDataManager.Instance = new RaceDataManager { stars = 3 };
        ResourceManager.Instance = new ResourceManager();
        ResourceManager.Instance.stock[ResourceType.wood] = 10;
        ResourceManager.Instance.stock[ResourceType.food] = 20;
        AddressablesManager.Instance = new AddressablesManager();
        UnitManager.Instance = new UnitManager();
        UnitManager.Instance.units.Add(new UnitBase { identifier = "archer", title = "Archer" });
        WorldManager.Instance = new WorldManager();
        RoadBuilder.Instance = new RoadBuilder();

        // In view: a market, a quest with a star reward and an indicator, a witch the kingdom
        // cannot pay, a road and a chest that the game marks itself. Out of view: a trading post.
        // Under the fog: a hospital.
        Shop = Site<BuildingShop>("Market", -4f, 1f);
        Set(Shop, "stringTitle", new LocalizedString("Market"));
        Quest = Site<BuildingQuest>("Quest", 3f, -2f);
        Quest.title = "Lost sheep";
        Quest.progress = 0.4f;
        Quest.task = new QuestTask();
        Quest.reward = star;
        var indicator = new GameObject("QuestionMark", typeof(SpriteRenderer));
        indicator.transform.SetParent(Quest.transform, false);
        indicator.transform.localPosition = new Vector3(0.3f, 0.9f, 0f);
        indicator.GetComponent<SpriteRenderer>().sprite = small;
        Witch = Site<BuildingWitch>("Witch", 0f, 3f);
        TradingPost = Site<BuildingTradingPost>("Trading Post", 20f, 0f);
        TradingPost.title = "Trading Post";
        var overlay = Target<UIBuildingWorldOverlay>("Overlay", 0f, 0f);
        overlay.transform.SetParent(TradingPost.transform, false);
        Set(overlay, "buildingWorld", TradingPost);
        var trade = new GameObject("Trade food", typeof(UIBuildingOverlayElementTradingPost)).GetComponent<UIBuildingOverlayElementTradingPost>();
        Set(trade, "resource", new ResourceAmount(ResourceType.food, 1));
        overlay.buttons.Add(trade);
        Hospital = Site<BuildingHospital>("Hospital", -6f, -3f);
        Fog.SetTile(Fog.WorldToCell(Hospital.transform.position), new TileBase());

        RoadArrow = Target<UIArrowRoad>("Road arrow", 6f, 2f);
        Set(RoadArrow, "m_RoadIdentifier", "north");
        var road = new GameObject("North road", typeof(Road)).GetComponent<Road>();
        road.identifier = "north";
        road.parts.Add(road.gameObject);
        road.cost = new ResourceAmount(ResourceType.wood, 5);
        RoadBuilder.Instance.roads.Add(road);
        UIManager.Instance.roadButtons.Add(RoadArrow.transform);

        Chest = Target<DropChest>("Chest", -1f, -3f);
        var marker = UiChild(MarkerContainer.transform, "Event marker", typeof(UIMarker)).GetComponent<UIMarker>();
        marker.Init(Chest.gameObject, null);
        NativeMarkerImage = marker.GetComponent<Image>();
    }

    /// <summary>
    /// Sets a game object's private field, as the game's prefab would.
    /// </summary>
    public static void Set(object target, string field, object value) => AccessTools.Field(target.GetType(), field).SetValue(target, value);

    /// <summary>
    /// A world UI canvas with a raycaster and the game's marker container across it.
    /// </summary>
    public static CanvasGroup NewWorldCanvas(string name)
    {
        var canvas = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        RectTransform container = UiChild(canvas.transform, "Markers", typeof(CanvasGroup));
        container.anchorMin = Vector2.zero;
        container.anchorMax = Vector2.one;
        container.sizeDelta = Vector2.zero;
        return container.GetComponent<CanvasGroup>();
    }

    public static RectTransform UiChild(Transform parent, string name, params System.Type[] types)
    {
        var rect = new GameObject(name, new[] { typeof(RectTransform) }.Concat(types).ToArray()).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        return rect;
    }

    public T Target<T>(string name, float x, float y) where T : ClickableSprite
    {
        var target = new GameObject(name, typeof(SpriteRenderer), typeof(BoxCollider2D), typeof(T));
        target.GetComponent<SpriteRenderer>().sprite = square;
        target.transform.position = new Vector3(x, y, 0f);
        return target.GetComponent<T>();
    }

    /// <summary>
    /// A world building, listed where the plug-in looks for generated sites.
    /// </summary>
    public T Site<T>(string name, float x, float y) where T : BuildingWorld
    {
        T site = Target<T>(name, x, y);
        WorldManager.Instance.buildings.Add(site);
        return site;
    }

    public void Frames(int count = 1)
    {
        for (int i = 0; i < count; i++)
            PlayerLoop.RunFrame();
    }

    internal IEnumerable<MarkerBadge> Badges => Object.FindObjectsOfType<MarkerBadge>();

    internal MarkerBadge BadgeOf(ClickableSprite target) => Badges.FirstOrDefault(badge => badge.Target.Clickable == target);

    public static Vector2 ScreenOf(Component item) => RectTransformUtility.WorldToScreenPoint(null, item.transform.position);

    /// <summary>
    /// Moves the mouse there and runs a frame, so the event system hovers what lies under it.
    /// </summary>
    public void PointAt(Vector2 screen)
    {
        Input.mousePosition = screen;
        Frames();
    }

    /// <summary>
    /// Presses and releases the left button over the point, a frame each.
    /// </summary>
    public void Click(Vector2 screen)
    {
        PointAt(screen);
        Input.SetMouseButton(true);
        Frames();
        Input.SetMouseButton(false);
        Frames();
    }

    public string TooltipText => Object.FindObjectsOfType<TextMeshProUGUI>()
        .FirstOrDefault(text => text.transform.parent.name == "Scout's Map tooltip")?.text;

    /// <summary>
    /// Sends a performed mouse click at the point through the game's click handler and tells
    /// whether the game got it.
    /// </summary>
    public bool GameGetsClick(Vector2 screen)
    {
        Input.mousePosition = screen;
        int before = GameInput.clicks;
        GameInput.GameClick(new InputAction.CallbackContext(true, new InputControl(new Mouse())));
        return GameInput.clicks > before;
    }

    /// <summary>
    /// Takes the whole scene down, the plug-in's own object with it, so the plug-in unloads.
    /// </summary>
    public static void Clear()
    {
        foreach (Transform item in Object.FindObjectsOfType<Transform>(true).Where(item => item.parent == null))
            Object.Destroy(item.gameObject);
        Chainloader.PluginInfos.Clear();
        Input.mousePosition = Vector3.zero;
    }

    public static string DefaultConfigFolder => Path.Combine(Path.GetTempPath(), "scoutsmap-start", "config");
}
