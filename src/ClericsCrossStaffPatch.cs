using System;
using System.Reflection;
using Characters;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 圣职者的十字杖 (ClericsCrossStaff)：持有者受伤后生命低于 30% 时，瞬间回复最大生命的
    /// 40%（每持有一件 +40%，最多 100%），冷却 120 秒。挂在 Health.TakeDamage(ref Damage, out double) 的后缀上。
    /// </summary>
    internal static class ClericsCrossStaffPatch
    {
        internal const string ItemName = "ClericsCrossStaff";
        internal const double TriggerPercent = 0.30;
        internal const double HealPerCopy = 0.40;
        internal const double MaxHeal = 1.00;
        internal const float Cooldown = 120f;
        private static float _readyAt;
        private static int _heals;

        /// <summary>Share of max health healed for the given copies: 1 → 0.4, 2 → 0.8, 3 or more → 1.0.</summary>
        internal static double HealShare(int copies) { return Math.Min(MaxHeal, HealPerCopy * Math.Max(0, copies)); }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Health), "TakeDamage", new Type[] { typeof(Damage), typeof(double) }, new ArgumentType[] { ArgumentType.Ref, ArgumentType.Out })]
        private static void AfterTakeDamage(Health __instance)
        {
            try
            {
                Character owner = __instance != null ? __instance.owner : null;
                if (owner == null || owner.type != Character.Type.Player || __instance.dead) return;
                if (__instance.percent >= TriggerPercent || Time.time < _readyAt) return;
                int copies = ItemCopies.Count(owner, ItemName);
                if (copies <= 0) return;
                // 冷却从触发这一刻算起
                _readyAt = Time.time + Cooldown;
                double share = HealShare(copies);
                double before = __instance.currentHealth;
                __instance.FixedAmountHeal(__instance.maximumHealth * share, true);
                _heals++;
                Probe.Append("clerics cross staff: 生命 " + (before / Math.Max(1.0, __instance.maximumHealth) * 100).ToString("0.#") + "% < 30% ⇒ 回复最大生命的 "
                    + (share * 100).ToString("0") + "%（" + copies + " 件）" + before.ToString("0.#") + " -> " + __instance.currentHealth.ToString("0.#") + "，冷却 " + Cooldown + " 秒（第 " + _heals + " 次）");
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] clerics cross staff heal failed: " + e); }
        }

        internal static void SelfCheck()
        {
            try
            {
                MethodInfo take = AccessTools.Method(typeof(Health), "TakeDamage", new Type[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() });
                MethodInfo heal = AccessTools.Method(typeof(Health), "FixedAmountHeal", new Type[] { typeof(double), typeof(bool) });
                bool ok = take != null && heal != null;
                Probe.Append("self-check clerics cross staff: Health.TakeDamage(ref Damage, out double)=" + (take != null ? "ok" : "MISSING")
                    + ", FixedAmountHeal=" + (heal != null ? "ok" : "MISSING")
                    + " -> " + (ok ? "PASS" : "FAIL") + "（<30% 回复 40%/件，1/2/3 件 = " + (HealShare(1) * 100) + "/" + (HealShare(2) * 100) + "/" + (HealShare(3) * 100) + "%，冷却 " + Cooldown + " 秒）");
            }
            catch (Exception e) { Probe.Append("self-check clerics cross staff failed: " + e.Message); }
        }
    }
}
