/*
 * Strengthens the Rider skull. Tick runs every 0.25 s and rebinds OnGiveDamage to the current
 * player whenever the player changes. It also sets _tier from the equipped weapon's name and
 * rarity, and caches that weapon's ValueGauge. OnGiveDamage rescales dash hits according to _tier.
 * BeforeGaugeAdd, a prefix on ValueGauge.Add(float), scales positive additions to the cached gauge
 * on tier 1. Both handlers read only what Tick last stored.
 */
using System;
using System.Collections.Generic;
using Characters;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 骑手头骨（武器名含 Rider），两档（史诗 / 传说）：
    ///   疾驰攻击伤害增幅由 30% 提高到 60% / 90%（原版的 ×1.3 之外再乘 1.6/1.3 或 1.9/1.3）；
    ///   传说：武器能量条获得的能量 × 物理攻击力。
    /// 按局状态（玩家、能量条）由 ResetRun 清空。旁注写到 weapon/&lt;武器名&gt;/desc。
    /// </summary>
    internal static class RiderPatch
    {
        private const string SkullName = "Rider";
        private const double VanillaAmp = 0.30;
        private const float TickInterval = 0.25f;
        /// <summary>
        /// Indexed by _tier: 0 for Epic, 1 for Legendary. Notes uses the same indices.
        /// </summary>
        private static readonly double[] DashAmp = { 0.60, 0.90 };
        private static readonly string[] Notes =
        {
            "疾驰攻击伤害增幅由 30% 提高到 60%",
            "疾驰攻击伤害增幅由 30% 提高到 90%；获得的能量随物理攻击力提升",
        };

        private static int _tier = -1;            // -1：手上不是骑手（或档位没有改动）
        private static Character _player;
        private static ValueGauge _gauge;
        private static float _next;
        private static bool _patched;
        /// <summary>
        /// Keys already used by ItemTextPatch.AppendNoteOnce, so each note is appended only once.
        /// </summary>
        private static readonly HashSet<string> NoteKeys = new HashSet<string>();

        internal static void Install(Harmony harmony)
        {
            var add = AccessTools.Method(typeof(ValueGauge), "Add", new[] { typeof(float) });
            if (add != null)
            {
                harmony.Patch(add, prefix: new HarmonyMethod(typeof(RiderPatch), nameof(BeforeGaugeAdd)));
                _patched = true;
            }
            Ticker.Register(Tick);
            Probe.Append("rider: 已启动 ✓（疾驰攻击增幅 30% -> 60%/90%；传说能量获取 × 物理攻击力）"
                + (_patched ? "" : " ⚠ ValueGauge.Add 不在，能量不随物攻"));
        }

        internal static void ResetRun()
        {
            // Unsubscribes before dropping the reference, so a former player keeps no handler from
            // here.
            if (_player != null) try { _player.onGiveDamage.Remove(OnGiveDamage); } catch { }
            _player = null;
            _gauge = null;
            _tier = -1;
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                if (Time.time < _next) return;
                _next = Time.time + TickInterval;
                Character pl = ItemCopies.CurrentPlayer();
                // A player change resets state, then subscribes the new player's handler with 0 as
                // the first argument.
                if (pl != _player)
                {
                    ResetRun();
                    _player = pl;
                    if (pl != null) pl.onGiveDamage.Add(0, OnGiveDamage);
                }
                Weapon w = pl != null && pl.playerComponents != null ? pl.playerComponents.inventory.weapon.current : null;
                bool rider = w != null && (w.name ?? "").IndexOf(SkullName, StringComparison.OrdinalIgnoreCase) >= 0;
                // A Rider weapon of any rarity other than Epic or Legendary gets -1, which
                // disables both handlers.
                _tier = !rider ? -1 : w.rarity == Rarity.Legendary ? 1 : w.rarity == Rarity.Epic ? 0 : -1;
                _gauge = _tier >= 0 ? w.gauge as ValueGauge : null;
                if (_tier >= 0) ItemTextPatch.AppendNoteOnce(NoteKeys, "weapon", w.name, Notes[_tier]);
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] rider tick failed: " + e); }
        }

        // 疾驰攻击：把原版 30% 增幅换算成 60%/90%
        private static bool OnGiveDamage(ITarget target, ref Damage damage)
        {
            try
            {
                // Hits other than dashes, and any hit while _tier is -1, are left unchanged.
                if (_tier < 0 || damage.motionType != Damage.MotionType.Dash) return false;
                // Tier 0 multiplies by 1.6/1.3 ≈ 1.231, so on top of the ×1.3 the net factor is
                // 1.6; tier 1 multiplies by 1.9/1.3 ≈ 1.462, for a net 1.9.
                damage.multiplier *= (1.0 + DashAmp[_tier]) / (1.0 + VanillaAmp);
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] rider dash failed: " + e); }
            return false;
        }

        // 传说：骑手能量条的正向增量 × 物理攻击力
        private static void BeforeGaugeAdd(ValueGauge __instance, ref float amount)
        {
            try
            {
                // Acts only on tier 1, a positive amount, and the exact gauge instance cached by
                // Tick.
                if (_tier != 1 || amount <= 0f || __instance == null || __instance != _gauge || _player == null) return;
                double phys = _player.stat.GetFinal(Stat.Kind.PhysicalAttackDamage);
                // Example: physical attack 1.5 turns an addition of 10 into 15; a value of 0 or
                // less leaves the amount unchanged.
                if (phys > 0) amount *= (float)phys;
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] rider energy failed: " + e); }
        }

        internal static void SelfCheck()
        {
            try
            {
                bool dash = Enum.IsDefined(typeof(Damage.MotionType), Damage.MotionType.Dash);
                Probe.Append("self-check rider: ValueGauge.Add=" + (_patched ? "ok" : "MISSING") + " MotionType.Dash=" + (dash ? "ok" : "MISSING")
                    + " -> " + (_patched && dash ? "PASS" : "FAIL"));
            }
            catch (Exception e) { Probe.Append("self-check rider failed: " + e.Message); }
        }
    }
}
