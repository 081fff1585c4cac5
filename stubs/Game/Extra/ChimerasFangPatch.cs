// Stand-in additions for ChimerasFangPatch: game members only this class names.
namespace Characters.Abilities.Items
{
    public partial class ChimerasFang : Ability
    {
        public float _executeHealthPercent;
        public override IAbilityInstance CreateInstance(Character owner) { return new PlainInstance<ChimerasFang>(owner, this); }
    }

    public partial class ChimerasFangComponent : AbilityComponent<ChimerasFang> { }
}
