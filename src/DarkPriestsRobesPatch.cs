/*
 * Removes the health condition on the DarkPriestsRobes shield. After Item.SetOwner, for an item
 * whose name contains DarkPriestsRobes, every DarkPriestsRobes ability found under it, including
 * inactive children, has _triggerHealthPercent raised to 1. SelfCheck reports whether that field
 * exists and how many abilities were changed.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Items;
using Characters.Gear.Items;
using HarmonyLib;

namespace StrongerItems
{
    /// <summary>
    /// 黑暗祭司的长袍 (DarkPriestsRobes)：取消「生命低于 30% 才获得护盾」的限制。
    /// 触发阈值 _triggerHealthPercent 写成 1（生命 ≤100% 恒成立）；护盾量与 30 秒冷却不动。
    /// </summary>
    internal static class DarkPriestsRobesPatch
    {
        internal const string ItemName = "DarkPriestsRobes";
        /// <summary>
        /// A fraction, not a percent: 1 means 100% health. The log multiplies by 100, so 0.3 is
        /// shown as 30%.
        /// </summary>
        internal const float NoThreshold = 1f;
        private static int _changed;

        [HarmonyPostfix, HarmonyPatch(typeof(Item), "SetOwner")]
        private static void RemoveThreshold(Item __instance)
        {
            try
            {
                if (__instance == null || __instance.name == null || __instance.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) return;
                foreach (AbilityComponent c in __instance.GetComponentsInChildren<AbilityComponent>(true))
                {
                    DarkPriestsRobes robes = c != null ? c.ability as DarkPriestsRobes : null;
                    // Values already at 1 or above are skipped, so repeated SetOwner calls neither
                    // change nor count the same ability again.
                    if (robes == null || robes._triggerHealthPercent >= NoThreshold) continue;
                    float before = robes._triggerHealthPercent;
                    robes._triggerHealthPercent = NoThreshold;
                    _changed++;
                    Probe.Append("dark priests robes: 护盾触发阈值 生命 " + (before * 100).ToString("0") + "% -> 不限（道具 '" + __instance.name + "'，护盾与冷却不变，第 " + _changed + " 次）");
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] dark priests robes patch failed: " + e); }
        }

        internal static void SelfCheck()
        {
            try
            {
                FieldInfo f = AccessTools.Field(typeof(DarkPriestsRobes), "_triggerHealthPercent");
                Probe.Append("self-check dark priests robes: DarkPriestsRobes._triggerHealthPercent=" + (f != null ? "ok" : "MISSING")
                    + " -> " + (f != null ? "PASS" : "FAIL") + "（阈值 30% -> 不限，已改 " + _changed + " 件）");
            }
            catch (Exception e) { Probe.Append("self-check dark priests robes failed: " + e.Message); }
        }
    }
}
