/*
 * Adds magic attack while a MagicalPocketWatch is held. StartWatching is a postfix on
 * Item.SetOwner, and it registers Tick when the item getting an owner has a matching name. Tick
 * runs at most every 0.25 s and hands ItemCopies.KeepBonus a held-or-not condition from
 * ItemCopies.Count, a log label and one PercentPoint MagicAttackDamage value. _values and _owner
 * persist between ticks by reference.
 */
using System;
using Characters;
using Characters.Gear.Items;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 魔法怀表 (MagicalPocketWatch)：持有期间额外 +40% 魔法攻击力（加算，PercentPoint）。
    /// 道具第一次被装上时登记 Ticker；Tick 按是否持有挂上或摘下这份 Values。
    /// </summary>
    internal static class MagicalPocketWatchPatch
    {
        /// <summary>
        /// Matched as a case-insensitive substring here and passed to ItemCopies.Count as the name
        /// to count.
        /// </summary>
        internal const string ItemName = "MagicalPocketWatch";
        internal const double MagicBonus = 0.40;
        private static Character _owner;
        private static Stat.Values _values;
        private static float _next;

        [HarmonyPostfix, HarmonyPatch(typeof(Item), "SetOwner")]
        private static void StartWatching(Item __instance)
        {
            try
            {
                if (__instance == null || __instance.name == null || __instance.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) return;
                // Runs on every SetOwner of a matching item, so repeated registrations depend on
                // how Ticker handles a Tick it already holds.
                Ticker.Register(Tick);
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] magical pocket watch register failed: " + e); }
        }

        private static void Tick(float _)
        {
            try
            {
                if (Time.time < _next) return;
                // Example: a tick at 8.0 s allows the next check at 8.25 s.
                _next = Time.time + 0.25f;
                Character pl = ItemCopies.CurrentPlayer();
                // The return value is ignored; the held condition is false when there is no player
                // or no stat.
                ItemCopies.KeepBonus(ref _values, ref _owner, pl, pl != null && pl.stat != null && ItemCopies.Count(pl, ItemName) > 0,
                    "magical pocket watch: 魔法攻击力 +" + (MagicBonus * 100).ToString("0") + "%（加算）", new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage, MagicBonus));
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] magical pocket watch tick failed: " + e); }
        }

        internal static void SelfCheck()
        {
            try
            {
                bool ok = AccessTools.Method(typeof(Item), "SetOwner") != null;
                // Also shows whether _values is currently non-null.
                Probe.Append("self-check magical pocket watch: Item.SetOwner=" + (ok ? "ok" : "MISSING") + " -> " + (ok ? "PASS" : "FAIL")
                    + "（PercentPoint MagicAttackDamage +" + MagicBonus.ToString("0.##") + "，当前" + (_values != null ? "已挂" : "未挂") + "）");
            }
            catch (Exception e) { Probe.Append("self-check magical pocket watch failed: " + e.Message); }
        }
    }
}
