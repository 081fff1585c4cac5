// Stand-in additions for MagesManaBraceletPatch: game members only this class names.
namespace Characters.Abilities.Items
{
    public partial class MagesManaBracelet : Ability
    {
        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }
        public partial class Instance : AbilityInstance<MagesManaBracelet>
        {
            public Instance(Character owner, MagesManaBracelet ability) : base(owner, ability) { }
            public override void OnAttach() { }
            public override void OnDetach() { }
        }
    }
}
