// Stand-in additions for GrowingWillPatch: game members only this class names.
namespace Characters.Abilities.Items
{
    public partial class GrowingWill : Ability
    {
        public float _shieldDurationAfterFocus;
        public float _criticalChancePerHit = 0.05f;
        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }
        public partial class Instance : AbilityInstance<GrowingWill>
        {
            public Instance(Character owner, GrowingWill ability) : base(owner, ability) { }
            public override void OnAttach() { }
            public override void OnDetach() { }
        }
    }

    public partial class GrowingWillComponent : AbilityComponent<GrowingWill> { }
}
