// Stand-in for the game's Characters types: only what the plugin names; plain bodies.
#pragma warning disable CS8981
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Characters
{
    public delegate bool GiveDamageDelegate(ITarget target, ref Damage damage);
    public delegate void GaveDamageDelegate(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt);
    public delegate void e<T1, T2, T3, T4>(T1 a, in T2 b, in T3 c, T4 d);
    public delegate TResult RefFunc<T1, T2, TResult>(T1 a, ref T2 b);
    public delegate void KilledDelegate(ITarget target, ref Damage damage);

    public partial class PriorityList<T> where T : Delegate
    {
        public List<T> _items = new List<T>();
        public List<int> _priorities = new List<int>();

        public void Add(int priority, T item)
        {
            int i = 0;
            while (i < _priorities.Count && _priorities[i] >= priority) i++;
            _items.Insert(i, item);
            _priorities.Insert(i, priority);
        }

        public bool Remove(T item)
        {
            int i = _items.IndexOf(item);
            if (i < 0) return false;
            _items.RemoveAt(i);
            _priorities.RemoveAt(i);
            return true;
        }

        public int Count => _items.Count;
    }

    public partial class SumFlag
    {
        public HashSet<object> _keys = new HashSet<object>();
        public bool value => _keys.Count > 0;
        public void Attach(object key) { _keys.Add(key); }
        public bool Detach(object key) => _keys.Remove(key);
    }

    public partial class SumInt
    {
        public Dictionary<object, int> _values = new Dictionary<object, int>();
        public int @base;
        public int total { get { int sum = @base; foreach (int v in _values.Values) sum += v; return sum; } }
        public void AddOrUpdate(object key, int value) { _values[key] = value; }
        public bool Remove(object key) => _values.Remove(key);
    }

    public partial class Character : MonoBehaviour, ITarget
    {
        public enum Type
        {
            TrashMob, Named, Adventurer, Boss, Summoned, Trap, Player, PlayerMinion, Dummy, Pet, Merchant, Customer,
            Object, Tamed, Minion, Structure, Barrier, Statue, Character, Summon,
        }

        public enum LookingDirection { Right, Left }

        public Type type;
        public CharacterHealth health;
        public Stat stat;
        public CharacterStatus status;
        public CharacterAbilityManager ability;
        public Characters.Player.PlayerComponents playerComponents;
        public Characters.Marks.Mark mark;
        public Characters.Movements.CharacterMovement movement;
        public Collider2D collider;
        public LookingDirection lookingDirection;
        public SumFlag invulnerable = new SumFlag();

        public PriorityList<GiveDamageDelegate> onGiveDamage = new PriorityList<GiveDamageDelegate>();
        public GaveDamageDelegate onGaveDamage;
        public KilledDelegate onKilled;
        public event System.Action<Characters.Actions.Action> onStartAction;
        public event System.Action<Characters.Actions.Action> onStopCharging;

        public bool liveAndActive => gameObject.activeInHierarchy && health != null && !health.dead;

        public void Awake()
        {
            if (health == null) health = GetComponent<CharacterHealth>() ?? gameObject.AddComponent<CharacterHealth>();
            health.owner = this;
            if (status == null) status = GetComponent<CharacterStatus>() ?? gameObject.AddComponent<CharacterStatus>();
            status._character = this;
            if (movement == null) movement = GetComponent<Characters.Movements.CharacterMovement>() ?? gameObject.AddComponent<Characters.Movements.CharacterMovement>();
            if (stat == null) stat = new Stat(this);
            if (ability == null) ability = new CharacterAbilityManager(this);
            if (mark == null) mark = new Characters.Marks.Mark(this);
            if (type == Type.Player && playerComponents == null) playerComponents = new Characters.Player.PlayerComponents(this);
        }

        public bool GiveStatus(Character target, CharacterStatus.ApplyInfo info)
        {
            if (target == null || target.status == null) return false;
            return target.status.Apply(this, info);
        }

        public bool Attack(ITarget target, ref Damage damage)
        {
            return TryAttackCharacter(target, ref damage);
        }

        public bool TryAttackCharacter(ITarget target, ref Damage damage)
        {
            foreach (GiveDamageDelegate handler in onGiveDamage._items.ToArray())
                if (handler(target, ref damage)) return false;
            if (!damage.critical && damage.canCritical && (damage.guaranteedCritical || UnityEngine.Random.value < damage.criticalChance))
                damage.critical = true;
            Damage original = damage;
            Character victim = target?.character;
            double dealt = 0;
            if (victim != null && victim.health != null && !victim.health.dead)
            {
                victim.health.TakeDamage(ref damage, out dealt);
                if (victim.health.dead) onKilled?.Invoke(target, ref damage);
            }
            onGaveDamage?.Invoke(target, in original, in damage, dealt);
            return true;
        }

        Character ITarget.character => this;

        public void RaiseStartAction(Characters.Actions.Action action) => onStartAction?.Invoke(action);

        public void RaiseStopCharging(Characters.Actions.Action action) => onStopCharging?.Invoke(action);
    }
}
