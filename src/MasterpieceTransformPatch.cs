/*
 * Upgrades listed items into their masterpiece forms. Every 0.5 s it scans the player's items and
 * picks the first Rule whose From name appears in the item's GameObject name while its To name
 * does not. It then compares the larger of the item's two own inscription counts with that rule's
 * Count. On reaching it, Swap marks the instance and delegates the replacement to
 * MithrilArmorPatch.ReplaceInSlot. ResetRun clears the marks and the log cap.
 */
using System;
using System.Collections.Generic;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>杰作变身：每 0.5 秒检查一次，道具自己的刻印（非杰作）满下表层数 ⇒ 换成它的杰作形态（同 MithrilArmorPatch 的换法）：
    /// <code>
    /// 狂战士的手套 复仇 4、血色冕旒冠 不幸 4、斗士的腰带 乱斗 4、勇士的手套 勇气 4、猎人的靴子 追踪 4、
    /// 瘟疫石像 毒杀 5、贤者的时间 勇气 4、木刻像 传家宝 5、渴望之杯 预兆 3、刀刃碎片 失血过多 4、战场之杯 处刑 6
    /// </code>
    /// 杰作形态的效果归 MasterpieceEffectPatch。</summary>
    internal static class MasterpieceTransformPatch
    {
        /// <summary>
        /// Inscription is only a log label; the threshold is checked against the item's own
        /// keyword1/keyword2 counts, not against the named inscription.
        /// </summary>
        private struct Rule
        {
            public string From, To, Inscription;
            public int Count;
            public Rule(string from, string to, string inscription, int count) { From = from; To = to; Inscription = inscription; Count = count; }
        }

        /// <summary>
        /// Order matters because Tick stops at the first rule whose From matches.
        /// </summary>
        private static readonly Rule[] Rules =
        {
            new Rule("BerserkersGlove", "BerserkersGlove_2", "复仇", 4),
            new Rule("CrownOfThorns", "CrownOfThorns_2", "不幸", 4),
            new Rule("FightersBelt", "FightersBelt_2", "乱斗", 4),
            new Rule("HerosGlove", "HerosGlove_2", "勇气", 4),
            new Rule("HuntersBoot", "HuntersBoot_2", "追踪", 4),
            new Rule("StoneOfPlague", "StoneOfPlague_2", "毒杀", 5),
            new Rule("TimeofSage", "TimeofSage_2", "勇气", 4),
            new Rule("WoodStatue", "WoodStatue_2", "传家宝", 5),
            new Rule("CupOfLonging", "CupOfFate", "预兆", 3),
            new Rule("HorribleBladeShards", "HorribleBladeShards_2", "失血过多", 4),
            new Rule("BattlefieldCup", "BattlefieldCup_2", "处刑", 6),
        };

        /// <summary>
        /// Instance IDs already tried; cleared only by ResetRun.
        /// </summary>
        private static readonly HashSet<int> Swapped = new HashSet<int>();
        private static float _next;
        private static int _logs;

        internal static void Install()
        {
            Ticker.Register(Tick);
            Probe.Append("masterpiece transform: 已启动 ✓（" + Rules.Length + " 件道具，自身刻印满层 ⇒ 换成杰作形态）");
        }

        internal static void ResetRun()
        {
            Swapped.Clear();
            _logs = 0;
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                if (Time.time < _next) return;
                _next = Time.time + 0.5f;
                Character player = ItemCopies.CurrentPlayer();
                var inv = player != null && player.playerComponents != null ? player.playerComponents.inventory : null;
                if (inv == null || inv.item == null || inv.item.items == null || inv.synergy == null) return;
                var items = inv.item.items;
                for (int i = 0; i < items.Count; i++)
                {
                    Item it = items[i];
                    if (it == null || it.gameObject == null) continue;
                    string nm = it.gameObject.name;
                    foreach (Rule r in Rules)
                    {
                        // Skips forms already transformed. "BerserkersGlove_2" contains From
                        // "BerserkersGlove" but also To, so it is passed over.
                        if (nm.IndexOf(r.From, StringComparison.OrdinalIgnoreCase) < 0 || nm.IndexOf(r.To, StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        // Example: keyword1 at 3 stacks and keyword2 at 5 gives have = 5, which
                        // meets WoodStatue's 5 but not BattlefieldCup's 6.
                        int have = Math.Max(OwnCount(inv, it.keyword1), OwnCount(inv, it.keyword2));
                        if (have >= r.Count) Swap(it, r, have);
                        // Leaves the rule loop after the first From match, whether or not a swap
                        // happened.
                        break;
                    }
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] masterpiece transform tick failed: " + e); }
        }

        /// <summary>道具自身某个刻印当前的层数；杰作刻印与空位不算。</summary>
        private static int OwnCount(Characters.Player.Inventory inv, Inscription.Key key)
        {
            // NONE and Masterpiece report 0, so they can never satisfy a rule.
            if (key == Inscription.Key.NONE || key == Inscription.Key.Masterpiece) return 0;
            Inscription ins = inv.synergy.inscriptions[key];
            return ins != null ? ins.count : 0;
        }

        /// <summary>Swaps the item for its masterpiece the way MithrilArmorPatch.ReplaceInSlot does. Each instance is tried once.</summary>
        private static void Swap(Item it, Rule r, int have)
        {
            // With no GearResource the item is not marked and is retried next tick. Otherwise the
            // ID is marked before replacing, so a failed replacement is not retried until
            // ResetRun.
            if (GameResources.GearResource.instance == null || !Swapped.Add(it.GetInstanceID())) return;
            string from = it.gameObject.name;
            Item spawned = MithrilArmorPatch.ReplaceInSlot(it, r.To, "masterpiece transform");
            if (spawned == null) return;
            // Logs at most 20 swaps per run.
            if (_logs++ < 20)
                Probe.Append("masterpiece transform: " + r.Inscription + "刻印 " + have + "/" + r.Count + " ⇒ '" + from + "' 换成 '" + spawned.gameObject.name + "' ✓");
        }

        internal static void SelfCheck()
        {
            try
            {
                // Only checks that these two methods exist.
                bool ok = HarmonyLib.AccessTools.Method(typeof(Item), "ChangeOnInventory") != null
                       && HarmonyLib.AccessTools.Method(typeof(GameResources.GearResource), "TryGetItemReferenceByName") != null;
                Probe.Append("self-check masterpiece transform: " + Rules.Length + " rules (own inscription count), ChangeOnInventory/TryGetItemReferenceByName="
                    + (ok ? "ok" : "MISSING") + " -> " + (ok ? "PASS" : "FAIL"));
            }
            catch (Exception e) { Probe.Append("self-check masterpiece transform failed: " + e.Message); }
        }
    }
}
