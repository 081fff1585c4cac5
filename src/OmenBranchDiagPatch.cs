/*
 * Observes damage passing through Health.TakeDamage without changing it. Install finds that method
 * and attaches BeforeTakeDamage as a Harmony prefix, so every call reaches the prefix before the
 * game's own code runs. The prefix filters hits by their damage key and writes one line per
 * matching hit through Probe. Two static counters, shared across all calls, cap how many hits and
 * how many ratio warnings are written. No output appears until Install has run.
 */
using System;
using System.Reflection;
using Characters;
using HarmonyLib;

namespace StrongerItems
{
    /// ═════════════════════════════════════════════════════════════════════
    /// OmenBranchDiagPatch.cs ——「凶兆·第二次分歧」真实增伤的第一手全链路数据
    ///
    /// 做什么：用 Harmony 前缀包住 `Characters.Health.TakeDamage(ref Damage, out double)`，
    /// 只记账 `damage.key` 含 "branch" / "omen" 的两类跳，**不改任何 ref 参数的输入**
    /// （只读，纯观测）。
    /// 每次输出含：owner 角色名、`key`、`base`、`multiplier`、`percentMultiplier`、
    /// `extraFixedDamage`、`amount`、`attribute`、`attackType`、`motionType`，
    /// 以及玩家物攻/魔攻终值（Stat.Kind.PhysicalAttackDamage / MagicAttackDamage）。
    /// 若某一跳的 amount 超过较高攻击力的 3 倍，还会额外落一行提示（最多 3 次）。
    /// ═════════════════════════════════════════════════════════════════════
    internal static class OmenBranchDiagPatch
    {
        // 限流：一次命中可能连打几十跳，最多留 40 跳
        private static int _reports;
        /// <summary>
        /// Counts ratio warnings written so far; once it reaches 3, the ratio check below is
        /// skipped.
        /// </summary>
        private static int _limitWarned;

        internal static void Install(Harmony harmony)
        {
            try
            {
                // The out double parameter is matched with MakeByRefType, because out and ref
                // share the same by-ref type in reflection.
                MethodInfo target = AccessTools.Method(
                    typeof(Health), "TakeDamage",
                    new Type[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() });
                // If the overload is missing, nothing is patched and only the Probe line records
                // the failure.
                if (target == null)
                {
                    Probe.Append("omen branch diag: Health.TakeDamage NOT FOUND -> 诊断装不上 ✗");
                    return;
                }
                // Harmony binds prefix parameters by name, so __instance and damage must keep
                // these names for the target's instance and its damage argument.
                HarmonyMethod prefix = new HarmonyMethod(
                    AccessTools.Method(typeof(OmenBranchDiagPatch), "BeforeTakeDamage"));
                harmony.Patch(target, prefix: prefix);
                Probe.Append("omen branch diag: 已挂 Health.TakeDamage 前缀（只观测 key 含 branch 的命中，不改数值）✓");
            }
            catch (Exception e)
            {
                // A failed install is logged and swallowed, so plugin startup carries on without
                // the diagnostic.
                Plugin.Log?.LogError("[STRONGERITEMS] omen branch diag install failed: " + e);
            }
        }

        // ===== Health.TakeDamage(Damage damage, out double damageAmount) 前缀 =====
        // 只读 damage，不做修改
        private static void BeforeTakeDamage(Health __instance, ref Damage damage)
        {
            try
            {
                string key = damage.key;
                // Hits with a null or empty key are never counted toward the 40-hit cap.
                if (string.IsNullOrEmpty(key)) return;
                bool isBranch =
                    key.IndexOf("branch", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    key.IndexOf("omen", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isBranch) return;
                // After 40 matching hits this returns early, so later branch or omen hits are
                // neither logged nor checked for ratio.
                if (_reports >= 40) return;
                _reports++;

                Character owner = __instance != null ? __instance.owner : null;
                Character player = ItemCopies.CurrentPlayer();
                // Without a player or stat block both values become NaN; NaN formats as text and
                // fails the > 0 test below, so no warning is raised.
                double physAtk = (player != null && player.stat != null)
                    ? player.stat.GetFinal(Stat.Kind.PhysicalAttackDamage) : Double.NaN;
                double magAtk = (player != null && player.stat != null)
                    ? player.stat.GetFinal(Stat.Kind.MagicAttackDamage) : Double.NaN;

                Probe.Append(
                    "omen branch diag: 命中 '" + (owner != null ? owner.name : "?") +
                    "' key='" + key +
                    "' base=" + damage.@base.ToString("0.##") +
                    " multiplier=" + damage.multiplier.ToString("0.###") +
                    " percentMultiplier=" + damage.percentMultiplier.ToString("0.###") +
                    " extraFixed=" + damage.extraFixedDamage.ToString("0.##") +
                    " amount=" + damage.amount.ToString("0.##") +
                    " attribute=" + damage.attribute.ToString() +
                    " attackType=" + damage.attackType.ToString() +
                    " motionType=" + damage.motionType.ToString() +
                    " | 玩家 物攻=" + physAtk.ToString("0.##") +
                    " 魔攻=" + magAtk.ToString("0.##") +
                    "（第 " + _reports + " 跳）");

                if (_limitWarned < 3 && physAtk > 0 && magAtk > 0)
                {
                    double hi = Math.Max(physAtk, magAtk);
                    // Example: physAtk 100, magAtk 250, amount 900 gives hi 250 and ratio 3.6,
                    // which exceeds 3.0 and writes a warning.
                    double ratio = hi > 0 ? damage.amount / hi : 0;
                    if (ratio > 3.0)
                    {
                        _limitWarned++;
                        Probe.Append("omen branch diag: 这一跳 damage.amount / 较高攻击力 = " +
                                     ratio.ToString("0.##") +
                                     " 倍（若远大于原版系数，说明是多层乘区叠加：物/魔攻加成 + 暴击 + 易伤 + 道具增伤）");
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged only while fewer than three hits have been counted; later
                // failures are swallowed silently.
                if (_reports < 3)
                    Plugin.Log?.LogError("[STRONGERITEMS] omen branch diag failed: " + e);
            }
        }
    }
}
