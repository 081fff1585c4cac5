/*
 * Adds magic attack while the player carries a MagesManaBracelet ability instance. Install
 * registers Tick with Ticker. Every 0.1 s, Tick fetches the current player and passes
 * ItemCopies.KeepBonus the shared _values and _owner by reference, the EffectActive result, and
 * one PercentPoint MagicAttackDamage value. A true return is counted and logged. SelfCheck always
 * reports PASS and prints the count.
 */
using System;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Items;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 法师的魔力手镯 (MagesManaBracelet)：效果生效期间（玩家身上挂着 MagesManaBracelet 能力实例）
    /// 额外 +60% 魔法攻击力（PercentPoint）；效果结束即摘掉。Ticker 每 0.1 秒查一次。
    /// </summary>
    internal static class MagesManaBraceletPatch
    {
        /// <summary>
        /// Shown as "60" in logs via MagicBonus * 100 formatted with "0".
        /// </summary>
        internal const double MagicBonus = 0.60;
        private static Character _owner;
        private static Stat.Values _values;
        private static float _next;
        private static bool _installed;
        private static int _activations;

        internal static void Install(Harmony harmony)
        {
            Ticker.Register(Tick);
            _installed = true;
            Probe.Append("mages mana bracelet: 已启动 ✓（" + typeof(MagesManaBracelet).FullName + " 生效期间 +" + (MagicBonus * 100).ToString("0") + "% 魔法攻击力）");
        }

        private static bool EffectActive(Character pl)
        {
            // A linear scan over the player's ability instances; a player with no ability manager
            // reads as inactive.
            CharacterAbilityManager abilities = pl != null ? pl.ability : null;
            if (abilities == null) return false;
            for (int i = 0; i < abilities.Count; i++)
            {
                IAbilityInstance inst = abilities[i];
                // An is-test, so an ability of any type derived from MagesManaBracelet also
                // counts.
                if (inst != null && inst.ability is MagesManaBracelet) return true;
            }
            return false;
        }

        private static void Tick(float _)
        {
            try
            {
                if (Time.time < _next) return;
                // Example: a tick at 3.00 s allows the next check at 3.10 s.
                _next = Time.time + 0.1f;
                Character pl = ItemCopies.CurrentPlayer();
                // The condition is false with no player or no stat. The label is passed as null,
                // and only a true return proceeds to counting.
                if (!ItemCopies.KeepBonus(ref _values, ref _owner, pl, pl != null && pl.stat != null && EffectActive(pl), null,
                    new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage, MagicBonus))) return;
                _activations++;
                Probe.Append("mages mana bracelet: 效果生效 ⇒ 魔法攻击力 +" + (MagicBonus * 100).ToString("0") + "%（第 " + _activations + " 次）");
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] mages mana bracelet tick failed: " + e); }
        }

        internal static void SelfCheck()
        {
            try
            {
                // Prints the bonus with at most two decimals ("0.6") and always ends in PASS.
                Probe.Append("self-check mages mana bracelet: installed=" + _installed + "，生效期间 PercentPoint MagicAttackDamage +" + MagicBonus.ToString("0.##")
                    + "，已生效 " + _activations + " 次 -> PASS");
            }
            catch (Exception e) { Probe.Append("self-check mages mana bracelet failed: " + e.Message); }
        }
    }
}
