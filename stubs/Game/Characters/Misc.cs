// Stand-in for the game's Characters sub-namespace types (Controllers, Minions, Marks …): only what the plugin names; plain bodies.
using System.Collections.Generic;
using Characters.Abilities;
using UnityEngine;

namespace Characters
{
    public partial class CharacterAbilityManager : IEnumerable<IAbilityInstance>
    {
        public Character _owner;
        public List<IAbilityInstance> _abilities = new List<IAbilityInstance>();

        public CharacterAbilityManager(Character owner) { _owner = owner; }

        public int Count => _abilities.Count;

        public IAbilityInstance this[int index] => _abilities[index];

        public IAbilityInstance Add(IAbility ability)
        {
            if (ability == null) return null;
            IAbilityInstance instance = GetInstance(ability);
            if (instance != null) { instance.Refresh(); return instance; }
            instance = ability.CreateInstance(_owner);
            if (instance == null) return null;
            _abilities.Add(instance);
            instance.Attach();
            return instance;
        }

        public bool Remove(IAbility ability)
        {
            IAbilityInstance instance = GetInstance(ability);
            if (instance == null) return false;
            _abilities.Remove(instance);
            instance.Detach();
            return true;
        }

        public bool Contains(IAbility ability) => GetInstance(ability) != null;

        public IAbilityInstance GetInstance(IAbility ability)
        {
            foreach (IAbilityInstance instance in _abilities)
                if (instance != null && ReferenceEquals(instance.ability, ability)) return instance;
            return null;
        }

        public IAbilityInstance GetInstance<T>() where T : IAbility
        {
            foreach (IAbilityInstance instance in _abilities)
                if (instance != null && instance.ability is T) return instance;
            return null;
        }

        public T GetInstanceByInstanceType<T>() where T : class
        {
            foreach (IAbilityInstance instance in _abilities)
                if (instance is T found) return found;
            return null;
        }

        public List<T> GetInstancesByInstanceType<T>() where T : class
        {
            var list = new List<T>();
            foreach (IAbilityInstance instance in _abilities)
                if (instance is T found) list.Add(found);
            return list;
        }

        public IEnumerator<IAbilityInstance> GetEnumerator() => _abilities.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MinionLeader
    {
        public Character _player;
        public List<Minion> _minions = new List<Minion>();
        public MinionLeader(Character player) { _player = player; }

        public Minion Summon(Minion minionPrefab, Vector3 position, Characters.Minions.MinionSetting seting)
        {
            Minion minion = Object.Instantiate(minionPrefab);
            minion.transform.position = position;
            if (seting != null) minion._defaultSetting = seting;
            minion.InitializeState(this);
            _minions.Add(minion);
            minion.RaiseSummon();
            return minion;
        }

        public IEnumerable<Minion> GetMinionEnumerable() => _minions.ToArray();
    }

    public partial class Minion : MonoBehaviour
    {
        public enum State { Unsummoned, Summoned }

        public Character character;
        public State state;
        public MinionLeader _leader;
        public Characters.Minions.MinionSetting _defaultSetting;
        public float _lifeTime;
        public float _elapsedLifeTime;

        public float lifeTime
        {
            get { return _lifeTime; }
            set { _lifeTime = value; }
        }

        public event System.Action<Character, Character> onSummon;

        public void InitializeState(MinionLeader leader)
        {
            _leader = leader;
            _elapsedLifeTime = 0f;
            state = State.Summoned;
        }

        public void RaiseSummon() => onSummon?.Invoke(_leader?._player, character);

        public void DespawnImmediately()
        {
            state = State.Unsummoned;
            _leader?._minions.Remove(this);
            Object.Destroy(gameObject);
        }
    }
}

namespace Characters.Minions
{
    public partial class MinionSetting : ScriptableObject
    {
        public bool triggerOnGiveDamage;
        public bool triggerOnGaveDamage;
    }
}

namespace Characters.Movements
{
    public partial class CharacterController2D : MonoBehaviour
    {
        public void ResetBounds() { }
    }

    public partial class CharacterMovement : MonoBehaviour
    {
        public SumInt airJumpCount = new SumInt();
        public CharacterController2D controller;
        public bool isGrounded;
    }
}

namespace Characters.Controllers
{
    public partial class PlayerAction
    {
        public bool _wasPressed;
        public bool _isPressed;
        public bool WasPressed => _wasPressed;
        public bool IsPressed => _isPressed;
    }

    public partial class PlayerInput : MonoBehaviour
    {
        public Vector2 direction;
        public PlayerAction up { get; } = new PlayerAction();
        public PlayerAction down { get; } = new PlayerAction();
    }
}

namespace Characters.Marks
{
    public partial class MarkInfo : ScriptableObject
    {
        public float _maxStack = 1f;
        public float maxStack { get { return _maxStack; } set { _maxStack = value; } }
    }

    public partial class Mark
    {
        public Character owner;
        public Dictionary<MarkInfo, float> _stacks = new Dictionary<MarkInfo, float>();

        public Mark(Character owner) { this.owner = owner; }

        public float GetStack(MarkInfo info) => info != null && _stacks.TryGetValue(info, out float s) ? s : 0f;

        public void AddStack(MarkInfo info, float stack = 1f) { _stacks[info] = GetStack(info) + stack; }

        public void ClearStack(MarkInfo info) { _stacks.Remove(info); }
    }
}

namespace Characters.AI
{
    public partial class StoneMonkeyBunsin : MonoBehaviour
    {
    }
}

namespace Characters.AI.Behaviours { public static partial class NamespaceMarker { } }

namespace Characters.Markers { public static partial class NamespaceMarker { } }
