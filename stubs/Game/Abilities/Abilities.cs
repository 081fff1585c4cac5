// Stand-in for the game's Characters.Abilities types: only what the plugin names; plain bodies.
using System;
using System.Collections.Generic;
using Characters.Abilities.Triggers;
using Characters.Marks;
using UnityEngine;

namespace Characters.Abilities
{
    public partial interface IAbility
    {
        float duration { get; set; }
        Sprite defaultIcon { get; set; }
        IAbilityInstance CreateInstance(Character owner);
    }

    public partial interface IAbilityInstance
    {
        Character owner { get; }
        IAbility ability { get; }
        float remainTime { get; set; }
        bool attached { get; }
        bool expired { get; }
        Sprite icon { get; }
        float iconFillAmount { get; }
        int iconStacks { get; }
        void UpdateTime(float deltaTime);
        void Refresh();
        void Attach();
        void Detach();
    }

    public abstract partial class Ability : IAbility
    {
        public float _duration;
        public Sprite _defaultIcon;
        public float duration { get { return _duration; } set { _duration = value; } }
        public Sprite defaultIcon { get { return _defaultIcon; } set { _defaultIcon = value; } }
        public virtual void Initialize() { }
        public abstract IAbilityInstance CreateInstance(Character owner);
    }

    public abstract partial class AbilityInstance : IAbilityInstance
    {
        public Character owner;
        public Ability ability;
        public float remainTime;
        public bool attached;

        protected AbilityInstance(Character owner, Ability ability)
        {
            this.owner = owner;
            this.ability = ability;
        }

        Character IAbilityInstance.owner { get { return owner; } }
        IAbility IAbilityInstance.ability { get { return ability; } }
        float IAbilityInstance.remainTime { get { return remainTime; } set { remainTime = value; } }
        bool IAbilityInstance.attached { get { return attached; } }
        public virtual bool expired { get { return ability != null && ability.duration > 0f && remainTime <= 0f; } }
        public virtual Sprite icon { get { return ability != null ? ability.defaultIcon : null; } }
        public virtual float iconFillAmount { get { return ability != null && ability.duration > 0f ? 1f - remainTime / ability.duration : 0f; } }
        public virtual int iconStacks { get { return 0; } }

        public virtual void UpdateTime(float deltaTime) { remainTime -= deltaTime; }
        public virtual void Refresh() { remainTime = ability != null ? ability.duration : 0f; }
        public void Attach() { attached = true; remainTime = ability != null ? ability.duration : 0f; OnAttach(); }
        public void Detach() { attached = false; OnDetach(); }
        public abstract void OnAttach();
        public abstract void OnDetach();
    }

    public abstract partial class AbilityInstance<T> : AbilityInstance where T : Ability
    {
        public new T ability;

        protected AbilityInstance(Character owner, T ability) : base(owner, ability)
        {
            this.ability = ability;
        }
    }

    public partial class PlainInstance<T> : AbilityInstance<T> where T : Ability
    {
        public PlainInstance(Character owner, T ability) : base(owner, ability) { }
        public override void OnAttach() { }
        public override void OnDetach() { }
    }

    public partial class AbilityComponent : MonoBehaviour
    {
        public partial class Subcomponents
        {
            public AbilityComponent[] _components = new AbilityComponent[0];
            public AbilityComponent[] components { get { return _components; } }
        }

        public virtual IAbility ability { get { return null; } }
        public virtual Ability baseAbility { get { return null; } }
        public virtual void Initialize() { }
    }

    public partial class AbilityComponent<T> : AbilityComponent where T : Ability
    {
        public T _ability;
        public override IAbility ability { get { return _ability; } }
        public override Ability baseAbility { get { return _ability; } }
        public override void Initialize() { if (_ability != null) _ability.Initialize(); }
    }

    public partial class AbilityAttacher : MonoBehaviour
    {
        public partial class Subcomponents
        {
            public AbilityAttacher[] _components = new AbilityAttacher[0];
            public AbilityAttacher[] components { get { return _components; } }
            public void StartAttach() { foreach (AbilityAttacher a in _components) if (a != null) a.StartAttach(); }
            public void StopAttach() { foreach (AbilityAttacher a in _components) if (a != null) a.StopAttach(); }
        }

        public Character owner;
        public AbilityComponent _abilityComponent;

        public void Initialize(Character owner) { this.owner = owner; }
        public void StartAttach() { if (owner != null && _abilityComponent != null) owner.ability.Add(_abilityComponent.ability); }
        public void StopAttach() { if (owner != null && _abilityComponent != null) owner.ability.Remove(_abilityComponent.ability); }
    }

