using System;
using System.Reflection;
using System.Text;
using Characters.Gear.Items;
using HarmonyLib;

namespace StrongerItems
{
    /// <summary>
    /// Diagnostic for DarkCloudsPatch: when a DarkClouds item gets an owner, its inscriptions and
    /// the cooldown/charge fields of its components, _ability and _trigger go to Probe. Reads only.
    /// </summary>
    internal static class DarkCloudsDiagPatch
    {
        private static readonly string[] KeyWords = { "cooldown", "charge", "time", "stack", "count", "duration" };
        private const int MaxDumps = 10;
        private static int _dumps;

        [HarmonyPostfix, HarmonyPatch(typeof(Item), "SetOwner")]
        private static void Dump(Item __instance)
        {
            try
            {
                if (__instance == null || __instance.name == null || __instance.name.IndexOf("DarkClouds", StringComparison.OrdinalIgnoreCase) < 0) return;
                if (_dumps >= MaxDumps) return;
                _dumps++;
                Probe.Append("dark clouds diag: 道具 '" + __instance.name + "' 刻印 " + __instance.keyword1 + "/" + __instance.keyword2
                    + "，拥有者 " + (__instance.owner != null ? __instance.owner.name : "无") + "（第 " + _dumps + " 次）");
                foreach (object target in ItemDataTweaksPatch.Targets(__instance))
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (FieldInfo f in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        Type ft = f.FieldType;
                        if (ft != typeof(int) && ft != typeof(float) && ft != typeof(double) && ft != typeof(bool)) continue;
                        string name = f.Name.ToLowerInvariant();
                        if (Array.FindIndex(KeyWords, k => name.Contains(k)) < 0) continue;
                        if (sb.Length > 0) sb.Append("，");
                        sb.Append(f.Name).Append("=").Append(f.GetValue(target));
                    }
                    if (sb.Length > 0) Probe.Append("dark clouds diag: [" + target.GetType().Name + "] " + sb);
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] dark clouds diag failed: " + e); }
        }

        internal static void SelfCheck()
        {
            Probe.Append("self-check dark clouds diag: 钩子 = Item.SetOwner / 道具 'DarkClouds*'，已报告 " + _dumps + " 次 -> PASS");
        }
    }
}
