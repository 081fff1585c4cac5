// Stand-in for the game's Characters.Abilities.* types (Customs, Essences, Spirits, Statuses, Triggers, Upgrades): only what the plugin names; plain bodies.
using System;
using Characters.Abilities;
using Characters.Marks;
using UnityEngine;

namespace Characters.Abilities.Customs
{
    public partial class CriticalChanceByDistance : Ability
    {
        public float _maxBonusCriticalChance;

        public override IAbilityInstance CreateInstance(Character owner) { return new PlainInstance<CriticalChanceByDistance>(owner, this); }
    }

    public partial class BoneOfSpeed : Ability
    {
        public double _baseDamage;

        public override IAbilityInstance CreateInstance(Character owner) { return new PlainInstance<BoneOfSpeed>(owner, this); }
    }

    public partial class BoneOfSpeedComponent : AbilityComponent<BoneOfSpeed> { }

    public partial class Doomsday : Ability
    {
        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<Doomsday>
        {
            public double _stackedDamage;
            public double _explodedDamage;
            public int _explodeCount;

            public Instance(Character owner, Doomsday ability) : base(owner, ability) { }
            public override void OnAttach() { owner.onGaveDamage += OnOwnerGaveDamage; }
            public override void OnDetach() { owner.onGaveDamage -= OnOwnerGaveDamage; }

            public void OnOwnerGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
            {
                if (gaveDamage.attribute == Damage.Attribute.Physical) _stackedDamage += damageDealt;
            }

            public void Explode()
            {
                _explodedDamage = _stackedDamage;
                _stackedDamage = 0d;
                _explodeCount++;
            }
        }
    }

    public partial class DoomsdayComponent : AbilityComponent<Doomsday> { }

    public partial class PolymorphBody : MonoBehaviour
    {
        public Character character;
        public bool polymorphing;

        public void StartPolymorph() { polymorphing = true; }
        public void EndPolymorph() { polymorphing = false; }
    }

    public partial class MummyPassive : Ability
    {
        public partial class GunMap
        {
            public string key;
            public int ammo;
            public Color gaugeColor;
            public FX.EffectInfo losingEffect;
            public PolymorphBody polymorphBody;
        }

        public Characters.Gear.Weapons.Gauges.ValueGauge _gauge;
        public GunMap[] _gunMaps = new GunMap[0];
        public GunMap _current;
        public Character owner;
        public bool attached;

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public void PickUpWeapon(string key)
        {
            foreach (GunMap map in _gunMaps)
            {
                if (map == null || map.key != key) continue;
                _current = map;
                if (_gauge != null) { _gauge.maxValue = map.ammo; _gauge.Set(map.ammo); }
                return;
            }
        }

        public partial class Instance : AbilityInstance<MummyPassive>
        {
            public Instance(Character owner, MummyPassive ability) : base(owner, ability) { }
            public override void OnAttach() { ability.owner = owner; ability.attached = true; }
            public override void OnDetach() { ability.attached = false; }
        }
    }
}

namespace Characters.Abilities.Essences
{
    public partial class EvileEye : Ability
    {
        public float attackDamage;
        public Characters.Operations.HitInfo hitInfo;

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<EvileEye>
        {
            public Character attacker;

            public Instance(Character owner, EvileEye ability) : base(owner, ability) { }
            public override void OnAttach() { }
            public override void OnDetach() { }

            public void TakeDamage()
            {
                if (owner == null || owner.health == null) return;
                Damage damage = new Damage(new Attacker(attacker), ability.attackDamage, owner.transform.position,
                    ability.hitInfo != null ? ability.hitInfo.attribute : Damage.Attribute.Physical, Damage.AttackType.Additional, Damage.MotionType.Quintessence);
                owner.health.TakeDamage(ref damage, out double _);
            }
        }
    }

    public partial class Specter : Ability
    {
        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<Specter>
        {
            public Instance(Character owner, Specter ability) : base(owner, ability) { }
            public override void OnAttach() { }
            public override void OnDetach() { }
        }
    }

    public partial class SpectorOwner : Ability
    {
        public string _attackKey;

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<SpectorOwner>
        {
            public Instance(Character owner, SpectorOwner ability) : base(owner, ability) { }
            public override void OnAttach() { }
            public override void OnDetach() { }
        }
    }
}

