/*
 * Retunes the Samurai-family weapon through three Harmony prefixes and a ticker that runs every
 * quarter second. Tick finds the held weapon by name. On each weapon change it restores saved mark
 * caps, clears the caches and rescans the new weapon for its mark infos and spin actions. The
 * prefixes read those caches: BeforeAddStack scales stacks landed on other characters,
 * BeforeClearStack turns consumed Ilseom stacks into gauge energy, and BeforeMove skips movement
 * inside cached spin actions. For the true variant the ticker also rewrites mark caps and damage
 * tables on every tick, and all of this shared state lives in static fields for one player and one
 * weapon at a time.
 */
using System;
using System.Collections.Generic;
using Characters;
using Characters.Abilities;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Characters.Marks;
using Characters.Operations.Customs;
using Characters.Operations.Movement;
using HarmonyLib;
using UnityEngine;
using Action = Characters.Actions.Action;

namespace StrongerItems
{
    /// <summary>
    /// 武士 / 真·武士（武器名含 Samurai / Samurai2）的数值改动；旁注由 SamuraiNotesPatch 写。
    ///   两档：武士标记（一闪 _mark、ModifyDamageByMarkCount._mark）每次施加的层数 × (攻击速度 + 技能冷却速度)；
    ///         回旋斩技能（key 或动作名含 Spin）不再位移、释放时可以移动，攻击判定 ×2（真·武士 ×3）。
    ///   真·武士：标记上限 = 原上限 × 物理攻击力（最多 99）；超出 9 层的每层使伤害倍率
    ///         一闪 +0.1、ModifyDamageByMarkCount +0.05（把 _damagePercents 按层数补长）；
    ///         一闪标记被消耗（ClearStack）时每层回复 5 能量，达到 9 层及以上时重置该技能冷却。
    /// 「满月一闪不再回复能量」：替身里没有能认出满月一闪回能的成员，未实现。
    /// </summary>
    internal static class SamuraiPatch
    {
        /// <summary>
        /// MaxCap bounds both the raised mark cap and the length of extended damage tables (MaxCap
        /// + 1 entries, indexed by stack count). BaseCap limits which tables Extend will lengthen
        /// (at most BaseCap + 1 entries) and is the stack count at which a consume resets cooldown.
        /// </summary>
        private const int MaxCap = 99, BaseCap = 9;
        /// <summary>
        /// Tick does its work at most once per 0.25 s of game time; EnergyPerMark is paid per whole
        /// consumed stack.
        /// </summary>
        private const float EnergyPerMark = 5f, TickInterval = 0.25f;
        private const float IlseomStep = 0.1f, MarkModStep = 0.05f;

        private static Character _player;
        private static Weapon _weapon;                 // 当前是武士系时才有值
        private static bool _true;                     // 真·武士
        /// <summary>
        /// The Time.time before which Tick returns early.
        /// </summary>
        private static float _next;
        private static bool _patched;
        /// <summary>
        /// Maps each Ilseom mark to the Action that owns its attack, so a consume can reset that
        /// action's cooldown; ModMarks holds the marks used by ModifyDamageByMarkCount abilities.
        /// </summary>
        private static readonly Dictionary<MarkInfo, Action> IlseomMarks = new Dictionary<MarkInfo, Action>();
        private static readonly HashSet<MarkInfo> ModMarks = new HashSet<MarkInfo>();
        /// <summary>
        /// Keeps each mark's maxStack as first seen, so cap rewrites always start from the
        /// unmodified value and RestoreCaps can put it back.
        /// </summary>
        private static readonly Dictionary<MarkInfo, float> OrigCap = new Dictionary<MarkInfo, float>();
        private static readonly HashSet<Action> SpinActions = new HashSet<Action>();
        /// <summary>
        /// Never cleared, so a collider transform that was already enlarged is not multiplied again
        /// when the weapon is swapped out and back in.
        /// </summary>
        private static readonly HashSet<Transform> Scaled = new HashSet<Transform>();

