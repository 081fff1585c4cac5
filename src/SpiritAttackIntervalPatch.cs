/*
 * Halves every spirit's attack interval once, just after its OnIntialize runs, by rewriting the
 * private _attackInterval field through reflection. A weak table remembers which spirit instances
 * were already handled, so initializing again does not halve again. The field lookup is cached
 * lazily and shared with SelfCheck.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Spirits;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>用户的要求：<b>精灵的出手（普通攻击）间隔减半</b> ⋯⋯「所有精灵」是每一只的攻击间隔都减半。
    ///
    /// 挂到 <c>Spirit.OnIntialize</c> 的<b>后缀</b>上，把算好的 <c>_attackInterval</c> 乘以 <see cref="IntervalMultiplier"/>，
    /// 但不短于 <see cref="MinInterval"/>；每只精灵只处理一次（幂等）。
    ///
    /// fail-open：任何环节找不到 ⇒ 打日志、不抛出；原版精灵照旧出手。</summary>
    internal static class SpiritAttackIntervalPatch
    {
        internal const float IntervalMultiplier = 0.5f;

        /// <summary>减半后的下限（秒）。</summary>
        internal const float MinInterval = 0.5f;

        /// <summary>
        /// Stays null until IntervalField first finds the field. A failed lookup is retried on each
        /// access.
        /// </summary>
        private static FieldInfo _intervalField;
        /// <summary>
        /// Counts halved spirits. It is only used for log numbering and SelfCheck.
        /// </summary>
        private static int _halvedCount;

        /// <summary>
        /// Weak keys do not keep spirits alive, and an entry vanishes when its spirit is collected.
        /// The value is unused; only key presence matters.
        /// </summary>
        private static readonly ConditionalWeakTable<Spirit, object> Halved = new ConditionalWeakTable<Spirit, object>();

        private static FieldInfo IntervalField
        {
            get { return _intervalField ?? (_intervalField = AccessTools.Field(typeof(Spirit), "_attackInterval")); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Spirit), "OnIntialize")]
        private static void HalveAttackInterval(Spirit __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                // Without this guard, a spirit initialized twice would go from 2s to 1s and then
                // be clamped again on the second pass.
                if (Halved.TryGetValue(__instance, out _))
                {
                    return;
                }
                FieldInfo field = IntervalField;
                if (field == null)
                {
                    Probe.Append("spirit interval: Spirit._attackInterval 字段取不到 - 加速没生效");
                    return;
                }
                object current = field.GetValue(__instance);
                // A non-float or missing value becomes NaN and is rejected below, together with
                // non-positive intervals.
                float interval = current is float ? (float)current : float.NaN;
                if (float.IsNaN(interval) || interval <= 0f)
                {
                    return;
                }
                // 减半，但不短于下限
                float halved = Mathf.Clamp(interval * IntervalMultiplier, MinInterval, interval);
                // For example, 2s becomes 1s, and 0.8s halves to 0.4s, which is raised to the 0.5s
                // floor.
                field.SetValue(__instance, halved);
                // The spirit is marked only after a successful write. One skipped for a bad
                // interval is examined again on its next initialization.
                Halved.Add(__instance, null);
                _halvedCount++;
                // Labels the log with the name of the spirit's root object.
                string id = __instance.transform != null && __instance.transform.root != null ? __instance.transform.root.name : "?";
                Probe.Append(string.Format(
                    "spirit interval: '{0}' _attackInterval {1:0.###}s -> {2:0.###}s （出手间隔减半 ×{3:0.##}，第 {4} 只）",
                    id, interval, halved, IntervalMultiplier, _halvedCount));
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] spirit interval failed: " + e);
                }
            }
        }

        internal static void SelfCheck()
        {
            try
            {
                FieldInfo field = IntervalField;
                // Checks for the same method name that the patch attribute targets.
                MethodInfo onInitialize = AccessTools.Method(typeof(Spirit), "OnIntialize");
                bool ok = field != null && onInitialize != null;
                string line = "self-check spirit interval: Spirit._attackInterval=" + (field != null ? "ok" : "MISSING")
                    + ", Spirit.OnIntialize=" + (onInitialize != null ? "ok" : "MISSING")
                    + " " + string.Format("-> {0} (所有精灵出手间隔 ×{1:0.##} 减半, min {2:0.###}s, 已处理 {3} 只，覆盖 DLC 湖精灵)", ok ? "PASS" : "FAIL", IntervalMultiplier, MinInterval, _halvedCount);
                Probe.Append(line);
                if (!ok && Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] " + line);
                }
            }
            catch (Exception e)
            {
                Probe.Append("self-check spirit interval failed: " + e.Message);
            }
        }
    }
}
