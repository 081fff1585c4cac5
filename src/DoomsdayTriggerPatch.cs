/*
 * Replaces the Doomsday item's automatic trigger with one driven by damage, and mutes its
 * explosion visuals. Tick runs from Ticker at most once every half second. It attaches
 * OnGaveDamage to the current player, turns off the item's trigger components and tracks the
 * item's Doomsday ability. OnGaveDamage opens a window on the first hit against an enemy, which
 * starts a 22-second cooldown at once, then passes hits to CheckThreshold. CheckThreshold calls
 * ExplodeNow when half the pooled damage is greater than the highest living enemy health. All
 * state is static and shared by these callbacks and by the Harmony prefixes on Explode and the FX
 * operations; ResetRun clears most of it.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Customs;
using Characters.Gear.Items;
using Characters.Operations.Fx;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    internal static class DoomsdayTriggerPatch
    {
        /// <summary>
        /// The player whose onGaveDamage currently has OnGaveDamage attached; Tick moves the
        /// subscription when ItemCopies.CurrentPlayer returns a different object.
        /// </summary>
        private static Character _player;
        /// <summary>
        /// The Doomsday ability read from the item's DoomsdayComponent; FindActive matches window
        /// instances against this exact object.
        /// </summary>
        private static Doomsday _ability;
        /// <summary>
        /// Time at which Tick next does its work, which limits it to once per 0.5 seconds.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Caps the per-hit trigger log at 20 messages until ResetRun clears it.
        /// </summary>
        private static int _logs;
        /// <summary>
        /// When true, SkipExplode skips the next Explode call and clears the flag, so it covers one
        /// call at a time.
        /// </summary>
        private static bool _skipExplode;
        private static MethodInfo _explodeMethod;
        /// <summary>
        /// True only while a window opened by StartApocalypse is expected; Tick treats any window
        /// found while this is false as automatic and removes it.
        /// </summary>
        private static bool _manualWindow;
        private static bool _windowStarted;        // cooldown started at trigger
        /// <summary>
        /// While Time.time is below this and no window is flagged, hits neither open a window nor
        /// reach the threshold check.
        /// </summary>
        private static float _cooldownUntil;
        /// <summary>
        /// Doomsday FX operations are skipped while Time.time is below this; it is set 1.2 seconds
        /// ahead when Explode runs and 12 seconds ahead after it returns.
        /// </summary>
        private static float _visualWindowUntil;
        /// <summary>
        /// Expiry and value of the HighestEnemyHealth cache; ExplodeNow sets the expiry to zero to
        /// force a rescan.
        /// </summary>
        private static float _highestNext;
        private static double _highestCached;
        /// <summary>
        /// Set for the span of ExplodeNow so that damage events raised during the explosion do not
        /// start another check.
        /// </summary>
        private static bool _exploding;

        internal static void Install(Harmony harmony)
        {
            // Registered before the reflection work, so the tick keeps running even if a patch
            // below throws and the empty catch discards the exception.
            Ticker.Register(Tick);
            try
            {
                _explodeMethod = AccessTools.Method(typeof(Doomsday.Instance), "Explode");
                if (_explodeMethod != null)
                    harmony.Patch(_explodeMethod,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(DoomsdayTriggerPatch), "SkipExplode")),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(DoomsdayTriggerPatch), "AfterExplode")));

                // 关掉原版物理单边记账（OnOwnerGaveDamage）—— 否则物理伤害会被记两次
                var onOwner = AccessTools.Method(typeof(Doomsday.Instance), "OnOwnerGaveDamage");
                var skipVanillaPool = AccessTools.Method(typeof(DoomsdayTriggerPatch), "SkipVanillaPool");
                if (onOwner != null && skipVanillaPool != null)
                {
                    harmony.Patch(onOwner, prefix: new HarmonyMethod(skipVanillaPool));
                    Probe.Append("doomsday trigger: 已关闭原版物理单边记账（避免物理伤害被记两次）");
                }

                // Applies the prefixes declared by attribute in this class, which are the five FX
                // Run prefixes.
                harmony.PatchAll(typeof(DoomsdayTriggerPatch));
                Probe.Append("doomsday trigger: 已挂爆炸视觉屏蔽（ShaderEffect / CameraShake）✓");
            }
            catch {}
            Probe.Append("doomsday trigger: 已启动 ✓（受伤触发天启；预计爆炸伤害 > 场上最高生命敌人 ⇒ 立刻爆炸）");
        }

        internal static void ResetRun()
        {
            // Leaves _next, the visual window and the health cache untouched, so they expire on
            // their own timers.
            _player = null; _ability = null; _logs = 0; _skipExplode = false;
            _manualWindow = false; _windowStarted = false; _cooldownUntil = 0f;
            _exploding = false;
        }

        private static void Tick(float dt)
        {
            try
            {
                if (Time.time < _next) return;
                _next = Time.time + 0.5f;

                // Returns early until the player and its inventory exist; _next has already
                // advanced, so the next attempt comes 0.5 seconds later.
                var pl = ItemCopies.CurrentPlayer();
                if (pl == null || pl.playerComponents == null || pl.playerComponents.inventory == null) return;

                // Compares by reference. When the player object changes, the handler moves to the
                // new object and the cached ability is dropped so that it is looked up again on
                // the new player's item.
                if (!object.ReferenceEquals(_player, pl))
                {
                    if (_player != null) _player.onGaveDamage -= OnGaveDamage;
                    _player = pl;
                    _player.onGaveDamage += OnGaveDamage;
                    _ability = null;
                }

                var item = FindItem(pl);
                if (item == null) { _ability = null; return; }

                // Runs on every tick rather than once, so trigger components that were re-enabled
                // since the last tick are turned off again.
                DisableAutoTrigger(item);
                var da = FindAbility(item);
                if (da != null && !object.ReferenceEquals(da, _ability))
                {
                    _ability = da;
                    Probe.Append("doomsday trigger: 已接管 '" + item.gameObject.name + "' 的天启（自动触发已停用）");
                }
                // Also removes from the player any OperationByTrigger abilities that the item's
                // components already added.
                RemoveAutoOperation(item);

                // A window present while no manual window is expected came from the game itself,
                // so it is removed.
                if (!_manualWindow && FindActive() != null)
                {
                    _player.ability.Remove(_ability);
                    Probe.Append("doomsday trigger: 移除自动开启的天启窗口 ✓");
                }

                // Clears the flags once the window has ended by any path other than ExplodeNow;
                // the cooldown keeps running from its trigger time.
                if (_windowStarted && FindActive() == null)
                {
                    _windowStarted = false;
                    _manualWindow = false;
                    Probe.Append("doomsday trigger: 天启窗口结束（冷却从触发时已开始）");
                }
            }
            catch {}
        }

        private static void OnGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
        {
            try
            {
                // Ignores self-damage, hits of zero or less, and any hit raised while an explosion
                // is being resolved.
                if (_player == null || _ability == null || target == null || target.character == null) return;
                if (target.character == _player || gaveDamage.amount <= 0d) return;
                if (_exploding || DoomsdayPatch.InExplosionGuard()) return;
                if (!_windowStarted && Time.time < _cooldownUntil) return; // 冷却计时中：非触发攻击不计入预计伤害
                var inst = FindActive();
                // Only the opening hit is added to _stackedDamage by this method; while a window
                // is open, later hits only recheck the threshold.
                if (_windowStarted && inst != null)
                {
                    CheckThreshold(inst);
                    return;
                }
                // The window flag is set but its instance is gone, so the state is reset and this
                // hit does not open a new window.
                if (_windowStarted && inst == null)
                {
                    _windowStarted = false;
                    _manualWindow = false;
                    Probe.Append("doomsday trigger: 天启窗口已结束（冷却从触发时已开始）");
                    return;
                }

                // 第一次向敌人造成伤害：立刻开窗 + 立刻进入 22 秒冷却
                if (inst == null)
                {
                    // Reached with no flagged window and no running cooldown. Example: the first
                    // enemy hit at Time.time 10 opens the window and sets the cooldown to 32;
                    // after the window ends, the check above ignores hits until 32.
                    StartApocalypse();
                    inst = FindActive();
                    if (inst == null) return;
                    inst._stackedDamage += damageDealt;                 // 把这一下先记进池子
                    if (_logs < 20)
                    {
                        _logs++;
                        Probe.Append("doomsday trigger: 对敌人造成伤害 ⇒ 开启天启；本下 " + damageDealt.ToString("0.#")
                            + "，池 " + inst._stackedDamage.ToString("0.#"));
                    }
                }
                // Also reached when a window exists without the flag set; no new window is opened
                // in that case.
                CheckThreshold(inst);
            }
            catch {}
        }

        private static void StartApocalypse()
        {
            try
            {
                // Clears _skipExplode so that the next Explode call runs the original.
                if (_player == null || _ability == null) return;
                _skipExplode = false;
                _manualWindow = true;
                _windowStarted = true;
                _cooldownUntil = Time.time + 22f;                      // 触发瞬间起算冷却
                // OnGaveDamage looks for the resulting instance right after this call and gives up
                // if none is found.
                _player.ability.Add(_ability);
                Probe.Append("doomsday trigger: 触发天启 ⇒ 立即进入 22 秒冷却（下次可触发 "
                    + _cooldownUntil.ToString("0.#") + "）");
            }
            catch {}
        }

        private static void CheckThreshold(Doomsday.Instance inst)
        {
            try
            {
                if (inst == null || _player == null) return;
                if (_exploding || DoomsdayPatch.InExplosionGuard()) return;
                // Returns 0 when no qualifying enemy exists, and then nothing explodes.
                double hp = HighestEnemyHealth();
                if (hp <= 0d) return;
                double mult = 0.5;
                // Example: a pool of 3000 predicts 1500, so the explosion fires when the toughest
                // enemy has 1400 health and waits when it has 1600.
                double predicted = inst._stackedDamage * mult;
                if (predicted > hp)
                {
                    Probe.Append("doomsday trigger: 预计爆炸伤害 " + predicted.ToString("0.#") + "（池 " + inst._stackedDamage.ToString("0.#")
                        + " × 比例 " + mult.ToString("0.##") + "）> 场上最高生命 " + hp.ToString("0.#") + " ⇒ 立刻爆炸");
                    ExplodeNow(inst);
                }
            }
            catch {}
        }

        private static void ExplodeNow(Doomsday.Instance inst)
        {
            // The flag is set before the try, so the finally clears it on every path, including an
            // early return or a failed Invoke.
            if (_exploding) return;
            _exploding = true;
            try
            {
                if (inst == null || _ability == null || _explodeMethod == null) return;
                _highestNext = 0f;                 // 爆炸前刷新最高生命缓存，取最新背景伤害后的敌人状态
                _skipExplode = false;
                // Opens the same guard that OnGaveDamage and CheckThreshold test through
                // InExplosionGuard, so hits dealt by the explosion are not pooled or checked
                // again.
                DoomsdayPatch.BeginExplosionGuard(1.2f);
                _explodeMethod.Invoke(inst, null);  // 原版结算伤害
                // The pool is emptied after the explosion has read it, so a lingering instance
                // cannot trigger again on the old total.
                inst._stackedDamage = 0d;
                _skipExplode = true;                // 移除天启窗口时抑制下一次 Explode
                if (_player != null && _player.ability != null)
                    _player.ability.Remove(_ability);
                // Cleared right away, so that if the removal did not call Explode the flag does
                // not suppress a later real explosion.
                _skipExplode = false;
                _manualWindow = false;
                _windowStarted = false;
                Probe.Append("doomsday trigger: 天启爆炸结束（冷却从触发时已开始）");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] doomsday instant explode failed: " + ex);
            }
            finally
            {
                _exploding = false;
            }
        }

        private static bool SkipExplode()
        {
            // Normal path: the original Explode runs, and the Doomsday visuals are muted for 1.2
            // seconds from now.
            if (!_skipExplode)
            {
                _visualWindowUntil = Time.time + 1.2f;
                return true;
            }

            // Consumes the one-shot flag and skips the original.
            _skipExplode = false;
            return false;
        }

        private static void AfterExplode(Doomsday.Instance __instance)
        {
            // Extends the visual muting to 12 seconds after the explosion.
            _visualWindowUntil = Time.time + 12f;
        }

        private static bool IsDoomsdayVisual(Component op)
        {
            if (op == null) return false;
            // Matches either a DoomsdayComponent above the operation or any ancestor object whose
            // name contains Doomsday, ignoring case.
            if (op.GetComponentInParent<DoomsdayComponent>() != null) return true;
            for (var t = op.transform; t != null; t = t.parent)
                if (t.name.IndexOf("Doomsday", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Characters.Operations.Fx.ShaderEffect), "Run")]
        private static bool SkipDoomsdayShader(Characters.Operations.Fx.ShaderEffect __instance)
        {
            // Returns false, which skips Run, only inside the visual window and only for Doomsday
            // effects; the four prefixes below follow the same rule for their effect types.
            return !(Time.time < _visualWindowUntil && IsDoomsdayVisual(__instance));
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Characters.Operations.Fx.CameraShake), "Run")]
        private static bool SkipDoomsdayShake(Characters.Operations.Fx.CameraShake __instance)
        {
            return !(Time.time < _visualWindowUntil && IsDoomsdayVisual(__instance));
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Characters.Operations.Fx.ScreenFlash), "Run")]
        private static bool SkipDoomsdayFlash(Characters.Operations.Fx.ScreenFlash __instance)
        {
            return !(Time.time < _visualWindowUntil && IsDoomsdayVisual(__instance));
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Characters.Operations.Fx.Vignette), "Run")]
        private static bool SkipDoomsdayVignette(Characters.Operations.Fx.Vignette __instance)
        {
            return !(Time.time < _visualWindowUntil && IsDoomsdayVisual(__instance));
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Characters.Operations.Fx.SpawnEffect), "Run")]
        private static bool SkipDoomsdaySpawnEffect(Characters.Operations.Fx.SpawnEffect __instance)
        {
            return !(Time.time < _visualWindowUntil && IsDoomsdayVisual(__instance));
        }

        /// <summary>
        /// This prefix always returns false, so the original OnOwnerGaveDamage body never runs.
        /// </summary>
        private static bool SkipVanillaPool() { return false; }

        // ---------------- helpers ----------------

        private static Doomsday.Instance FindActive()
        {
            try
            {
                // Walks the player's ability list and returns the first Doomsday.Instance whose
                // ability is the tracked one; returns null when there is none or on any error.
                if (_player == null || _ability == null || _player.ability == null) return null;
                for (int i = 0; i < _player.ability.Count; i++)
                {
                    var d = _player.ability[i] as Doomsday.Instance;
                    if (d != null && object.ReferenceEquals(d.ability, _ability)) return d;
                }
            }
            catch {}
            return null;
        }

        private static double HighestEnemyHealth()
        {
            // Cached for 0.2 seconds because FindObjectsOfType scans every Character in the scene.
            if (Time.time < _highestNext) return _highestCached;
            _highestNext = Time.time + 0.2f;
            double best = 0d;
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Character>())
            {
                // Skips the player, barriers, traps, and dead or inactive characters; best starts
                // at 0, so an empty field yields 0.
                if (c == null || object.ReferenceEquals(c, _player)) continue;
                if (c.type == Character.Type.Barrier || c.type == Character.Type.Trap) continue;
                if (c.health == null || c.health.dead) continue;
                if (!c.gameObject.activeInHierarchy) continue;
                if (c.health.currentHealth > best) best = c.health.currentHealth;
            }
            _highestCached = best;
            return best;
        }

        private static Item FindItem(Character pl)
        {
            try
            {
                // Returns the first inventory item whose object name contains Doomsday, ignoring
                // case; returns null on any failure.
                var items = pl.playerComponents.inventory.item.items;
                for (int i = 0; i < items.Count; i++)
                {
                    var it = items[i];
                    if (it == null || it.gameObject == null) continue;
                    if (it.gameObject.name.IndexOf("Doomsday", StringComparison.OrdinalIgnoreCase) >= 0) return it;
                }
            }
            catch {}
            return null;
        }

        private static void DisableAutoTrigger(Item item)
        {
            try
            {
                // The true argument includes inactive children.
                foreach (var op in item.GetComponentsInChildren<Characters.Abilities.OperationByTriggerComponent>(true))
                {
                    if (op != null && op.enabled) op.enabled = false;
                }
            }
            catch {}
        }

        private static void RemoveAutoOperation(Item item)
        {
            try
            {
                if (_player == null || _player.ability == null) return;
                foreach (var comp in item.GetComponentsInChildren<Characters.Abilities.OperationByTriggerComponent>(true))
                {
                    if (comp == null) continue;
                    // Only abilities that cast to OperationByTrigger are removed.
                    var op = comp.ability as Characters.Abilities.OperationByTrigger;
                    if (op != null) _player.ability.Remove(op);
                }
            }
            catch {}
        }

        private static Doomsday FindAbility(Item item)
        {
            try
            {
                foreach (var dc in item.GetComponentsInChildren<DoomsdayComponent>(true))
                {
                    if (dc == null) continue;
                    // Reads the private _ability field by reflection; the first non-null Doomsday
                    // found is returned.
                    var f = AccessTools.Field(dc.GetType(), "_ability");
                    var ab = f != null ? f.GetValue(dc) as Doomsday : null;
                    if (ab != null) return ab;
                }
            }
            catch {}
            return null;
        }
    }
}
