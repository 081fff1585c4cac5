/*
 * Reworks the DarkClouds item in three ways. After any Item.SetOwner call, Enforce runs; for an
 * item whose name contains DarkClouds, it swaps the Mystery keyword for ManaCycle and caps
 * _cooldownTime at 10 seconds. Install registers Tick only if Character has an onStartAction
 * field. While the player carries the item, Tick keeps OnAction subscribed on that player. Each
 * time a skill action starts, OnAction takes 1 second off every positive _remainCooldownTime on
 * the carried DarkClouds items. SelfCheck reports whether the reflected members exist, along with
 * the swap and cut counters.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using HarmonyLib;
using UnityEngine;
using GameAction = Characters.Actions.Action;

namespace StrongerItems
{
    /// <summary>
    /// 乌云 (DarkClouds)：进入终极充能状态的冷却降为 10 秒；冷却期间每释放一个技能使冷却减少 1 秒；
    /// 神秘刻印改为魔力循环刻印。Enforce 改冷却与刻印；Install 登记 Tick，持有期间让玩家的
    /// onStartAction 挂着技能监听；装上道具（SetOwner 后置）时立即 Enforce。
    /// </summary>
    internal static class DarkCloudsPatch
    {
        /// <summary>
        /// Matched as a case-insensitive substring of the object name, so names with extra text
        /// around it also match.
        /// </summary>
        internal const string ItemName = "DarkClouds";
        internal const float ChargeCooldown = 10f;
        internal const float CutPerSkill = 1f;
        private static bool _installed;
        /// <summary>
        /// Time.time at which Tick next does work, which limits it to one pass per half second.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Keyword swaps done and cooldown cuts applied; _cuts also limits how many cuts get
        /// logged.
        /// </summary>
        private static int _swaps, _cuts;

        internal static void Enforce(Item item)
        {
            try
            {
                if (item == null || item.name == null || item.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) return;
                // Counts a swap only when SwapKeyword returns true.
                if (ItemDataTweaksPatch.SwapKeyword(item, Inscription.Key.Mystery, Inscription.Key.ManaCycle, "dark clouds")) _swaps++;
                // The lambda only ever lowers the value: an original 15 becomes 10, while 8 stays
                // 8, so running Enforce again on the same item changes nothing further.
                ItemDataTweaksPatch.Retune(item, "_cooldownTime", o => Math.Min(o, ChargeCooldown), "dark clouds（终极充能冷却）");
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] dark clouds enforce failed: " + e); }
        }

        internal static void Install(Harmony harmony)
        {
            // Without this field there is nothing to hook, so Tick is not registered and
            // _installed stays false, which SelfCheck then reports.
            if (AccessTools.Field(typeof(Character), "onStartAction") == null)
            {
                Probe.Append("dark clouds: Character.onStartAction NOT FOUND ✗（释放技能减冷却没法生效）");
                return;
            }
            Ticker.Register(Tick);
            _installed = true;
            Probe.Append("dark clouds: 已挂技能监听 Character.onStartAction ✓（冷却期间每个技能 -" + CutPerSkill + " 秒）");
        }

        // 持有时每 0.5 秒确认一次监听还在（先摘再挂，不会重复）
        private static void Tick(float _)
        {
            try
            {
                if (Time.time < _next) return;
                _next = Time.time + 0.5f;
                Character pl = ItemCopies.CurrentPlayer();
                // When the player lacks the item, nothing is added or removed, and an earlier
                // subscription stays on the character; OnAction still checks the inventory, so
                // without a DarkClouds item it changes nothing.
                if (pl == null || ItemCopies.Count(pl, ItemName) == 0) return;
                pl.onStartAction -= OnAction;
                pl.onStartAction += OnAction;
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] dark clouds tick failed: " + e); }
        }

        // 释放技能：道具上还在冷却的触发器各减 1 秒
        private static void OnAction(GameAction action)
        {
            try
            {
                // Only skill actions count; other action types leave cooldowns alone.
                if (action == null || action.type != GameAction.Type.Skill) return;
                Character pl = ItemCopies.CurrentPlayer();
                if (pl == null || pl.playerComponents == null) return;
                foreach (Item item in pl.playerComponents.inventory.item.items)
                {
                    if (item == null || item.name == null || item.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    foreach (KeyValuePair<object, FieldInfo> f in ItemDataTweaksPatch.Fields(item, "_remainCooldownTime"))
                    {
                        double left = Convert.ToDouble(f.Value.GetValue(f.Key));
                        // Zero or less means the trigger is not cooling down, so nothing is cut.
                        if (left <= 0) continue;
                        // Clamped at zero: with 0.4 seconds left, one skill leaves 0, not -0.6.
                        ItemDataTweaksPatch.Write(f.Value, f.Key, Math.Max(0.0, left - CutPerSkill));
                        _cuts++;
                        // Logs only the first 20 cuts; later ones still raise _cuts.
                        if (_cuts <= 20) Probe.Append("dark clouds: 冷却期间释放技能 -> 冷却 " + left.ToString("0.##") + " -> " + Math.Max(0.0, left - CutPerSkill).ToString("0.##") + " 秒（第 " + _cuts + " 次）");
                    }
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] dark clouds skill failed: " + e); }
        }

        /// <summary>
        /// Runs after every Item.SetOwner; Enforce itself filters by name.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Item), "SetOwner")]
        private static void OnSetOwner(Item __instance) { Enforce(__instance); }

        internal static void SelfCheck()
        {
            try
            {
                bool ok = AccessTools.Field(typeof(Character), "onStartAction") != null && AccessTools.Method(typeof(Item), "SetOwner") != null;
                Probe.Append("self-check dark clouds: Character.onStartAction/Item.SetOwner=" + (ok ? "ok" : "MISSING") + ", 监听已登记=" + _installed + " -> " + (ok ? "PASS" : "FAIL")
                    + "（冷却 " + ChargeCooldown + " 秒，每个技能 -" + CutPerSkill + " 秒，已减 " + _cuts + " 次；神秘 -> 魔力循环(" + (int)Inscription.Key.ManaCycle + ")，已换 " + _swaps + " 次）");
            }
            catch (Exception e) { Probe.Append("self-check dark clouds failed: " + e.Message); }
        }
    }
}
