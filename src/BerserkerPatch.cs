/*
 * Enforces the berserker rules with Harmony patches on Health plus a polled tick. Install hooks
 * TakeDamage, both heal entry points, SetCurrentHealth and SetHealth. Every hook first calls
 * IsBerserkerPlayer, which reads the player's current weapon name, so the hooks do nothing for
 * other heads or non-player characters. Heal amounts are halved before the heal runs, health is
 * clamped to half of maximum after it, and setter targets are clamped before they are written.
 * Tick runs five times a second on shared static state: it halves health on switch-in, doubles it
 * on switch-out, and attaches or detaches the TakingDamage stat, while ResetRun clears that state
 * between runs.
 */
using BepInEx.Logging;
using Characters;
using Characters.Gear.Weapons;
using HarmonyLib;
using System;
using UnityEngine;

namespace StrongerItems
{
    // 需求：
    //   狂战士和恶魔狂战士的生命值不能超过最大生命值的一半
    //   受到伤害的减半   折算：受到伤害 -50%（面板 TakingDamage）
    //   受到治疗的减半   折算：受到治疗 -50%（Health.Heal / FixedAmountHeal 吃到的量减半）
    //   切换进狂战士头骨的时候，当前生命减半；切换离开时当前生命翻倍（不超过最大生命）
    //
    // 实现：
    //   A) 狂战士判定：当前武器名含 "Berserker"（两个狂战士武器都含该子串）。
    //   B) 生命上限：Health.Heal / FixedAmountHeal 之后把当前生命压到 maximumHealth * 0.5；
    //      Health.SetCurrentHealth(double) 与 SetHealth(double,double) 之前先钳制目标值。
    //   C) 伤害减半：Health.TakeDamage 之前把 Fixed 属性伤害的 Damage.@base 乘 0.5（Damage.null 跳过）。
    //   D) 治疗减半：Health.Heal(ref double,bool) / FixedAmountHeal(double,bool) 之前把入参乘 0.5。
    //   E) 切进狂战士那一刻生命减半：轮询检测 IsBerserkerPlayer 从 false→true，把当时生命砍半并压回不超过 50%。
    //   F) 显示面板：用 Characters.Stat.Value(Percent, TakingDamage, 0.5) + owner.stat.AttachValues
    //      把"受到伤害 -50%"登记到角色面板。
    internal static class BerserkerPatch
    {
        internal const string Note =
            "生命值不能超过最大生命值的 50%；受到的伤害 -50%；受到的治疗量 -50%；从其他头骨切换成狂战士时，当前生命减半";

        // ------------------------------------------------- switch-in detection (E)

        private static Character _lastPlayer;
        /// <summary>
        /// Instance ID of _lastPlayer, captured whenever the tracked player object changes.
        /// </summary>
        private static int _lastPlayerId;
        /// <summary>
        /// The previous tick's berserker state; a false-to-true change triggers the switch-in
        /// halving and a true-to-false change triggers the switch-out doubling.
        /// </summary>
        private static bool _wasBerserker;
        // the most recent health reading taken while not berserker - used to halve correctly even when the
        // cap has already pulled current life down when we detect the switch
        private static double _lastHp;
        /// <summary>
        /// Instance ID of the character _lastHp was read from, so a reading taken from a different
        /// player object is never used as the halving base.
        /// </summary>
        private static int _lastHpId;
        // the player the berserker state was recorded for
        private static int _wasPlayerId;
        /// <summary>
        /// Time.time at or after which Tick next does any work; this limits the polling to once
        /// every 0.2 seconds.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Limits the switch-out and sanity-clamp Probe messages to ten per tracked player; it
        /// resets when the player changes or the run resets.
        /// </summary>
        private static int _reports;

        // TakingDamage -50% attached to the player's stat while berserker is equipped
        private static Stat.Values _damageValues;

        // ------------------------------------------------- install

