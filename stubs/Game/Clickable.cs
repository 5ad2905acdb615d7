/*
 * Stand-in for the game's map targets (SuperFantasyKingdom.Clickable, .Buildings and .UI): every
 * marked target is a ClickableSprite, in the hierarchy the plug-in's casts need. Private fields
 * keep the names the plug-in reads; the host fills them as the game's prefabs would.
 */
using System.Collections.Generic;
using SuperFantasyKingdom.Spells;
using UnityEngine;
using UnityEngine.Localization;

namespace SuperFantasyKingdom.Clickable
{
    /// <summary>
    /// Takes its renderer and collider from its own object when it wakes.
    /// </summary>
    public class ClickableSprite : MonoBehaviour
    {
        private SpriteRenderer spriteRenderer;
        private BoxCollider2D boxCollider2D;
        public bool interactable = true;

        private void Awake()
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
            boxCollider2D = GetComponent<BoxCollider2D>();
        }

        public bool IsInteractable() => interactable;
    }

    public class BuildingWorld : ClickableSprite { }

    public class BuildingQuest : BuildingWorld
    {
        public string title;
        public bool finished;
        public float progress;
        public QuestTask task;
        public ResourceData reward;
        public bool IsFinished() => finished;
        public QuestTask GetQuestTask() => task;
        public ResourceData GetReward() => reward;
        public string GetTitle() => title;
        public float GetProgressPercentage() => progress;
    }

    public sealed class BuildingDungeon : BuildingQuest
    {
        public int unit;
        public bool inside;
        public int GetUnit() => unit;
        public bool IsInDaHouse() => inside;
    }

    public sealed class BuildingBoard : ClickableSprite
    {
        private GameObject exclamationMark;
        public bool cityFinished, combatFinished, defenseFinished;
        public bool IsCityFinished() => cityFinished;
        public bool IsCombatFinished() => combatFinished;
        public bool IsDefenseFinished() => defenseFinished;
    }

    public sealed class UnitQuest : ClickableSprite
    {
        private GameObject questionMark, exclamationMark;
        private string entityIdentifier, requiredAchievement;
    }

    public sealed class BuildingWorldPirates : BuildingWorld
    {
        private GameObject questionMark, exclamationMark;
        private int m_IsPlundering;
        private ResourceAmount cost;
        private ResourceAmount GetCost() => cost;
    }

    public sealed class BuildingWorldWonder : BuildingWorld
    {
        private GameObject question;
        private bool m_SpawnTomorrow;
        private ResourceAmount costs;
    }

    public sealed class BuildingShop : BuildingWorld
    {
        private int daysToSetup;
        private SpriteRenderer daysUntilWork;
        private LocalizedString stringTitle;
    }

    public sealed class BuildingObjectShop : BuildingWorld
    {
        private int daysToSetup;
        private SpriteRenderer daysUntilWork;
        private LocalizedString stringTitle;
    }

    public class BuildingGuildOld : BuildingWorld
    {
        private int daysToSetup;
        private SpriteRenderer daysUntilWork;
        private LocalizedString stringTitle, stringError;
    }

    public sealed class BuildingBlackMarket : BuildingGuildOld { }
    public sealed class BuildingWitch : BuildingWorld { }

    public sealed class BuildingHospital : BuildingWorld
    {
        private LocalizedString stringNoDead, stringHospital;
        private int costs;
        private int GetCosts() => costs;
    }

    public sealed class BuildingTrade : BuildingWorld
    {
        private ResourceAmount cost;
    }

    public sealed class BuildingTradingPost : BuildingWorld
    {
        public string title;
        public string GetTitle() => title;
    }

    public sealed class BuildingSpotWorld : ClickableSprite
    {
        public BuildingSize size;
        private ResourceType resource;
    }

    public sealed class RepairableBuilding : ClickableSprite
    {
        public ResourceAmount cost;
        private BuildingCity toSpawn;
    }

    public sealed class BuildingCloudColor : ClickableSprite
    {
        private bool m_IsUpgraded;
    }

    public sealed class WorldHero : ClickableSprite
    {
        private string m_Hero;
        private int m_Kills, m_Required;
        private LocalizedString stringRequired;
    }

    public sealed class DropChest : ClickableSprite { }
    public sealed class WorldHermit : ClickableSprite { }
    public sealed class WorldRewardGiver : ClickableSprite { }
    public sealed class WorldApple : ClickableSprite { }
    public sealed class WorldSuperMetal : ClickableSprite { }

    public sealed class WorldSpell : ClickableSprite
    {
        private SpellType m_SpellType;
        private LocalizedString stringError;
    }

    public sealed class WorldMonster : ClickableSprite
    {
        private LocalizedString provokeAnother, provokeImpossible, provokeDay, provokeRush;
        public string entityType;
        public int level;
        public string GetEntityType() => entityType;
        public int GetLevel() => level;
    }

    public sealed class Trap : ClickableSprite
    {
        private string m_Captured;
    }

    public sealed class DropRelic : ClickableSprite
    {
        private string m_Identifier;
    }

    public sealed class WorldRelic : ClickableSprite
    {
        private string m_Relic;
    }

    public sealed class WorldItem : ClickableSprite
    {
        private string m_Relic;
    }

    public sealed class DropUnit : ClickableSprite
    {
        private string m_Unit;
    }

    public sealed class WorldUnit : ClickableSprite
    {
        private string m_UnitIdentifier;
        private LocalizedString stringError;
        private int coinCost;
        private int GetCoinCost() => coinCost;
    }

    public sealed class WorldResource : ClickableSprite
    {
        private ResourceType resource;
    }

    public sealed class Destroyable : ClickableSprite
    {
        private RaceEvent canUpgrade;
    }
}

