using System;
using System.Collections.Generic;
using Characters;
using Characters.Abilities;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 克里特公牛 (CretanBull)：取消原效果；刻印改为 宝物/神秘；
    /// 宝物刻印满 2 件时，每个房间额外让一个敌人携带宝藏。
    /// 刻印在 SetOwner 后置里改（PatchAll）；取消原效果与每房间一个宝藏敌人由 Install 登记的 Tick 负责。
    /// </summary>
    internal static class CretanBullPatch
    {
        internal const string ItemName = "CretanBull";
        internal const Inscription.Key Keyword1 = Inscription.Key.Treasure;
        internal const Inscription.Key Keyword2 = Inscription.Key.Mystery;
        internal const int TreasureNeeded = 2;
        private static int _grantedMap;
        private static float _next;
        private static bool _installed;
        private static int _swaps, _carriers;

        [HarmonyPostfix, HarmonyPatch(typeof(Item), "SetOwner")]
        private static void SetKeywords(Item __instance, Character character)
        {
            try
            {
                if (!IsBull(__instance) || (__instance.keyword1 == Keyword1 && __instance.keyword2 == Keyword2)) return;
                Inscription.Key k1 = __instance.keyword1, k2 = __instance.keyword2;
                __instance.keyword1 = Keyword1;
                __instance.keyword2 = Keyword2;
                _swaps++;
                Probe.Append("cretan bull: 刻印 " + k1 + "/" + k2 + " -> " + Keyword1 + "(" + (int)Keyword1 + ")/" + Keyword2 + "(" + (int)Keyword2 + ")（第 " + _swaps + " 次）");
                // 刻印变了要让背包重算
                if (character != null && character.playerComponents != null && character.playerComponents.inventory != null)
                    character.playerComponents.inventory.UpdateSynergy();
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] cretan bull keywords failed: " + e); }
        }

        internal static void Install(Harmony harmony)
        {
            Ticker.Register(Tick);
            _installed = true;
            Probe.Append("cretan bull: 已启动 ✓（取消原效果；宝物刻印 ≥" + TreasureNeeded + " 时每个房间额外一个敌人携带宝藏）");
        }

        private static bool IsBull(Item item) { return item != null && item.name != null && item.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) >= 0; }

        private static void Tick(float _)
        {
            try
            {
                if (Time.time < _next) return;
                _next = Time.time + 0.5f;
                Character pl = ItemCopies.CurrentPlayer();
                var inv = pl != null && pl.playerComponents != null ? pl.playerComponents.inventory : null;
                List<Item> items = inv != null && inv.item != null ? inv.item.items : null;
                if (items == null) return;
                bool held = false;
                foreach (Item it in items)
                {
                    if (!IsBull(it)) continue;
                    held = true;
                    // 取消原效果：道具组件上的能力不挂到玩家身上
                    foreach (AbilityComponent c in it.GetComponentsInChildren<AbilityComponent>(true))
                        if (c != null && c.ability != null && pl.ability.Remove(c.ability))
                            Probe.Append("cretan bull: 已取消原效果 " + c.ability.GetType().Name);
                }
                if (!held || inv.synergy == null) return;
                var treasure = inv.synergy.inscriptions[Keyword1];
                if (treasure == null || treasure.count < TreasureNeeded) return;
                Level.Map map = Level.Map.Instance;
                if (map == null || map.GetInstanceID() == _grantedMap) return;
                foreach (Character c in UnityEngine.Object.FindObjectsOfType<Character>())
                {
                    if (c == null || c.carryingTreasure || c.health == null || c.health.dead) continue;
                    if (c.type != Character.Type.TrashMob && c.type != Character.Type.Named && c.type != Character.Type.Adventurer) continue;
                    c.carryingTreasure = true;
                    _grantedMap = map.GetInstanceID();
                    _carriers++;
                    Probe.Append("cretan bull: 本房间额外让 '" + c.name + "' 携带宝藏（宝物刻印 " + treasure.count + "，第 " + _carriers + " 个）");
                    return;
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] cretan bull tick failed: " + e); }
        }

        internal static void SelfCheck()
        {
            try
            {
                bool ok = AccessTools.Method(typeof(Item), "SetOwner") != null && AccessTools.Field(typeof(Character), "carryingTreasure") != null;
                Probe.Append("self-check cretan bull: Item.SetOwner / Character.carryingTreasure " + (ok ? "ok" : "MISSING") + ", installed=" + _installed
                    + " -> " + (ok ? "PASS" : "FAIL") + "（刻印 " + Keyword1 + "/" + Keyword2 + "，宝物 ≥" + TreasureNeeded + " 每房间 +1 宝藏敌人；改刻印 " + _swaps + " 次，宝藏敌人 " + _carriers + " 个）");
            }
            catch (Exception e) { Probe.Append("self-check cretan bull failed: " + e.Message); }
        }
    }
}