        internal static void Install(Harmony harmony)
        {
            // Without a Harmony instance nothing is patched and the tick is not registered either.
            if (harmony == null) return;

            // The tick is registered before any patch, so switch detection still runs if some
            // Health methods cannot be found.
            Ticker.Register(Tick);

            // ---- C) damage received: Health.TakeDamage(ref Damage, out double) -> base halved
            try
            {
                // The out parameter is a by-ref type in reflection, so both argument types use
                // MakeByRefType to match TakeDamage(ref Damage, out double).
                var m = AccessTools.Method(typeof(Health), "TakeDamage", new Type[]
                {
                    typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType()
                });
                if (m != null)
                {
                    harmony.Patch(m, prefix: new HarmonyMethod(AccessTools.Method(typeof(BerserkerPatch), "BeforeTakeDamage")));
                }
                else
                {
                    // A missing method is reported to Probe instead of throwing, so the remaining
                    // patches still get installed.
                    Probe.Append("berserker: Health.TakeDamage(ref Damage, out double) 没找到 ✗");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] berserker TakeDamage patch failed: " + ex);
            }

            // ---- B) after a heal: Health.Heal(double,bool) / FixedAmountHeal(double,bool) -> cap at 50%
            PatchHeal(harmony, "Heal", "AfterHeal");
            // Both heal methods share the AfterHeal postfix; PatchHeal targets the (double, bool)
            // overload of Heal, which differs from the (ref double, bool) overload patched below.
            PatchHeal(harmony, "FixedAmountHeal", "AfterHeal");

            // ---- D) heal amount -> halved (applies to every heal source: potions, shards, hearts, items...)
            PatchHealAmount(harmony, "Heal", new Type[] { typeof(double).MakeByRefType(), typeof(bool) }, "BeforeHeal");
            // The prefixes take amount by ref, so Harmony passes the halved value into the
            // original method body.
            PatchHealAmount(harmony, "FixedAmountHeal", new Type[] { typeof(double), typeof(bool) }, "BeforeFixedHeal");

            // ---- B) cap current health at 50% of max
            try
            {
                // AfterHeal and Tick both call SetCurrentHealth, so their writes also pass through
                // this prefix's clamp.
                var mSet1 = AccessTools.Method(typeof(Health), "SetCurrentHealth", new Type[] { typeof(double) });
                if (mSet1 != null)
                {
                    harmony.Patch(mSet1, prefix: new HarmonyMethod(AccessTools.Method(typeof(BerserkerPatch), "BeforeSetCurrentHealth")));
                }
                else
                {
                    Probe.Append("berserker: Health.SetCurrentHealth 没找到 ✗");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] berserker SetCurrentHealth patch failed: " + ex);
            }
            try
            {
                // The SetHealth prefix clamps against the maximum passed in the call, not the
                // stored one, because the same call may change both values.
                var mSet2 = AccessTools.Method(typeof(Health), "SetHealth", new Type[] { typeof(double), typeof(double) });
                if (mSet2 != null)
                {
                    harmony.Patch(mSet2, prefix: new HarmonyMethod(AccessTools.Method(typeof(BerserkerPatch), "BeforeSetHealth")));
                }
                else
                {
                    Probe.Append("berserker: Health.SetHealth 没找到 ✗");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] berserker SetHealth patch failed: " + ex);
            }

            // This line is appended unconditionally once all patch attempts finish, even if some
            // of them failed above.
            Probe.Append("berserker: 已挂 ✓（狂战士/恶魔狂战士：当前生命 ≤50% 最大生命，受到伤害 -50%（面板 TakingDamage），受到治疗 -50%）");
        }

        /// <summary>
        /// Installs prefixName as a prefix on the Health overload with exactly the argument types
        /// in args; a missing method or a thrown exception is reported and swallowed, so one
        /// failure does not stop the other patches.
        /// </summary>
        private static void PatchHealAmount(Harmony harmony, string methodName, Type[] args, string prefixName)
        {
            try
            {
                var m = AccessTools.Method(typeof(Health), methodName, args);
                if (m == null)
                {
                    Probe.Append("berserker: Health." + methodName + " 治疗入口没找到 ✗");
                    return;
                }
                harmony.Patch(m, prefix: new HarmonyMethod(AccessTools.Method(typeof(BerserkerPatch), prefixName)));
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] berserker " + methodName + " heal patch failed: " + ex);
            }
        }

