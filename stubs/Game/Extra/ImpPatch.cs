// Stand-in additions for ImpPatch: game members only this class names (by type name and "_chance").
namespace Characters.Abilities
{
    public partial class ApplyStatusOnGaveDamage : Ability
    {
        public int _chance;
        public CharacterStatus.ApplyInfo _status = new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Burn);
        public override IAbilityInstance CreateInstance(Character owner) { return new Instance(owner, this); }
        public partial class Instance : AbilityInstance<ApplyStatusOnGaveDamage>
        {
            public Instance(Character owner, ApplyStatusOnGaveDamage ability) : base(owner, ability) { }
            public override void OnAttach() { owner.onGaveDamage += OnGaveDamage; }
            public override void OnDetach() { owner.onGaveDamage -= OnGaveDamage; }
            public void OnGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
            {
                if (target?.character != null && UnityEngine.Random.Range(0, 100) < ability._chance) owner.GiveStatus(target.character, ability._status);
            }
        }
    }

    public partial class ApplyStatusOnGaveDamageComponent : AbilityComponent<ApplyStatusOnGaveDamage> { }
}