        internal static void Install(Harmony harmony)
        {
            // Each target is looked up separately; a missing method skips only that patch and
            // leaves _patched false.
            var add = AccessTools.Method(typeof(Mark), "AddStack");
            var clear = AccessTools.Method(typeof(Mark), "ClearStack");
            var move = AccessTools.Method(typeof(Move), "Run", new[] { typeof(Character) });
            if (add != null) harmony.Patch(add, prefix: new HarmonyMethod(typeof(SamuraiPatch), nameof(BeforeAddStack)));
            if (clear != null) harmony.Patch(clear, prefix: new HarmonyMethod(typeof(SamuraiPatch), nameof(BeforeClearStack)));
            if (move != null) harmony.Patch(move, prefix: new HarmonyMethod(typeof(SamuraiPatch), nameof(BeforeMove)));
            _patched = add != null && clear != null && move != null;
            Ticker.Register(Tick);
            Probe.Append("samurai: 已启动 ✓（标记 × 攻速+技能冷却速度；真·武士上限随物攻至 99、超 9 层加倍率、消耗回能/重置冷却；回旋斩不位移、范围 ×2/×3）"
                + (_patched ? "" : " ⚠ Mark.AddStack/ClearStack/Move.Run 不全"));
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                // Throttle: the rest of Tick runs once per TickInterval.
                if (Time.time < _next) return;
                _next = Time.time + TickInterval;
                _player = ItemCopies.CurrentPlayer();
                Weapon w = _player != null && _player.playerComponents != null ? _player.playerComponents.inventory.weapon.current : null;
                // No player, no inventory, or a weapon without Samurai in its name all count as no
                // weapon (null).
                if (w == null || (w.name ?? "").IndexOf("Samurai", StringComparison.OrdinalIgnoreCase) < 0) w = null;
                // On a weapon change the old caps are restored before the caches are cleared,
                // because RestoreCaps needs OrigCap's entries; only then is the new weapon
                // scanned.
                if (w != _weapon)
                {
                    RestoreCaps();
                    IlseomMarks.Clear(); ModMarks.Clear(); SpinActions.Clear();
                    _weapon = w;
                    // The true variant is told apart by the longer Samurai2 substring, which also
                    // passes the plain Samurai check above.
                    _true = w != null && w.name.IndexOf("Samurai2", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (w != null) Scan(w);
                }
                if (_weapon == null) return;
                // 真·武士：标记上限随物理攻击力，补长伤害表
                if (!_true) return;
                // Example: an original cap of 9 with physical attack 2.5 gives floor(22.5) = 22.
                // With 0.5 it gives 4, and Math.Max keeps 9, so the cap never drops below the
                // original. From a factor of 11 upward it stays at 99.
                double phys = _player.stat.GetFinal(Stat.Kind.PhysicalAttackDamage);
                foreach (var kv in OrigCap)
                    kv.Key.maxStack = Math.Min(MaxCap, Math.Max(kv.Value, (float)Math.Floor(kv.Value * phys)));
                // Extend returns tables longer than BaseCap + 1 unchanged, so rerunning this every
                // tick lengthens each table only once.
                foreach (var op in _weapon.GetComponentsInChildren<Samurai2IlseomInstantAttack>(true)) op._damagePercents = Extend(op._damagePercents, IlseomStep);
                foreach (var a in MarkMods()) a._damagePercents = Extend(a._damagePercents, MarkModStep);
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] samurai tick failed: " + e); }
        }

        private static IEnumerable<ModifyDamageByMarkCount> MarkMods()
        {
            // The null check on ability is part of the loop condition, so a player without an
            // ability list yields nothing.
            for (int i = 0; _player.ability != null && i < _player.ability.Count; i++)
                if (_player.ability[i] != null && _player.ability[i].ability is ModifyDamageByMarkCount m) yield return m;
        }

        // 找标记、回旋斩技能，并把回旋斩改成可移动、判定放大
        private static void Scan(Weapon w)
        {
            // Searches inactive children too; each mark's cap is remembered before Tick ever
            // changes it.
            foreach (var op in w.GetComponentsInChildren<Samurai2IlseomInstantAttack>(true))
                if (op._mark != null) { IlseomMarks[op._mark] = op.GetComponentInParent<Action>(true); Remember(op._mark); }
            foreach (var m in MarkMods())
                if (m._mark != null) { ModMarks.Add(m._mark); Remember(m._mark); }
            // Spin skills are matched by skill key or action name. Each one has its motions
            // unblocked and every collider under the action scaled by 2, or by 3 for the true
            // variant.
            float range = _true ? 3f : 2f;
            foreach (SkillInfo si in w.GetComponentsInChildren<SkillInfo>(true))
            {
                Action act = si.action;
                bool spin = (si.key ?? "").IndexOf("Spin", StringComparison.OrdinalIgnoreCase) >= 0
                    || (act != null && act.name.IndexOf("Spin", StringComparison.OrdinalIgnoreCase) >= 0);
                if (!spin || act == null) continue;
                SpinActions.Add(act);
                foreach (var m in act.motions) if (m != null) m._blockMovement = false;
                foreach (var col in act.GetComponentsInChildren<Collider2D>(true))
                    if (Scaled.Add(col.transform)) col.transform.localScale = col.transform.localScale * range;
                Probe.Append("samurai: 回旋斩 '" + si.key + "' ⇒ 取消位移、释放时可移动、判定 ×" + range);
            }
        }

