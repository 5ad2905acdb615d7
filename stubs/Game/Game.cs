/*
 * Stand-in for the game's own assembly (SuperFantasyKingdom and its Spawner, Spells and Weather
 * namespaces): its managers, data and camera. Each manager answers from the state that the host
 * sets in its public fields; nothing runs a game.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Tilemaps;

namespace SuperFantasyKingdom
{
    public abstract class Singleton<T> where T : class
    {
        public static T Instance { get; set; }
    }

    public enum ResourceType { none, gold, items, superMetal, @base, star, gem, food, wood }
    public enum RaceEvent { NONE, PIRATES_HEAD_TO_TAVERN_04, CloudColor }
    public enum BuildingSize { Small, Resource }
    public enum Actors { None, Merchant, Bard }

    public struct ResourceAmount
    {
        public ResourceType type;
        public int amount;
        public ResourceAmount(ResourceType type, int amount) { this.type = type; this.amount = amount; }
    }

    public class ResourceData
    {
        public string title;
        public Sprite icon;
        public string GetName() => title;
    }

    /// <summary>
    /// A unit, hero, relic or item from the game's catalogue.
    /// </summary>
    public class Entry
    {
        public string title;
        public Sprite icon;
        public int cost;
        public string GetName(bool withColor) => title;
        public string GetTitle() => title;
        public Sprite GetIcon() => icon;
        public int GetCost() => cost;
    }
    public sealed class Unit : Entry { }
    public sealed class Hero : Entry { }
    public sealed class Relic : Entry { }
    public sealed class Item : Entry { }

    public sealed class UnitBase : Entry
    {
        public string identifier;
        public bool dead, hero, ranks = true;
        public int level, gridPosition;
        public bool IsDead() => dead;
        public bool IsHero() => hero;
        public bool HasRanks() => ranks;
        public int GetGridPosition() => gridPosition;
    }

    public sealed class Actor
    {
        public UnityEngine.Localization.LocalizedString stringTitle;
    }

    public sealed class QuestTask
    {
        public bool done;
        public bool IsDone() => done;
    }

    public sealed class BuildingCity : Entry { }

    public sealed class GameManager : Singleton<GameManager>
    {
        public bool running = true, gameOver, forcedPause;
        public bool IsGameRunning() => running;
        public bool IsGameOver() => gameOver;
        public bool IsForcedPause() => forcedPause;
    }

    public sealed class DialogueManager : Singleton<DialogueManager>
    {
        public bool inDialogue;
        public Dictionary<Actors, Actor> actors = new();
        public bool IsInDialogue() => inDialogue;
        public Actor GetActor(Actors actor) => actors.TryGetValue(actor, out Actor found) ? found : null;
    }

    public sealed class GamepadManager : Singleton<GamepadManager>
    {
        public PlayerInput playerInput;
        public bool gamepadInUse;
        public PlayerInput GetPlayerInput() => playerInput;
        public bool IsGamepadInUse() => gamepadInUse;
    }

    /// <summary>
    /// Clicks from its own virtual cursor device count as virtual input.
    /// </summary>
    public sealed class VirtualInputManager : Singleton<VirtualInputManager>
    {
        public InputDevice cursor = new Mouse();
        public bool IsVirtualInput(InputAction.CallbackContext context) => context.control?.device == cursor;
    }

    public sealed class GameInputManager
    {
        public int clicks;

        /// <summary>
        /// The game's world click handler: here it only counts the clicks it gets.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GameClick(InputAction.CallbackContext context)
        {
            if (context.performed)
                clicks++;
        }
    }

    public sealed class GameCamera : MonoBehaviour
    {
        private Vector3 m_DragOrigin;
        public bool cutscene, moving;
        public static GameCamera Instance { get; private set; }
        private void Awake() => Instance = this;
        public Camera GetCamera() => GetComponent<Camera>();
        public bool IsCutscene() => cutscene;
        public bool IsMoving() => moving;
        public void SetPosition(Vector3 target) => transform.position = new Vector3(target.x, target.y, transform.position.z);

        /// <summary>
        /// A press starts a drag from the mouse's world point.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (Input.GetMouseButtonDown(0))
                m_DragOrigin = Input.mousePosition;
        }
    }

    public sealed class Road : MonoBehaviour
    {
        public string identifier;
        public bool city;
        public GameObject pier;
        public List<GameObject> parts = new();
        public int requiredGlory, requiredKingdomLevel, requiredStars;
        public ResourceAmount cost;
        public ResourceAmount GetCost() => cost;
    }

    public sealed class RoadBuilder : Singleton<RoadBuilder>
    {
        public List<Road> roads = new();
        public Road GetRoad(string identifier) => roads.FirstOrDefault(road => road.identifier == identifier);
    }

    public sealed class WorldManager : Singleton<WorldManager>
    {
        public List<BuildingWorld> buildings = new();
        public WorldHero hero;
        public int glory, nextGuest = -1, rebuilds;
        public bool dungeonPlanned;
        public List<BuildingWorld> GetBuildingsWorld() => buildings;
        public WorldHero GetWorldHero() => hero;
        public int GetGlory() => glory;
        public bool IsDungeonPlaned() => dungeonPlanned;
        public int GetNextGuest() => nextGuest;
        public int GetTotalAmountOfRebuilds() => rebuilds;
    }

    public sealed class DepositManager : Singleton<DepositManager>
    {
        public List<RepairableBuilding> repairables = new();
        public List<RepairableBuilding> GetRepairableBuildings() => repairables;
    }

    public sealed class DaytimeManager : Singleton<DaytimeManager>
    {
        public int day = 1;
        public bool night, morning, workTime = true, loading, bossDay;
        public int CurrentDay() => day;
        public bool IsNight() => night;
        public bool IsMorningOrLoading() => morning || loading;
        public bool IsWorkTime() => workTime;
        public bool IsLoading() => loading;
        public bool IsBossDay() => bossDay;
    }

    public sealed class RaceManager : Singleton<RaceManager>
    {
        public Tilemap fog;
        public Dictionary<ResourceType, ResourceData> resources = new();
        public Tilemap GetFogTilemap() => fog;
        public ResourceData GetResourceData(ResourceType type) => resources.TryGetValue(type, out ResourceData data) ? data : null;
    }

    public sealed class RaceDataManager : Singleton<RaceDataManager>
    {
        public int kingdomLevel = 1, stars, bonfires;
        public HashSet<RaceEvent> flags = new();
        public int GetKingdomLevel() => kingdomLevel;
        public int GetStars() => stars;
        public int GetBonfiresUnlocked() => bonfires;
        public bool HasRaceEventFlag(RaceEvent flag) => flags.Contains(flag);
    }

    /// <summary>
    /// A cost can be paid when the stock of its resource holds at least its amount.
    /// </summary>
    public sealed class ResourceManager : Singleton<ResourceManager>
    {
        public Dictionary<ResourceType, int> stock = new();
        public bool CanBeBuilt(ResourceAmount cost) => (stock.TryGetValue(cost.type, out int held) ? held : 0) >= cost.amount;
        public int GetStars() => stock.TryGetValue(ResourceType.star, out int held) ? held : 0;
    }

    /// <summary>
    /// Hungry units are the living ones; a roster holds at most 16.
    /// </summary>
    public sealed class UnitManager : Singleton<UnitManager>
    {
        public List<UnitBase> units = new();
        public Dictionary<string, int> upgradeCosts = new();
        public List<UnitBase> GetAllUnits() => units;
        public int GetCurrentHungryUnitsAmount() => units.Count(unit => !unit.IsDead());
        public bool CanAddUnit(Unit unit, bool hire, bool free) => unit != null && GetCurrentHungryUnitsAmount() < 16;
        public UnitBase GetLowestLevelUnit() => units.Where(unit => !unit.IsDead()).OrderBy(unit => unit.level).FirstOrDefault();
        public UnitBase GetUnit(string identifier) => units.FirstOrDefault(unit => unit.identifier == identifier);
        public int GetUpgradeCost(string identifier, ResourceType type) => upgradeCosts.TryGetValue(identifier, out int cost) ? cost : -1;
    }

    public sealed class CombatManager : Singleton<CombatManager>
    {
        public bool combatOver, miniBoss;
        public bool IsCombatOver() => combatOver;
        public bool IsMiniBoss() => miniBoss;
    }

    public sealed class PermanentDataManager : Singleton<PermanentDataManager>
    {
        public List<string> solvedUnitQuests = new(), unlockedAchievements = new();
        public List<string> GetSolvedUnitQuests() => solvedUnitQuests;
        public List<string> GetUnlockedAchievements() => unlockedAchievements;
    }

    public sealed class AddressablesManager : Singleton<AddressablesManager>
    {
        public Dictionary<string, Entry> entries = new();
        public Item GetItem(string id) => Get<Item>(id);
        public Unit GetUnit(string id) => Get<Unit>(id);
        public Relic GetRelic(string id) => Get<Relic>(id);
        public Hero GetHero(string id) => Get<Hero>(id);
        private T Get<T>(string id) where T : Entry => entries.TryGetValue(id, out Entry entry) ? entry as T : null;
    }
}

namespace SuperFantasyKingdom.Spawner
{
    public sealed class ProvokedSpawner : Singleton<ProvokedSpawner>
    {
        public bool provoked;
        public bool IsProvoked() => provoked;
    }

    public sealed class BossSpawner : Singleton<BossSpawner>
    {
        public bool bossDead;
        public bool IsBossDead() => bossDead;
    }

    public sealed class MonsterSpawner : Singleton<MonsterSpawner>
    {
        public float bonusGlory;
        public int difficulty = 1;
        public float GetBonusGlory() => bonusGlory;
        public int GetCurrentDifficulty() => difficulty;
    }
}

namespace SuperFantasyKingdom.Spells
{
    public enum SpellType { None, Fireball, Heal }

    public sealed class SpellBase : Entry
    {
        public bool combat;
        public bool IsCombatSpell() => combat;
    }

    /// <summary>
    /// Combat and world spells each have their own slots.
    /// </summary>
    public sealed class SpellManager : Singleton<SpellManager>
    {
        public Dictionary<SpellType, SpellBase> spells = new();
        public int combatSlots = 1, worldSlots = 1;
        public SpellBase GetSpell(SpellType type) => spells.TryGetValue(type, out SpellBase spell) ? spell : null;
        public bool CanAddSpell(bool combat) => (combat ? combatSlots : worldSlots) > 0;
    }
}

namespace SuperFantasyKingdom.Weather
{
    public enum WeatherTypes { None, Rain, Snow }

    public sealed class WeatherManager : Singleton<WeatherManager>
    {
        public WeatherTypes tomorrow;
        public WeatherTypes GetRealWeatherTomorrow() => tomorrow;
    }
}

namespace SuperFantasyKingdom.UI
{
    public sealed class UIManager : Singleton<UIManager>
    {
        private CanvasGroup markerContainer;
        public bool hiddenByUser, worldInteractable = true, roadMode, controlsShown;
        public List<Transform> roadButtons = new();
        public UIManager(CanvasGroup markerContainer) { this.markerContainer = markerContainer; }
        public bool IsHiddenByUser() => hiddenByUser;
        public bool IsWorldInteractable() => worldInteractable;
        public bool IsInRoadMode() => roadMode;
        public bool DisplayAnyControlsEnabled() => controlsShown;
        public List<Transform> GetRoadButtons() => roadButtons;
    }

    public sealed class TooltipManager : Singleton<TooltipManager>
    {
        private TMPro.TextMeshProUGUI text;
        public TooltipManager(TMPro.TextMeshProUGUI text) { this.text = text; }
    }

    /// <summary>
    /// The game's own marker for an event on the map: Init shows its image with the given icon.
    /// </summary>
    public sealed class UIMarker : MonoBehaviour
    {
        private UnityEngine.UI.Image image;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(GameObject o, Sprite icon)
        {
            if (image == null)
                image = gameObject.AddComponent<UnityEngine.UI.Image>();
            image.sprite = icon;
            image.enabled = true;
        }
    }
}