    public partial class AbilityBuff : Ability
    {
        public override IAbilityInstance CreateInstance(Character owner) { return new PlainInstance<AbilityBuff>(owner, this); }

        public void Loot(Character character)
        {
            if (character != null && character.ability != null) character.ability.Add(this);
        }
    }

    public partial class Attentiveness : Ability
    {
        public EnumArray<Damage.AttackType, bool> _types = new EnumArray<Damage.AttackType, bool>();
        public int _maxCount;

        public Attentiveness() { for (int i = 0; i < _types.Array.Length; i++) _types.Array[i] = true; }

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<Attentiveness>
        {
            public int _maxcount;
            public int _count;

            public Instance(Character owner, Attentiveness ability) : base(owner, ability) { }

            public override void OnAttach()
            {
                _count = 0;
                _maxcount = ability._maxCount;
                if (owner != null && owner.health != null) owner.health.onTookDamage += OnTookDamage;
            }

            public override void OnDetach()
            {
                if (owner != null && owner.health != null) owner.health.onTookDamage -= OnTookDamage;
            }

            public void OnTookDamage(in Damage originalDamage, in Damage tookDamage, double damageDealt)
            {
                if (!ability._types[tookDamage.attackType]) return;
                _count++;
                if (_count >= _maxcount && owner.ability != null) owner.ability.Remove(ability);
            }
        }
    }

    public partial class Trance : Ability
    {
        public float _detachTime;

        public override IAbilityInstance CreateInstance(Character owner) { return new PlainInstance<Trance>(owner, this); }
    }

    public partial class ModifyDamage : Ability
    {
        public float _damagePercent = 1f;

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<ModifyDamage>
        {
            public Instance(Character owner, ModifyDamage ability) : base(owner, ability) { }
            public override void OnAttach() { owner.onGiveDamage.Add(0, HandleOnGiveDamage); }
            public override void OnDetach() { owner.onGiveDamage.Remove(HandleOnGiveDamage); }

            public bool HandleOnGiveDamage(ITarget target, ref Damage damage)
            {
                damage.percentMultiplier *= ability._damagePercent;
                return false;
            }
        }
    }

    public partial class ModifyDamageByDistance : Ability
    {
        public bool _skipMaxOver;
        public bool _skipMinUnder;
        public bool _discrete;
        public float additionalCriticalChance;
        public float _additionalCriticalDamagePercentMultiplier;

        public override IAbilityInstance CreateInstance(Character owner) { return new PlainInstance<ModifyDamageByDistance>(owner, this); }
    }

    public partial class ModifyDamageByMarkCount : Ability
    {
        public MarkInfo _mark;
        public string _key;
        public float[] _damagePercents = new float[0];

        public override IAbilityInstance CreateInstance(Character owner) { return new PlainInstance<ModifyDamageByMarkCount>(owner, this); }
    }

    public partial class OperationByTrigger : Ability
    {
        public Trigger _trigger;
        public float _cooldownTime;
        public Trigger trigger { get { return _trigger; } }

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<OperationByTrigger>
        {
            public int triggeredCount;
            public float remainCooldownTime;

            public Instance(Character owner, OperationByTrigger ability) : base(owner, ability) { }
            public override void OnAttach() { }
            public override void OnDetach() { }

            public void OnTriggered()
            {
                triggeredCount++;
                remainCooldownTime = ability._cooldownTime;
            }
        }
    }

    public partial class OperationByTriggerComponent : AbilityComponent<OperationByTrigger> { }

    public partial class StatBonusBySkillsInCooldown : Ability
    {
        public int _maxStack;
        public Stat.Values _statPerStack = new Stat.Values();

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<StatBonusBySkillsInCooldown>
        {
            public int _stacks;
            public Stat.Values _stat;

            public Instance(Character owner, StatBonusBySkillsInCooldown ability) : base(owner, ability) { }
            public override void OnAttach() { UpdateStat(); }
            public override void OnDetach() { if (_stat != null) owner.stat.DetachValues(_stat); }

            public override void UpdateTime(float deltaTime)
            {
                base.UpdateTime(deltaTime);
            }

            public void UpdateStat()
            {
                if (_stat == null) { _stat = ability._statPerStack.Clone(); owner.stat.AttachValues(_stat); }
                for (int i = 0; i < _stat.values.Length; i++) _stat.values[i].value = ability._statPerStack.values[i].value * _stacks;
                owner.stat.SetNeedUpdate();
            }
        }
    }

