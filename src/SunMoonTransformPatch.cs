/*
 * Polls the player's inventory every half second. While any of three inscription-and-item
 * conditions holds, it raises the SunAndMoon inscription's bonusCount by one and calls
 * UpdateSynergy so the game's own synergy logic reacts. _applied and _baseBonus carry state across
 * ticks: the bonus is added only on the transition into the condition, and the saved base is
 * restored on the transition out. ResetRun clears that state so the next run starts unapplied.
 */
using System;
using BepInEx.Logging;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Synergy;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Player;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary><b>日与月</b> 刻印：每 0.5 秒检查一次，下面三条任一成立 ⇒ 日与月刻印的 <c>bonusCount</c> +1，交给原版 <c>UpdateSynergy()</c> 换套：
    /// <code>
    /// 武具刻印 count &gt;= 6 且持有「SwordOfSun」
    /// 魔导刻印 count &gt;= 6 且持有「RingOfMoon」
    /// 预兆刻印 count &gt;= 3 且持有「ShardOfDarkness」
    /// </code>
    /// 条件一掉就立刻把 <c>bonusCount</c> 还原并再次 <c>UpdateSynergy()</c>。</summary>
    internal static class SunMoonTransformPatch
    {
        /// <summary>武具 / 魔导 / 预兆 的道具名（按 GameObject 名做子串匹配）。</summary>
        private const string SwordOfSun = "SwordOfSun";
        private const string RingOfMoon = "RingOfMoon";
        private const string ShardOfDarkness = "ShardOfDarkness";

        /// <summary>
        /// The next Time.time at which Tick does any work.
        /// </summary>
        private static float _next;
        /// <summary>
        /// True while the extra point is in bonusCount.
        /// </summary>
        private static bool _applied;
        /// <summary>
        /// The bonusCount seen just before the increment. It is written back when the condition
        /// ends.
        /// </summary>
        private static int _baseBonus;
        /// <summary>
        /// Caps the apply messages at 8. Restore messages are always logged.
        /// </summary>
        private static int _logs;

        internal static void Install(Harmony harmony)
        {
            // Registers only the polling tick; no methods are patched here.
            Ticker.Register(Tick);
            Probe.Append("sun/moon: 已启动 ✓（6 武具/6 魔导/3 预兆 ⇒ 日与月刻印 +1 ⇒ 原版换道具）");
        }

        internal static void ResetRun()
        {
            // Clears the saved state, so the next true condition is treated as a new transition.
            _applied = false;
            _baseBonus = 0;
            _logs = 0;
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                if (Time.time < _next)
                {
                    return;
                }
                // Half-second throttle: a check at 10.2s means nothing runs again before 10.7s.
                _next = Time.time + 0.5f;
                Character player = ItemCopies.CurrentPlayer();
                if (player == null || player.playerComponents == null || player.playerComponents.inventory == null)
                {
                    return;
                }
                Inventory inv = player.playerComponents.inventory;
                ItemInventory itemInv = inv.item;
                Synergy synergy = inv.synergy;
                if (itemInv == null || synergy == null || synergy.inscriptions == null)
                {
                    return;
                }
                Inscription sun = synergy.inscriptions[Inscription.Key.SunAndMoon];
                if (sun == null)
                {
                    return;
                }
                bool want = NeedTransform(inv, itemInv);
                // Acts only on transitions. While the condition stays true, bonusCount is left
                // alone, so it rises by exactly one.
                if (want && !_applied)
                {
                    // For example, a base of 0 becomes 1 here and is set back to 0 when the
                    // condition ends.
                    _baseBonus = sun.bonusCount;
                    sun.bonusCount = _baseBonus + 1;
                    _applied = true;
                    inv.UpdateSynergy();
                    if (_logs < 8)
                    {
                        _logs++;
                        Probe.Append("sun/moon: 条件满足 ⇒ 日与月刻印 bonusCount " + _baseBonus + " -> " + sun.bonusCount
                            + "（step=" + sun.step + "，max=" + sun.isMaxStep + "）");
                    }
                }
                else if (!want && _applied)
                {
                    // Writes back the saved value instead of subtracting one.
                    sun.bonusCount = _baseBonus;
                    _applied = false;
                    inv.UpdateSynergy();
                    Probe.Append("sun/moon: 条件消失 ⇒ 日与月刻印 bonusCount 恢复 " + _baseBonus);
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] sun/moon tick failed: " + e);
                }
            }
        }

        /// <summary>三条任一成立即可：6 武具 + 「SwordOfSun」、6 魔导 + 「RingOfMoon」、3 预兆 + 「ShardOfDarkness」。</summary>
        private static bool NeedTransform(Inventory inv, ItemInventory itemInv)
        {
            EnumArray<Inscription.Key, Inscription> r = inv.synergy.inscriptions;
            // The thresholds are 6 for Weapon and Magic and 3 for Omen. Each one is paired only
            // with its own item in the checks below.
            bool grade12 = r[Inscription.Key.Weapon] != null && r[Inscription.Key.Weapon].count >= 6;
            bool grade9 = r[Inscription.Key.Magic] != null && r[Inscription.Key.Magic].count >= 6;
            bool grade33 = r[Inscription.Key.Omen] != null && r[Inscription.Key.Omen].count >= 3;
            if (grade12 && HasItem(itemInv, SwordOfSun))
            {
                return true;
            }
            if (grade9 && HasItem(itemInv, RingOfMoon))
            {
                return true;
            }
            if (grade33 && HasItem(itemInv, ShardOfDarkness))
            {
                return true;
            }
            return false;
        }

        /// <summary>道具栏（<c>ItemInventory.items</c>）里有没有 GameObject 名包含 <paramref name="namePart"/> 的道具（不区分大小写）。</summary>
        private static bool HasItem(ItemInventory itemInv, string namePart)
        {
            if (itemInv == null || itemInv.items == null)
            {
                return false;
            }
            for (int i = 0; i < itemInv.items.Count; i++)
            {
                Item it = itemInv.items[i];
                if (it == null || it.gameObject == null)
                {
                    continue;
                }
                // Case-insensitive substring match, so an object named "xSWORDOFSUNy" also counts.
                if (it.gameObject.name.IndexOf(namePart, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        internal static void SelfCheck()
        {
            try
            {
                // Checks only that both types can be resolved. Both are reported under the single
                // SunAndMoon label.
                Type sunType = AccessTools.TypeByName("Characters.Gear.Synergy.Inscriptions.SunAndMoon");
                Type itemType = AccessTools.TypeByName("Characters.Gear.Items.Item");
                bool ok = sunType != null && itemType != null;
                Probe.Append("self-check sun/moon: SunAndMoon=" + (ok ? "ok" : "MISSING")
                    + " -> " + (ok ? "PASS" : "FAIL"));
            }
            catch (Exception e)
            {
                Probe.Append("self-check sun/moon failed: " + e.Message);
            }
        }
    }
}
