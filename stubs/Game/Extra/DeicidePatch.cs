// Stand-in additions for DeicidePatch: game members only this class names.
namespace Characters.Abilities.Items
{
    public partial class Deicide : Ability
    {
        public Characters.Marks.MarkInfo _hiddenBladeMark;
        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }
        public partial class Instance : AbilityInstance<Deicide>
        {
            public Instance(Character owner, Deicide ability) : base(owner, ability) { }
            public override void OnAttach() { }
            public override void OnDetach() { }
        }
    }

    public partial class DeicideComponent : AbilityComponent<Deicide> { }
}
