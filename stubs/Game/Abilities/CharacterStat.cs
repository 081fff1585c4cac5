// Stand-in for the game's Characters.Abilities.CharacterStat types: only what the plugin names; plain bodies.
using Characters.Abilities;

namespace Characters.Abilities.CharacterStat
{
    public partial class StackableStatBonus : Ability
    {
        public Stat.Values _statPerStack = new Stat.Values();
        public Stat.Values _bonusStatOnMaxStack;
        public int _maxStack;
        public int stack;
        public int maxStack { get { return _maxStack; } }

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<StackableStatBonus>
        {
            public Stat.Values _stat;
            public bool _bonusAttached;

            public Instance(Character owner, StackableStatBonus ability) : base(owner, ability) { }

            public override int iconStacks { get { return ability.stack; } }

            public override void OnAttach()
            {
                if (ability.stack < 1) ability.stack = 1;
                UpdateStack();
            }

            public override void OnDetach()
            {
                if (_stat != null) owner.stat.DetachValues(_stat);
                if (_bonusAttached && ability._bonusStatOnMaxStack != null) owner.stat.DetachValues(ability._bonusStatOnMaxStack);
                _bonusAttached = false;
                ability.stack = 0;
                owner.stat.SetNeedUpdate();
            }

            public override void Refresh()
            {
                base.Refresh();
                if (ability.stack < ability.maxStack) ability.stack++;
                UpdateStack();
            }

            public void UpdateStack()
            {
                if (_stat == null) { _stat = ability._statPerStack.Clone(); owner.stat.AttachValues(_stat); }
                for (int i = 0; i < _stat.values.Length; i++) _stat.values[i].value = ability._statPerStack.values[i].value * ability.stack;
                bool max = ability.maxStack > 0 && ability.stack >= ability.maxStack;
                if (ability._bonusStatOnMaxStack != null && max != _bonusAttached)
                {
                    if (max) owner.stat.AttachValues(ability._bonusStatOnMaxStack); else owner.stat.DetachValues(ability._bonusStatOnMaxStack);
                    _bonusAttached = max;
                }
                owner.stat.SetNeedUpdate();
            }
        }
    }

    public partial class StackableStatBonusComponent : AbilityComponent<StackableStatBonus> { }

    public partial class StatBonus : Ability
    {
        public Stat.Values _stat = new Stat.Values();

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<StatBonus>
        {
            public Instance(Character owner, StatBonus ability) : base(owner, ability) { }
            public override void OnAttach() { owner.stat.AttachValues(ability._stat); }
            public override void OnDetach() { owner.stat.DetachValues(ability._stat); }
        }
    }

    public partial class OverrideFinalStatValues : Ability
    {
        public Stat.Values _statValues = new Stat.Values();

        public override IAbilityInstance CreateInstance(Character owner) { return new PlainInstance<OverrideFinalStatValues>(owner, this); }
    }

    public partial class StatBonusAndTimeBonusByTrigger : Ability
    {
        public Stat.Values _stat = new Stat.Values();
        public int _bounsTime;

        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }

        public partial class Instance : AbilityInstance<StatBonusAndTimeBonusByTrigger>
        {
            public Instance(Character owner, StatBonusAndTimeBonusByTrigger ability) : base(owner, ability) { }
            public override void OnAttach() { owner.stat.AttachValues(ability._stat); }
            public override void OnDetach() { owner.stat.DetachValues(ability._stat); }
        }
    }
}
