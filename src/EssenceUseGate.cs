using System;
using System.Reflection;
using Characters.Gear.Quintessences;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// Gate on <c>Quintessence.Use()</c>: one use per essence per frame runs; a repeat in the same
    /// frame is skipped. The code states nothing more about it.
    /// </summary>
    internal static class EssenceUseGate
    {
        private static Quintessence _last;
        private static int _lastFrame = -1;
        private static int _dropped;

        internal static void Install(Harmony harmony)
        {
            MethodInfo use = AccessTools.Method(typeof(Quintessence), "Use", Type.EmptyTypes);
            if (use == null) { Probe.Append("essence gate: Quintessence.Use NOT FOUND - 不拦截"); return; }
            harmony.Patch(use, prefix: new HarmonyMethod(AccessTools.Method(typeof(EssenceUseGate), nameof(Gate))));
            Probe.Append("essence gate: 已挂 Quintessence.Use ✓（同一颗精华同一帧只放行一次）");
        }

        private static bool Gate(Quintessence __instance)
        {
            try
            {
                // 同一帧里同一颗精华的第二次 Use 拦下
                if (ReferenceEquals(__instance, _last) && Time.frameCount == _lastFrame)
                {
                    if (++_dropped <= 5) Probe.Append("essence gate: 同一帧重复使用精华 '" + __instance.name + "' ⇒ 已拦下");
                    return false;
                }
                _last = __instance;
                _lastFrame = Time.frameCount;
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] essence gate failed: " + e); }
            return true;
        }
    }
}