        /// <summary>
        /// Only the first value seen is kept, so a cap already raised by Tick is never recorded as
        /// the original.
        /// </summary>
        private static void Remember(MarkInfo info) { if (!OrigCap.ContainsKey(info)) OrigCap[info] = info.maxStack; }

        private static void RestoreCaps()
        {
            // Null keys are skipped, then the map is emptied so the next weapon starts fresh.
            foreach (var kv in OrigCap) if (kv.Key != null) kv.Key.maxStack = kv.Value;
            OrigCap.Clear();
        }

        // 超出 9 层的部分：每层在最后一格的基础上加 step
        private static float[] Extend(float[] arr, float step)
        {
            // Null, empty and already-long tables pass through unchanged.
            if (arr == null || arr.Length == 0 || arr.Length > BaseCap + 1) return arr;
            var longer = new float[MaxCap + 1];
            int last = arr.Length - 1;
            // Entries past the original keep rising linearly from the last one: a 10-entry table
            // (indices 0–9) with step 0.1 gives index 12 the value arr[9] + 0.3.
            for (int i = 0; i <= MaxCap; i++) longer[i] = i <= last ? arr[i] : arr[last] + step * (i - last);
            return longer;
        }

        // 施加武士标记：层数 × (攻击速度 + 技能冷却速度)，不超过上限
        private static void BeforeAddStack(Mark __instance, MarkInfo __0, ref float __1)
        {
            try
            {
                // Only positive amounts, while a Samurai weapon is held, are scaled; marks borne
                // by the player themself are left alone.
                if (_weapon == null || __0 == null || __1 <= 0f || __instance == null || __instance.owner == _player) return;
                if (!IlseomMarks.ContainsKey(__0) && !ModMarks.Contains(__0)) return;
                // Example: if the two final stats sum to 2.2, one stack becomes 2.2. With cap 9
                // and 8 stacks already held, room is 1 and the result is 1. A non-positive sum
                // falls back to ×1.
                double sum = _player.stat.GetFinal(Stat.Kind.AttackSpeed) + _player.stat.GetFinal(Stat.Kind.SkillCooldownSpeed);
                float room = Math.Max(0f, __0.maxStack - __instance.GetStack(__0));
                __1 = Math.Min(room, __1 * (float)(sum > 0 ? sum : 1.0));
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] samurai mark failed: " + e); }
        }

        // 真·武士一闪标记被消耗：每层 +5 能量；9 层及以上重置该技能冷却
        private static void BeforeClearStack(Mark __instance, MarkInfo __0)
        {
            try
            {
                // As a prefix this runs before the stacks are cleared, which is what lets GetStack
                // still see them.
                if (!_true || _weapon == null || __0 == null || __instance == null || !IlseomMarks.TryGetValue(__0, out Action act)) return;
                float s = __instance.GetStack(__0);
                if (s <= 0f) return;
                // Fractional stacks are floored: 12.6 stacks give 60 energy when the gauge is a
                // ValueGauge. Being at least 9, they also zero the owning action's remaining
                // cooldown.
                if (_weapon.gauge is ValueGauge g) g.Add(EnergyPerMark * (float)Math.Floor(s));
                if (s >= BaseCap && act != null && act.cooldown != null && act.cooldown.time != null) act.cooldown.time.remainTime = 0f;
                Probe.Append("samurai: 消耗 " + (int)s + " 层印记 ⇒ +" + (EnergyPerMark * (int)s) + " 能量" + (s >= BaseCap ? "，冷却重置" : ""));
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] samurai consume failed: " + e); }
        }

        // 回旋斩里的位移跳过
        private static bool BeforeMove(Move __instance, Character owner)
        {
            try
            {
                // Returning true lets Move.Run proceed; false, returned only for a move inside a
                // cached spin action run by the current player, skips it.
                if (_weapon == null || owner == null || owner != _player || __instance == null || SpinActions.Count == 0) return true;
                return !SpinActions.Contains(__instance.GetComponentInParent<Action>(true));
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] samurai move failed: " + e); return true; }
        }

        internal static void SelfCheck()
        {
            try
            {
                // Passes only if all three patches attached and both damage-table fields exist by
                // name.
                bool types = AccessTools.Field(typeof(Samurai2IlseomInstantAttack), "_damagePercents") != null
                    && AccessTools.Field(typeof(ModifyDamageByMarkCount), "_damagePercents") != null;
                Probe.Append("self-check samurai: Mark.AddStack/ClearStack/Move.Run=" + (_patched ? "ok" : "MISSING") + " 一闪/标记伤害表=" + (types ? "ok" : "MISSING")
                    + " -> " + (_patched && types ? "PASS" : "FAIL"));
            }
            catch (Exception e) { Probe.Append("self-check samurai failed: " + e.Message); }
        }
    }
}
