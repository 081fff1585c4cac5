// Stand-in additions for SpearAndArmorPatch: game members only this class names.
namespace Characters
{
    public partial class Stat
    {
        public partial class Kind
        {
            // Created on first use, after the kinds declared in Stat.cs.
            public static Kind DashAttackDamage => Extra.Dash;
            private static class Extra { public static readonly Kind Dash = new Kind("DashAttackDamage"); }
        }
    }
}
