// Stand-in for the game's Characters.Abilities.Items types: only what the plugin names; plain bodies.
using System;
using System.Collections.Generic;
using Characters.Abilities;
using UnityEngine;

namespace Characters.Abilities.Items
{
    public partial class ChosenHerosCirclet : Ability
    {
        public float _triggerHealthPercent;
        public float _recoverMaxPercent;
        public float _recoverDamageUnit;

        public override IAbilityInstance CreateInstance(Character owner) { return new PlainInstance<ChosenHerosCirclet>(owner, this); }
    }

    public partial class Duty : Ability
    {
        public int _lostHealth;
        public int _enemyKills;
        public int _bossKills;
        public int _revive;
        public AbilityComponent.Subcomponents[] _rewards = new AbilityComponent.Subcomponents[0];

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<Duty>
        {
            private AbilityComponent.Subcomponents[] _rewards;

            public Instance(Character owner, Duty ability) : base(owner, ability) { _rewards = ability._rewards; }
            public override void OnAttach() { }
            public override void OnDetach() { }
        }
    }

    public partial class FrostGiantsLeather : Ability
    {
        public float _buffTime;
        public float _cooldownTime;

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<FrostGiantsLeather>
        {
            public bool _buffAttached;
            public float _remainBuffTime;

            public Instance(Character owner, FrostGiantsLeather ability) : base(owner, ability) { }
            public override void OnAttach() { }
            public override void OnDetach() { if (_buffAttached) DetachBuff(); }

            public void AttachBuff()
            {
                _buffAttached = true;
                _remainBuffTime = ability._buffTime;
            }

            public void DetachBuff()
            {
                _buffAttached = false;
                _remainBuffTime = 0f;
            }
        }
    }

    public partial class FrostGiantsLeatherComponent : AbilityComponent<FrostGiantsLeather> { }

    public partial class OmenMisfortune : Ability
    {
        public partial class CustomFloat
        {
            public float value;
        }

        public int _maxStack;
        public Characters.Gear.Items.Item _ownerItem;
        public CustomFloat _attackDamage = new CustomFloat();
        public Characters.Operations.HitInfo _hitInfo;

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<OmenMisfortune>
        {
            public int _stack;

            public Instance(Character owner, OmenMisfortune ability) : base(owner, ability) { }
            public override int iconStacks { get { return _stack; } }
            public override void OnAttach() { _stack = 0; Refresh(); }
            public override void OnDetach() { _stack = 0; }

            public override void Refresh()
            {
                base.Refresh();
                _stack++;
                if (_stack >= ability._maxStack) _stack = 0;
                UpdateStack();
            }

            public void UpdateStack()
            {
                _stack = Mathf.Clamp(_stack, 0, Math.Max(0, ability._maxStack));
            }
        }
    }

    public partial class SymbolOfToughness : Ability
    {
        public float _damageMultiplierPerShield;

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<SymbolOfToughness>
        {
            public Instance(Character owner, SymbolOfToughness ability) : base(owner, ability) { }
            public override void OnAttach() { owner.onGiveDamage.Add(0, OnGiveDamage); }
            public override void OnDetach() { owner.onGiveDamage.Remove(OnGiveDamage); }

            public bool OnGiveDamage(ITarget target, ref Damage damage)
            {
                double shield = owner.health != null && owner.health.shield != null ? owner.health.shield.amount : 0d;
                damage.multiplier *= 1d + shield * ability._damageMultiplierPerShield;
                return false;
            }
        }
    }

    public partial class ChosenThiefDaggers : Ability
    {
        public AbilityComponent _ownerAbility;
        public AbilityComponent.Subcomponents _targetAbility = new AbilityComponent.Subcomponents();

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<ChosenThiefDaggers>
        {
            public HashSet<Character> _targets = new HashSet<Character>();

            public Instance(Character owner, ChosenThiefDaggers ability) : base(owner, ability) { }

            public override void OnAttach()
            {
                owner.onGiveDamage.Add(0, HandleOnGiveDamage);
                owner.onGaveDamage += HandleOnGaveDamage;
            }

            public override void OnDetach()
            {
                owner.onGiveDamage.Remove(HandleOnGiveDamage);
                owner.onGaveDamage -= HandleOnGaveDamage;
            }

            public bool HandleOnGiveDamage(ITarget target, ref Damage damage)
            {
                Character c = target != null ? target.character : null;
                if (c != null) _targets.Add(c);
                return false;
            }

            public void HandleOnGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
            {
                Character c = target != null ? target.character : null;
                if (c == null || !_targets.Remove(c)) return;
                if (ability._ownerAbility != null && ability._ownerAbility.ability != null) owner.ability.Add(ability._ownerAbility.ability);
                foreach (AbilityComponent comp in ability._targetAbility.components)
                    if (comp != null && comp.ability != null && c.ability != null) c.ability.Add(comp.ability);
            }
        }
    }

    public partial class ChosenThiefDaggersComponent : AbilityComponent<ChosenThiefDaggers> { }

    public partial class CrownOfThorns : Ability
    {
        public int _maxStack;

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<CrownOfThorns>
        {
            public int _stack;

            public Instance(Character owner, CrownOfThorns ability) : base(owner, ability) { }
            public override int iconStacks { get { return _stack; } }
            public override void OnAttach() { UpdateStack(); }
            public override void OnDetach() { }

            public void UpdateStack()
            {
                _stack = Mathf.Clamp(_stack, 0, Math.Max(0, ability._maxStack));
            }
        }
    }

    public partial class CupOfFate : Ability
    {
        public int stack;

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<CupOfFate>
        {
            public Instance(Character owner, CupOfFate ability) : base(owner, ability) { }
            public override int iconStacks { get { return ability.stack; } }
            public override void OnAttach() { }
            public override void OnDetach() { }

            public void TryStackUp(Characters.Gear.Gear gear)
            {
                if (gear != null) ability.stack++;
            }
        }
    }

    public partial class FightersBelt : Ability
    {
        public int _max;
        public float _radius;

        public override IAbilityInstance CreateInstance(Character owner) { return new PlainInstance<FightersBelt>(owner, this); }

        public int GetCountWithinRange(Character owner)
        {
            int count = 0;
            if (owner == null) return 0;
            foreach (Character c in UnityEngine.Object.FindObjectsOfType<Character>())
            {
                if (c == null || c == owner) continue;
                if (Vector3.Distance(c.transform.position, owner.transform.position) <= _radius) count++;
            }
            return Math.Min(count, _max);
        }
    }

    public partial class ManeOfBeastKing
    {
        public partial class Debuff : Ability
        {
            public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

            public partial class Instance : AbilityInstance<Debuff>
            {
                public Instance(Character owner, Debuff ability) : base(owner, ability) { }

                public override void OnAttach() { if (owner.health != null) owner.health.onTookDamage += OnTookDamage; }
                public override void OnDetach() { if (owner.health != null) owner.health.onTookDamage -= OnTookDamage; }

                public void OnTookDamage(in Damage originalDamage, in Damage tookDamage, double damageDealt)
                {
                    if (owner.ability != null) owner.ability.Remove(ability);
                }
            }
        }
    }
}

namespace Characters.Abilities.Items.OmenManaCycle
{
    public partial class Instance : AbilityInstance<Ability>
    {
        public bool _isA = true;

        public Instance(Character owner, Ability ability) : base(owner, ability) { }
        public override void OnAttach() { }
        public override void OnDetach() { }

        public override void Refresh()
        {
            base.Refresh();
            _isA = !_isA;
        }
    }
}
