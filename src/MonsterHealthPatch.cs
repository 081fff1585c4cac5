/*
 * Scales the health of enemy characters by a factor clamped to 1–5 in steps of 0.1. It does this
 * with Harmony prefixes on Health.SetHealth and Health.SetMaximumHealth, which multiply the
 * incoming values before the game's code stores them. BindConfig loads the saved factor, Install
 * registers a per-frame Tick and applies both prefixes, and SelfCheck confirms that this
 * instance's Harmony id owns a prefix on each method. SetScale only records a new factor and
 * raises flags. Tick then, on the main thread, rescales characters already present, re-applies the
 * factor to enemies that still have their unscaled maximum, and writes the factor back to the
 * config after a short delay.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    // v1.75.71：怪物血量倍率（×1 ～ ×5）
    // 只对怪物生效，给 Health 类两个方法加前缀：
    //     · SetMaximumHealth：最大生命 × 倍率
    //     · SetHealth(current,maximum)：当前值与上限一起 × 倍率，
    //   hpPercent = current/maximum 保持不变。
    internal static class MonsterHealthPatch
    {
        internal const float MinScale = 1f;        // 不安装补丁=原汁原味
        internal const float MaxScale = 5f;        // 再高 BOSS 打几分钟算自找罪受

        internal static float Scale { get { return _scale; } }
        /// <summary>
        /// Both prefixes read this field on every call, so a new value takes effect on the next
        /// SetHealth or SetMaximumHealth call without re-patching.
        /// </summary>
        private static float _scale = 1f;
        private static float _loggedScale = -1f;   // 首次日志按倍率去重
        private static bool _installed;
        private static Harmony _harmony;
        /// <summary>
        /// Counts SetHealth prefix log lines so only the first three per factor are written;
        /// SetScale resets it.
        /// </summary>
        private static int _prefixHits;
        /// <summary>
        /// Set by SetScale and consumed by Tick, so live rescaling always runs from the per-frame
        /// tick rather than from the caller.
        /// </summary>
        private static bool _applyPending;
        private static ConfigEntry<float> _config;

        internal static void BindConfig(ConfigEntry<float> entry)
        {
            try
            {
                // The entry is kept so Tick can later write the chosen factor back to it.
                _config = entry;
                // A null entry or an out-of-range stored value still yields a valid factor, for
                // example a stored 7 becomes 5.
                _scale = entry != null ? Clamp(entry.Value) : 1f;
                Probe.Append("monster hp: 读配置 怪物血量倍率 = ×" + Fmt(_scale));
            }
            catch (Exception ex)
            {
                _scale = 1f;
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] monster hp config failed: " + ex);
            }
        }

        internal static void Install(Harmony harmony)
        {
            // Repeated calls are ignored, so Tick is registered once and the prefixes are not
            // applied twice.
            if (_installed) return;
            _installed = true;
            _harmony = harmony;
            Ticker.Register(Tick);
            // Each prefix is applied on its own, so a failure on one method still leaves the other
            // in place and is reported separately.
            PatchOne(typeof(SetHealthPatch), "Health.SetHealth");
            PatchOne(typeof(SetMaximumHealthPatch), "Health.SetMaximumHealth");
        }

        private static void PatchOne(Type patchType, string label)
        {
            try
            {
                // PatchAll with a type applies only the HarmonyPatch attributes on that nested
                // class.
                _harmony.PatchAll(patchType);
                Probe.Append("monster hp: \u5df2\u6302 " + label + " \u524d\u7f00 \u2713\uff08\u5f53\u524d \u00d7" + Fmt(_scale) + "\uff09");
            }
            catch (Exception ex)
            {
                Probe.Append("monster hp: " + label + " 前缀挂载失败 ✗ " + ex.GetType().Name + "：" + ex.Message);
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] monster hp patch " + label + " failed: " + ex);
            }
        }

        internal static void SelfCheck()
        {
            try
            {
                // Looks up each method by its exact parameter types, matching the signatures the
                // prefix classes target.
                MethodInfo cur = AccessTools.Method(typeof(Characters.Health), "SetHealth",
                    new Type[] { typeof(double), typeof(double) });
                MethodInfo mx = AccessTools.Method(typeof(Characters.Health), "SetMaximumHealth",
                    new Type[] { typeof(double) });
                bool c = HasOurPrefix(cur);
                bool m = HasOurPrefix(mx);
                Probe.Append("self-check monster hp: SetHealth \u524d\u7f00=" + (c ? "ok" : "MISSING") +
                             " SetMaximumHealth \u524d\u7f00=" + (m ? "ok" : "MISSING") +
                             " => " + (c && m ? "PASS" : "FAIL") +
                             "\uff08\u5f53\u524d\u500d\u7387 \u00d7" + Fmt(_scale) + "\uff09");
            }
            catch (Exception ex)
            {
                Probe.Append("self-check monster hp: ✗ " + ex.GetType().Name + "：" + ex.Message);
            }
        }

        private static bool HasOurPrefix(MethodBase method)
        {
            try
            {
                // Before Install there is no Harmony instance, so both checks report MISSING.
                if (_harmony == null || method == null) return false;
                Patches info = Harmony.GetPatchInfo(method);
                if (info == null || info.Prefixes == null) return false;
                for (int i = 0; i < info.Prefixes.Count; i++)
                    if (info.Prefixes[i] != null && info.Prefixes[i].owner == _harmony.Id) return true;
                return false;
            }
            catch { return false; }
        }

        internal static void SetScale(float value, bool persist = true)
        {
            try
            {
                float clamped = Clamp(value);
                // Clamped values move in steps of 0.1, so this only drops a repeat of the current
                // factor; it also stops a slider from restarting the work below on every redundant
                // call.
                if (Math.Abs(clamped - _scale) < 0.001f) return;
                _scale = clamped;
                // Resetting the log sentinel and hit counter lets both prefixes log again under
                // the new factor.
                _loggedScale = -1f;
                _prefixHits = 0;
                _applyPending = true;
                // Each call pushes the write 0.4 s further out, so dragging a slider saves once
                // after it rests; unscaled time keeps the countdown running while the game's time
                // scale is zero.
                if (persist) { _persistPending = true; _persistAt = Time.unscaledTime + 0.4f; }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] monster hp set failed: " + ex);
            }
        }

        private static bool _persistPending;
        private static float _persistAt;

        // —— 主线程节拍：套用新倍率、补套、写回配置 ——
        private static void Tick(float deltaTime)
        {
            try
            {
                if (_applyPending)
                {
                    _applyPending = false;
                    ApplyLive();
                }
                // At ×1 every enemy would match its unscaled maximum, so the sweep only runs above
                // ×1 and at most every 0.5 s.
                if (_scale > 1.0001f && Time.unscaledTime >= _sweepAt)
                {
                    _sweepAt = Time.unscaledTime + 0.5f;
                    SweepUnscaled();
                }
                if (_persistPending && Time.unscaledTime >= _persistAt)
                {
                    _persistPending = false;
                    if (_config != null)
                    {
                        _config.Value = _scale;
                        Probe.Append("monster hp: \u500d\u7387 \u00d7" + Fmt(_scale) + " \u5df2\u5199\u5165\u914d\u7f6e\uff08\u4e0b\u6b21\u542f\u52a8\u7ee7\u7eed\u751f\u6548\uff09");
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] monster hp tick failed: " + ex);
            }
        }

        // 倍率改动后，由 Tick 在主线程对场上存量怪物按当前占比重新 SetHealth 一次。
        internal static void ApplyLive()
        {
            try
            {
                int scanned = 0;
                int monsters = 0;
                int applied = 0;
                Characters.Character[] all = UnityEngine.Object.FindObjectsOfType<Characters.Character>();
                scanned = all.Length;
                for (int i = 0; i < all.Length; i++)
                {
                    try
                    {
                        Characters.Character ch = all[i];
                        if (!IsMonster(ch)) continue;
                        monsters++;
                        Characters.CharacterHealth h = ch.health;
                        if (h == null || h.dead) continue;
                        // The Final health stat, rounded up, serves as the unscaled maximum.
                        double finalMax = Math.Ceiling(ch.stat.Get(Characters.Stat.Category.Final, Characters.Stat.Kind.Health));
                        if (finalMax <= 0) continue;
                        double p = h.percent;
                        // A NaN, infinite or negative ratio is treated as full health rather than
                        // passed on.
                        if (double.IsNaN(p) || double.IsInfinity(p) || p < 0) p = 1.0;
                        // Values are passed unscaled and the factor is added only by the SetHealth
                        // prefix, so the ratio holds. For example, Final 100, percent 0.6 and ×2.5
                        // gives SetHealth(60, 100), which becomes 150 of 250; at ×1 the same call
                        // restores 60 of 100.
                        h.SetHealth(Math.Ceiling(p * finalMax), finalMax);
                        applied++;
                    }
                    catch { }
                }
                Probe.Append("monster hp: \u500d\u7387 \u00d7" + Fmt(_scale) + " \u21d2 \u626b\u63cf\u89d2\u8272 " + scanned + " \u4e2a\uff08\u602a\u7269 " + monsters + "\uff09\u5df2\u5957\u7528 " + applied + " \u53ea \u2713");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] monster hp apply failed: " + ex);
            }
        }

        // 兜底：上限仍等于未放大 Final 值的怪（如池复用刷新出来的）补套一次，0.5s 一轮。
        private static float _sweepAt;
        private static void SweepUnscaled()
        {
            try
            {
                int fixedUp = 0;
                Characters.Character[] all = UnityEngine.Object.FindObjectsOfType<Characters.Character>();
                for (int i = 0; i < all.Length; i++)
                {
                    try
                    {
                        Characters.Character ch = all[i];
                        if (!IsMonster(ch)) continue;
                        Characters.CharacterHealth h = ch.health;
                        if (h == null || h.dead) continue;
                        double finalMax = Math.Ceiling(ch.stat.Get(Characters.Stat.Category.Final, Characters.Stat.Kind.Health));
                        if (finalMax <= 0) continue;
                        // A maximum more than 0.5 away from the unscaled Final value counts as
                        // already scaled and is skipped. With Final 100 at ×2, a maximum of 200 is
                        // left alone, while 100 is rescaled to 200.
                        if (Math.Abs(h.maximumHealth - finalMax) > 0.5) continue;
                        double p = h.percent;
                        if (double.IsNaN(p) || double.IsInfinity(p) || p < 0) p = 1.0;
                        h.SetHealth(Math.Ceiling(p * finalMax), finalMax);
                        fixedUp++;
                    }
                    catch { }
                }
                if (fixedUp > 0) Probe.Append("monster hp: 补套 " + fixedUp + " 只（池复用刷新出来的怪）✓");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] monster hp sweep failed: " + ex);
            }
        }

        // 玩家方一律不碰：只胖怪物
        internal static bool IsMonster(Characters.Character c)
        {
            if (c == null) return false;
            Characters.Character.Type t = c.type;
            if (t == Characters.Character.Type.Player || t == Characters.Character.Type.PlayerMinion) return false;
            if (t == Characters.Character.Type.Tamed) return false;
            if (t == Characters.Character.Type.Object) return false;
            if (t == Characters.Character.Type.Pet) return false;
            if (t == Characters.Character.Type.Customer) return false;
            return true;
        }

        private static bool IsMonster(Characters.Health h)
        {
            if (h == null) return false;
            // Prefixes receive the Health instance, so the decision goes through its owner; a
            // missing owner means no scaling.
            return IsMonster(h.owner);
        }

        private static float Clamp(float v)
        {
            // NaN would pass both range checks, so it is mapped to the minimum first.
            if (float.IsNaN(v)) return MinScale;
            if (v < MinScale) v = MinScale;
            if (v > MaxScale) v = MaxScale;
            // Rounds to one decimal, for example 2.34 becomes 2.3 and 4.96 becomes 5.
            return Mathf.Round(v * 10f) / 10f;
        }

        internal static string Fmt(float v)
        {
            float r = Mathf.Round(v);
            // Values within 0.01 of a whole number print without decimals, so 3 prints as "3" and
            // 2.5 as "2.5".
            if (Math.Abs(v - r) < 0.01f) return ((int)r).ToString();
            return v.ToString("0.0");
        }

        internal static string Num(double v) { return Math.Round(v).ToString("0"); }

        // ---------- Harmony 前缀 ----------

        [HarmonyPatch(typeof(Characters.Health), nameof(Characters.Health.SetHealth),
            new[] { typeof(double), typeof(double) })]
        internal static class SetHealthPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Characters.Health __instance, ref double current, ref double maximum)
            {
                try
                {
                    if (!IsMonster(__instance)) return;
                    // A local copy keeps one call on a single factor even if SetScale changes the
                    // field meanwhile.
                    float scale = _scale;
                    // The small tolerance treats ×1 as no change, so the original values pass
                    // through untouched.
                    if (scale <= 1.0001f) return;
                    double oldMax = maximum;
                    current = current * scale;
                    maximum = maximum * scale;
                    if (_prefixHits < 3)
                    {
                        _prefixHits++;
                        Characters.Character o = __instance.owner;
                        Probe.Append("monster hp: SetHealth 前缀生效 ⇒ '" + (o != null ? o.name : "?") + "' 上限 " + Num(oldMax) + " -> " + Num(maximum));
                    }
                }
                catch { }
            }
        }

        [HarmonyPatch(typeof(Characters.Health), "SetMaximumHealth", new[] { typeof(double) })]
        internal static class SetMaximumHealthPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Characters.Health __instance, ref double health)
            {
                try
                {
                    if (!IsMonster(__instance)) return;
                    float scale = _scale;
                    if (scale <= 1.0001f) return;
                    double old = health;
                    health = health * scale;
                    // 仅倍率变化时记一行（滑条上下抖动时别刷屏）
                    if (Math.Abs(scale - _loggedScale) > 0.001f)
                    {
                        _loggedScale = scale;
                        Characters.Character o = __instance.owner;
                        Probe.Append("monster hp: \u9996\u6b21\u751f\u6548 \u00d7" + Fmt(scale) + " \u21d2 '" + (o != null ? o.name : "?") + "' \u6700\u5927\u751f\u547d " + Num(old) + " -> " + Num(health));
                    }
                }
                catch { }
            }
        }
    }
}
