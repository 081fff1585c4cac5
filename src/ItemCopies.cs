using System;
using Characters;
using Services;
using Singletons;

namespace StrongerItems
{
    /// <summary>
    /// Shared helper: the current real player and how many copies of an item it holds. Names match
    /// the way the local counters do (case-insensitive substring of <c>item.name</c>, so a
    /// "(Clone)" suffix still counts). Cheap, and never throws.
    /// </summary>
    internal static class ItemCopies
    {
        /// <summary>关卡管理器上的当前玩家；没有（或已销毁）就返回 null。</summary>
        internal static Character CurrentPlayer()
        {
            try
            {
                Character pl = Singleton<Service>.Instance.levelManager.player;
                return pl != null ? pl : null;
            }
            catch { return null; }
        }

        internal static int Count(string itemName)
        {
            return Count(CurrentPlayer(), itemName);
        }

        /// <summary>Items in the player's item inventory whose name contains <paramref name="itemName"/>; 0 when none or on any error.</summary>
        internal static int Count(Character player, string itemName)
        {
            try
            {
                if (player == null || string.IsNullOrEmpty(itemName) || player.playerComponents == null) return 0;
                var items = player.playerComponents.inventory.item.items;
                int n = 0;
                for (int i = 0; i < items.Count; i++)
                {
                    var it = items[i];
                    if (it != null && it.name != null && it.name.IndexOf(itemName, StringComparison.OrdinalIgnoreCase) >= 0) n++;
                }
                return n;
            }
            catch { return 0; }
        }

        /// <summary>Stacking multiplier for an item already known to be active: never below 1.</summary>
        internal static int CountAtLeastOne(string itemName)
        {
            return Math.Max(1, Count(itemName));
        }

        internal static int CountAtLeastOne(Character player, string itemName)
        {
            return Math.Max(1, Count(player, itemName));
        }

        /// <summary>
        /// Keeps one stat bonus on <paramref name="pl"/> while <paramref name="on"/>: attaches it once,
        /// takes it off the old owner when the player changes or the condition ends, and writes a changed
        /// amount in place. Returns true when it was just attached or changed. A non-null
        /// <paramref name="label"/> writes the attach/remove probe lines.
        /// </summary>
        internal static bool KeepBonus(ref Stat.Values values, ref Character owner, Character pl, bool on, string label, params Stat.Value[] value)
        {
            if (values != null && (!on || owner != pl))
            {
                if (owner != null && owner.stat != null) { owner.stat.DetachValues(values); owner.stat.Update(); }
                values = null;
                if (label != null) Probe.Append(label + "已移除");
            }
            if (!on) return false;
            if (values != null)
            {
                bool changed = false;
                for (int i = 0; i < value.Length; i++)
                    if (Math.Abs(values.values[i].value - value[i].value) > 1e-6) { values.values[i].value = value[i].value; changed = true; }
                if (changed) pl.stat.Update();
                return changed;
            }
            values = new Stat.Values(value);
            owner = pl;
            pl.stat.AttachValues(values);
            pl.stat.Update();
            if (label != null) Probe.Append(label + "已挂到 '" + pl.name + "'");
            return true;
        }
    }
}
