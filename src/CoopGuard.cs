using Characters;

namespace StrongerItems
{
    /// <summary>
    /// Guards copies of the player (a second Player-type character, as in co-op) from the plugin's
    /// clone sweeps. The code states nothing more: it adds no behaviour of its own.
    /// </summary>
    internal static class CoopGuard
    {
        /// <summary>玩家类型的角色（本体之外的玩家副本）算作副本，清理分身时跳过。</summary>
        internal static bool IsCopy(Character character)
        {
            try { return character != null && character.type == Character.Type.Player; }
            catch { return false; }
        }
    }
}
