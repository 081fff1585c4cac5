// Stand-in for the game's Characters.Gear types (gear, items, weapons, gauges, essences, inscriptions, upgrades): only what the plugin names; plain bodies.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Characters.Gear
{
    public partial class Gear : MonoBehaviour
    {
        public enum State { Dropped, Equipped, Empty }
        public enum Type { Weapon, Item, Quintessence, Upgrade }

        public Character owner;
        public State state;
        public Rarity rarity;
        public bool destructible = true;
        public string displayName;
        public Stat.Values _stat;
    }
}

namespace Characters.Gear.Items
{
    using Characters.Gear.Synergy.Inscriptions;

    public partial class Item : Characters.Gear.Gear
    {
        public Inscription.Key keyword1;
        public Inscription.Key keyword2;
        public BonusKeyword[] bonusKeyword = new BonusKeyword[0];
        public GameResources.ItemReference reference;
        public Characters.Abilities.AbilityAttacher.Subcomponents _abilityAttacher;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetOwner(Character character)
        {
            owner = character;
            state = character != null ? State.Equipped : State.Dropped;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy() { }

        public void ChangeOnInventory(Item item)
        {
            Character character = owner;
            List<Item> items = character != null && character.playerComponents != null && character.playerComponents.inventory != null
                ? character.playerComponents.inventory.item.items : null;
            int index = items != null ? items.IndexOf(this) : -1;
            if (index >= 0) items[index] = item;
            SetOwner(null);
            if (item != null) item.SetOwner(character);
        }

        public partial class BonusKeyword
        {
            public enum Type { Single, All }

            public Type type;
            public Inscription.Key keyword;
            public int count;
            public Item item;

            public void Initialize(Item item) { this.item = item; }
        }
    }
}

namespace Characters.Gear.Weapons
{
    using Characters.Gear.Weapons.Gauges;

    public partial class Weapon : Characters.Gear.Gear
    {
        public Gauge _gauge;
        public SkillInfo[] skills = new SkillInfo[0];
        public List<SkillInfo> currentSkills = new List<SkillInfo>();
        public Sprite mainIcon;
        public EnumArray<Characters.Actions.Action.Type, Characters.Actions.Action[]> actionsByType = new EnumArray<Characters.Actions.Action.Type, Characters.Actions.Action[]>();

        public Gauge gauge => _gauge;
    }

    public partial class SkillInfo : MonoBehaviour
    {
        public string key;
        public string displayName;
        public Characters.Actions.Action action;
    }
}

namespace Characters.Gear.Weapons.Gauges
{
    public partial class Gauge : MonoBehaviour
    {
        public Color defaultBarColor = Color.white;

        public virtual string displayText => string.Empty;

        public partial class GaugeInfo { }
    }

    public partial class ValueGauge : Gauge
    {
        public float _maxValue = 100f;
        public float _currentValue;
        public GaugeInfo _baseBarGaugeColor;
        public GaugeInfo _scoundBarGaugeColor;

        public float maxValue { get => _maxValue; set => _maxValue = value; }
        public float currentValue => _currentValue;
        public override string displayText => _currentValue + "/" + _maxValue;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { Set(_currentValue); }

        public void Set(float value) { _currentValue = Mathf.Clamp(value, 0f, _maxValue); }

        public void FillUp() { Set(_maxValue); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Add(float amount) { Set(_currentValue + amount); }
    }