        /// <summary>
        /// Installs postfixName as a postfix on the (double, bool) overload of methodName; failures
        /// are reported the same way as in PatchHealAmount.
        /// </summary>
        private static void PatchHeal(Harmony harmony, string methodName, string postfixName)
        {
            try
            {
                var m = AccessTools.Method(typeof(Health), methodName, new Type[] { typeof(double), typeof(bool) });
                if (m == null)
                {
                    Probe.Append("berserker: Health." + methodName + "(double,bool) 没找到 ✗");
                    return;
                }
                harmony.Patch(m, postfix: new HarmonyMethod(AccessTools.Method(typeof(BerserkerPatch), postfixName)));
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] berserker " + methodName + " patch failed: " + ex);
            }
        }

        // ------------------------------------------------- A) berserker detection

        private static bool IsBerserkerPlayer(Health health)
        {
            // Returns true only for a Player-type owner whose current weapon name contains
            // "Berserker", ignoring case; any null step or any exception yields false, so the
            // patched Health methods keep their normal behavior.
            try
            {
                if (health == null) return false;
                var ch = health.owner;
                if (ch == null || ch.type != Character.Type.Player) return false;
                if (ch.playerComponents == null || ch.playerComponents.inventory == null) return false;
                var wp = ch.playerComponents.inventory.weapon;
                var cur = wp != null ? wp.current : null;
                if (cur == null || string.IsNullOrEmpty(cur.name)) return false;
                // This is a substring match, so names with extra text before or after the word
                // still count.
                return cur.name.IndexOf("Berserker", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        // the 50% cap: 0 when health missing (callers skip 0)
        private static double Cap(Health health)
        {
            // For example, a maximumHealth of 120 gives 60; a null health or a non-positive
            // maximum gives 0, which every caller treats as "no cap".
            if (health == null) return 0;
            double cap = health.maximumHealth * 0.5;
            return cap > 0 ? cap : 0;
        }

        // ------------------------------------------------- C) damage received: base *= 0.5

        private static void BeforeTakeDamage(Health __instance, ref Damage damage)
        {
            try
            {
                if (!IsBerserkerPlayer(__instance)) return;
                // Damage flagged @null is left untouched.
                if (damage.@null) return;
                // only fixed damage; other attributes go through the TakingDamage stat
                if (damage.attribute == Damage.Attribute.Fixed && damage.@base > 0)
                {
                    // For example, a Fixed hit with a base of 40 reaches the original TakeDamage
                    // as 20; a base of zero or less is skipped.
                    damage.@base *= 0.5;
                }
            }
            catch { }
        }

        // ------------------------------------------------- D) healing received: Heal(ref) / FixedAmountHeal -> amount *= 0.5

        private static void BeforeHeal(Health __instance, ref double amount)
        {
            try
            {
                if (!IsBerserkerPlayer(__instance)) return;
                // For example, a heal of 30 becomes 15; zero or negative amounts pass through
                // unchanged.
                if (amount > 0) amount = amount * 0.5;
            }
            catch { }
        }

        /// <summary>
        /// Applies the same halving to FixedAmountHeal, whose amount is passed by value in the
        /// original but by ref in this prefix so Harmony can rewrite it.
        /// </summary>
        private static void BeforeFixedHeal(Health __instance, ref double amount)
        {
            try
            {
                if (!IsBerserkerPlayer(__instance)) return;
                if (amount > 0) amount = amount * 0.5;
            }
            catch { }
        }

        // ------------------------------------------------- B) after a heal: pull current life back under 50%

        private static void AfterHeal(Health __instance)
        {
            try
            {
                if (!IsBerserkerPlayer(__instance)) return;
                double cap = Cap(__instance);
                // Runs after the heal has been applied. For example, with a maximum of 100, health
                // of 45 healed by 20 reaches 65 and is set back to 50.
                if (cap > 0 && __instance.currentHealth > cap)
                {
                    __instance.SetCurrentHealth(cap);
                }
            }
            catch { }
        }

        // ------------------------------------------------- B) SetCurrentHealth / SetHealth: clamp the target down first

        private static void BeforeSetCurrentHealth(Health __instance, ref double health)
        {
            try
            {
                if (!IsBerserkerPlayer(__instance)) return;
                double cap = Cap(__instance);
                // Values at or below the cap, including writes that lower health, pass through
                // unchanged.
                if (cap > 0 && health > cap) health = cap;
            }
            catch { }
        }

        private static void BeforeSetHealth(Health __instance, ref double current, ref double maximum)
        {
            try
            {
                if (!IsBerserkerPlayer(__instance)) return;
                // For example, SetHealth(80, 100) becomes SetHealth(50, 100); a maximum of zero or
                // less leaves current unchanged.
                if (maximum > 0 && current > maximum * 0.5) current = maximum * 0.5;
            }
            catch { }
        }

        // ------------------------------------------------- reset + tick (switch-in detection & sanity cap)

        internal static void ResetRun()
        {
            // The stat is detached first, while _lastPlayer still refers to the character it was
            // attached to.
            DetachDamage(_lastPlayer);
            _lastPlayer = null;
            _lastPlayerId = 0;
            _wasBerserker = false;
            _wasPlayerId = 0;
            // With _lastHp cleared, the first switch-in of a new run halves from whatever health
            // is read at that moment.
            _lastHp = 0;
            _lastHpId = 0;
            _reports = 0;
        }

        // register TakingDamage -50% on the player's panel (used while berserker is equipped)
        private static void AttachDamage(Character pl)
        {
            try
            {
                // _damageValues also acts as the "attached" flag, so the call Tick makes on every
                // berserker tick attaches the stat only once.
                if (_damageValues != null) return;
                if (pl == null || pl.stat == null) return;
                // A single Percent TakingDamage value of 0.5, which this class treats as "damage
                // taken -50%" on the stat panel.
                _damageValues = new Stat.Values(new Stat.Value(Stat.Category.Percent, Stat.Kind.TakingDamage, 0.5));
                pl.stat.AttachValues(_damageValues);
                // Update recomputes the stat so the attached value takes effect immediately.
                pl.stat.Update();
                Probe.Append("berserker: Damage taken ×0.5（受到伤害 -50%）已挂到面板 ✓");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] berserker damage stat failed: " + ex);
                // Clearing the field on failure lets the next tick try again.
                _damageValues = null;
            }
        }

        private static void DetachDamage(Character pl)
        {
            try
            {
                if (_damageValues == null) return;
                // Falls back to _lastPlayer when pl is null, since that is the character the
                // values were attached to.
                Character target = pl != null ? pl : _lastPlayer;
                if (target != null && target.stat != null)
                {
                    target.stat.DetachValues(_damageValues);
                    target.stat.Update();
                }
                // The field is cleared even when no target was available, so the next AttachDamage
                // builds a fresh set.
                _damageValues = null;
            }
            catch { _damageValues = null; }
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                // Time.time is scaled game time, so polling pauses while the game's time scale is
                // zero.
                if (Time.time < _nextTick) return;
                _nextTick = Time.time + 0.2f;

                var pl = ItemCopies.CurrentPlayer();
                if (pl == null)
                {
                    // With no player present, the damage stat is removed from the last tracked
                    // character.
                    DetachDamage(_lastPlayer);
                    return;
                }
                if (pl != _lastPlayer)
                {
                    // The stat must come off the old player object before tracking moves to the
                    // new one.
                    DetachDamage(_lastPlayer);
                    _lastPlayer = pl;
                    _lastPlayerId = pl.GetInstanceID();
                    _reports = 0;
                }
                if (pl.health == null)
                {
                    // Without a health component, the berserker state is reset and no health rules
                    // are applied.
                    _wasBerserker = false;
                    DetachDamage(pl);
                    return;
                }

                if (!IsBerserkerPlayer(pl.health))
                {
                    // just switched away from berserker -> current life doubles (capped at max),
                    // only for the same player the berserker state was recorded for
                    if (_wasBerserker && _wasPlayerId == pl.GetInstanceID() && pl.health.currentHealth > 0 && pl.health.currentHealth < pl.health.maximumHealth)
                    {
                        // For example, with a maximum of 100, health 50 becomes 100 and health 30
                        // becomes 60. The condition skips dead or full-health players, and the
                        // instance-ID check stops a new player object from inheriting a berserker
                        // flag.
                        double before = pl.health.currentHealth;
                        double after = Math.Min(pl.health.maximumHealth, before * 2.0);
                        pl.health.SetCurrentHealth(after);
                        if (_reports < 10)
                        {
                            _reports++;
                            Probe.Append("berserker: 切换离开狂战士头骨 ⇒ 生命 ×2 " + before.ToString("0.#") + " -> " + after.ToString("0.#"));
                        }
                    }
                    _wasBerserker = false;
                    // Switching away removes the -50% damage-taken stat.
                    DetachDamage(pl);
                    // remember the latest non-berserker reading for halving on the next switch-in
                    if (pl.health.currentHealth > 0)
                    {
                        // Taken every tick while berserker is off, so it holds the health from
                        // just before the switch even if a heal or SetHealth clamp lowered health
                        // before this tick noticed the switch.
                        _lastHp = pl.health.currentHealth;
                        _lastHpId = pl.GetInstanceID();
                    }
                    return;
                }

                // This is true only on the first berserker tick after a switch-in or after a
                // reset.
                bool justSwitchedIn = !_wasBerserker;
                _wasBerserker = true;
                _wasPlayerId = pl.GetInstanceID();

                // AttachDamage returns early after the first call, so calling it every tick is
                // cheap.
                AttachDamage(pl); // ensure TakingDamage -50% while berserker is equipped

                // E) the moment we switch INTO berserker, current life gets halved.
                // halve from the last non-berserker reading (the cap may already have pulled current life low).
                if (justSwitchedIn)
                {
                    double cap = Cap(pl.health);
                    double currentRaw = pl.health.currentHealth;
                    // Prefers the last non-berserker reading for this same player instance while
                    // health sits at the cap, which may have pulled it down. For example, a reading
                    // of 90 with a maximum of 100 gives a target of 45, while a reading of 100 gives
                    // 50, which equals the cap. Below the cap, or without a usable reading, the
                    // current health is halved instead.
                    double halveBase = (_lastHpId == pl.GetInstanceID() && _lastHp > 0 && currentRaw >= cap) ? _lastHp : currentRaw;
                    double target = halveBase * 0.5;
                    if (cap > 0 && target > cap) target = cap;
                    // When both the base and the target are zero, nothing is written and nothing
                    // is logged.
                    if (halveBase > 0 && target > 0)
                    {
                        pl.health.SetCurrentHealth(target);
                        Probe.Append("berserker: 切换进入狂战士 ⇒ 当前生命减半（切换前 " + halveBase.ToString("0.#") + " → " + target.ToString("0.#") + "，切换瞬间已是 " + currentRaw.ToString("0.#") + "）");
                    }
                }

                // sanity cap (in case some path raised currentHealth above the cap while berserker)
                double effCap = Cap(pl.health);
                // Runs on every berserker tick to pull health back under the cap if it rose
                // without passing through the patched heal and set methods.
                if (effCap > 0 && pl.health.currentHealth > effCap)
                {
                    pl.health.SetCurrentHealth(effCap);
                    if (_reports < 10)
                    {
                        _reports++;
                        Probe.Append("berserker: 当前生命 " + pl.health.currentHealth.ToString("0.#") + " > 50% 上限 " + effCap.ToString("0.#") + " ⇒ 已压回（第 " + _reports.ToString() + " 次）");
                    }
                }
            }
            catch { }
        }

        internal static void SelfCheck()
        {
            // Only looks up the hooked methods and reports which exist; SetHealth is not checked,
            // and nothing is patched here.
            try
            {
                var takeDmg = AccessTools.Method(typeof(Health), "TakeDamage", new Type[]
                {
                    typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType()
                });
                var heal = AccessTools.Method(typeof(Health), "Heal", new Type[] { typeof(double), typeof(bool) });
                var healRef = AccessTools.Method(typeof(Health), "Heal", new Type[] { typeof(double).MakeByRefType(), typeof(bool) });
                var fixedHeal = AccessTools.Method(typeof(Health), "FixedAmountHeal", new Type[] { typeof(double), typeof(bool) });
                var setCurHp = AccessTools.Method(typeof(Health), "SetCurrentHealth", new Type[] { typeof(double) });
                bool ok = takeDmg != null && heal != null && healRef != null && fixedHeal != null && setCurHp != null;
                Probe.Append("self-check berserker: Health.TakeDamage=" + (takeDmg != null ? "ok" : "MISSING")
                    + ", Health.Heal=" + (heal != null ? "ok" : "MISSING")
                    + ", Heal(ref)=" + (healRef != null ? "ok" : "MISSING")
                    + ", FixedAmountHeal=" + (fixedHeal != null ? "ok" : "MISSING")
                    + ", SetCurrentHealth=" + (setCurHp != null ? "ok" : "MISSING")
                    + " -> " + (ok ? "PASS" : "FAIL")
                    + " (狂战士/恶魔狂战士：生命 ≤50% 最大生命，受到伤害 -50%，受到治疗 -50%，切换进入时生命减半)");
            }
            catch (Exception ex)
            {
                Probe.Append("self-check berserker failed: " + ex.Message);
            }
        }
    }
}
