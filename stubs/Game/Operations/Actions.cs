// Stand-in for the game's Characters.Actions types: only what the plugin names; plain bodies.
using Characters.Actions.Constraints;
using Characters.Operations;
using UnityEngine;

namespace Characters.Actions
{
    public partial class Motion : MonoBehaviour
    {
        public string _key;
        public bool _blockMovement = true;
        public float speed = 1f;
        public OperationInfo[] _operationInfos = new OperationInfo[0];
        public Action action;
        public bool running;

        public string key => _key;
        public bool blockMovement => _blockMovement;
    }

    public partial class Action : MonoBehaviour
    {
        public enum Type { Dash, BasicAttack, Skill, Swap, Charge, CharacterSwap, Normal }

        public partial class Button
        {
            public bool IsPressed { get; set; }
        }

        public Type type;
        public Motion[] motions = new Motion[0];
        public Constraint.Subcomponents _constraints = new Constraint.Subcomponents();
        public OperationInfo.Subcomponents _operations = new OperationInfo.Subcomponents();
        public Character owner;
        public Characters.Cooldowns.CooldownSerializer cooldown;
        public Button _defaultButton;
        public Motion currentMotion;

        public event System.Action onEnd;

        public Button defaultButton => _defaultButton;
        public bool running => currentMotion != null && currentMotion.running;

        public void DoMotion(Motion motion)
        {
            if (currentMotion != null) currentMotion.running = false;
            currentMotion = motion;
            if (motion == null) return;
            motion.action = this;
            motion.running = true;
            foreach (OperationInfo info in motion._operationInfos)
                if (info != null && info.operation != null) info.operation.Run(owner);
        }

        public void End()
        {
            if (currentMotion != null) currentMotion.running = false;
            currentMotion = null;
            onEnd?.Invoke();
        }
    }

    public partial class ChargeAction : Action
    {
        public Motion _anticipation;
        public Motion _charging;
        public Motion _charged;
        public Motion _finish;
        public Motion _earlyFinish;
    }

    public partial class MultiChargeAction : Action
    {
        public partial class ChargeMotions
        {
            public Motion charging;
            public Motion charged;
            public Motion finish;
        }

        public Motion _anticipation;
        public ReorderableArray<ChargeMotions> _chargeMotions = new ReorderableArray<ChargeMotions>();
    }

    public partial class GuardAction : Action
    {
        public bool OnTakeDamage(ref Damage damage) => running;
    }

    public partial class GuardChainAction : Action
    {
        public bool OnTakeDamage(ref Damage damage) => running;
    }

    public partial class ParryAction : Action { }
}

namespace Characters.Actions.Constraints
{
    public partial class Constraint : MonoBehaviour
    {
        public static System.Type[] types = { typeof(EnemyWithinRangeConstraint) };

        public partial class Subcomponents
        {
            public Constraint[] _components = new Constraint[0];
            public Constraint[] components => _components;
        }

        public virtual bool Pass() { return true; }
    }

    public partial class EnemyWithinRangeConstraint : Constraint
    {
        public float _range = 5f;

        public override bool Pass()
        {
            foreach (Character c in UnityEngine.Object.FindObjectsOfType<Character>())
            {
                if (c == null || c.type == Character.Type.Player || c.type == Character.Type.PlayerMinion) continue;
                if (Vector2.Distance(c.transform.position, transform.position) <= _range) return true;
            }
            return false;
        }
    }
}
