// Stand-in for the game's Characters.Operations types: only what the plugin names; plain bodies.
using Characters.Actions;
using UnityEngine;

namespace Characters.Operations
{
    public partial class HitInfo
    {
        public Damage.AttackType _attackType;
        public Damage.MotionType _motionType;
        public Damage.Attribute _attribute;
        public string _key;
        public double _damageMultiplier = 1.0;
        public double _criticalChance;
        public bool _canCritical = true;

        public HitInfo() { }
        public HitInfo(Damage.AttackType attackType) { _attackType = attackType; }

        public Damage.AttackType attackType => _attackType;
        public Damage.MotionType motionType => _motionType;
        public Damage.Attribute attribute => _attribute;
        public string key => _key;
        public double damageMultiplier => _damageMultiplier;
        public double criticalChance => _criticalChance;
        public bool canCritical => _canCritical;

        public void ChangeAdaptiveDamageAttribute(Character owner)
        {
            if (owner == null || owner.stat == null) return;
            double physical = owner.stat.GetFinal(Stat.Kind.PhysicalAttackDamage);
            double magic = owner.stat.GetFinal(Stat.Kind.MagicAttackDamage);
            _attribute = magic > physical ? Damage.Attribute.Magic : Damage.Attribute.Physical;
        }
    }

    public partial class CharacterOperation : MonoBehaviour
    {
        public virtual void Run(Character owner) { }
        public virtual void Stop() { }
    }

    public partial class OperationInfo : MonoBehaviour
    {
        public partial class Subcomponents
        {
            public OperationInfo[] _components = new OperationInfo[0];
            public OperationInfo[] components => _components;
        }

        public float _timeToTrigger;
        public CharacterOperation _operation;
        public float timeToTrigger => _timeToTrigger;
        public CharacterOperation operation => _operation;
    }

    public partial class OperationInfos : MonoBehaviour
    {
        public OperationInfo[] _operations = new OperationInfo[0];
        public Character owner;

        public void Awake() { }

        public void Run(Character owner) { Run(owner, 1f); }

        public void Run(Character owner, float speed)
        {
            this.owner = owner;
            foreach (OperationInfo info in _operations)
                if (info != null && info.operation != null) info.operation.Run(owner);
        }

        public void Stop()
        {
            foreach (OperationInfo info in _operations)
                if (info != null && info.operation != null) info.operation.Stop();
        }
    }

    public partial class ApplyStatus : CharacterOperation
    {
        public CharacterStatus.ApplyInfo _status;
        public int _chance = 100;

        public override void Run(Character target) { Run(null, target); }

        public void Run(Character owner, Character target)
        {
            if (target == null || target.status == null || _status == null) return;
            if (UnityEngine.Random.Range(0, 100) >= _chance) return;
            target.status.Apply(owner, _status);
        }
    }

    public partial class ApplyStatusFromEssenceOwner : ApplyStatus { }

    public partial class FireProjectile : CharacterOperation
    {
        public Characters.Projectiles.Projectile _projectile;

        public override void Run(Character owner)
        {
            if (_projectile != null) _projectile.Fire(owner, 0f, 0f);
        }
    }

    public partial class AbyssOrb : CharacterOperation
    {
        public ChargeAction _chargeAction;
        public override void Run(Character owner) { }
    }

    public partial class AbyssLaser : CharacterOperation
    {
        public ChargeAction _chargeAction;
        public override void Run(Character owner) { }
    }

    public partial class AbyssMeteor : CharacterOperation
    {
        public ChargeAction _chargeAction;
        public override void Run(Character owner) { }
    }

    public partial class AbyssSpike : CharacterOperation
    {
        public ChargeAction _chargeAction;
        public override void Run(Character owner) { }
    }
}

namespace Characters.Operations.Attack
{
    public partial class SweepAttack : CharacterOperation
    {
        public partial class CollisionDetector
        {
            public Collider2D _collider;
        }

        public HitInfo _hitInfo = new HitInfo(Damage.AttackType.Melee);
        public AttackDamage _attackDamage;
        public CollisionDetector _collisionDetector = new CollisionDetector();
        public bool _adaptiveForce;
        public Character owner;
        public HitInfo hitInfo => _hitInfo;

        public override void Run(Character owner) { this.owner = owner; }
    }

    public partial class InstantAttack : CharacterOperation
    {
        public HitInfo _hitInfo = new HitInfo(Damage.AttackType.Melee);
        public AttackDamage _attackDamage;
        public FX.EffectInfo _effect;
        public Character owner;
        public HitInfo hitInfo => _hitInfo;

        public override void Run(Character owner) { this.owner = owner; }
    }
}

namespace Characters.Operations.Customs
{
    public partial class DropManatechPart : CharacterOperation
    {
        public Vector2 _countRange = new Vector2(1f, 1f);
        public GameObject _manatechPart;
        public int dropped;