    public partial class StatByCountsWithinRange : Ability
    {
        public int _max;
        public float _radius;

        public override IAbilityInstance CreateInstance(Character owner) { return new PlainInstance<StatByCountsWithinRange>(owner, this); }

        public int GetCountWithinRange(GameObject gameObject)
        {
            int count = 0;
            foreach (Character c in UnityEngine.Object.FindObjectsOfType<Character>())
            {
                if (c == null || c.gameObject == gameObject) continue;
                if (Vector3.Distance(c.transform.position, gameObject.transform.position) <= _radius) count++;
            }
            return Math.Min(count, _max);
        }
    }

    public partial class AirAndGroundAbility : MonoBehaviour
    {
        public enum Type { Ground, Air }

        public Type _type;
        public Character _owner;
        public AbilityComponent _abilityComponent;

        public void Attach() { if (_owner != null && _abilityComponent != null) _owner.ability.Add(_abilityComponent.ability); }
        public void Detach() { if (_owner != null && _abilityComponent != null) _owner.ability.Remove(_abilityComponent.ability); }
        public void OnGrounded() { if (_type == Type.Air) Detach(); else Attach(); }
        public void OnJump() { if (_type == Type.Air) Attach(); else Detach(); }
        public void OnFall() { if (_type == Type.Air) Attach(); else Detach(); }
    }

    public partial class CurrencyBonus : Ability
    {
        public Data.GameData.Currency.Type _type;
        public double _percentPoint;

        public override IAbilityInstance CreateInstance(Character owner) { return new PlainInstance<CurrencyBonus>(owner, this); }
    }

    public partial class AddAirJumpCount : Ability
    {
        public int _count;

        public override IAbilityInstance CreateInstance(Character owner) { return new PlainInstance<AddAirJumpCount>(owner, this); }
    }

    public partial class Abyss : Ability
    {
        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<Abyss>
        {
            public int hits;

            public Instance(Character owner, Abyss ability) : base(owner, ability) { }
            public override void OnAttach() { }
            public override void OnDetach() { }
            public void Hit() { hits++; }
        }
    }

    public partial class AbyssComponent : AbilityComponent<Abyss> { }

    public partial class AttachAbilityWithinCollider : Ability
    {
        public Collider2D _collider;
        public AbilityComponent _abilityComponent;

        public override IAbilityInstance CreateInstance(Character owner) { return new PlainInstance<AttachAbilityWithinCollider>(owner, this); }
    }

    public partial class AttachAbilityToTargetOnGaveDamage : Ability
    {
        public AbilityComponent _abilityComponent;

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<AttachAbilityToTargetOnGaveDamage>
        {
            public Instance(Character owner, AttachAbilityToTargetOnGaveDamage ability) : base(owner, ability) { }
            public override void OnAttach() { owner.onGaveDamage += OnOwnerGaveDamage; }
            public override void OnDetach() { owner.onGaveDamage -= OnOwnerGaveDamage; }

            public void OnOwnerGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
            {
                Character c = target != null ? target.character : null;
                if (c != null && c.ability != null && ability._abilityComponent != null) c.ability.Add(ability._abilityComponent.ability);
            }
        }
    }

    public partial class HitBomb : Ability
    {
        public float _hitDamageMultiplier;
        public float _maxDamage;

        public override IAbilityInstance CreateInstance(Character owner) { return new PlainInstance<HitBomb>(owner, this); }
    }

    public partial class StackableShield : Ability
    {
        public float _amount;
        public int _maxAmount;

        public StackableShield() { }
        public StackableShield(float amount) { _amount = amount; }

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<StackableShield>
        {
            public Instance(Character owner, StackableShield ability) : base(owner, ability) { }
            public override void OnAttach() { if (owner.health != null) owner.health.shield.amount += ability._amount; }
            public override void OnDetach() { if (owner.health != null) owner.health.shield.amount -= ability._amount; }
        }
    }

    public partial class ExtraDamageToBackComponent : AbilityComponent { }

    public partial class DetachAbilityByTrigger : Ability
    {
        public float _detachTime;

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<DetachAbilityByTrigger>
        {
            public bool _detached;

            public Instance(Character owner, DetachAbilityByTrigger ability) : base(owner, ability) { }
            public override void OnAttach() { _detached = false; }
            public override void OnDetach() { _detached = true; }
        }
    }
}
