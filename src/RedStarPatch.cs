/*
 * Combines two separate changes to the red star item. Enforce is called with an item, and for a
 * matching one it lowers _cooldownTime through ItemDataTweaksPatch.Retune. TrackZone is a postfix
 * on OperationRunner.Spawn. It stores each spawned runner whose name contains RedStar together
 * with its offset from the player, and registers Follow. Follow then reapplies that offset on each
 * tick and drops zones that are gone.
 */
using System;
using System.Collections.Generic;
using Characters;
using Characters.Gear.Items;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 红星启示录 (RevelationOfTheRedStar)：冷却时间降为 7 秒；红星区域会随玩家移动。
    /// Enforce 改冷却；红星区域（名含 RedStar 的 OperationRunner）生成时记下与玩家的相对位置，
    /// 之后每帧按玩家位置挪过去，区域消失即不再跟。
    /// </summary>
    internal static class RedStarPatch
    {
        internal const string ItemName = "RevelationOfTheRedStar";
        internal const string ZoneName = "RedStar";
        internal const float Cooldown = 7f;
        /// <summary>
        /// Each entry pairs a zone Transform with its position minus the player's position at
        /// spawn.
        /// </summary>
        private static readonly List<KeyValuePair<Transform, Vector3>> Zones = new List<KeyValuePair<Transform, Vector3>>();
        private static int _tracked;

        internal static void Enforce(Item item)
        {
            try
            {
                if (item == null || item.name == null || item.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) return;
                // Math.Min keeps a cooldown that is already lower; for example, 12 becomes 7 while
                // 5 stays 5.
                ItemDataTweaksPatch.Retune(item, "_cooldownTime", o => Math.Min(o, Cooldown), "red star（冷却）");
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] red star enforce failed: " + e); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(OperationRunner), "Spawn")]
        private static void TrackZone(OperationRunner __result)
        {
            try
            {
                if (__result == null || __result.name == null || __result.name.IndexOf(ZoneName, StringComparison.OrdinalIgnoreCase) < 0) return;
                Character pl = ItemCopies.CurrentPlayer();
                // Without a current player the zone is not tracked at all.
                if (pl == null) return;
                Zones.Add(new KeyValuePair<Transform, Vector3>(__result.transform, __result.transform.position - pl.transform.position));
                Ticker.Register(Follow);
                _tracked++;
                if (_tracked <= 20) Probe.Append("red star: 红星区域 '" + __result.name + "' 生成 -> 跟随玩家移动（第 " + _tracked + " 个）");
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] red star track failed: " + e); }
        }

        private static void Follow(float _)
        {
            try
            {
                if (Zones.Count == 0) return;
                Character pl = ItemCopies.CurrentPlayer();
                // Iterates backwards so RemoveAt does not skip the following entry.
                for (int i = Zones.Count - 1; i >= 0; i--)
                {
                    Transform zone = Zones[i].Key;
                    // 区域被销毁或收回（失活）：不再跟
                    if (zone == null || !zone.gameObject.activeInHierarchy) { Zones.RemoveAt(i); continue; }
                    // Example: a zone spawns at (3,1) with the player at (1,1), giving offset
                    // (2,0); when the player moves to (5,1), the zone is set to (7,1). With no
                    // player, zones are kept but not moved.
                    if (pl != null) zone.position = pl.transform.position + Zones[i].Value;
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] red star follow failed: " + e); }
        }

        internal static void SelfCheck()
        {
            try
            {
                bool ok = AccessTools.Method(typeof(OperationRunner), "Spawn") != null;
                Probe.Append("self-check red star: OperationRunner.Spawn=" + (ok ? "ok" : "MISSING") + " -> " + (ok ? "PASS" : "FAIL")
                    + "（冷却 " + Cooldown + " 秒，红星区域跟随玩家，已跟随 " + _tracked + " 个）");
            }
            catch (Exception e) { Probe.Append("self-check red star failed: " + e.Message); }
        }
    }
}
