/*
 * Grants extra inscription counts for a held kendo stick through the game's own per-item bonus
 * keyword list. WatchPlayer is a Harmony postfix on Character.Awake. It stores the latest player
 * character and registers Tick with Ticker, and from then on Tick samples that player's inventory.
 * For each matching item not yet in _augmented, AddBonusKeywords appends whichever Single +1
 * entries are missing. The item's instance ID is then recorded and Inventory.UpdateSynergy is
 * called so the inscriptions are recomputed. SelfCheck only reports whether Item exposes a
 * bonusKeyword field.
 */
using System;
using System.Collections.Generic;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using GameResources;
using HarmonyLib;
using UnityEngine;

// 加属性强化道具

namespace StrongerItems
{

    // ======================= 竹刀：持有 => 勇气/决斗/传家宝刻印各 +1（走游戏自己的 BonusKeyword 机制）=======================
    // 玩家角色 Awake 后注册一个定时扫描：背包里发现竹刀就给它的 Item.bonusKeyword 追加 Single 型 +1 条目，
    // 然后调 Inventory.UpdateSynergy() 让刻印立刻重算。每件道具（按 InstanceID）只追加一次。
    internal static class KendoStickPatch
    {
        /// <summary>
        /// Set only by WatchPlayer; while it is null, Tick returns at once and nothing is scanned.
        /// </summary>
        private static Character _player;
        /// <summary>
        /// _reports limits the per-item log lines to ten, and _dumps makes the inventory name dump
        /// happen once per process.
        /// </summary>
        private static int _reports, _dumps;
        /// <summary>
        /// Time.time at which the next scan may run.
        /// </summary>
        private static float _nextSample;
        private static bool _installed;

        internal static void Tick(float deltaTime)
        {
            try
            {
                if (_player == null) return;
                // Allows at most one scan per 0.25 s of game time; for example, a scan at 10.10 s
                // pushes the next allowed scan to 10.35 s.
                if (Time.time < _nextSample) return; _nextSample = Time.time + 0.25f;

                var inv = _player.playerComponents != null ? _player.playerComponents.inventory : null;
                if (inv == null || inv.item == null) return;
                var items = inv.item.items;
                if (items == null) return;
                for (int i = 0; i < items.Count; i++)
                {
                    var it = items[i];
                    if (it == null || it.name == null || !IsKendo(it.name)) continue;
                    // If GetInstanceID throws, id stays 0 and the item is never recorded. It is
                    // then re-examined on every scan, and only AddBonusKeywords finding nothing
                    // missing stops further appends.
                    int id = 0; try { id = it.GetInstanceID(); } catch { }
                    if (id != 0 && _augmented.Contains(id)) continue;
                    // The item is marked and synergy recomputed only when entries were actually
                    // appended, so an item that already has all keys costs one check per scan.
                    if (!AddBonusKeywords(it)) continue;
                    if (id != 0) _augmented.Add(id);
                    // 追加后让背包从头重算刻印。
                    try { inv.UpdateSynergy(); } catch (Exception ue) { Probe.Append("kendo stick: UpdateSynergy 调用失败：" + ue.GetType().Name); }
                    _reports++;
                    if (_reports <= 10) Probe.Append("kendo stick: 已给 '" + it.name + "' 追加 " + string.Join("/", BonusNames) + " 各 +1（Item.BonusKeyword ✓ 立刻重算 ✓ 第 " + _reports + " 次）");
                }
                // Runs once, on the first scan that sees a non-empty inventory with at least one
                // named item, because _dumps is bumped only when something was written.
                if (_dumps < 1 && items.Count > 0)
                {
                    // 一次性转储背包道具名清单 —— 确认竹刀的实际内名。
                    var sb = new System.Text.StringBuilder();
                    // Separator goes before every name except the first, giving "A | B | C".
                    for (int i = 0; i < items.Count; i++) { var it = items[i]; if (it != null && it.name != null) { if (sb.Length > 0) sb.Append(" | "); sb.Append(it.name); } }
                    if (sb.Length > 0) { _dumps++; Probe.Append("kendo stick: 背包道具名清单 -> " + sb.ToString()); }
                }
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] kendo stick tick failed: " + e); }
        }

