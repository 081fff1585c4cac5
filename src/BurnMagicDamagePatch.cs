/*
 * Increases the magic damage a burning character receives. InstallPatches adds
 * AmplifyIncomingMagicDamage as a prefix on Health.TakeDamage(ref Damage, out double), so it works
 * on the victim side whatever the source of the damage. For a magic hit on a victim whose status
 * is currently applying Burn, while the player holds a chest, the prefix multiplies the damage's percentMultiplier by
 * MultiplierFor of the count from ChestOfFlamesPatch.CountHeld. _installed records whether the
 * patch was placed, so SelfCheck can report it.
 */
using BepInEx.Logging;
using Characters;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace StrongerItems
{
    // 需求：持有 [火焰胸甲] 期间，目标处于 CharacterStatus.Kind.Burn 的时候，魔法伤害提升；每持有一件 [火焰胸甲] 再额外提升 10%。
    // 实现：给 Health.TakeDamage(ref Damage, out double) 挂一个 prefix——
    //   受害者正在燃烧（CharacterStatus.IsApplying(CharacterStatus.Kind.Burn)）
    //   且入伤害是魔法（damage.attribute == Damage.Attribute.Magic）的时候，
    //   把入伤害的 percentMultiplier 乘以 1.10 + 0.10 × 持有件数。
    internal static class BurnMagicDamagePatch
    {
        internal const double MagicDamageMultiplier = 1.10;        // 目标燃烧中 魔法伤害提升 10% → percentMultiplier × 1.10
        internal const double MagicDamageBonusPerCopy = 0.10;      // 每多持有一件 [火焰胸甲]，魔法伤害额外提升 10%

        /// <summary>
        /// Counts amplified hits; the count decides which hits get logged.
        /// </summary>
        private static long _boostedHits;    // 统计实际放大过的次数（打到 Probe）
        private static bool _installed;

        // 持有 n 件 [火焰胸甲] 时，目标燃烧中受到的魔法伤害倍率（= 1.10 + 0.10 × n）。
        internal static double MultiplierFor(int chestCopies)
        {
            // Negative counts are treated as zero. For example, 0 chests gives 1.10, 1 gives 1.20
            // and 3 gives 1.40.
            int copies = chestCopies > 0 ? chestCopies : 0;
            return MagicDamageMultiplier + MagicDamageBonusPerCopy * copies;
        }

        internal static void InstallPatches(Harmony harmony)
        {
            // 挂在受害者一侧的求伤入口上——不管伤害来自哪里，只要目标在那一刻正处于燃烧状态就生效。
            MethodInfo mTakeDamage = AccessTools.Method(typeof(Health), "TakeDamage",
                new Type[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() });
            // If the method is missing, _installed stays false and SelfCheck reports FAIL.
            if (mTakeDamage == null)
            {
                Probe.Append("burn-magic: Health.TakeDamage(ref Damage, out double) NOT FOUND - 火伤加伤没法生效");
                return;
            }
            // GetMethod needs Static and NonPublic flags because the prefix is private static.
            harmony.Patch(mTakeDamage, prefix: new HarmonyMethod(typeof(BurnMagicDamagePatch).GetMethod(
                "AmplifyIncomingMagicDamage", BindingFlags.Static | BindingFlags.NonPublic)));
            _installed = true;

            Probe.Append(string.Format(
                "burn-magic: patched {0}.{1}(ref Damage, out double) -> magic damage x{2:0.##} on burning victims (ANY source, victim side); +{3:0.##} per '{4}' held (x{5:0.##} at 1, x{6:0.##} at 2)",
                mTakeDamage.DeclaringType?.Name,
                mTakeDamage.Name,
                MagicDamageMultiplier,
                MagicDamageBonusPerCopy,
                "ChestOfFlames",
                MultiplierFor(1),
                MultiplierFor(2)));
        }

        // ---- Health.TakeDamage prefix: 受害者处于 Burn 且入伤害属于魔法 -> percentMultiplier × (1.10 + 0.10×持有件数)
        private static void AmplifyIncomingMagicDamage(Health __instance, ref Damage damage)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                // Attribute is checked first because it is the cheapest test.
                if (damage.attribute != Damage.Attribute.Magic)
                {
                    return; // 只管魔法伤害
                }

                Character victim = __instance.owner;
                if (victim == null)
                {
                    return;
                }
                CharacterStatus status = victim.status;
                // Burn is checked at the moment of the hit, before the original TakeDamage runs.
                if (status == null || !status.IsApplying(CharacterStatus.Kind.Burn))
                {
                    return; // 目标未处于 Burn
                }

                // The chest count is read on every qualifying hit, so picking up or dropping a
                // chest changes the multiplier immediately.
                int n = ChestOfFlamesPatch.CountHeld();
                if (n <= 0) return; // 只在持有期间生效
                double m = MultiplierFor(n);
                double before = damage.percentMultiplier;
                // Multiplies the existing value rather than replacing it. For example, a
                // percentMultiplier of 1.0 with two chests held becomes 1.30.
                damage.percentMultiplier = before * m;
                _boostedHits++;
                // Logs the first five boosts and then every 25th, keeping Probe output small.
                if (_boostedHits <= 5 || (_boostedHits % 25) == 0)
                {
                    Probe.Append(string.Format(
                        "burn-magic: magic damage on burning '{0}' x{1:0.##} (ChestOfFlames x{2}) #{3}: percentMultiplier {4:0.####} -> {5:0.####} (any source)",
                        victim.name, m, n, _boostedHits, before, damage.percentMultiplier));
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] burn-magic amplify failed: " + e);
                }
            }
        }

        internal static void SelfCheck()
        {
            try
            {
                MethodInfo mBurning = AccessTools.Method(typeof(CharacterStatus), "IsApplying", new Type[] { typeof(CharacterStatus.Kind) });
                MethodInfo mTakeDmg = AccessTools.Method(typeof(Health), "TakeDamage",
                    new Type[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() });
                // PASS also requires that InstallPatches actually placed the patch.
                bool ok = mBurning != null && mTakeDmg != null && _installed;
                string line = "self-check burn-magic: IsApplying(Kind)="
                    + (mBurning != null ? "ok" : "MISSING")
                    + ", Health.TakeDamage(ref Damage, out double)=" + (mTakeDmg != null ? "ok" : "MISSING")
                    + ", " + string.Format("patched={0}, Kind.Burn={1}, ", _installed, (int)CharacterStatus.Kind.Burn)
                    + string.Format("Attribute.Magic={0}, x{1:0.##}+{2:0.##}/copy (x{3:0.##} at 1, x{4:0.##} at 2), any source -> {5}",
                        (int)Damage.Attribute.Magic,
                        MagicDamageMultiplier,
                        MagicDamageBonusPerCopy,
                        MultiplierFor(1),
                        MultiplierFor(2),
                        ok ? "PASS" : "FAIL");
                Probe.Append(line);
                if (!ok && Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] " + line);
                }
            }
            catch (Exception e)
            {
                Probe.Append("self-check burn-magic failed: " + e.Message);
            }
        }
    }
}
