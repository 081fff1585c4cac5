using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Characters;
using Characters.Operations.Attack;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 「金鬃刀痕」的基础攻击力 ×1.5 + 「坚韧的象征」的基础攻击力改写为「护盾 × 10」。
    /// 以前缀挂在 SweepAttack 自己的方法上，改写它引用的 _attackDamage 操作的 _minAttackDamage / _maxAttackDamage；
    /// 基础值按对象缓存，当前值 = 基础 × 倍率，多次生效不会叠乘。
    /// </summary>
    internal static class AttackDamageBoostPatch
    {
        /// <summary>
        /// Set before the try block, so a failed install is never retried. It also keeps a second
        /// call from adding the prefix to the same methods twice.
        /// </summary>
        private static bool _installed;
        private static int _reports, _hits, _skips;

        internal static void InstallOnce(Harmony harmony)
        {
            if (_installed || harmony == null) return;
            _installed = true;
            try
            {
                var pre = AccessTools.Method(typeof(AttackDamageBoostPatch), nameof(Boost));
                Type sweepType = FindType("Characters.Operations.Attack.SweepAttack");
                var patched = new StringBuilder();
                int count = 0;
                if (sweepType != null && pre != null)
                {
                    foreach (var m in sweepType.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        // Every other declared instance method of SweepAttack gets the prefix, so
                        // Boost runs on each call to any of them. Methods with more than six
                        // parameters, a non-void return or open generic parameters are skipped.
                        if (m.GetParameters().Length > 6 || m.ReturnType != typeof(void) || m.ContainsGenericParameters) continue;
                        try { harmony.Patch(m, prefix: new HarmonyMethod(pre)); count++; patched.Append(m.Name).Append("(").Append(m.GetParameters().Length).Append("), "); }
                        catch (Exception ex) { Probe.Append("attack boost: 挂 " + m.Name + " 失败 -> " + ex.GetType().Name); }
                    }
                }
                Probe.Append("attack boost: 已挂 SweepAttack 自己的方法 共 " + count + " 条 -> " + patched.ToString() + "｜SweepAttack=" + (sweepType != null ? sweepType.FullName : "未找到 ✗"));
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] attack boost install failed: " + ex); }
        }

        /// <summary>
        /// Keyed by Unity instance ID, this holds each operation's min/max from before the first
        /// rewrite. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<int, int[]> Base = new Dictionary<int, int[]>();

        /// <summary>
        /// Harmony prefix. Every exception is caught and logged, and with a void return the
        /// original method always runs afterwards.
        /// </summary>
        private static void Boost(object __instance)
        {
            try
            {
                if (__instance == null) return;
                var mb0 = __instance as MonoBehaviour;
                if (mb0 == null || mb0.gameObject == null) return; // MonoBehaviour 销毁后 Unity 把引用判为 null
                var ownerName = mb0.gameObject.name; // 挂载者名
                if (string.IsNullOrEmpty(ownerName)) return;
                _hits++;
                // The _hits, _skips and _reports counters cap the log at 25, 15 and 40 lines.
                if (_hits <= 25) Probe.Append("attack boost: [命中] " + mb0.GetType().FullName + " 在 GO = " + ownerName + "（第 " + _hits + " 次 ✓）");
                // The field is looked up on the runtime type. A missing field, or a value that is
                // not a MonoBehaviour, skips the call.
                var operation = AccessTools.Field(__instance.GetType(), "_attackDamage") != null ? AccessTools.Field(__instance.GetType(), "_attackDamage").GetValue(__instance) as MonoBehaviour : null;
                if (operation == null) { if (_skips < 15) { _skips++; Probe.Append("attack boost: [跳过] _attackDamage 取不到（" + ownerName + "）"); } return; }
                var opName = operation.gameObject != null ? operation.gameObject.name : null; // 操作脚本所在对象的名字
                // The operation's GameObject name is used first, then the owner's. Item matching
                // below is a case-insensitive substring test on this key.
                var key = !string.IsNullOrEmpty(opName) ? opName : ownerName;
                // 坚韧的象征：基础攻击力 = 护盾 × 10（四舍五入，最低 1）
                if (key.IndexOf("SymbolOfToughness", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var bMin = AccessTools.Field(operation.GetType(), "_minAttackDamage");
                    var bMax = AccessTools.Field(operation.GetType(), "_maxAttackDamage");
                    if (bMin == null || bMax == null) return;
                    // These casts assume int fields. Any other type throws, and the error is
                    // logged by the outer catch.
                    int curMin = (int)bMin.GetValue(operation), curMax = (int)bMax.GetValue(operation);
                    var player = ItemCopies.CurrentPlayer();
                    double shield = player != null && player.health != null && player.health.shield != null ? player.health.shield.amount : 0d;
                    // Math.Round rounds halves to even: shield 3.46 gives 34.6, then 35, and
                    // shield 2.25 gives 22.5, then 22. With no player or no shield, 0 is clamped
                    // up to 1.
                    int target = (int)Math.Round(shield * 10);
                    if (target < 1) target = 1;
                    // This path needs no cached base, because the target comes from the shield
                    // each call and never from the current field.
                    if (curMin != target) bMin.SetValue(operation, target);
                    if (curMax != target) bMax.SetValue(operation, target);
                    _reports++;
                    if (_reports <= 40) Probe.Append("attack boost: 坚韧的象征（" + key + "）基础值 = 护盾 " + shield.ToString("0.##") + " × 10 = " + target + "（" + curMin + "~" + curMax + " -> " + target + "~" + target + "）✓");
                    return;
                }
                double multiplier0 = 0d; string mLabel = null;
                if (key.IndexOf("GoldenMane", StringComparison.OrdinalIgnoreCase) >= 0) { multiplier0 = 1.5; mLabel = "金鬃刀痕"; }
                if (multiplier0 <= 0d || mLabel == null) { if (_skips < 15) { _skips++; Probe.Append("attack boost: [跳过] 名字不匹配 -> AttackDamage@" + key + "（operation@" + ownerName + "）"); } return; }
                var minField = AccessTools.Field(operation.GetType(), "_minAttackDamage");
                var maxField = AccessTools.Field(operation.GetType(), "_maxAttackDamage");
                if (minField == null || maxField == null) return;
                int curMinV = (int)minField.GetValue(operation), curMaxV = (int)maxField.GetValue(operation);
                // 本对象被改写之前的基础值（记住以免再次运行时被乘两次）
                int id = operation.GetInstanceID();
                // The pre-boost values are recorded on first sight only. Base 7~9 becomes 10~14,
                // since 10.5 rounds to 10 and 13.5 to 14. Later calls recompute from 7~9 and stay
                // at 10~14.
                if (!Base.TryGetValue(id, out var bp)) Base[id] = bp = new int[]{curMinV, curMaxV};
                int newMin = (int)Math.Round(bp[0] * multiplier0), newMax = (int)Math.Round(bp[1] * multiplier0);
                if (curMinV != newMin) minField.SetValue(operation, newMin);
                if (curMaxV != newMax) maxField.SetValue(operation, newMax);
                if (_reports < 40) { _reports++; Probe.Append("attack boost: " + mLabel + "（" + key + "）基础值 x" + multiplier0.ToString("0.##") + " —— 基准 " + bp[0] + "~" + bp[1] + " 到 " + newMin + "~" + newMax + "（实际读取点 ✓）"); }
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] attack boost failed: " + ex); }
        }

        private static Type FindType(string fullName)
        {
            var t = AccessTools.TypeByName(fullName);
            if (t != null) return t;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    foreach (var type in asm.GetTypes())
                    {
                        // The fallback scan compares the short name SweepAttack. Assemblies whose
                        // GetTypes throws are skipped.
                        if (type != null && type.Name == "SweepAttack") return type;
                    }
                }
                catch { }
            }
            return null;
        }
    }
}
