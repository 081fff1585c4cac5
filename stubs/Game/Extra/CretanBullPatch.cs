// Stand-in additions for CretanBullPatch: game members only this class names.
namespace Characters
{
    public partial class Character
    {
        public bool carryingTreasure;
    }
}
