/*
 * Reworks any essence whose name contains FlameDragon. Install registers Tick, which runs four
 * times a second and follows the current player, moving the OnGiveDamage and OnGaveDamage handlers
 * when the player changes. Tick also sets _held when that player's essence inventory has a
 * matching essence, and writes the description note once. While _held is set, OnGiveDamage
 * converts essence damage to the higher attack attribute. OnGaveDamage applies burn to the enemy
 * hit, at most once per second per enemy.
 */
using System;
using System.Collections.Generic;
using Characters;
using Characters.Gear.Quintessences;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 火龙精华（精华名含 FlameDragon）：持有时，精华伤害（MotionType.Quintessence）的属性改为物理/魔法攻击力较高的一方
    /// （伤害按两者之比换算）；精华造成伤害时对敌人施加火伤，同一敌人 1 秒内只施加一次。
    /// 旁注写到 quintessence/&lt;精华名&gt;/desc。
    /// </summary>
    internal static class FlameDragonPatch
    {
        private const string QuintName = "FlameDragon";
        private const float BurnCooldownPerEnemy = 1f;
        private const string Note = "该精华造成的伤害改为取物理/魔法攻击力较高的一方；造成伤害时对敌人施加火伤（同一敌人 1 秒内只施加一次）";
        /// <summary>
        /// One shared Burn ApplyInfo, reused for every application.
        /// </summary>
        private static readonly CharacterStatus.ApplyInfo BurnInfo = new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Burn);
        /// <summary>
        /// Maps each burned enemy's instance ID to the Time.time of its last burn.
        /// </summary>
        private static readonly Dictionary<int, float> LastBurn = new Dictionary<int, float>();
        /// <summary>
        /// Passed to AppendNoteOnce as its record of notes already written.
        /// </summary>
        private static readonly HashSet<string> NoteKeys = new HashSet<string>();

        private static Character _player;
        private static bool _held;
        private static float _next;

        internal static void Install(Harmony harmony)
        {
            Ticker.Register(Tick);
            Probe.Append("flame dragon: 已启动 ✓（精华伤害取物理/魔法较高者；命中施加火伤，同一敌人 1 秒一次）");
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                if (Time.time < _next) return;
                _next = Time.time + 0.25f;
                Character pl = ItemCopies.CurrentPlayer();
                if (pl != _player)
                {
                    // Handlers are detached from the old player first, so a character that is no
                    // longer current gets no more calls.
                    if (_player != null) { _player.onGiveDamage.Remove(OnGiveDamage); _player.onGaveDamage -= OnGaveDamage; }
                    _player = pl;
                    // Burn times are cleared on a player change, so the next hit on any enemy
                    // burns at once.
                    LastBurn.Clear();
                    if (pl != null) { pl.onGiveDamage.Add(0, OnGiveDamage); pl.onGaveDamage += OnGaveDamage; }
                }
                // Reset on every pass, so removing the essence stops both effects within a quarter
                // second.
                _held = false;
                if (pl == null || pl.playerComponents == null) return;
                foreach (Quintessence q in pl.playerComponents.inventory.quintessence.items)
                {
                    if (q == null || (q.name ?? "").IndexOf(QuintName, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    _held = true;
                    ItemTextPatch.AppendNoteOnce(NoteKeys, "quintessence", q.name, Note);
                    break;
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] flame dragon tick failed: " + e); }
        }

        // 精华伤害：属性换成较高的一方，倍率按两种攻击力之比换算
        private static bool OnGiveDamage(ITarget target, ref Damage damage)
        {
            try
            {
                // Fixed damage has no attack stat to convert, so it is left alone.
                if (!_held || damage.motionType != Damage.MotionType.Quintessence || damage.attribute == Damage.Attribute.Fixed) return false;
                Damage.Attribute best = _player.stat.GetAdaptiveForceAttribute();
                if (best == damage.attribute) return false;
                // Example: magic essence damage with magic attack 100 and physical attack 150 gets
                // percentMultiplier ×1.5 and becomes physical.
                double from = _player.stat.GetFinal(damage.attribute == Damage.Attribute.Magic ? Stat.Kind.MagicAttackDamage : Stat.Kind.PhysicalAttackDamage);
                double to = _player.stat.GetFinal(best == Damage.Attribute.Magic ? Stat.Kind.MagicAttackDamage : Stat.Kind.PhysicalAttackDamage);
                // A zero source stat would divide by zero, so the multiplier is then left
                // unchanged and only the attribute switches.
                if (from > 0) damage.percentMultiplier *= to / from;
                damage.attribute = best;
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] flame dragon attribute failed: " + e); }
            return false;
        }

        // 精华命中敌人：施加火伤（同一敌人 1 秒一次）
        private static void OnGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
        {
            try
            {
                if (!_held || gaveDamage.motionType != Damage.MotionType.Quintessence) return;
                Character c = target != null ? target.character : null;
                if (c == null || c == _player || c.health == null || c.health.dead) return;
                int id = c.GetInstanceID();
                // Example: after a burn at t=3.2, a hit at t=3.9 is skipped (0.7 < 1) and a hit at
                // t=4.3 burns again.
                if (LastBurn.TryGetValue(id, out float last) && Time.time - last < BurnCooldownPerEnemy) return;
                // The whole table is dropped once it holds more than 1024 enemies, which bounds
                // its size; those enemies can burn again on their next hit.
                if (LastBurn.Count > 1024) LastBurn.Clear();
                LastBurn[id] = Time.time;
                // Logs only when GiveStatus returns true; the cooldown stamp above is set either
                // way.
                if (_player.GiveStatus(c, BurnInfo)) Probe.Append("flame dragon: 精华命中 '" + c.name + "' ⇒ 施加火伤");
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] flame dragon burn failed: " + e); }
        }

        internal static void SelfCheck()
        {
            try
            {
                bool ok = Enum.IsDefined(typeof(Damage.MotionType), Damage.MotionType.Quintessence)
                    && AccessTools.Method(typeof(Character), "GiveStatus") != null;
                Probe.Append("self-check flame dragon: MotionType.Quintessence/Character.GiveStatus=" + (ok ? "ok" : "MISSING") + " -> " + (ok ? "PASS" : "FAIL"));
            }
            catch (Exception e) { Probe.Append("self-check flame dragon failed: " + e.Message); }
        }
    }
}
