// Stand-in for the game's Characters health and status types: only what the plugin names; plain bodies.
using System;
using UnityEngine;

namespace Characters
{
    public delegate void TookDamageDelegate(in Damage originalDamage, in Damage tookDamage, double damageDealt);
    public delegate void HealedDelegate(double healed, double overHealed);

    public partial class Shield
    {
        public double amount;
    }

    public partial class Health : MonoBehaviour
    {
        public partial class HealInfo
        {
            public double amount;
            public bool notify = true;
            public HealInfo(double amount, bool notify = true) { this.amount = amount; this.notify = notify; }
        }

        public Character owner;
        public Shield shield = new Shield();
        public double _currentHealth = 100;
        public double _maximumHealth = 100;
        public bool _dead;

        public TookDamageDelegate onTookDamage;
        public HealedDelegate onHealed;

        public double currentHealth => _currentHealth;
        public double maximumHealth => _maximumHealth;
        public double percent => _maximumHealth > 0 ? _currentHealth / _maximumHealth : 0;
        public bool dead => _dead;

        public bool TakeDamage(ref Damage damage)
        {
            return TakeDamage(ref damage, out _);
        }

        public bool TakeDamage(ref Damage damage, out double dealtDamage)
        {
            Damage original = damage;
            dealtDamage = 0;
            if (_dead || damage.@null) return false;
            double taking = owner != null && owner.stat != null && !damage.ignoreDamageReduction ? owner.stat.GetFinal(Stat.Kind.TakingDamage) : 1.0;
            dealtDamage = Math.Max(0, damage.amount * taking);
            TakeHealth(dealtDamage);
            onTookDamage?.Invoke(in original, in damage, dealtDamage);
            return _dead;
        }

        public void TakeHealth(double amount)
        {
            SetCurrentHealth(_currentHealth - amount);
        }

        public void Heal(double amount, bool notify = true)
        {
            Heal(ref amount, notify);
        }

        public double Heal(ref double amount, bool notify = true)
        {
            double scaled = owner != null && owner.stat != null ? amount * owner.stat.GetFinal(Stat.Kind.TakingHealAmount) : amount;
            return AddHealth(scaled, notify);
        }

        private double AddHealth(double amount, bool notify)
        {
            double before = _currentHealth;
            double wanted = before + amount;
            double over = Math.Max(0, wanted - _maximumHealth);
            SetCurrentHealth(Math.Min(wanted, Math.Max(_maximumHealth, before)));
            if (notify) onHealed?.Invoke(_currentHealth - before, over);
            return over;
        }

        public void Heal(HealInfo info)
        {
            Heal(info.amount, info.notify);
        }

        public void FixedAmountHeal(double amount, bool notify = true)
        {
            AddHealth(amount, notify);
        }

        public void SetCurrentHealth(double health)
        {
            _currentHealth = health;
            if (_currentHealth <= 0) Die();
        }

        public void SetMaximumHealth(double health)
        {
            _maximumHealth = health;
        }

        public void SetHealth(double current, double maximum)
        {
            _maximumHealth = maximum;
            SetCurrentHealth(current);
        }

        public void Die()
        {
            if (_dead) return;
            _currentHealth = Math.Min(_currentHealth, 0);
            _dead = true;
        }
    }

    public partial class CharacterHealth : Health
    {
    }

    public partial class CharacterStatusSetting : ScriptableObject
    {
        public partial class StatusSetting
        {
            public Characters.Operations.HitInfo hitInfo = new Characters.Operations.HitInfo();
        }

        public static CharacterStatusSetting instance;

        public StatusSetting poison = new StatusSetting();
    }

    public partial class CharacterStatus : MonoBehaviour
    {
        public enum Kind { Stun, Burn, Freeze, Poison, Wound }

        public delegate void OnTimeDelegate(Character attacker, Character target);

        public partial class ApplyInfo
        {
            public Kind kind;
            public ApplyInfo(Kind kind) { this.kind = kind; }
        }

        public Character _character;
        public Characters.Abilities.Statuses.Poison poison;
        public Characters.Abilities.Statuses.Wound wound;

        public event OnTimeDelegate onApplyBleed;
        public event OnTimeDelegate onApplyFreeze;
        public event OnTimeDelegate onRefreshFreeze;
        public event OnTimeDelegate onApplyPoison;
        public event OnTimeDelegate onRefreshPoison;

        public bool[] _applying = new bool[Enum.GetValues(typeof(Kind)).Length];

        public bool burning => _applying[(int)Kind.Burn];
        public bool poisoned => _applying[(int)Kind.Poison];

        public bool IsApplying(Kind kind) => _applying[(int)kind];

        public bool Apply(Character attacker, ApplyInfo info)
        {
            if (info == null) return false;
            switch (info.kind)
            {
                case Kind.Freeze: ApplyFreeze(attacker); break;
                case Kind.Poison: ApplyPoison(attacker); break;
                case Kind.Wound: ApplyWound(attacker); break;
                default: _applying[(int)info.kind] = true; break;
            }
            return true;
        }

        public void ApplyFreeze(Character attacker)
        {
            bool refresh = _applying[(int)Kind.Freeze];
            _applying[(int)Kind.Freeze] = true;
            if (refresh) Giver(attacker).onRefreshFreeze?.Invoke(attacker, _character);
            else Giver(attacker).onApplyFreeze?.Invoke(attacker, _character);
        }

        public void ApplyPoison(Character attacker)
        {
            bool refresh = _applying[(int)Kind.Poison];
            _applying[(int)Kind.Poison] = true;
            if (poison == null) poison = new Characters.Abilities.Statuses.Poison(_character);
            poison.attacker = attacker;
            poison.Refresh();
            if (refresh) Giver(attacker).onRefreshPoison?.Invoke(attacker, _character);
            else Giver(attacker).onApplyPoison?.Invoke(attacker, _character);
        }

        public void ApplyWound(Character attacker)
        {
            if (_applying[(int)Kind.Wound]) { ApplyBleed(attacker); return; }
            _applying[(int)Kind.Wound] = true;
            if (wound == null) wound = new Characters.Abilities.Statuses.Wound(_character);
            wound.attacker = attacker;
            wound.Refresh();
        }

        public void ApplyBleed(Character attacker)
        {
            _applying[(int)Kind.Wound] = false;
            Giver(attacker).onApplyBleed?.Invoke(attacker, _character);
        }

        private CharacterStatus Giver(Character attacker) => attacker != null && attacker.status != null ? attacker.status : this;
    }
}