    public partial class GaugeBar : MonoBehaviour
    {
        public Gauge gauge;
    }
}

namespace Characters.Gear.Quintessences
{
    public partial class Quintessence : Characters.Gear.Gear
    {
        public Characters.Cooldowns.CooldownSerializer _cooldown = new Characters.Cooldowns.CooldownSerializer();
        public string activeName;
        public string activeDescription;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { _cooldown.Serialize(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Use()
        {
            if (_cooldown.time == null) _cooldown.Serialize();
            _cooldown.time.remainTime = _cooldown.time.cooldownTime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy() { }
    }
}

namespace Characters.Gear.Quintessences.Effects
{
    public partial class AbyssShadow : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn(Vector2 position) { transform.position = position; }
    }
}

// Namespaces the plugin imports but names no type from.
namespace Characters.Gear.Bonuses { internal static class NamespaceMarker { } }
namespace Characters.Gear.Quintessences.Key { internal static class NamespaceMarker { } }
namespace Characters.Gear.Quintessences.Options.Change { internal static class NamespaceMarker { } }
namespace Characters.Gear.Weapons.Projectiles { internal static class NamespaceMarker { } }

namespace Characters.Gear.Synergy
{
    using Characters.Gear.Synergy.Inscriptions;

    public partial class Synergy
    {
        public EnumArray<Inscription.Key, Inscription> inscriptions = new EnumArray<Inscription.Key, Inscription>();

        public Synergy()
        {
            int size = 0;
            foreach (Inscription.Key key in System.Enum.GetValues(typeof(Inscription.Key))) size = System.Math.Max(size, (int)key + 1);
            inscriptions._array = new Inscription[size];
            foreach (Inscription.Key key in System.Enum.GetValues(typeof(Inscription.Key))) inscriptions[key] = key == Inscription.Key.SunAndMoon ? new SunAndMoon { key = key } : new Inscription { key = key };
        }
    }
}

namespace Characters.Gear.Synergy.Inscriptions
{
    public partial class Inscription
    {
        public enum Key
        {
            NONE = 0, Weapon = 1, Magic = 2, Dagger = 3, Bleed = 4, Brave = 5, Duel = 7, Omen = 9,
            Execution = 10, Masterpiece = 11, Unlucky = 12, Unstable = 13, Relic = 14, Heirloom = 15, VoidOrb = 16, SunAndMoon = 17,
            Chase = 18, Treasure = 19, AbsoluteZero = 20, Wisdom = 28, Mystery = 36, ManaCycle = 37, Rapidity = 38, Poisoning = 39,
            Arson = 40, Fortress = 41,
        }

        public Key key;
        public int baseCount;
        public int bonusCount;
        public int step;
        public bool isMaxStep;
        public Sprite icon;

        public int count => baseCount + bonusCount;
    }

    public partial class SunAndMoon : Inscription { }

    public partial class AbsoluteZero : MonoBehaviour
    {
        public Character character;
        public Characters.Abilities.AbilityComponent _step1Ability;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBonus(bool wasActive, bool wasOmen)
        {
            Characters.Abilities.IAbility ability = _step1Ability != null ? _step1Ability.ability : null;
            if (character != null && ability != null && !character.ability.Contains(ability)) character.ability.Add(ability);
        }
    }
}

namespace Characters.Gear.Upgrades
{
    public partial class UpgradeObject : MonoBehaviour
    {
        public enum Type { Normal, Risk }

        public Type type;
        public int level;
        public bool attached = true;

        public void Detach() { attached = false; }
    }

    public partial class UpgradeResource
    {
        public partial class Reference
        {
            public string name;
            public UpgradeObject.Type type;
            public bool needUnlock;
        }
    }

    public partial class UpgradeManager : MonoBehaviour
    {
        public List<UpgradeResource.Reference> references = new List<UpgradeResource.Reference>();

        public List<UpgradeResource.Reference> GetList(UpgradeObject.Type type) => references.FindAll(r => r != null && r.type == type);
    }

    public partial class UpgradeShop : MonoBehaviour
    {
        public List<UpgradeResource.Reference> _riskObjects = new List<UpgradeResource.Reference>();

        public List<UpgradeResource.Reference> GetRiskObjects() => _riskObjects;

        public void LoadCusredLineUp()
        {
            UpgradeManager manager = Singletons.Singleton<UpgradeManager>.Instance;
            _riskObjects = manager != null ? manager.GetList(UpgradeObject.Type.Risk) : new List<UpgradeResource.Reference>();
        }
    }
}
