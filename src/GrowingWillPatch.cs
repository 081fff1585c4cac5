using System;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Items;
using Characters.Gear.Items;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 成长的意志 (GrowingWill)：护盾在集中精神结束后再持续 5 秒；持盾期间 +30% 暴击率；
    /// 原版「受击加暴击率」取消（_criticalChancePerHit 写 0）。
    /// </summary>
    internal static class GrowingWillPatch
    {
        internal const string ItemName = "GrowingWill";
        internal const float ShieldLinger = 5f;
        internal const double CritWhileShielded = 0.30;
        private static Character _owner;
        private static Stat.Values _values;
        private static float _next;
        private static int _changed;

        [HarmonyPostfix, HarmonyPatch(typeof(Item), "SetOwner")]
        private static void Rework(Item __instance)
        {
            try
            {
                if (__instance == null || __instance.name == null || __instance.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) return;
                Ticker.Register(Tick);
                foreach (AbilityComponent c in __instance.GetComponentsInChildren<AbilityComponent>(true))
                {
                    GrowingWill will = c != null ? c.ability as GrowingWill : null;
                    if (will == null || (will._shieldDurationAfterFocus == ShieldLinger && will._criticalChancePerHit == 0f)) continue;
                    float linger = will._shieldDurationAfterFocus, crit = will._criticalChancePerHit;
                    will._shieldDurationAfterFocus = ShieldLinger;
                    will._criticalChancePerHit = 0f;
                    _changed++;
                    Probe.Append("growing will: 集中结束后护盾保留 " + linger.ToString("0.##") + " -> " + ShieldLinger + " 秒；受击加暴击 " + crit.ToString("0.###") + " -> 0（道具 '" + __instance.name + "'，第 " + _changed + " 次）");
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] growing will patch failed: " + e); }
        }

        // 持有且护盾 > 0 时挂 +30% 暴击率，否则摘掉
        private static void Tick(float _)
        {
            try
            {
                if (Time.time < _next) return;
                _next = Time.time + 0.1f;
                Character pl = ItemCopies.CurrentPlayer();
                bool want = pl != null && pl.stat != null && pl.health != null && pl.health.shield != null
                    && pl.health.shield.amount > 0 && ItemCopies.Count(pl, ItemName) > 0;
                if (ItemCopies.KeepBonus(ref _values, ref _owner, pl, want, null, new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.CriticalChance, CritWhileShielded)))
                    Probe.Append("growing will: 持盾 " + pl.health.shield.amount.ToString("0.#") + " ⇒ 暴击率 +" + (CritWhileShielded * 100).ToString("0") + "%");
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] growing will tick failed: " + e); }
        }

        internal static void SelfCheck()
        {
            try
            {
                FieldInfo linger = AccessTools.Field(typeof(GrowingWill), "_shieldDurationAfterFocus");
                FieldInfo crit = AccessTools.Field(typeof(GrowingWill), "_criticalChancePerHit");
                bool ok = linger != null && crit != null;
                Probe.Append("self-check growing will: _shieldDurationAfterFocus=" + (linger != null ? "ok" : "MISSING") + ", _criticalChancePerHit=" + (crit != null ? "ok" : "MISSING")
                    + " -> " + (ok ? "PASS" : "FAIL") + "（护盾多留 " + ShieldLinger + " 秒，持盾暴击 +" + (CritWhileShielded * 100).ToString("0") + "%，已改 " + _changed + " 件）");
            }
            catch (Exception e) { Probe.Append("self-check growing will failed: " + e.Message); }
        }
    }
}
