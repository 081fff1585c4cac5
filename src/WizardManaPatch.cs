/*
 * Tunes the Wizard-named weapon by rarity through a ticker that runs every quarter second, a
 * damage handler on the current player and a postfix on CharacterStatus.Apply. Tick rebinds the
 * handler, derives the tier and the weapon's ValueGauge, raises the gauge maximum and expires the
 * burn buff. The handler tops up mana on basic hits, and the postfix adds a stack of magic
 * amplification each time the player burns another character. The stack count, its expiry time and
 * the stat values are shared static state, reset through ClearBuff when the player changes, the
 * tier drops or the timer runs out.
 */
using System;
using System.Collections.Generic;
using Characters;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 巫师头骨（武器名含 Wizard），按稀有度三档（稀有 / 史诗 / 传说，最高档给传说）：
    ///   普攻命中敌人额外回复的魔力 2 → 4 / 6 / 8（原版的 2 点照给，这里补差额）；
    ///   史诗、传说：魔力上限 150 → 200 / 250；对敌人施加火伤时魔法攻击增幅 +2% / +4%，
    ///   持续 10 秒，最多 3 层、每个放火刻印上限 +1 层，层间加算，再次施加刷新时间。
    /// 旁注写到 weapon/&lt;武器名&gt;/desc。
    /// </summary>
    internal static class WizardManaPatch
    {
        private const string SkullName = "Wizard";
        private const float VanillaMana = 2f, BuffDuration = 10f, TickInterval = 0.25f;
        private const int BaseStacks = 3;
        /// <summary>
        /// Indexed by tier 0–2 (Rare, Epic, Legendary); tier 0 has 150 max mana and no
        /// amplification, so it only gains extra mana.
        /// </summary>
        private static readonly float[] Mana = { 4f, 6f, 8f };
        private static readonly float[] MaxMana = { 150f, 200f, 250f };
        private static readonly double[] AmpPerStack = { 0.0, 0.02, 0.04 };
        private static readonly string[] Notes =
        {
            "对敌人普通攻击额外回复的魔力从 2 提高到 4",
            "对敌人普通攻击额外回复的魔力从 2 提高到 6；魔力上限从 150 提高到 200；对敌人施加火伤时获得 2% 魔法攻击增幅，持续 10 秒，最多叠 3 层，每多一个放火刻印上限加一层，层间加算",
            "对敌人普通攻击额外回复的魔力从 2 提高到 8；魔力上限从 150 提高到 250；对敌人施加火伤时获得 4% 魔法攻击增幅，持续 10 秒，最多叠 3 层，每多一个放火刻印上限加一层，层间加算",
        };

        private static int _tier = -1;            // -1：手上不是巫师
        private static Character _player, _owner;
        private static ValueGauge _gauge;
        /// <summary>
        /// _stacks counts burn stacks; _until is the Time.time after which Tick drops them.
        /// </summary>
        private static int _stacks;
        private static float _until, _next;
        private static Stat.Values _values;       // 自己的一条魔法增幅，值随层数改
        private static bool _patched;
        private static readonly HashSet<string> NoteKeys = new HashSet<string>();

        internal static void Install(Harmony harmony)
        {
            var apply = AccessTools.Method(typeof(CharacterStatus), "Apply", new[] { typeof(Character), typeof(CharacterStatus.ApplyInfo) });
            if (apply != null)
            {
                harmony.Patch(apply, postfix: new HarmonyMethod(typeof(WizardManaPatch), nameof(AfterApply)));
                _patched = true;
            }
            Ticker.Register(Tick);
            Probe.Append("wizard mana: 已启动 ✓（普攻回魔 2 -> 4/6/8；魔力上限 200/250；施加火伤叠魔法增幅 2%/4% 10 秒）"
                + (_patched ? "" : " ⚠ CharacterStatus.Apply 不在，火伤叠层不生效"));
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                if (Time.time < _next) return;
                _next = Time.time + TickInterval;
                Character pl = ItemCopies.CurrentPlayer();
                if (pl != _player)
                {
                    // The old player's buff is cleared before _player is replaced, so it is taken
                    // off the right character.
                    if (_player != null) { _player.onGaveDamage -= OnGaveDamage; ClearBuff(); }
                    _player = pl;
                    if (pl != null) pl.onGaveDamage += OnGaveDamage;
                }
                Weapon w = pl != null && pl.playerComponents != null ? pl.playerComponents.inventory.weapon.current : null;
                _tier = w != null && (w.name ?? "").IndexOf(SkullName, StringComparison.OrdinalIgnoreCase) >= 0 ? Tier(w.rarity) : -1;
                // The gauge is reread every tick and is null when the weapon has no ValueGauge,
                // which turns off the mana top-up.
                _gauge = _tier >= 0 ? w.gauge as ValueGauge : null;
                if (_tier < 0) { ClearBuff(); return; }
                ItemTextPatch.AppendNoteOnce(NoteKeys, "weapon", w.name, Notes[_tier]);
                // 只往上抬，同一把武器抬一次后不再改
                if (_gauge != null && _gauge.maxValue < MaxMana[_tier]) _gauge.maxValue = MaxMana[_tier];
                // Expiry is checked at tick granularity, so a buff can outlast its 10 seconds by
                // up to 0.25 s. A tier with zero amplification per stack, such as after a swap to
                // a Rare Wizard, also clears it.
                if (_stacks > 0 && (Time.time > _until || AmpPerStack[_tier] <= 0)) ClearBuff();
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] wizard mana tick failed: " + e); }
        }

        // 普攻命中敌人：在原版 2 点之外补到 4/6/8
        private static void OnGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
        {
            try
            {
                if (_tier < 0 || _gauge == null || gaveDamage.motionType != Damage.MotionType.Basic) return;
                if (target == null || target.character == null || target.character == _player) return;
                // Adds only the amount above the 2 already given: tier 1 adds 6 - 2 = 4.
                _gauge.Add(Mana[_tier] - VanillaMana);
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] wizard mana gain failed: " + e); }
        }

        // 玩家对敌人施加火伤 ⇒ 叠一层（上限 3 + 放火刻印数），刷新 10 秒
        private static void AfterApply(CharacterStatus __instance, Character __0, CharacterStatus.ApplyInfo __1, bool __result)
        {
            try
            {
                // __0 is the character passed to Apply and must be the player; the call must have
                // succeeded, the status must be Burn, and the tier must be 1 or higher.
                if (!__result || _tier < 1 || __0 == null || __0 != _player || __1 == null || __1.kind != CharacterStatus.Kind.Burn) return;
                // Burns on the player themself do not add stacks.
                if (__instance == null || __instance._character == _player) return;
                // Example: with 2 Arson inscriptions the cap is 5. Stacking past it holds at 5 but
                // still refreshes the timer.
                int cap = BaseStacks + ItemDataTweaksPatch.InscriptionCount(_player, Inscription.Key.Arson);
                _stacks = Math.Min(cap, _stacks + 1);
                _until = Time.time + BuffDuration;
                // At tier 2 with 4 stacks the Percent value is 1 + 0.04 × 4 = 1.16.
                double mult = 1.0 + AmpPerStack[_tier] * _stacks;
                ItemCopies.KeepBonus(ref _values, ref _owner, _player, true, null, new Stat.Value(Stat.Category.Percent, Stat.Kind.MagicAttackDamage, mult));
                Probe.Append("wizard mana: 施加火伤 ⇒ 魔法增幅 " + _stacks + "/" + cap + " 层（×" + mult.ToString("0.###") + "，10 秒）");
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] wizard mana burn failed: " + e); }
        }

        // 三条旁注依次给稀有、史诗、传说
        private static int Tier(Rarity r) => r == Rarity.Legendary ? 2 : r == Rarity.Epic ? 1 : r == Rarity.Rare ? 0 : -1;

        /// <summary>
        /// Resets the count and calls KeepBonus with the enable flag false for the current player.
        /// </summary>
        private static void ClearBuff()
        {
            _stacks = 0;
            ItemCopies.KeepBonus(ref _values, ref _owner, _player, false, null);
        }

        internal static void SelfCheck()
        {
            try
            {
                // Passes only when the Apply postfix attached and ValueGauge.Add(float) exists;
                // the Arson key's number is printed for reference.
                bool gauge = AccessTools.Method(typeof(ValueGauge), "Add", new[] { typeof(float) }) != null;
                bool ok = _patched && gauge;
                Probe.Append("self-check wizard mana: CharacterStatus.Apply=" + (_patched ? "ok" : "MISSING") + " ValueGauge.Add=" + (gauge ? "ok" : "MISSING")
                    + " Key.Arson=" + (int)Inscription.Key.Arson + " -> " + (ok ? "PASS" : "FAIL"));
            }
            catch (Exception e) { Probe.Append("self-check wizard mana failed: " + e.Message); }
        }
    }
}
