/*
 * Tunes the Thief-named weapon by rarity tier through a ticker that runs every quarter second, two
 * damage handlers on the current player and a prefix on Move.Run. Tick rebinds the handlers when
 * the player changes, recomputes the tier from the held weapon and refreshes a gold-based attack
 * bonus. The handlers and the prefix read the tier it leaves in _tier, where -1 turns them off.
 * The per-tier arrays are indexed by that tier, and their zeros at index 0 leave the lowest tier
 * with only the no-backstep and coin-crit effects.
 */
using System;
using System.Collections.Generic;
using Characters;
using Characters.Gear.Weapons;
using Characters.Operations.Movement;
using Data;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 盗贼头骨（武器名含 Thief），按稀有度四档（普通 / 稀有 / 史诗 / 传说）：
    ///   全档：普攻不再向后退（跳过普攻动作里背离朝向的 Move）；硬币爆炸（伤害 key 或弹道名含 Coin）可以暴击；
    ///   稀有起：普攻命中敌人 15% / 20% / 25% 掉落 4 / 6 / 8 金币；每持有 100 / 80 / 60 金币，物理和魔法攻击力 +1%（加算）。
    /// 旁注写到 weapon/&lt;武器名&gt;/desc。
    /// </summary>
    internal static class ThiefPatch
    {
        private const string SkullName = "Thief";
        private const float TickInterval = 0.25f;
        /// <summary>
        /// Indexed by tier 0–3; the zeros at tier 0 keep that tier out of coin drops and the gold
        /// bonus.
        /// </summary>
        private static readonly float[] CoinChance = { 0f, 0.15f, 0.20f, 0.25f };
        private static readonly int[] CoinGold = { 0, 4, 6, 8 };
        private static readonly int[] GoldPerPercent = { 0, 100, 80, 60 };
        private static readonly string[] Notes =
        {
            "普通攻击不再向后退；硬币爆炸可以触发暴击特效",
            "普通攻击不再向后退，掉落硬币概率15%、每次4金币；每持有100金币，物理和魔法攻击力+1%；硬币爆炸可以触发暴击特效",
            "普通攻击不再向后退，掉落硬币概率20%、每次6金币；每持有80金币，物理和魔法攻击力+1%；硬币爆炸可以触发暴击特效",
            "普通攻击不再向后退，掉落硬币概率25%、每次8金币；每持有60金币，物理和魔法攻击力+1%；硬币爆炸可以触发暴击特效",
        };

        private static int _tier = -1;            // -1：手上不是盗贼
        /// <summary>
        /// _owner and _values are passed by ref to ItemCopies.KeepBonus, which keeps them between
        /// calls.
        /// </summary>
        private static Character _player, _owner;
        private static float _next;
        private static Stat.Values _values;       // 按持有金币算的 +物理/魔法攻击力
        private static bool _patched;
        private static readonly HashSet<string> NoteKeys = new HashSet<string>();

        internal static void Install(Harmony harmony)
        {
            var run = AccessTools.Method(typeof(Move), "Run", new[] { typeof(Character) });
            if (run != null)
            {
                harmony.Patch(run, prefix: new HarmonyMethod(typeof(ThiefPatch), nameof(BeforeMove)));
                _patched = true;
            }
            Ticker.Register(Tick);
            Probe.Append("thief: 已启动 ✓（普攻不后退；硬币爆炸可暴击；掉币 15%/20%/25% × 4/6/8 金币；每 100/80/60 金币 +1% 物理/魔法攻击力）"
                + (_patched ? "" : " ⚠ Move.Run 不在，后退照旧"));
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                if (Time.time < _next) return;
                _next = Time.time + TickInterval;
                Character pl = ItemCopies.CurrentPlayer();
                // On a player change the handlers move to the new player, and the old bonus is
                // dropped while _player still points at the old character.
                if (pl != _player)
                {
                    if (_player != null) { _player.onGiveDamage.Remove(OnGiveDamage); _player.onGaveDamage -= OnGaveDamage; SetBonus(0); }
                    _player = pl;
                    if (pl != null) { pl.onGiveDamage.Add(0, OnGiveDamage); pl.onGaveDamage += OnGaveDamage; }
                }
                Weapon w = pl != null && pl.playerComponents != null ? pl.playerComponents.inventory.weapon.current : null;
                // Any non-Thief weapon, or none, gives tier -1, which zeroes the bonus and stops
                // here.
                _tier = w != null && (w.name ?? "").IndexOf(SkullName, StringComparison.OrdinalIgnoreCase) >= 0 ? Tier(w.rarity) : -1;
                if (_tier < 0) { SetBonus(0); return; }
                ItemTextPatch.AppendNoteOnce(NoteKeys, "weapon", w.name, Notes[_tier]);
                // Integer division floors the gold: 250 gold at tier 2 (80 per percent) gives 3,
                // so +3%; tier 0 always gets 0.
                SetBonus(_tier > 0 ? GameData.Currency.gold.balance / GoldPerPercent[_tier] : 0);
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] thief tick failed: " + e); }
        }

        /// <summary>
        /// Anything below Rare, including Common, falls to tier 0.
        /// </summary>
        private static int Tier(Rarity r) => r == Rarity.Legendary ? 3 : r == Rarity.Epic ? 2 : r == Rarity.Rare ? 1 : 0;

        // 每 N 金币 +1%：一条 PercentPoint，值随金币改
        private static void SetBonus(int percent)
        {
            try
            {
                // The percent is stored as a fraction: 3 becomes 0.03 on both physical and magic
                // attack.
                double v = percent * 0.01;
                // The enable flag is true only when percent is positive and the player has stats;
                // the log line is written only when KeepBonus returns true.
                if (ItemCopies.KeepBonus(ref _values, ref _owner, _player, percent > 0 && _player != null && _player.stat != null, null,
                        new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.PhysicalAttackDamage, v),
                        new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage, v)))
                    Probe.Append("thief: 持有 " + GameData.Currency.gold.balance + " 金币 ⇒ 物理/魔法攻击力 +" + percent + "%");
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] thief bonus failed: " + e); }
        }

        // 硬币爆炸可以暴击
        private static bool OnGiveDamage(ITarget target, ref Damage damage)
        {
            try
            {
                // Damage that can already crit is left as it is, and so is all damage while no
                // Thief weapon is held.
                if (_tier < 0 || damage.canCritical) return false;
                var proj = damage.attacker.projectile;
                // A coin hit is recognised by the damage key or by the name of the attacking
                // projectile.
                bool coin = (damage.key ?? "").IndexOf("Coin", StringComparison.OrdinalIgnoreCase) >= 0
                    || (proj != null && proj.name.IndexOf("Coin", StringComparison.OrdinalIgnoreCase) >= 0);
                if (coin) damage.canCritical = true;
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] thief coin crit failed: " + e); }
            // Returns false on every path; the handler changes the damage only through the ref
            // parameter.
            return false;
        }

        // 普攻命中敌人：按档位概率掉金币
        private static void OnGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
        {
            try
            {
                // Only Basic-motion hits from tier 1 up count, and hits on the player are ignored.
                if (_tier < 1 || gaveDamage.motionType != Damage.MotionType.Basic) return;
                if (target == null || target.character == null || target.character == _player) return;
                // Random.value is drawn from [0, 1], so at tier 2 only draws below 0.2 earn the 6
                // gold.
                if (UnityEngine.Random.value >= CoinChance[_tier]) return;
                GameData.Currency.gold.Earn(CoinGold[_tier]);
                Probe.Append("thief: 普攻掉落硬币 +" + CoinGold[_tier] + " 金币（当前 " + GameData.Currency.gold.balance + "）");
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] thief coin drop failed: " + e); }
        }

        // 普攻里背离朝向的位移跳过，朝前的照常
        private static bool BeforeMove(Move __instance, Character owner)
        {
            try
            {
                // true lets Run proceed; every case other than a backward move in the player's
                // basic attack returns true.
                if (_tier < 0 || owner == null || owner != _player || __instance == null || __instance._force == null) return true;
                var action = __instance.GetComponentInParent<Characters.Actions.Action>(true);
                if (action == null || action.type != Characters.Actions.Action.Type.BasicAttack) return true;
                // The force is sampled at time 0 and the sign of its x is compared with facing.
                // Facing right, x = -3 counts as away and the move is skipped. The 0.0001 margin
                // leaves near-zero forces alone.
                float x = __instance._force.Evaluate(owner, 0f).x;
                bool away = owner.lookingDirection == Character.LookingDirection.Right ? x < -0.0001f : x > 0.0001f;
                return !away;
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] thief move failed: " + e); return true; }
        }

        internal static void SelfCheck()
        {
            try
            {
                // Fails when either the Move.Run patch or the gold currency object is missing.
                bool gold = GameData.Currency.gold != null;
                Probe.Append("self-check thief: Move.Run=" + (_patched ? "ok" : "MISSING") + " Currency.gold=" + (gold ? "ok" : "MISSING")
                    + " -> " + (_patched && gold ? "PASS" : "FAIL"));
            }
            catch (Exception e) { Probe.Append("self-check thief failed: " + e.Message); }
        }
    }
}