namespace SuperFantasyKingdom.Buildings
{
    using SuperFantasyKingdom.Clickable;

    public sealed class BuildingTavern : MonoBehaviour
    {
        private GameObject exclamationMark;
    }

    public sealed class BuildingOutpostTimer : MonoBehaviour
    {
        private SpriteRenderer daysUntilWork;
    }

    public sealed class UnlockKingdomHero : ClickableSprite { }

    public sealed class BuildingWorldTrapper : BuildingWorld
    {
        private GameObject exclamationMark;
        private int m_TrapAmount;
    }

    public sealed class BuildingWorldStartingResource : BuildingWorld
    {
        private ResourceAmount[] cost;
        private int requiredStars;
        private LocalizedString stringTitle;
        public int upgrade;
        public int GetUpgrade() => upgrade;
    }

    public class BuildingMiniBoss : BuildingWorld
    {
        private ResourceType resourceType;
        private LocalizedString stringTitle, stringOnlyDuringDay, stringBossDay, stringOnlyOneAtATime;
    }

    public sealed class BuildingWorldCamp : BuildingMiniBoss
    {
        public int repairedOnDay;
        public int RepairedOnDay() => repairedOnDay;
    }

    public sealed class BuildingExperience : BuildingWorld
    {
        private bool m_IsUsed;
    }

    public sealed class BuildingEye : BuildingWorld
    {
        private bool m_IsUsed;
    }

    public sealed class BuildingWorldGuest : BuildingWorld
    {
        private Actors guest;
    }

    public sealed class BuildingTrainingGrounds : BuildingWorld
    {
        private bool m_Tomorrow;
    }

    public sealed class BuildingWizardTower : BuildingWorld
    {
        private ResourceAmount cost;
    }

    public sealed class BuildingUnit : BuildingWorld
    {
        private string unitIdentifier;
        private ResourceType m_Cost;
        private bool m_Bought;
    }

    public sealed class RaceUnlockablePlaceholder : BuildingWorld
    {
        private Transform buildingButton, buildingButton2;
        private GameObject enableAfterAndNextDay;
        private RaceEvent requirement;
        private string text;
        private ResourceAmount cost;
    }

    public sealed class BuildingMonsterHunter : BuildingWorld { }
    public sealed class BuildingWorldMonsterBell : BuildingWorld { }
    public sealed class BuildingSuperPortal : BuildingWorld { }
}

namespace SuperFantasyKingdom.UI
{
    using SuperFantasyKingdom.Clickable;

    public sealed class UIArrowRoad : ClickableSprite
    {
        private string m_RoadIdentifier;
        private LocalizedString stringTooLate, stringNotEnoughGlory, stringNotEnoughKingdomLevel, stringNotEnoughStars;
    }

    /// <summary>
    /// The overlay a world building opens, with its buttons.
    /// </summary>
    public sealed class UIBuildingWorldOverlay : ClickableSprite
    {
        private BuildingWorld buildingWorld;
        public List<UIBuildingOverlayElement> buttons = new();
    }

    public class UIBuildingOverlayElement : MonoBehaviour { }

    public sealed class UIBuildingOverlayElementTradingPost : UIBuildingOverlayElement
    {
        private ResourceAmount resource;
    }
}
