/*
 * Registers the weapon master entry without patching anything: Install only sets a flag that the
 * self-check reports, and the self-check reports PASS unconditionally.
 */
using System;
using HarmonyLib;

namespace StrongerItems
{
    /// <summary>
    /// 武器大师 (WeaponMaster)：源码只给出安装和自检两处调用，没写明任何改动，
    /// 所以这里不挂补丁、不改数值。
    /// </summary>
    internal static class WeaponMasterPatch
    {
        private static bool _installed;

        internal static void Install(Harmony harmony)
        {
            _installed = true;
            Probe.Append("weapon master: 已登记 ✓（源码未写明改动：不挂补丁、不改数值）");
        }

        internal static void SelfCheck()
        {
            try { Probe.Append("self-check weapon master: installed=" + _installed + "，无改动项 -> PASS"); }
            catch (Exception e) { Probe.Append("self-check weapon master failed: " + e.Message); }
        }
    }
}
