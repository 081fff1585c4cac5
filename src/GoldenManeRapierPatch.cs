using System;
using Characters;
using Characters.Gear.Items;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 金鬃细剑 (GoldenManeRapier)：持有期间攻击速度 +20%（PercentPoint）。
    /// 金色刀痕 ×1.5 归 AttackDamageBoostPatch，三连斩归 GoldenManeSlashPatch。
    /// </summary>
    internal static class GoldenManeRapierPatch
    {
        internal const string ItemName = "GoldenManeRapier";
        internal const double AttackSpeedBonus = 0.20;
        private static Character _owner;
        private static Stat.Values _values;
        private static float _next;

        [HarmonyPostfix, HarmonyPatch(typeof(Item), "SetOwner")]
        private static void StartWatching(Item __instance)
        {
            try
            {
                if (__instance == null || __instance.name == null || __instance.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) return;
                Ticker.Register(Tick);
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] golden mane rapier register failed: " + e); }
        }

        private static void Tick(float _)
        {
            try
            {
                if (Time.time < _next) return;
                _next = Time.time + 0.25f;
                Character pl = ItemCopies.CurrentPlayer();
                ItemCopies.KeepBonus(ref _values, ref _owner, pl, pl != null && pl.stat != null && ItemCopies.Count(pl, ItemName) > 0,
                    "golden mane rapier: 攻击速度 +" + (AttackSpeedBonus * 100).ToString("0") + "% ", new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.AttackSpeed, AttackSpeedBonus));
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] golden mane rapier tick failed: " + e); }
        }

        internal static void SelfCheck()
        {
            try
            {
                bool ok = AccessTools.Method(typeof(Item), "SetOwner") != null;
                Probe.Append("self-check golden mane rapier: Item.SetOwner=" + (ok ? "ok" : "MISSING") + " -> " + (ok ? "PASS" : "FAIL")
                    + "（PercentPoint AttackSpeed +" + AttackSpeedBonus.ToString("0.##") + "；刀痕 x1.5 见 attack boost，三连斩见 golden mane slash）");
            }
            catch (Exception e) { Probe.Append("self-check golden mane rapier failed: " + e.Message); }
        }
    }
}