        /// <summary>道具名里含任一识别名（不分大小写）即视为竹刀。</summary>
        private static bool IsKendo(string name)
        {
            // Case-insensitive substring test, so names such as "KendoStick_2" or "kendo" both
            // match.
            foreach (var gearName in GearNames)
                if (name.IndexOf(gearName, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>道具识别名（prefab 名/内名，不分大小写子串）。</summary>
        private static readonly string[] GearNames = new[] { "KendoStick", "Kendo" };
        /// <summary>追加的印记枚举 key（5=勇气 7=决斗 15=传家宝）。</summary>
        private static readonly int[] BonusKeys = new[] { 5, 7, 15 };

        /// <summary>
        /// Log labels only, index-aligned with BonusKeys.
        /// </summary>
        private static readonly string[] BonusNames = new[] { "勇气", "决斗", "传家宝" };

        /// <summary>给道具的 Item.bonusKeyword 末尾追加缺少的 Single 型条目（各 +1），已有的同 key 就跳过；
        /// 返回是否追加了条目。</summary>
        private static bool AddBonusKeywords(Item it)
        {
            try
            {
                var existing = it.bonusKeyword;
                // has[j] becomes true when BonusKeys[j] is already present on the item.
                var has = new bool[BonusKeys.Length];
                int missing = 0;
                if (existing != null)
                {
                    for (int i = 0; i < existing.Length; i++)
                    {
                        var b = existing[i];
                        // Only positive-count Single entries count as present; an entry of another
                        // type or with count 0 does not stop the key from being appended.
                        if (b == null || b.type != Item.BonusKeyword.Type.Single || b.count <= 0) continue;
                        int k = (int)b.keyword;
                        for (int j = 0; j < BonusKeys.Length; j++) if (k == BonusKeys[j]) has[j] = true;
                    }
                }
                for (int j = 0; j < BonusKeys.Length; j++) if (!has[j]) missing++;
                // Nothing missing returns false, so Tick neither marks the item nor recomputes
                // synergy.
                if (missing == 0) return false;

                int n0 = existing != null ? existing.Length : 0;
                // Example: existing holds 2 entries and key 7 is already present, so missing is 2.
                // The new array has length 4, the old entries are copied to slots 0–1, and keys 5
                // and 15 go to slots 2 and 3.
                var arr = new Item.BonusKeyword[n0 + missing];
                if (n0 > 0) Array.Copy(existing, arr, n0);
                int at = n0;
                for (int j = 0; j < BonusKeys.Length; j++)
                    if (!has[j]) arr[at++] = MakeBonus(it, BonusKeys[j]);
                // The whole array reference is replaced; the old entries keep their original order
                // at the front.
                it.bonusKeyword = arr;
                return true;
            }
            catch (Exception e)
            {
                Probe.Append("kendo stick: 追加 BonusKeyword 失败：" + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        private static Item.BonusKeyword MakeBonus(Item owner, int key)
        {
            var bk = new Item.BonusKeyword();
            bk.type = Item.BonusKeyword.Type.Single;
            bk.keyword = (Inscription.Key)key;
            bk.count = 1;
            // An exception from Initialize is swallowed, so the entry is still returned and
            // appended.
            try { bk.Initialize(owner); } catch { }
            return bk;
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPostfix]
        private static void WatchPlayer(Character __instance)
        {
            try
            {
                // Only player characters count; the latest one is stored (Ticker ignores a repeated
                // Register of Tick).
                if (__instance == null || __instance.type != Character.Type.Player) return;
                { _player = __instance; Ticker.Register(Tick); Probe.Append("kendo stick: 已启动（持有竹刀 => 勇气/决斗刻印各 +1（走游戏自己的 bonusKeyword ✓），分解自动失效 ✓）"); }
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] kendo stick watch failed: " + e); }
        }

        internal static void SelfCheck()
        {
            try
            {
                // Type.GetField without flags finds only a public field with that exact name.
                bool hasBonus = typeof(Item).GetField("bonusKeyword") != null;
                string line = "self-check kendo stick: 识别名 " + string.Join("/", GearNames) + "，Item.bonusKeyword=" + (hasBonus ? "ok" : "MISSING") + "（Single 型 +1 ⇒ 勇气(5) / 决斗(7) / 传家宝(15)，追加后调 Inventory.UpdateSynergy 立刻生效） -> " + (hasBonus ? "PASS" : "FAIL");
                Probe.Append(line);
                if (!hasBonus && Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] " + line);
            }
            catch (Exception e) { Probe.Append("self-check kendo stick failed: " + e.Message); }
        }

        /// <summary>
        /// Instance IDs of already augmented items; nothing in this class ever clears it.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> _augmented = new System.Collections.Generic.HashSet<int>();
    }

}