namespace Characters.Abilities.Spirits
{
    public partial class Spirit : MonoBehaviour
    {
        public Character owner;
        public float _attackInterval;

        public void Initialize(Character owner)
        {
            this.owner = owner;
            OnIntialize();
        }

        public void OnIntialize() { }
    }
}

namespace Characters.Abilities.Statuses
{
    public partial class Wound
    {
        public Character owner;
        public Character attacker;
        public float duration;
        public float remainTime;

        public Wound(Character owner) { this.owner = owner; }

        public bool expired { get { return remainTime <= 0f; } }
        public void UpdateTime(float deltaTime) { remainTime -= deltaTime; }
        public void Refresh() { remainTime = duration; }
    }

    public partial class Poison
    {
        public Character owner;
        public Character attacker;
        public float duration;
        public float durationMultiplier = 1f;
        public float remainTime;
        public double baseDamage;

        public Poison(Character owner) { this.owner = owner; }

        public bool expired { get { return remainTime <= 0f; } }
        public void UpdateTime(float deltaTime) { remainTime -= deltaTime; }
        public void Refresh() { remainTime = duration * durationMultiplier; }

        public void GiveDamage(Character attacker)
        {
            if (owner == null || owner.health == null) return;
            Damage damage = new Damage(new Attacker(attacker), baseDamage, owner.transform.position,
                Damage.Attribute.Fixed, Damage.AttackType.Additional, Damage.MotionType.Status);
            owner.health.TakeDamage(ref damage, out double _);
        }
    }
}

namespace Characters.Abilities.Triggers
{
    public partial class Trigger
    {
        public float _cooldownTime;
        public float _remainCooldownTime;
        public float _possibility = 1f;

        public bool canBeTriggered { get { return _remainCooldownTime <= 0f; } }
        public void UpdateTime(float deltaTime) { _remainCooldownTime -= deltaTime; }
        public bool Trig()
        {
            if (!canBeTriggered || UnityEngine.Random.value > _possibility) return false;
            _remainCooldownTime = _cooldownTime;
            return true;
        }
    }

    public partial class OnMarkMaxStack : Trigger
    {
        public MarkInfo _mark;
        public int triggeredCount;

        public void OnStack(Mark mark, float stack)
        {
            if (_mark == null || stack < _mark.maxStack) return;
            if (Trig()) triggeredCount++;
        }
    }

    public partial class OnApplyStatus : Trigger
    {
        public int triggeredCount;

        public void OnApply(Character attacker, Character target)
        {
            if (Trig()) triggeredCount++;
        }
    }

    public partial class OnApplyStatusComponent : MonoBehaviour
    {
        public OnApplyStatus _trigger = new OnApplyStatus();
    }
}

namespace Characters.Abilities.Upgrades
{
    public partial class TimeBomb : Ability
    {
        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<TimeBomb>
        {
            public int _explodeCount;

            public Instance(Character owner, TimeBomb ability) : base(owner, ability) { }
            public override void OnAttach() { }
            public override void OnDetach() { }
            public void Explode() { _explodeCount++; }
        }
    }

    public partial class TimeBombGiver : Ability
    {
        public float _explodeTime;
        public TimeBomb _timeBomb;

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<TimeBombGiver>
        {
            public float _remainTime;

            public Instance(Character owner, TimeBombGiver ability) : base(owner, ability) { }
            public override void OnAttach() { _remainTime = ability._explodeTime; owner.onGiveDamage.Add(0, HandleOnGiveDamage); }
            public override void OnDetach() { owner.onGiveDamage.Remove(HandleOnGiveDamage); }

            public override void UpdateTime(float deltaTime)
            {
                base.UpdateTime(deltaTime);
                _remainTime -= deltaTime;
            }

            public bool HandleOnGiveDamage(ITarget target, ref Damage damage)
            {
                Character c = target != null ? target.character : null;
                if (c == null || c.ability == null || ability._timeBomb == null) return false;
                c.ability.Add(ability._timeBomb);
                return false;
            }
        }
    }
}
