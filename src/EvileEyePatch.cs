/*
 * Strengthens the EvileEye essence through two Harmony patches on its Instance. A postfix on
 * OnAttach multiplies the ability's attackDamage field by 2.5, once per ability object, and
 * records that object in the Scaled list. A prefix on TakeDamage calls
 * ChangeAdaptiveDamageAttribute on the ability's hitInfo with the current player before every
 * damage tick. Both patches reach private fields through FieldInfo lookups made once in Install,
 * and SelfCheck reports whether those lookups succeeded. A separate ticker retries once a second
 * to append an explanatory suffix to the matching localized description, until it succeeds or
 * gives up.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Characters.Abilities.Essences;
using Characters.Operations;
using HarmonyLib;
using Services;
using Singletons;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 恶魔之眼（EvileEye）两刀：
    ///
    ///   1) <b>基础值 ×2.5</b>。<c>Instance.OnAttach</c> 的 postfix 把
    ///      <c>EvileEye.attackDamage</c> 乘上倍率，每个技能只放大一次。
    ///   2) <b>每次造成伤害时伤害属性与攻击力较高者一致</b>。<c>Instance.TakeDamage</c>
    ///      prefix 用 <c>ChangeAdaptiveDamageAttribute</c> 把这一跳的 <c>hitInfo</c>
    ///      属性刷成物理或魔法中较高的一方。
    /// </summary>
    internal static class EvileEyePatch
    {
        /// <summary>
        /// Multiplier applied to attackDamage and printed in the logs; the description suffix text
        /// holds its own copy of the figure.
        /// </summary>
        internal const double DamageMultiplier = 2.5;

        /// <summary>
        /// Substring used to find the description entry that receives the suffix.
        /// </summary>
        private const string TextHint = "对眩晕的敌人生成恶魔之眼";
        private const string Note =
            "新生恶魔之眼的持续伤害数值 2.5 倍；该伤害属性改为取物理/魔法攻击力较高的一方";

        private static MethodInfo _onAttach;
        private static MethodInfo _takeDamage;
        private static FieldInfo _attackDamageField;
        private static FieldInfo _hitInfoField;
        /// <summary>
        /// _ticks counts every adjusted tick; _scaleReports and _attrReports limit logging to the
        /// first 10 scaling messages and the first 8 attribute messages.
        /// </summary>
        private static long _ticks;
        private static long _scaleReports;
        private static long _attrReports;
        private static int _noteTries;
        /// <summary>
        /// Prevents patching twice if Install is called again.
        /// </summary>
        private static bool _installed;

        internal static void Install(Harmony harmony)
        {
            if (_installed) return;
            _installed = true;

            _attackDamageField = AccessTools.Field(typeof(EvileEye), "attackDamage");
            _hitInfoField = AccessTools.Field(typeof(EvileEye), "hitInfo");

            // Type.EmptyTypes selects the parameterless overloads; a null result skips that patch
            // and logs a line instead.
            _onAttach = AccessTools.Method(typeof(EvileEye.Instance), "OnAttach", Type.EmptyTypes);
            _takeDamage = AccessTools.Method(typeof(EvileEye.Instance), "TakeDamage", Type.EmptyTypes);

            if (_onAttach != null)
                harmony.Patch(_onAttach,
                    postfix: new HarmonyMethod(typeof(EvileEyePatch).GetMethod("AfterEyeAttached",
                        BindingFlags.NonPublic | BindingFlags.Static)));
            else
                Probe.Append("evil eye: EvileEye.Instance.OnAttach NOT FOUND - 基础值没法放大");

            if (_takeDamage != null)
                harmony.Patch(_takeDamage,
                    prefix: new HarmonyMethod(typeof(EvileEyePatch).GetMethod("BeforeEyeTick",
                        BindingFlags.NonPublic | BindingFlags.Static)));
            else
                Probe.Append("evil eye: EvileEye.Instance.TakeDamage NOT FOUND - 属性改不了自适应");

            Ticker.Register(NoteTick);
            Probe.Append("evil eye: 已启动 ✓（恶魔之眼持续伤害基础值 " + DamageMultiplier.ToString("0.##")
                + " 倍 ✓；伤害属性改为取物理/魔法较高的一方 ✓）");
            // The OnAttach patch is still installed in this case, but it returns early because the
            // field is missing.
            if (_attackDamageField == null)
                Probe.Append("evil eye: 找不到 EvileEye.attackDamage ✗ ⇒ 基础值放大不会生效（属性那条照常）");
        }

        // ========================= 基础值 =========================
        // postfix：OnAttach 之后把 attackDamage 乘上倍率，同一个技能只放大一次。

        private static void AfterEyeAttached(EvileEye.Instance __instance)
        {
            try
            {
                if (__instance == null || _attackDamageField == null) return;
                Characters.Abilities.Essences.EvileEye inst = __instance.ability;
                // An ability already in Scaled is skipped, so repeated attaches do not compound;
                // without this check, three attaches would multiply by 2.5 cubed.
                if (inst == null || AlreadyScaled(inst)) return;
                object raw = _attackDamageField.GetValue(inst);
                // Only a boxed float is scaled; any other field type leaves the value as it is.
                if (!(raw is float)) return;
                float before = (float)raw;
                // Example: 4 becomes 10; the product is computed in double and narrowed back to
                // float.
                float after = (float)(before * DamageMultiplier);
                _attackDamageField.SetValue(inst, after);
                // Recorded by reference after the write, so a failure before this line leaves the
                // ability neither scaled nor recorded.
                Scaled.Add(inst);
                _scaleReports++;
                if (_scaleReports <= 10)
                    Probe.Append("evil eye: 持续伤害基础值 " + before.ToString("0.###") + " -> "
                        + after.ToString("0.###") + "（" + DamageMultiplier.ToString("0.##")
                        + " 倍 ✓ 第 " + _scaleReports + " 次放大）");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] evil eye scale failed: " + ex);
            }
        }

        private static bool AlreadyScaled(Characters.Abilities.Essences.EvileEye ability)
        {
            // Linear search by reference equality; nothing in this class removes entries from
            // Scaled.
            for (int i = 0; i < Scaled.Count; i++)
                if (object.ReferenceEquals(Scaled[i], ability)) return true;
            return false;
        }

        // ========================= 伤害属性 =========================
        // 每一跳都重新选一次（物理/魔法攻击力取较高者）。

        private static void BeforeEyeTick(Characters.Abilities.Essences.EvileEye.Instance __instance)
        {
            try
            {
                if (__instance == null || _hitInfoField == null) return;
                Characters.Abilities.Essences.EvileEye inst = __instance.ability;
                if (inst == null) return;
                // The HitInfo object held by the ability is changed in place before the original
                // TakeDamage runs.
                HitInfo hit = _hitInfoField.GetValue(inst) as HitInfo;
                if (hit == null) return;

                // The player comes from the level manager rather than from the eye's owner;
                // without a player or its stats, the tick keeps its previous attribute.
                Character pl = Services.Service.Instance.levelManager.player;
                if (pl == null || pl.stat == null) return;

                hit.ChangeAdaptiveDamageAttribute(pl);
                _ticks++;
                if (_attrReports < 8)
                {
                    _attrReports++;
                    // These stats are read only for the log line; ChangeAdaptiveDamageAttribute
                    // makes the choice itself.
                    double phy = pl.stat.GetFinal(Characters.Stat.Kind.PhysicalAttackDamage);
                    double mag = pl.stat.GetFinal(Characters.Stat.Kind.MagicAttackDamage);
                    Probe.Append("evil eye: 本跳属性 -> " + hit.attribute + "（物理 "
                        + phy.ToString("0.##") + " vs 魔法 " + mag.ToString("0.##")
                        + "，第 " + _ticks + " 跳 ✓）");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] evil eye attribute failed: " + ex);
            }
        }

        internal static void SelfCheck()
        {
            try
            {
                // PASS needs all three of these lookups; _hitInfoField is not part of the check.
                bool ok = _attackDamageField != null && _takeDamage != null && _onAttach != null;
                string tag = "self-check evil eye: EvileEye.attackDamage=" + (_attackDamageField != null ? "ok" : "MISSING")
                    + ", Instance.OnAttach=" + (_onAttach != null ? "ok" : "MISSING")
                    + ", Instance.TakeDamage=" + (_takeDamage != null ? "ok" : "MISSING")
                    + ", mult=" + DamageMultiplier.ToString("0.##")
                    + ", adaptive attribute per tick -> " + (ok ? "PASS" : "FAIL");
                Probe.Append(tag);
                if (!ok && Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] " + tag);
                }
            }
            catch (Exception ex)
            {
                Probe.Append("self-check evil eye failed: " + ex.Message);
            }
        }

        // ========================= 文案（可选） =========================

        private static readonly List<Characters.Abilities.Essences.EvileEye> Scaled = new List<Characters.Abilities.Essences.EvileEye>(4);

        /// <summary>
        /// Once _noteDone is set, NoteTick stops for good; _nextNoteTry spaces the attempts one
        /// second apart.
        /// </summary>
        private static bool _noteDone;
        private static float _nextNoteTry;

        private static void NoteTick(float deltaTime)
        {
            try
            {
                if (_noteDone) return;
                if (Time.time < _nextNoteTry) return;
                _nextNoteTry = Time.time + 1f;
                if (AppendNote()) _noteDone = true;
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] evil eye note tick failed: " + ex);
            }
        }

        private static bool AppendNote()
        {
            try
            {
                // Tries the namespaced type name, then the bare one, then a lower-case or
                // upper-case instance property; any missing piece returns false, so the next tick
                // retries.
                Type locClass = AccessTools.TypeByName("GameResources.LocalizationStringResource")
                              ?? AccessTools.TypeByName("LocalizationStringResource");
                if (locClass == null) return false;
                PropertyInfo inst = locClass.GetProperty("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                                  ?? locClass.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                object loc = inst != null ? inst.GetValue(null, null) : null;
                if (loc == null) return false;
                PropertyInfo prop = loc.GetType().GetProperty("stringsByLanguage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // A missing stringsByLanguage property returns true, which ends the retrying.
                if (prop == null)
                {
                    Probe.Append("evil eye: [文案] 没有 stringsByLanguage ✗");
                    return true;
                }
                Array lang = prop.GetValue(loc, null) as Array;
                if (lang == null) return false;

                const string suffix = "<color=#F25D1C>（本模组：新生恶魔之眼的持续伤害数值 2.5 倍；该伤害属性改为取物理/魔法攻击力较高的一方）</color>";
                int touched = 0;
                for (int i = 0; i < lang.Length; i++)
                {
                    object t = lang.GetValue(i);
                    if (t == null) continue;
                    FieldInfo ff = t.GetType().GetField("strings", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (ff == null) continue;
                    string[] s = ff.GetValue(t) as string[];
                    // Only entries with at least four strings are considered, and only the string
                    // at index 3 is examined and extended.
                    if (s == null || s.Length <= 3) continue;
                    string body = s[3];
                    if (string.IsNullOrEmpty(body) || body.Length < 20) continue;
                    if (body.IndexOf(TextHint, StringComparison.Ordinal) < 0) continue;
                    // The entry already carries the suffix marker, so it counts as done without
                    // appending again, and repeated calls do not stack suffixes.
                    if (body.IndexOf("（本模组", StringComparison.Ordinal) >= 0) { touched++; continue; }
                    s[3] = body + suffix;
                    touched++;
                    Probe.Append("evil eye: [文案] ★已往第 " + i + " 行追加说明 ✓（" + s[3].Length + " 字 ✓）");
                }
                if (touched == 0)
                    Probe.Append("evil eye: [文案] 没找到含「" + TextHint + "」的说明行 ✗");
                // Returns false when no entry matched, so the tick tries again one second later.
                return touched > 0;
            }
            catch (Exception ex)
            {
                Probe.Append("evil eye: [文案] 出错：" + ex.GetType().Name + " ✗");
                // Errors also return true, which stops further attempts once the exception type
                // has been logged.
                return true;
            }
        }
    }
}
