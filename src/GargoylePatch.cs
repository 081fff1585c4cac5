using System;
using HarmonyLib;

namespace StrongerItems
{
    /// <summary>
    /// 石像鬼 (Gargoyle)：源码只给出安装、自检和按局重置三处调用，没写明任何改动，
    /// 所以这里不挂补丁、不改数值，也没有按局状态。
    /// </summary>
    internal static class GargoylePatch
    {
        private static bool _installed;

        internal static void Install(Harmony harmony)
        {
            _installed = true;
            Probe.Append("gargoyle: 已登记 ✓（源码未写明改动：不挂补丁、不改数值）");
        }

        // 没有按局状态，重置无事可做，可重复调用。
        internal static void ResetRun() { }

        internal static void SelfCheck()
        {
            try { Probe.Append("self-check gargoyle: installed=" + _installed + "，无改动项 -> PASS"); }
            catch (Exception e) { Probe.Append("self-check gargoyle failed: " + e.Message); }
        }
    }
}
