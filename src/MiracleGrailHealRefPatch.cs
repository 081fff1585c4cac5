/*
 * Extends the relic's above-max healing to the Health.Heal overload that takes its amount by
 * reference, running the shared TryHealAboveMax from a prefix.
 */
using System;
using Characters;
using HarmonyLib;

namespace StrongerItems
{
    /// <summary>Miracle-Grail overheal for the <c>Health.Heal(ref double, bool)</c> overload.
    ///  The Prefix runs the same TryHealAboveMax as the other heal patches; when that
    ///  handles the heal (pool already above max), vanilla's clamped heal is skipped.</summary>
    [HarmonyPatch]
    internal static class MiracleGrailHealRefPatch
    {
        /// <summary>
        /// Harmony calls this to find the target overload, matched by a by-ref double and a bool.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Characters.Health), "Heal", new Type[] { typeof(double).MakeByRefType(), typeof(bool) });
        }

        [HarmonyPrefix]
        private static bool Prefix(Characters.Health __instance, ref double amount, bool notify, out double __result)
        {
            // The out parameter must be assigned on every path; when the original runs it sets the
            // result itself.
            __result = 0d;
            // The heal is scaled by TakingHealAmount and fires no wounds here.
            if (!MiracleGrailPatch.TryHealAboveMax(__instance, amount, notify, true, false, "Heal(ref)"))
                return true;                                     // not our case → vanilla
            // Return the overshoot above max.
            __result = Math.Max(0d, __instance.currentHealth - __instance.maximumHealth);
            // Example: max 100 and a pool of 115 after the heal return 15, and the original is
            // skipped.
            return false;
        }
    }
}
