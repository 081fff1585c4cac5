/*
 * Strengthens the EvilSwordoftheEnd item. The SetOwner postfix registers Tick and calls Enforce,
 * which swaps the Mystery keyword for Rapidity. Every quarter second, Tick passes
 * ItemCopies.KeepBonus four things: the current player, whether that player has a stat block and
 * holds the item, a +0.5 PercentPoint MagicAttackDamage value, and _values and _owner by ref so
 * the bonus and its holder carry over between calls. SelfCheck reports whether SetOwner and the
 * keyword1 field exist, and whether a bonus is currently held.
 */
using System;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 终末邪剑 (EvilSwordoftheEnd)：魔法攻击力 +50%；神秘刻印改为神速刻印。
    /// Enforce 换刻印；装上时登记 Tick，持有期间挂一份 PercentPoint 魔法攻击力。
    /// </summary>
    internal static class EvilSwordPatch
    {
        internal const string ItemName = "EvilSwordoftheEnd";
        /// <summary>
        /// A fraction: 0.50 is shown as 50% in the logs.
        /// </summary>
        internal const double MagicBonus = 0.50;
        private static Character _owner;
        /// <summary>
        /// Kept between Tick calls through the ref argument; SelfCheck treats a non-null value as
        /// the bonus being applied.
        /// </summary>
        private static Stat.Values _values;
        private static float _next;
        private static int _swaps;

        internal static void Enforce(Item item)
        {
            try
            {
                if (item == null || item.name == null || item.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) return;
                // Counts a swap only when SwapKeyword returns true, so repeated calls that change
                // nothing don't raise _swaps.
                if (ItemDataTweaksPatch.SwapKeyword(item, Inscription.Key.Mystery, Inscription.Key.Rapidity, "evil sword")) _swaps++;
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] evil sword enforce failed: " + e); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Item), "SetOwner")]
        private static void OnSetOwner(Item __instance)
        {
            try
            {
                if (__instance == null || __instance.name == null || __instance.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) return;
                Ticker.Register(Tick);
                Enforce(__instance);
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] evil sword set owner failed: " + e); }
        }

        private static void Tick(float _)
        {
            try
            {
                if (Time.time < _next) return;
                // Throttled by Time.time to four passes a second.
                _next = Time.time + 0.25f;
                Character pl = ItemCopies.CurrentPlayer();
                // The condition is false when there is no player, no stat block, or no copy of the
                // item; the player is passed either way.
                ItemCopies.KeepBonus(ref _values, ref _owner, pl, pl != null && pl.stat != null && ItemCopies.Count(pl, ItemName) > 0,
                    "evil sword: 魔法攻击力 +" + (MagicBonus * 100).ToString("0") + "% ", new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage, MagicBonus));
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] evil sword tick failed: " + e); }
        }

        internal static void SelfCheck()
        {
            try
            {
                bool ok = AccessTools.Method(typeof(Item), "SetOwner") != null && AccessTools.Field(typeof(Item), "keyword1") != null;
                Probe.Append("self-check evil sword: Item.SetOwner/keyword1=" + (ok ? "ok" : "MISSING") + " -> " + (ok ? "PASS" : "FAIL")
                    + "（魔法攻击力 +" + (MagicBonus * 100).ToString("0") + "%，当前" + (_values != null ? "已挂" : "未挂") + "；神秘 -> 神速(" + (int)Inscription.Key.Rapidity + ")，已换 " + _swaps + " 次）");
            }
            catch (Exception e) { Probe.Append("self-check evil sword failed: " + e.Message); }
        }
    }
}
