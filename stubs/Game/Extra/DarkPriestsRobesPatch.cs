// Stand-in additions for DarkPriestsRobesPatch: game members only this class names.
namespace Characters.Abilities.Items
{
    public partial class DarkPriestsRobes : Ability
    {
        public float _triggerHealthPercent = 0.3f;
        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }
        public partial class Instance : AbilityInstance<DarkPriestsRobes>
        {
            public Instance(Character owner, DarkPriestsRobes ability) : base(owner, ability) { }
            public override void OnAttach() { }
            public override void OnDetach() { }
        }
    }

    public partial class DarkPriestsRobesComponent : AbilityComponent<DarkPriestsRobes> { }
}
