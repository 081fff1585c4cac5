/*
 * Grants extra stat bonuses, extra basic-attack hits and Abyss-specific damage rules while the
 * player wields the Great Warlock or Abyss Monarch weapon. Install registers Tick with the ticker.
 * Tick finds the player, applies the Harmony patch classes and damage subscriptions once, and
 * every 0.25s re-reads the speed stats to attach or detach the casting bonus and set the extra-hit
 * chance. The shared static flags _isAbyss, _charging and _extraChance carry that state to the
 * damage handlers and to the Harmony prefixes. BeforeDoMotion sets and clears _charging, and the
 * Run prefixes read it to suppress charge-time operations.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Characters.Abilities;
using Characters.Actions;
using Characters.Operations;
using Characters.Operations.Attack;
using Characters.Operations.Decorator;
using Characters.Operations.Fx;
using Characters;
using Characters.Gear.Weapons;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// Weapon-conditional upgrades for the Great Warlock / Abyss Monarch weapons.
    ///
    /// Two upgrades are chosen by which speed stat leads:
    ///
    ///   Casting-favoured upgrade (A):
    ///     * SkillCooldownSpeed &gt;= 2.0 AND &gt;= effective attack speed
    ///       -> charging speed +300% on Great Warlock, +500% on Abyss Monarch;
    ///          Abyss Monarch also gets Skill Attack Damage +30%.
    ///   Basic-attack upgrade (B):
    ///     * effective attack speed &gt;= 1.6 AND &gt;= SkillCooldownSpeed
    ///       -> every basic hit has a 30% (Great Warlock) or 60% (Abyss Monarch)
    ///          chance to trigger one extra attack with the same damage.
    ///
    /// Effective attack speed is the larger of attack speed × basic attack
    /// speed and attack speed × skill attack speed.
    ///
    ///   Abyss Monarch extras:
    ///     * while charging, AbyssOrb, AbyssLaser, AbyssMeteor, AbyssSpike,
    ///       SpawnEffect, Repeater2 and SweepAttack runs are skipped; the
    ///       charging state ends on the charged / finish / early-finish /
    ///       anticipation motions, or after 5s at the latest.
    ///     * Abyss.Instance.Hit is skipped.
    ///     * basic hits attach Abyss to the target; skill damage against a
    ///       target carrying Abyss is multiplied by 1.3.
    ///
    /// An exact tie of both stats satisfies both conditions; then both apply.
    /// </summary>
    internal static class WarlockAbyssPatch
    {
        /// <summary>
        /// Matched case-insensitively anywhere in the weapon's object name or display name, so a
        /// name that only contains the key still counts.
        /// </summary>
        private const string GreatWarlockKey = "GreatWarlock";
        private const string AbyssMonarchKey = "AbyssMonarch";
        /// <summary>
        /// Matched ordinally against the same name-plus-display-name string, so the weapon is found
        /// whichever of the two forms its name uses.
        /// </summary>
        private const string GreatWarlockCn = "大魔导师";     // displayName
        private const string AbyssMonarchCn = "深渊君主";     // displayName

        /// <summary>
        /// The player whose stats and damage events are hooked, fetched lazily in Tick and cleared
        /// by ResetRun.
        /// </summary>
        private static Character _player;
        /// <summary>
        /// Instance id of the last seen player; a mismatch in Tick clears all per-player state.
        /// </summary>
        private static int _playerId;
        private static bool _isGreat;
        private static bool _isAbyss;
        private static int _lastSkull;
        /// <summary>
        /// Stat block currently attached to the player for upgrade A; non-null only while attached,
        /// and DetachValues removes it.
        /// </summary>
        private static Stat.Values _values;
        private static int _valuesKind = -1; // -1 none, 0 upgrade A not met, 1 upgrade A attached
        private static bool _patched;
        private static bool _subscribed;
        /// <summary>
        /// True between the charging motion and an ending motion of a ChargeAction on Abyss
        /// Monarch; the SpawnEffect, Repeater2 and SweepAttack prefixes read it to skip their runs.
        /// </summary>
        private static bool _charging;
        private static float _chargeUntil;

        /// <summary>
        /// Set while an extra basic attack is being dealt, so a hit produced by that attack cannot
        /// roll for another extra hit.
        /// </summary>
        private static bool _inExtra;
        /// <summary>
        /// Per-hit probability of an extra attack, compared against UnityEngine.Random.value in
        /// [0,1); 0 disables the roll.
        /// </summary>
        private static float _extraChance;
        /// <summary>
        /// Next Time.time at which Tick evaluates stats; it makes that evaluation run at most four
        /// times a second.
        /// </summary>
        private static float _nextTick;
        private static float _nextCondLog;
        private static int _logs;
        private static int _skipLogs;
        private static int _abyssHitLogs;
        private static int _abyssDmgLogs;
        /// <summary>
        /// Cached Abyss ability found on the player; cleared on player change and in ResetRun,
        /// because it belongs to a specific player's components.
        /// </summary>
        private static Abyss _abyssAsset;
        /// <summary>
        /// Instance ids of charging motions already logged by DumpChargingOps, which stops logging
        /// after eight of them.
        /// </summary>
        private static readonly HashSet<int> _dumpedMotions = new HashSet<int>();

        /// <summary>
        /// Stored by Install and used later by EnsurePatched, because patching is delayed until a
        /// player exists.
        /// </summary>
        private static HarmonyLib.Harmony _harmony;

        /// <summary>
        /// Only registers the heartbeat; no patch is applied here, since EnsurePatched runs from
        /// Tick once a player is found.
        /// </summary>
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            _harmony = harmony;
            Ticker.Register(Tick);
            Probe.Append("warlock/abyss: 已注册心跳（等待玩家后挂补丁）");
        }

        /// <summary>
        /// Exceptions are caught and logged, so a failing tick does not stop later ticks.
        /// </summary>
        private static void Tick(float deltaTime)
        {
            try
            {
                // _player is re-fetched only after it becomes null, for example after ResetRun.
                if (_player == null)
                {
                    _player = ItemCopies.CurrentPlayer();
                    if (_player == null) return;
                }
                // A new instance id resets upgrade state, subscriptions, cached asset and log
                // count; after ResetRun zeroes _playerId, any player found next counts as new.
                int id = _player.GetInstanceID();
                if (id != _playerId)
                {
                    _playerId = id;
                    DetachValues();
                    Unsubscribe();
                    _abyssAsset = null;
                    _charging = false;
                    _inExtra = false;
                    _extraChance = 0f;
                    _lastSkull = 0;
                    _logs = 0;
                }

                // Patch and subscription checks run every frame before the 0.25s throttle, so
                // hooks are in place as soon as a player exists.
                EnsurePatched();
                EnsureSubscribed();
                // Charge state is timed out every frame rather than every 0.25s, so the prefixes
                // never see it for more than about 5s after the last charging motion.
                if (_charging && Time.time > _chargeUntil)
                    _charging = false; // safety valve — the regular end comes from the charge action's motions

                if (Time.time < _nextTick)
                    return;
                _nextTick = Time.time + 0.25f;

                // Any missing link in the player-to-weapon chain yields null, and the tick then
                // stops here.
                Weapon w = _player.playerComponents != null
                    && _player.playerComponents.inventory != null
                    && _player.playerComponents.inventory.weapon != null
                    ? _player.playerComponents.inventory.weapon.current
                    : null;
                if (w == null)
                    return;

                // Both names are joined with '|' so one search covers either form.
                string key = w.name + "|" + w.displayName;
                _isGreat = key.IndexOf(GreatWarlockKey, StringComparison.OrdinalIgnoreCase) >= 0
                    || key.IndexOf(GreatWarlockCn, StringComparison.Ordinal) >= 0;
                _isAbyss = key.IndexOf(AbyssMonarchKey, StringComparison.OrdinalIgnoreCase) >= 0
                    || key.IndexOf(AbyssMonarchCn, StringComparison.Ordinal) >= 0;
                // On any other weapon the upgrade A stats are removed and the extra-hit chance
                // drops to 0.
                if (!_isGreat && !_isAbyss)
                {
                    DetachValues();
                    _extraChance = 0f;
                    _lastSkull = 0;
                    return;
                }

                // Records which weapon is held. Switching between the two weapons detaches the old
                // stat block, which sets _valuesKind to -1 so the kind check below rebuilds it
                // with the new weapon's numbers.
                int skull = _isAbyss ? 2 : 1;
                if (skull != _lastSkull)
                {
                    _lastSkull = skull;
                    DetachValues();
                }

                // Example: cd 2.2, ak 1.2, basic 1.5, skill 1.1 gives combined 1.8 and ak*skill
                // 1.32, so effectiveAtk 1.8. Then A is true (2.2 >= 2.0 and >= 1.8) and B is false
                // (1.8 < 2.2).
                double cd = _player.stat.GetFinal(Stat.Kind.SkillCooldownSpeed);
                double ak = _player.stat.GetFinal(Stat.Kind.AttackSpeed);
                double skSpd = _player.stat.GetFinal(Stat.Kind.SkillAttackSpeed);
                double bsSpd = _player.stat.GetFinal(Stat.Kind.BasicAttackSpeed);
                double combined = ak * bsSpd;           // basic-attack speed a physical hit actually gets
                double effectiveAtk = Math.Max(combined, ak * skSpd); // the warlock's fastest attack-speed family
                bool upgradeA = cd >= 2.0 && cd >= effectiveAtk;                       // casting-favoured
                bool upgradeB = effectiveAtk >= 1.6 && effectiveAtk >= cd;             // basic-attack-favoured

                // B true on Great Warlock gives 0.30, on Abyss Monarch 0.60, otherwise 0, so
                // losing the condition stops extra hits on the next evaluation.
                _extraChance = upgradeB ? (_isAbyss ? 0.60f : 0.30f) : 0f;
                // The condition summary is logged at most once every 5s.
                if (Time.time >= _nextCondLog)
                {
                    _nextCondLog = Time.time + 5f;
                    Probe.Append("warlock/abyss: 当前 技能冷却速度=" + cd.ToString("0.###")
                        + "，攻速=" + ak.ToString("0.###") + "×技能=" + skSpd.ToString("0.###") + "×普攻=" + bsSpd.ToString("0.###")
                        + " ⇒ 有效攻速=" + effectiveAtk.ToString("0.###")
                        + "（A 需要 冷却>=2.0 且 >=有效攻速；B 需要 有效攻速>=1.6 且 >=冷却）⇒ A=" + (upgradeA ? "✓" : "✗")
                        + " B=" + (upgradeB ? "✓" : "✗"));
                }

                // kind: 1 = casting upgrade A attached, 0 = upgrade A not met
                int kind = upgradeA ? 1 : 0;
                // Stats are reattached only when the A state changes, not every tick, so the same
                // block is never attached twice.
                if (kind != _valuesKind)
                {
                    DetachValues();
                    if (upgradeA)
                    {
                        // PercentPoint values 5.0 and 3.0 are +500% and +300% charging speed; 0.30
                        // is +30% skill attack damage, Abyss Monarch only.
                        List<Stat.Value> vs = new List<Stat.Value>();
                        vs.Add(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.ChargingSpeed, _isAbyss ? 5.0 : 3.0));
                        if (_isAbyss)
                            vs.Add(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.SkillAttackDamage, 0.30));
                        _values = new Stat.Values(vs.ToArray());
                        _player.stat.AttachValues(_values);
                        // Update is called so the attached values take effect in the final stats
                        // immediately.
                        _player.stat.Update();
                        _valuesKind = kind;
                    }
                    _valuesKind = kind;
                    if (_logs < 20)
                    {
                        _logs++;
                        Probe.Append("warlock/abyss: 条件 A " + (upgradeA ? "满足" : "不满足")
                            + "（技能冷却速度 " + cd.ToString("0.###") + "，有效攻速 " + effectiveAtk.ToString("0.###")
                            + "）⇒ 集中精神速度 " + (upgradeA ? (_isAbyss ? "+500%" : "+300%") : "不变")
                            + ((_isAbyss && upgradeA) ? "，技能伤害 +30%" : "")
                            + "；条件 B " + (upgradeB ? "满足" : "不满足")
                            + " ⇒ 额外普攻 " + (_extraChance * 100f).ToString("0") + "%");
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] warlock/abyss tick failed: " + ex);
            }
        }

        /// <summary>
        /// Called every frame, but applies the patches only once, after Install has supplied the
        /// Harmony instance.
        /// </summary>
        private static void EnsurePatched()
        {
            if (_patched)
                return;
            if (_harmony == null)
                return;
            // The flag is set before patching, so a patch class that fails is not retried on later
            // ticks.
            _patched = true;
            PatchAllSafe(typeof(DoMotionPatch));
            PatchAllSafe(typeof(AbyssHitPatch));
            PatchAllSafe(typeof(AbyssOrbRunPatch));
            PatchAllSafe(typeof(AbyssLaserRunPatch));
            PatchAllSafe(typeof(AbyssMeteorRunPatch));
            PatchAllSafe(typeof(AbyssSpikeRunPatch));
            PatchAllSafe(typeof(SpawnEffectRunPatch));
            PatchAllSafe(typeof(Repeater2RunPatch));
            PatchAllSafe(typeof(SweepAttackRunPatch));
            Probe.Append("warlock/abyss: 已挂 Action.DoMotion / Abyss.Instance.Hit / 蓄力操作（特性补丁，0 反射）✓");
        }

        /// <summary>
        /// Each patch class is applied in its own try, so a missing target method disables only
        /// that one patch, and the failure is logged.
        /// </summary>
        private static void PatchAllSafe(Type patchType)
        {
            try { _harmony.PatchAll(patchType); }
            catch (Exception ex) { Probe.Append("warlock/abyss: 补丁 " + patchType.Name + " 挂载失败 ✗ " + ex.GetType().Name + "：" + ex.Message); }
        }

        /// <summary>
        /// Subscribes once per player; Unsubscribe clears the flag when the player changes.
        /// </summary>
        private static void EnsureSubscribed()
        {
            if (_subscribed || _player == null) return;
            // Registered with priority int.MinValue, so its place in the delegate order is set by
            // that priority.
            _player.onGiveDamage.Add(int.MinValue, OnGiveDamage);
            _player.onGaveDamage += OnGaveDamage;
            _subscribed = true;
        }

        /// <summary>
        /// Errors while removing handlers are ignored, and the flag is cleared anyway, so the next
        /// EnsureSubscribed subscribes again.
        /// </summary>
        private static void Unsubscribe()
        {
            try
            {
                if (_player != null && _subscribed)
                {
                    _player.onGiveDamage.Remove(OnGiveDamage);
                    _player.onGaveDamage -= OnGaveDamage;
                }
            }
            catch { }
            _subscribed = false;
        }

        /// <summary>
        /// Always ends with no stat block and kind -1, even if detaching throws, which forces Tick
        /// to decide upgrade A again.
        /// </summary>
        private static void DetachValues()
        {
            try
            {
                if (_values != null && _player != null && _player.stat != null)
                {
                    _player.stat.DetachValues(_values);
                    _player.stat.Update();
                }
            }
            catch { }
            _values = null;
            _valuesKind = -1;
        }

        /// <summary>
        /// Diagnostic only: logs the names of components under a charging motion whose type names
        /// contain any of the listed words, to show which operations run while charging.
        /// </summary>
        private static void DumpChargingOps(Motion motion, Characters.Actions.Action action)
        {
            try
            {
                // Stops after eight distinct motions, and each motion id is logged at most once.
                if (motion == null || _dumpedMotions.Count >= 8)
                    return;
                int id = motion.GetInstanceID();
                if (!_dumpedMotions.Add(id))
                    return;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                int count = 0;
                // Searches inactive children too; at most 60 matches are recorded.
                foreach (MonoBehaviour mb in motion.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null) continue;
                    if (count >= 60) break;
                    string tn = mb.GetType().Name;
                    if (tn.IndexOf("Abyss", StringComparison.OrdinalIgnoreCase) >= 0
                        || tn.IndexOf("Spawn", StringComparison.OrdinalIgnoreCase) >= 0
                        || tn.IndexOf("Operation", StringComparison.OrdinalIgnoreCase) >= 0
                        || tn.IndexOf("Effect", StringComparison.OrdinalIgnoreCase) >= 0
                        || tn.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) >= 0
                        || tn.IndexOf("Sweep", StringComparison.OrdinalIgnoreCase) >= 0
                        || tn.IndexOf("Repeater", StringComparison.OrdinalIgnoreCase) >= 0
                        || tn.IndexOf("Trigger", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        sb.Append(tn).Append('@').Append(mb.gameObject.name).Append("; ");
                        count++;
                    }
                }
                Probe.Append("warlock/abyss: 蓄力动作 '" + (action != null ? action.gameObject.name : "?")
                    + "' 上的操作(" + count + "): " + sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Runs before every Action.DoMotion, but acts only for ChargeAction instances while Abyss
        /// Monarch is held.
        /// </summary>
        private static void BeforeDoMotion(Characters.Actions.Action __instance, Motion motion)
        {
            try
            {
                if (!_isAbyss) return;
                ChargeAction ca = __instance as ChargeAction;
                if (ca == null) return;
                if (motion == null) return;
                // Entering the charging motion starts a 5s window that Tick enforces as a cap.
                if (motion == ca._charging)
                {
                    _charging = true;
                    _chargeUntil = Time.time + 5f;
                    if (_skipLogs < 12)
                    {
                        _skipLogs++;
                        Probe.Append("warlock/abyss: 进入蓄力动作 '"
                            + (__instance != null ? __instance.gameObject.name : "?") + "' ✓");
                    }
                    DumpChargingOps(motion, __instance);
                }
                else if (motion == ca._charged || motion == ca._finish
                    || motion == ca._earlyFinish || motion == ca._anticipation)
                {
                    // Any of the charged, finish, early-finish or anticipation motions ends
                    // charging; other motions leave the state unchanged.
                    _charging = false;
                    _chargeUntil = 0f;
                }
                // else: another motion on the same action -> keep charging state
            }
            catch { }
        }

        // Lowest-priority delegate: skill damage against a target carrying
        // Abyss is boosted; it never cancels the damage.
        private static bool OnGiveDamage(ITarget target, ref Characters.Damage damage)
        {
            try
            {
                // Only skill-type damage on Abyss Monarch is boosted; every path returns false.
                if (!_isAbyss || _player == null) return false;
                if (damage.motionType != Characters.Damage.MotionType.Skill) return false;
                Character victim = target != null ? target.character : null;
                if (victim == null || !HasAbyss(victim)) return false;
                // Multiplies the existing multiplier, so for example 1.2 becomes 1.56.
                damage.percentMultiplier *= 1.30;  // +30% skill attack damage vs. marked targets
                if (_abyssDmgLogs < 12)
                {
                    _abyssDmgLogs++;
                    Probe.Append("warlock/abyss: 深渊技能易伤 ×1.3 ✓（第 " + _abyssDmgLogs
                        + " 次，目标 '" + (victim.name ?? "?") + "'）");
                }
            }
            catch { }
            return false;
        }

        // Abyss.Instance.Hit is skipped entirely.
        private static bool SkipAbyssHit()
        {
            // The log is capped at five entries; the return value is false every time.
            if (_abyssHitLogs < 5)
            {
                _abyssHitLogs++;
                Probe.Append("warlock/abyss: 跳过深渊持续跳伤 ✓（第 " + _abyssHitLogs + " 次）");
            }
            // False from a Harmony prefix makes Harmony skip the original method, so
            // Abyss.Instance.Hit never runs once patched.
            return false;
        }

        // While charging on Abyss Monarch, SpawnEffect / Repeater2 / SweepAttack
        // runs are skipped.
        private static bool SkipChargingEffect(SpawnEffect __instance)
        {
            try
            {
                // True lets the original run; it is skipped only while charging on Abyss Monarch.
                if (!_isAbyss || !_charging || __instance == null) return true;
                if (_skipLogs < 20)
                {
                    _skipLogs++;
                    Probe.Append("warlock/abyss: 蓄力期间跳过 SpawnEffect ✓（第 " + _skipLogs + " 次）");
                }
                // _skipLogs is shared with the charge-entry log and with the other skip methods,
                // so all these logs draw on one counter.
                return false;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Same rule as SkipChargingEffect: Repeater2 runs normally unless Abyss Monarch is held
        /// and charging.
        /// </summary>
        private static bool SkipChargingRepeater()
        {
            if (!_isAbyss || !_charging) return true;
            if (_skipLogs < 20)
            {
                _skipLogs++;
                Probe.Append("warlock/abyss: 蓄力期间跳过 Repeater2 ✓（第 " + _skipLogs + " 次）");
            }
            return false;
        }

        /// <summary>
        /// Same rule for SweepAttack runs.
        /// </summary>
        private static bool SkipChargingSweep()
        {
            if (!_isAbyss || !_charging) return true;
            if (_skipLogs < 20)
            {
                _skipLogs++;
                Probe.Append("warlock/abyss: 蓄力期间跳过 SweepAttack ✓（第 " + _skipLogs + " 次）");
            }
            return false;
        }

        /// <summary>
        /// Returns true when the operation should be suppressed. An exception counts as do not
        /// suppress.
        /// </summary>
        private static bool SkipCharging(ChargeAction chargeAction)
        {
            try
            {
                if (!_isAbyss) return false;
                if (_charging) return true;
                // An operation is also suppressed while its own charge action's charging motion is
                // running, even if _charging was not set, for example when the 5s cap has already
                // cleared it.
                if (chargeAction != null && chargeAction._charging != null && chargeAction._charging.running)
                    return true;
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// These four wrappers pass each Abyss operation's own charge action, if any, to the shared
        /// decision.
        /// </summary>
        private static bool SkipChargingOrb(AbyssOrb __instance)
        {
            return Skip("AbyssOrb", __instance != null ? __instance._chargeAction : null);
        }

        private static bool SkipChargingLaser(AbyssLaser __instance)
        {
            return Skip("AbyssLaser", __instance != null ? __instance._chargeAction : null);
        }

        private static bool SkipChargingMeteor(AbyssMeteor __instance)
        {
            return Skip("AbyssMeteor", __instance != null ? __instance._chargeAction : null);
        }

        private static bool SkipChargingSpike(AbyssSpike __instance)
        {
            return Skip("AbyssSpike", __instance != null ? __instance._chargeAction : null);
        }

        /// <summary>
        /// Converts the suppress decision into a Harmony prefix result: suppress true gives false,
        /// which skips the original Run.
        /// </summary>
        private static bool Skip(string name, ChargeAction chargeAction)
        {
            bool blank = SkipCharging(chargeAction);
            if (blank && _skipLogs < 20)
            {
                _skipLogs++;
                Probe.Append("warlock/abyss: 蓄力期间跳过 " + name + " ✓（第 " + _skipLogs + " 次）");
            }
            return !blank;
        }

        // Whether the character currently carries an Abyss ability instance.
        private static bool HasAbyss(Characters.Character victim)
        {
            // Scans every ability instance on the character and stops at the first whose ability
            // is an Abyss; an exception reads as not marked.
            try
            {
                CharacterAbilityManager abilityManager = victim != null ? victim.ability : null;
                if (abilityManager == null) return false;
                for (int i = 0; i < abilityManager.Count; i++)
                {
                    IAbilityInstance inst = abilityManager[i];
                    if (inst != null && inst.ability is Abyss)
                        return true;
                }
            }
            catch { }
            return false;
        }

        // Basic hits attach Abyss to the target (Abyss Monarch) and have a
        // per-weapon chance to trigger one extra attack with the same damage
        // right after the original lands.
        private static void OnGaveDamage(ITarget target, in Characters.Damage originalDamage, in Characters.Damage gaveDamage, double damageDealt)
        {
            try
            {
                // Runs after damage is dealt. It acts only on basic hits that did real damage to a
                // living character.
                if (_player == null || target == null)
                    return;
                if (gaveDamage.motionType != Characters.Damage.MotionType.Basic)
                    return; // basic attacks only
                if (damageDealt <= 0)
                    return; // nothing actually landed (e.g. invulnerable)
                Character victim = target.character;
                if (victim == null || victim.health == null || victim.health.dead)
                    return;

                // On Abyss Monarch every such basic hit adds Abyss to the victim, which lets
                // OnGiveDamage boost skill damage against it.
                if (_isAbyss)
                {
                    Abyss abyssAsset = FindAbyssAsset();
                    if (abyssAsset != null)
                        victim.ability.Add(abyssAsset);
                }

                // The extra-hit roll is skipped while an extra hit is being dealt, and when the
                // chance is 0.
                if (_inExtra || _extraChance <= 0f)
                    return;
                // With chance 0.60, a roll of 0.59 triggers and 0.60 or above does not.
                if (UnityEngine.Random.value >= _extraChance)
                    return;
                // Re-check the victim: the original hit may have been lethal
                if (victim.health == null || victim.health.dead)
                    return;

                // Set before Attack and cleared in finally, so an exception cannot leave extra
                // hits disabled.
                _inExtra = true;
                try
                {
                    // A copy of the dealt damage keeps the Basic motion type, so the guard flag is
                    // what stops the extra hit from rolling again.
                    Damage extra = gaveDamage; // same attack identity
                    _player.Attack(target, ref extra);
                    if (_logs < 30)
                    {
                        _logs++;
                        Probe.Append("warlock/abyss: 额外普攻触发（" + (_extraChance * 100f).ToString("0")
                            + "%）⇒ '" + (victim.name ?? "?") + "' 追加一次普通攻击伤害 " + damageDealt.ToString("0.#"));
                    }
                }
                finally
                {
                    _inExtra = false;
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] warlock/abyss gave-damage failed: " + ex);
            }
        }

        // Abyss asset taken from the player's own components or abilities; cached.
        private static Abyss FindAbyssAsset()
        {
            try
            {
                // Once found, the asset is reused until the player changes or ResetRun clears it.
                if (_abyssAsset != null)
                    return _abyssAsset;
                if (_player == null)
                    return null;
                // First source: Abyss ability components anywhere under the player, inactive ones
                // included.
                AbyssComponent[] comps = _player.GetComponentsInChildren<AbyssComponent>(true);
                if (comps != null)
                    for (int i = 0; i < comps.Length; i++)
                    {
                        Abyss ab = comps[i] != null ? ((AbilityComponent<Abyss>)comps[i])._ability : null;
                        if (ab != null)
                        {
                            _abyssAsset = ab;
                            return ab;
                        }
                    }
                // Fallback: an AttachAbilityToTargetOnGaveDamage ability that attaches Abyss.
                CharacterAbilityManager manager = _player.ability;
                for (int i = 0; manager != null && i < manager.Count; i++)
                {
                    IAbilityInstance inst = manager[i];
                    AttachAbilityToTargetOnGaveDamage gave = inst != null
                        ? inst.ability as AttachAbilityToTargetOnGaveDamage : null;
                    if (gave == null)
                        continue;
                    AbilityComponent comp = gave._abilityComponent;
                    Abyss ab = comp != null ? comp.ability as Abyss : null;
                    if (ab != null)
                    {
                        _abyssAsset = ab;
                        return ab;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Clears per-run state so the next Tick fetches the player again and rebuilds the upgrades
        /// from scratch.
        /// </summary>
        internal static void ResetRun()
        {
            DetachValues();
            _player = null;
            _playerId = 0;
            _charging = false;
            _inExtra = false;
            _extraChance = 0f;
            _abyssAsset = null;
            _lastSkull = 0;
        }

        /// <summary>
        /// Logs only that patching is delayed until a player exists; it checks nothing.
        /// </summary>
        internal static void SelfCheck()
        {
            Probe.Append("self-check warlock/abyss: 特性补丁延迟到玩家存在后挂（DoMotion/Abyss.Hit/蓄力操作，0 反射）");
        }

        // ------------------------------------------------------------------
        // Harmony patch classes, applied one by one from EnsurePatched.

        [HarmonyPatch(typeof(Characters.Actions.Action), "DoMotion", new Type[] { typeof(Motion) })]
        private static class DoMotionPatch
        {
            // A void prefix cannot cancel the call, so DoMotion always runs after the charge state
            // is updated.
            [HarmonyPrefix]
            private static void Prefix(Characters.Actions.Action __instance, Motion motion)
            {
                BeforeDoMotion(__instance, motion);
            }
        }

        /// <summary>Skip Abyss.Instance.Hit entirely.</summary>
        [HarmonyPatch(typeof(Abyss.Instance), "Hit")]
        private static class AbyssHitPatch
        {
            /// <summary>
            /// The parameterless prefix ignores the instance, so every Abyss.Instance.Hit call is
            /// suppressed, whoever owns the instance.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix()
            {
                return SkipAbyssHit();
            }
        }

        // Abyss operations are skipped while charging.
        [HarmonyPatch(typeof(AbyssOrb), "Run", new Type[] { typeof(Character) })]
        private static class AbyssOrbRunPatch
        {
            // The four Abyss operation prefixes do not check the owning character; they depend
            // only on the weapon flag and the charge state.
            [HarmonyPrefix]
            private static bool Prefix(AbyssOrb __instance)
            {
                return SkipChargingOrb(__instance);
            }
        }

        [HarmonyPatch(typeof(AbyssLaser), "Run", new Type[] { typeof(Character) })]
        private static class AbyssLaserRunPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(AbyssLaser __instance)
            {
                return SkipChargingLaser(__instance);
            }
        }

        [HarmonyPatch(typeof(AbyssMeteor), "Run", new Type[] { typeof(Character) })]
        private static class AbyssMeteorRunPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(AbyssMeteor __instance)
            {
                return SkipChargingMeteor(__instance);
            }
        }

        [HarmonyPatch(typeof(AbyssSpike), "Run", new Type[] { typeof(Character) })]
        private static class AbyssSpikeRunPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(AbyssSpike __instance)
            {
                return SkipChargingSpike(__instance);
            }
        }

        [HarmonyPatch(typeof(SpawnEffect), "Run", new Type[] { typeof(Character) })]
        private static class SpawnEffectRunPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(SpawnEffect __instance, Character __0)
            {
                // Runs for the player's character only; any other character's SpawnEffect runs
                // unchanged.
                if (__0 == null || __0 != _player) return true;
                return SkipChargingEffect(__instance);
            }
        }

        [HarmonyPatch(typeof(Repeater2), "Run", new Type[] { typeof(Character) })]
        private static class Repeater2RunPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Character __0)
            {
                // Repeater2 runs for other characters pass through untouched.
                if (__0 == null || __0 != _player) return true;
                return SkipChargingRepeater();
            }
        }

        [HarmonyPatch(typeof(SweepAttack), "Run", new Type[] { typeof(Character) })]
        private static class SweepAttackRunPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Character __0)
            {
                // SweepAttack runs for other characters pass through untouched.
                if (__0 == null || __0 != _player) return true;
                return SkipChargingSweep();
            }
        }
    }
}
