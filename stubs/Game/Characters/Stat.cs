// Stand-in for the game's Characters.Stat: only what the plugin names; plain bodies.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Characters
{
    public partial class ReorderableArray<T>
    {
        public T[] values;
        public ReorderableArray(params T[] values) { this.values = values ?? new T[0]; }
    }

    public partial class Stat
    {
        public partial class Category
        {
            public static readonly List<Category> values = new List<Category>();
            public static readonly Category Constant = new Category("Constant");
            public static readonly Category Percent = new Category("Percent");
            public static readonly Category PercentPoint = new Category("PercentPoint");
            public static readonly Category Final = new Category("Final");

            public readonly int index;
            public readonly string name;
            private Category(string name) { this.name = name; index = values.Count; values.Add(this); }
            public override string ToString() => name;
        }

        public partial class Kind
        {
            public static readonly List<Kind> values = new List<Kind>();
            public static readonly Kind Health = new Kind("Health");
            public static readonly Kind AttackDamage = new Kind("AttackDamage");
            public static readonly Kind PhysicalAttackDamage = new Kind("PhysicalAttackDamage");
            public static readonly Kind MagicAttackDamage = new Kind("MagicAttackDamage");
            public static readonly Kind BasicAttackDamage = new Kind("BasicAttackDamage");
            public static readonly Kind SkillAttackDamage = new Kind("SkillAttackDamage");
            public static readonly Kind ProjectileAttackDamage = new Kind("ProjectileAttackDamage");
            public static readonly Kind TakingDamage = new Kind("TakingDamage");
            public static readonly Kind TakingHealAmount = new Kind("TakingHealAmount");
            public static readonly Kind AttackSpeed = new Kind("AttackSpeed");
            public static readonly Kind BasicAttackSpeed = new Kind("BasicAttackSpeed");
            public static readonly Kind SkillAttackSpeed = new Kind("SkillAttackSpeed");
            public static readonly Kind ChargingSpeed = new Kind("ChargingSpeed");
            public static readonly Kind MovementSpeed = new Kind("MovementSpeed");
            public static readonly Kind CooldownSpeed = new Kind("CooldownSpeed");
            public static readonly Kind SkillCooldownSpeed = new Kind("SkillCooldownSpeed");
            public static readonly Kind DashCooldownSpeed = new Kind("DashCooldownSpeed");
            public static readonly Kind CriticalChance = new Kind("CriticalChance");
            public static readonly Kind CriticalDamage = new Kind("CriticalDamage");
            public static readonly Kind BleedDamage = new Kind("BleedDamage");
            public static readonly Kind CharacterSize = new Kind("CharacterSize");

            public readonly int index;
            public readonly string name;
            private Kind(string name) { this.name = name; index = values.Count; values.Add(this); }
            public override string ToString() => name;
        }

        public partial class Value
        {
            public int categoryIndex;
            public int kindIndex;
            public double value;

            public Value(Category category, Kind kind, double value)
            {
                categoryIndex = category.index;
                kindIndex = kind.index;
                this.value = value;
            }

        }

        public partial class Values : ReorderableArray<Value>
        {
            public Values(params Value[] values) : base(values) { }
            public Values Clone()
            {
                var copy = new Value[values.Length];
                for (int i = 0; i < values.Length; i++) copy[i] = values[i] == null ? null : new Value(Category.values[values[i].categoryIndex], Kind.values[values[i].kindIndex], values[i].value);
                return new Values(copy);
            }
        }

        public partial class ValuesWithEvent
        {
            public Values values;
        }

        public Character _owner;
        public List<Values> _bonuses = new List<Values>();
        public List<ValuesWithEvent> _bonusesWithEvent = new List<ValuesWithEvent>();
        public double[] _base;
        public bool _needUpdate;

        public Stat(Character owner)
        {
            _owner = owner;
            _base = new double[Kind.values.Count];
            for (int i = 0; i < _base.Length; i++) _base[i] = 1.0;
        }

        public void AttachValues(Values values)
        {
            if (values != null && !_bonuses.Contains(values)) _bonuses.Add(values);
            SetNeedUpdate();
        }

        public void AttachOrUpdateValues(Values values)
        {
            AttachValues(values);
        }

        public void DetachValues(Values values)
        {
            _bonuses.Remove(values);
            SetNeedUpdate();
        }

        public void SetNeedUpdate() { _needUpdate = true; }

        public void Update() { _needUpdate = false; }

        public double Get(Category category, Kind kind)
        {
            if (category == Category.Final) return GetFinal(kind);
            bool sum = category == Category.Constant || category == Category.PercentPoint;
            double result = sum ? 0.0 : 1.0;
            foreach (Values vs in AllValues())
                foreach (Value v in vs.values)
                {
                    if (v == null || v.kindIndex != kind.index || v.categoryIndex != category.index) continue;
                    if (sum) result += v.value; else result *= v.value;
                }
            return result;
        }

        public double GetFinal(Kind kind)
        {
            return (_base[kind.index] + Get(Category.Constant, kind)) * Get(Category.Percent, kind) * (1.0 + Get(Category.PercentPoint, kind));
        }

        private IEnumerable<Values> AllValues()
        {
            foreach (Values vs in _bonuses) if (vs != null && vs.values != null) yield return vs;
            foreach (ValuesWithEvent e in _bonusesWithEvent) if (e?.values?.values != null) yield return e.values;
        }

        public Damage.Attribute GetAdaptiveForceAttribute() =>
            GetFinal(Kind.MagicAttackDamage) > GetFinal(Kind.PhysicalAttackDamage) ? Damage.Attribute.Magic : Damage.Attribute.Physical;

        public float GetQuintessenceCooldownSpeed() => (float)GetFinal(Kind.CooldownSpeed);

        public Damage GetDamage(double baseDamage, Vector2 hitPoint, Characters.Operations.HitInfo hitInfo)
        {
            if (hitInfo == null) hitInfo = new Characters.Operations.HitInfo();
            Kind attack = hitInfo.attribute == Damage.Attribute.Magic ? Kind.MagicAttackDamage : Kind.PhysicalAttackDamage;
            double percent = hitInfo.attribute == Damage.Attribute.Fixed ? 1.0 : GetFinal(Kind.AttackDamage) * GetFinal(attack);
            return new Damage(new Attacker(_owner), baseDamage, hitPoint, hitInfo.attribute, hitInfo.attackType, hitInfo.motionType,
                hitInfo.key, hitInfo.damageMultiplier, 0f, hitInfo.criticalChance + GetFinal(Kind.CriticalChance) - 1.0,
                GetFinal(Kind.CriticalDamage), 1.0, hitInfo.canCritical, percentMultiplier: percent);
        }

        public Damage GetProjectileDamage(Characters.Projectiles.IProjectile projectile, double baseDamage, Vector2 hitPoint, Characters.Operations.HitInfo hitInfo)
        {
            Damage damage = GetDamage(baseDamage, hitPoint, hitInfo);
            damage.attackType = Damage.AttackType.Projectile;
            return damage;
        }
    }
}
