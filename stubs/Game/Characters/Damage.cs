// Stand-in for the game's Characters damage types: only what the plugin names; plain bodies.
using UnityEngine;

namespace Characters
{
    public partial struct Damage
    {
        public enum AttackType { None, Melee, Ranged, Projectile, Additional, Fall }
        public enum MotionType { Basic, Skill, Item, Quintessence, Status, Dash, Swap, Swing }
        public enum Attribute { Physical, Magic, Fixed }

        public Attacker attacker;
        public double @base;
        public Vector2 hitPoint;
        public Attribute attribute;
        public AttackType attackType;
        public MotionType motionType;
        public string key;
        public double multiplier;
        public float stoppingPower;
        public double criticalChance;
        public double criticalDamageMultiplier;
        public double criticalDamagePercentMultiplier;
        public bool canCritical;
        public bool @null;
        public double extraFixedDamage;
        public bool ignoreDamageReduction;
        public int priority;
        public bool guaranteedCritical;
        public double percentMultiplier;
        public bool critical;

        public Damage(Attacker attacker, double @base, Vector2 hitPoint, Attribute attribute, AttackType attackType, MotionType motionType,
            string key = "", double multiplier = 1.0, float stoppingPower = 0f, double criticalChance = 0.0,
            double criticalDamageMultiplier = 1.0, double criticalDamagePercentMultiplier = 1.0, bool canCritical = true,
            bool @null = false, double extraFixedDamage = 0.0, bool ignoreDamageReduction = false, int priority = 0,
            bool guaranteedCritical = false, double percentMultiplier = 1.0)
        {
            this.attacker = attacker;
            this.@base = @base;
            this.hitPoint = hitPoint;
            this.attribute = attribute;
            this.attackType = attackType;
            this.motionType = motionType;
            this.key = key;
            this.multiplier = multiplier;
            this.stoppingPower = stoppingPower;
            this.criticalChance = criticalChance;
            this.criticalDamageMultiplier = criticalDamageMultiplier;
            this.criticalDamagePercentMultiplier = criticalDamagePercentMultiplier;
            this.canCritical = canCritical;
            this.@null = @null;
            this.extraFixedDamage = extraFixedDamage;
            this.ignoreDamageReduction = ignoreDamageReduction;
            this.priority = priority;
            this.guaranteedCritical = guaranteedCritical;
            this.percentMultiplier = percentMultiplier;
            critical = false;
        }

        public double amount => @base * multiplier * percentMultiplier * (critical ? criticalDamageMultiplier * criticalDamagePercentMultiplier : 1.0) + extraFixedDamage;

        public void SetGuaranteedCritical(int priority, bool value)
        {
            if (priority < this.priority) return;
            this.priority = priority;
            guaranteedCritical = value;
            if (value) critical = true;
        }
    }

    public partial struct Attacker
    {
        public Character character;
        public Characters.Projectiles.Projectile projectile;

        public Attacker(Character character) { this.character = character; projectile = null; }
        public Attacker(Character character, Characters.Projectiles.Projectile projectile) { this.character = character; this.projectile = projectile; }
    }

    public partial interface ITarget
    {
        Character character { get; }
        Transform transform { get; }
    }

    public partial struct TargetStruct : ITarget
    {
        public Character _character;
        public TargetStruct(Character character) { _character = character; }
        public Character character => _character;
        public Transform transform => _character != null ? _character.transform : null;
    }

    public partial class Target : MonoBehaviour, ITarget
    {
        public Character _character;
        public Collider2D collider;
        public Character character => _character != null ? _character : GetComponentInParent<Character>();
    }

    public partial class AttackDamage : MonoBehaviour
    {
        public float minAttackDamage;
        public float maxAttackDamage;
        public int _minAttackDamage;
        public int _maxAttackDamage;

        public float amount => Random.Range(minAttackDamage, maxAttackDamage);
    }

    public partial class OperationRunner : MonoBehaviour
    {
        public Characters.Operations.OperationInfos operationInfos;
        public AttackDamage attackDamage;

        public OperationRunner Spawn() => Object.Instantiate(this);
    }
}
