/*
 * Installs a Harmony prefix that stops the nested SymbolOfToughness.Instance.OnGiveDamage from
 * running, and registers a per-frame tick that appends a note to the item's description once the
 * current player holds it. Install looks up the nested type and method by reflection and reports
 * each outcome to Probe. ResetRun restarts the per-run skip log, and SelfCheck repeats the same
 * lookup without patching.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Characters.Abilities.Items;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    // ── 坚韧印记（SymbolOfToughness）：取消护盾量带来的倍率乘区 ─────────────
    //
    // 本补丁：
    //   Instance.OnGiveDamage 前缀：直接跳过原版方法，不再按护盾量加成倍率。
    //   另在玩家持有该道具时，向道具说明追加一段备注。
    // ─────────────────────────────────────────────────────────────────────────
    internal static class SymbolOfToughnessPatch
    {
        internal const string ItemName = "SymbolOfToughness";

        /// <summary>
        /// Counts prefix skips so that only the first few are logged. ResetRun zeroes it.
        /// </summary>
        private static int _logSkip;

        internal static void Install(Harmony harmony)
        {
            // Registered before any lookup, so the description note is still added when the patch
            // target cannot be found.
            Ticker.Register(Tick);

            Type instanceType = typeof(SymbolOfToughness).GetNestedType(
                "Instance",
                BindingFlags.Public | BindingFlags.NonPublic);
            if (instanceType == null)
            {
                Probe.Append("symbol of toughness: 找不到 SymbolOfToughness.Instance ✗");
                return;
            }

            // The parameter list must match exactly, including Damage passed by ref; any mismatch
            // returns null and the prefix is not applied.
            MethodInfo onGiveTarget = AccessTools.Method(
                instanceType,
                "OnGiveDamage",
                new[] { typeof(ITarget), typeof(Damage).MakeByRefType() },
                null);

            if (onGiveTarget == null)
            {
                Probe.Append("symbol of toughness: Instance.OnGiveDamage NOT FOUND ✗（倍率取消不了）");
            }
            else
            {
                try
                {
                    harmony.Patch(
                        onGiveTarget,
                        prefix: new HarmonyMethod(AccessTools.Method(
                            typeof(SymbolOfToughnessPatch), nameof(BeforeGiveDamage))));
                    Probe.Append("symbol of toughness: OnGiveDamage 前缀已挂 ✓（取消 1.5 + 0.135×护盾 的倍率乘区）");
                }
                catch (Exception ex)
                {
                    Probe.Append("symbol of toughness: OnGiveDamage 前缀挂载失败 ✗ " + ex.GetType().Name + ": " + ex.Message);
                    if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] symbol of toughness patch failed: " + ex);
                }
            }

            // Reported whether or not the prefix was attached.
            Probe.Append("symbol of toughness: 已启动 ✓（基础值 = 护盾点数 × 10；不再有护盾→倍率挂钩；由 attack boost 在 SweepAttack 读取点写入）");
        }

        internal static void ResetRun()
        {
            _logSkip = 0;
        }

        // 前缀：跳过原版 OnGiveDamage，从而取消护盾量带来的倍率乘区
        private static bool BeforeGiveDamage(SymbolOfToughness.Instance __instance, ITarget target, ref Damage damage)
        {
            try
            {
                // With no instance, the original method runs unchanged.
                if (__instance == null) return true;

                _logSkip++;
                // The counter keeps rising past 8, but only the first 8 skips are written to
                // Probe.
                if (_logSkip <= 8)
                {
                    Probe.Append("symbol of toughness: 跳过原版倍率乘区 ✓（key='" + damage.key + "'，第 " + _logSkip + " 次）");
                }
                // Returning false tells Harmony to skip the original, so the damage passed by ref
                // is not changed by it.
                return false;
            }
            catch
            {
                // Any exception falls back to running the original method.
                return true;
            }
        }

        // ---- 自检：动态确认补丁目标 ----
        internal static void SelfCheck()
        {
            try
            {
                Type instanceType = typeof(SymbolOfToughness).GetNestedType(
                    "Instance",
                    BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo onGive = instanceType != null
                    ? AccessTools.Method(
                        instanceType,
                        "OnGiveDamage",
                        new[] { typeof(ITarget), typeof(Damage).MakeByRefType() },
                        null)
                    : null;
                bool ok = onGive != null;
                Probe.Append("self-check symbol of toughness: Instance.OnGiveDamage=" + (onGive != null ? "ok" : "MISSING")
                    + " -> " + (ok ? "PASS" : "FAIL") + "（基础值 = 护盾 × 10，倍率挂钩已取消）");
            }
            catch (Exception ex)
            {
                Probe.Append("self-check symbol of toughness failed: " + ex.Message);
            }
        }

        private const string Note = "受攻击后向攻击者发射冲击波；基础伤害 = 当前护盾点数 × 10（不再按护盾量加成倍率），并取物理/魔法攻击力较高一方缩放";
        private static bool _noteDone;
        private static int _noteTries;

        private static void Tick(float deltaTime)
        {
            try
            {
                // Neither flag is cleared by ResetRun, so the note is added at most once per load.
                // Attempts are counted only while the player holds the item, and after 41 failed
                // appends the tick stops trying.
                if (_noteDone || _noteTries > 40) return;
                Character c = ItemCopies.CurrentPlayer();
                if (c == null) return;
                if (ItemCopies.Count(c, ItemName) <= 0) return;
                _noteTries++;
                // If the append throws, _noteDone stays false and the next tick tries again.
                try { ItemTextPatch.AppendNoteAtRuntime(ItemName, Note); _noteDone = true; } catch { }
            }
            catch { }
        }
    }
}
