// Stand-in for the game's Characters.Abilities.Weapons.* types: only what the plugin names; plain bodies.
using System;
using Characters.Abilities;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using UnityEngine;

namespace Characters.Abilities.Weapons.DavyJones
{
    public enum CannonBallType { Normal, NormalEnhanced, Special, SpecialEnhanced }

    public partial class DavyJonesPassive : Ability
    {
        public partial class SkillInfoCannonBallMap
        {
            public SkillInfo _skillInfo;
            public CannonBallType _cannonBallType;
        }

        public Weapon _weapon;
        public SkillInfoCannonBallMap[] _skillInfoCannonBallMaps = new SkillInfoCannonBallMap[0];
        public System.Collections.Generic.List<CannonBallType> _cannonBalls = new System.Collections.Generic.List<CannonBallType>();

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public void Push(CannonBallType type, int count)
        {
            for (int i = 0; i < count; i++) _cannonBalls.Add(type);
        }

        public partial class Instance : AbilityInstance<DavyJonesPassive>
        {
            public Instance(Character owner, DavyJonesPassive ability) : base(owner, ability) { }
            public override void OnAttach() { PushSwapBonusCannonBall(); }
            public override void OnDetach() { }
            public void PushSwapBonusCannonBall() { ability.Push(CannonBallType.Normal, 1); }
        }
    }
}

namespace Characters.Abilities.Weapons.Gambler
{
    public partial class GamblerPassive : Ability
    {
        public ValueGauge _stackGauge;
        public Stat.Values _statPerStack = new Stat.Values();
        public float _additionalDamagePercentPerStack;

        public override IAbilityInstance CreateInstance(Character owner) { return new PlainInstance<GamblerPassive>(owner, this); }
    }
}

namespace Characters.Abilities.Weapons.GrimReaper
{
    public partial class GrimReaperSoul : MonoBehaviour
    {
        public int spawned;
        public Vector3 lastPosition;

        public void Spawn(Vector3 position, GrimReaperPassive passive)
        {
            spawned++;
            lastPosition = position;
        }
    }

    public partial class GrimReaperPassive : Ability
    {
        public int stack;
        public EnumArray<Character.Type, bool> _characterType = new EnumArray<Character.Type, bool>();
        public GrimReaperSoul _grimReaperSoul;

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public void OnKilledEnemy(ITarget target, ref Damage damage)
        {
            if (target == null || target.character == null || _grimReaperSoul == null) return;
            if (!_characterType[target.character.type]) return;
            _grimReaperSoul.Spawn(target.character.transform.position, this);
        }

        public partial class Instance : AbilityInstance<GrimReaperPassive>
        {
            public Instance(Character owner, GrimReaperPassive ability) : base(owner, ability) { }
            public override void OnAttach() { owner.onKilled += ability.OnKilledEnemy; }
            public override void OnDetach() { owner.onKilled -= ability.OnKilledEnemy; }
        }
    }

    public partial class GrimReaperHarvestPassive : Ability
    {
        public int _stack;
        public int _maxStack;

        public override IAbilityInstance CreateInstance(Character owner) { return new PlainInstance<GrimReaperHarvestPassive>(owner, this); }

        public void AddStack()
        {
            if (_maxStack <= 0 || _stack < _maxStack) _stack++;
        }
    }
}

namespace Characters.Abilities.Weapons.Hercules
{
    public partial class HerculesPassive : Ability
    {
        public float _clearTime;
        public ValueGauge _gauge;
        public int _guaranteedCriticalPriority;
        public float _damageMultiplierPerGrabbedTarget;

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<HerculesPassive>
        {
            public Instance(Character owner, HerculesPassive ability) : base(owner, ability) { }
            public override void OnAttach() { owner.onGiveDamage.Add(0, HandleOnGiveDamage); }
            public override void OnDetach() { owner.onGiveDamage.Remove(HandleOnGiveDamage); }

            public bool HandleOnGiveDamage(ITarget target, ref Damage damage)
            {
                float stacks = ability._gauge != null ? ability._gauge.currentValue : 0f;
                damage.percentMultiplier *= 1d + ability._damageMultiplierPerGrabbedTarget * stacks;
                return false;
            }
        }
    }

    public partial class HerculesPassiveComponent : AbilityComponent<HerculesPassive> { }
}

namespace Characters.Abilities.Weapons.Minotaurus
{
    public partial class MinotaurusPassive : Ability
    {
        public ValueGauge _gaugeWithValue;

        public override IAbilityInstance CreateInstance(Character owner) { return new PlainInstance<MinotaurusPassive>(owner, this); }
    }
}

namespace Characters.Abilities.Weapons.Skeleton_Sword
{
    public partial class Skeleton_SwordPassive : Ability
    {
        public int _chance;
        public int _chanceWithBonus;
        public EnumArray<Damage.MotionType, bool> _motionTypeFilter = new EnumArray<Damage.MotionType, bool>();
        public EnumArray<Damage.AttackType, bool> _damageTypeFilter = new EnumArray<Damage.AttackType, bool>();

        public override IAbilityInstance CreateInstance(Character owner) { return new PlainInstance<Skeleton_SwordPassive>(owner, this); }
    }
}