        public override void Run(Character owner)
        {
            dropped += Mathf.RoundToInt(UnityEngine.Random.Range(_countRange.x, _countRange.y));
        }
    }

    public partial class Samurai2IlseomInstantAttack : CharacterOperation
    {
        public float[] _damagePercents = new float[0];
        public Characters.Marks.MarkInfo _mark;
        public AttackDamage _attackDamage;
        public Characters.Operations.Attack.InstantAttack _attack1;
        public Characters.Operations.Attack.InstantAttack _attack2;

        public override void Run(Character owner)
        {
            if (_attack1 != null) _attack1.Run(owner);
            if (_attack2 != null) _attack2.Run(owner);
        }
    }
}

namespace Characters.Operations.Customs.GrimReaper
{
    public partial class GrimReaperSentence3 : CharacterOperation
    {
        public Character target;
        public int summoned;

        public void Run(Character owner, Character target) { this.target = target; }

        public void Summon(Character target) { this.target = target; summoned++; }
    }
}

namespace Characters.Operations.Decorator
{
    public partial class OperationWithWeight : MonoBehaviour
    {
        public float _weight = 1f;
        public CharacterOperation _operation;
        public float weight => _weight;
        public CharacterOperation operation => _operation;

        public partial class Subcomponents
        {
            public OperationWithWeight[] _components = new OperationWithWeight[0];
            public OperationWithWeight[] components => _components;
        }
    }

    public partial class WeightedRandom : CharacterOperation
    {
        public OperationWithWeight.Subcomponents _toRandom = new OperationWithWeight.Subcomponents();

        public override void Run(Character owner)
        {
            OperationWithWeight[] all = _toRandom._components;
            float total = 0f;
            foreach (OperationWithWeight o in all) if (o != null) total += o._weight;
            float roll = UnityEngine.Random.value * total;
            foreach (OperationWithWeight o in all)
            {
                if (o == null) continue;
                roll -= o._weight;
                if (roll <= 0f) { if (o.operation != null) o.operation.Run(owner); return; }
            }
        }
    }

    public partial class Repeater2 : CharacterOperation
    {
        public ReorderableArray<float> _timesToTrigger = new ReorderableArray<float>();
        public OperationInfos _operations;
        public int ran;

        public override void Run(Character owner)
        {
            foreach (float t in _timesToTrigger.values)
            {
                ran++;
                if (_operations != null) _operations.Run(owner);
            }
        }
    }
}

namespace Characters.Operations.Fx
{
    public partial class SpawnEffect : CharacterOperation
    {
        public FX.EffectInfo _info;
        public int spawned;
        public override void Run(Character owner) { spawned++; }
    }

    public partial class CameraShake : CharacterOperation
    {
        public int shaken;
        public override void Run(Character owner) { shaken++; }
    }

    public partial class ScreenFlash : CharacterOperation
    {
        public int flashed;
        public override void Run(Character owner) { flashed++; }
    }

    public partial class ShaderEffect : CharacterOperation
    {
        public int ran;
        public override void Run(Character owner) { ran++; }
    }

    public partial class Vignette : CharacterOperation
    {
        public int ran;
        public override void Run(Character owner) { ran++; }
    }
}

namespace Characters.Operations.Movement
{
    public partial class Move : CharacterOperation
    {
        public partial class Force
        {
            public Vector2 _vector;
            public Vector2 Evaluate(Character owner, float time) => _vector;
        }

        public Force _force = new Force();
        public int moved;

        public override void Run(Character owner)
        {
            moved++;
            if (owner == null || _force == null) return;
            Vector2 v = _force.Evaluate(owner, 0f);
            owner.transform.position += new Vector3(v.x, v.y, 0f);
        }
    }

    public partial class ModifyVerticalVelocity : CharacterOperation
    {
        public int ran;
        public override void Run(Character owner) { ran++; }
    }
}

namespace Characters.Operations.Status
{
    // The plugin names this namespace only in a using directive.
    internal static class UsingAnchor { }
}

namespace Characters.Operations.Summon
{
    public partial class SummonMinion : CharacterOperation
    {
        public Minion _minion;

        public override void Run(Character owner)
        {
            if (_minion == null || owner == null || owner.playerComponents == null || owner.playerComponents.minionLeader == null) return;
            owner.playerComponents.minionLeader.Summon(_minion, transform.position, null);
        }
    }

    public partial class SummonOperationRunner : CharacterOperation
    {
        public OperationRunner _operationRunner;
        public int summoned;

        public override void Run(Character owner)
        {
            summoned++;
            OperationRunner runner = _operationRunner != null ? _operationRunner.Spawn() : null;
            if (runner != null && runner.operationInfos != null) runner.operationInfos.Run(owner);
        }
    }
}
