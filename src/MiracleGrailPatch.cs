/*
 * Grants the carrying player three linked effects, each scaled by how many copies of the named
 * relic are in the inventory. A bleed subscription on the player's status heals 1 HP per copy, at
 * most once a second. Harmony prefix/postfix pairs around the Health heal and SetHealth methods
 * let the pool exceed its maximum, and after any effective heal they apply 2 × copies Wound
 * statuses to each enemy within 5 units. A per-frame Tick reattaches the subscription and drains
 * the surplus by 1 HP per second. All state is static and shared by the hooks, reentry flags keep
 * the bleed heal and the above-max write from acting twice, and ResetRun unsubscribes and clears
 * the per-player state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Gear.Items;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    // Miracle Grail (圣杯): the more copies you carry, the stronger the effect.
    //   On applying bleed: heal (1 × copies) HP, at most once per 1 s.
    //   Receiving ANY heal: apply 2 × copies wounds to all enemies nearby
    //   (no cooldown — every heal event fires it); healing above the max is
    //   allowed (overheal) and bleeds out at 1 HP/s.
    internal static class MiracleGrailPatch
    {
        /// <summary>
        /// Compared against each inventory item's name after a trailing "(Clone)" is stripped;
        /// every match counts as one copy.
        /// </summary>
        internal const string ItemName = "MiracleGrail";
        /// <summary>
        /// Distance in world units from the player within which enemies receive wounds.
        /// </summary>
        private const float Radius = 5f;

        /// <summary>
        /// Player whose bleed events are subscribed and around whom wounds are applied; both wound
        /// callers check or set it before ApplyWoundsNearby reads its position.
        /// </summary>
        private static Character _player;
        /// <summary>
        /// Instance id of the subscribed player; 0 means none, so the next Subscribe call always
        /// attaches.
        /// </summary>
        private static int _subscribedPlayerId;
        /// <summary>
        /// Time.time before which the bleed heal is skipped; 0 lets the first bleed heal at once.
        /// </summary>
        private static float _nextHealAt;
        /// <summary>
        /// Running totals reported by SelfCheck: successful bleed heals and wounds applied by
        /// either trigger.
        /// </summary>
        private static int _heals;
        private static int _wounds;
        /// <summary>
        /// Seconds of elapsed time not yet spent on overheal decay; each whole second removes one
        /// point.
        /// </summary>
        private static float _overAccum;
        /// <summary>
        /// Last overheal amount logged, so the decay logs only when the surplus changes by more
        /// than 0.01.
        /// </summary>
        private static double _lastOver;

        // Set while the bleed-driven heal runs, so the heal hooks don't fire
        // the wound trigger a second time for it.
        private static bool _inCupHeal;

        // Diagnostics counters.
        private static int _healTriggers;
        private static int _overHealEvents;

        // ---- onHealed plumbing (reflective — the delegate field is looked up by type/name) ----

        private static FieldInfo _onHealedField;
        /// <summary>
        /// Makes the missing-delegate message appear once per process; ResetRun does not clear it.
        /// </summary>
        private static bool _onHealedWarned;

        /// <summary>True while TryHealAboveMax is writing the pool. A nested call reached
        ///  from inside that write only writes the value and does not notify again.</summary>
        private static bool _inHealAboveMax;

        // Rate-limited diagnostics: how many nested calls were handled without re-notifying.
        private static int _healReentryBlocked;

        // ---------------------------------------------------------------
        // Re-attach to the active player (survives scene changes).
        // ---------------------------------------------------------------
        [HarmonyPatch(typeof(Characters.Character), "Awake")]
        [HarmonyPostfix]
        private static void AttachToPlayer(Characters.Character __instance)
        {
            try
            {
                // Runs after every Character Awake; only player-type characters are subscribed,
                // and any exception is logged so character creation continues.
                if (__instance == null || __instance.type != Characters.Character.Type.Player) return;
                Subscribe(__instance);
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] miracle grail attach failed: " + ex);
            }
        }

        /// <summary>Per-frame: re-attaches the bleed subscription and drives the
        ///  1 HP/s overheal bleed-out.</summary>
        internal static void Tick(float deltaTime)
        {
            try
            {
                // Called every frame; Subscribe compares instance ids and only resubscribes when
                // the player instance changed, so repeated calls cost little.
                Characters.Character pl = ItemCopies.CurrentPlayer();
                if (pl != null && pl.status != null) Subscribe(pl);
                // Decay runs every frame whether or not the subscription changed.
                if (pl != null && pl.health != null) DecayOverheal(pl, deltaTime);
            }
            catch { /* never surface to the frame-loop caller */ }
        }

        /// <summary>
        /// Moves the bleed handler onto the given player: it detaches from the previous instance,
        /// then subscribes once per instance id.
        /// </summary>
        private static void Subscribe(Characters.Character pl)
        {
            if (pl == null || pl.status == null) return;

            // Key the per-player state on instance id, not reference, so a new player
            // instance (scene transition) re-subscribes properly.
            if (_player != null && _player != pl && _subscribedPlayerId != 0)
            {
                // Previous player instance is gone; drop its handler if it still exists.
                try { _player.status.onApplyBleed -= OnApplyBleed; } catch { }
            }
            _player = pl;

            int id = pl.GetInstanceID();
            if (_subscribedPlayerId == id) return;   // already subscribed for this instance
            _subscribedPlayerId = id;
            // A newly watched player starts with no cooldown pending.
            _nextHealAt = 0f;
            // Removing first means a repeated subscribe never stacks a second handler on the same
            // event.
            pl.status.onApplyBleed -= OnApplyBleed;
            pl.status.onApplyBleed += OnApplyBleed;
            Probe.Append("miracle grail: watching player '" + pl.name + "' (bleed ⇒ heal 1×copies HP / 1s; ANY heal ⇒ 2×copies wounds nearby, no cooldown; can overheal)");
        }

        private static void OnApplyBleed(Characters.Character attacker, Characters.Character target)
        {
            try
            {
                // Only bleeds applied by the tracked player count.
                if (attacker == null || attacker != _player || _player.health == null) return;

                int copies = CopiesOf(_player);
                if (copies <= 0) return;

                // 1 s gate.
                if (Time.time < _nextHealAt) return;

                // The gain is measured on the pool rather than taken from the amount, so it
                // reflects whatever the patched FixedAmountHeal actually did, including clamping
                // or overheal.
                double before = _player.health.currentHealth;
                // While set, TriggerWounds ignores this heal when the FixedAmountHeal hooks run,
                // because wounds for it are applied once below; the finally clears it even if the
                // heal throws.
                _inCupHeal = true;
                try { _player.health.FixedAmountHeal(copies, true); }   // 1 × copies
                finally { _inCupHeal = false; }
                double gained = _player.health.currentHealth - before;
                // When the heal yields no gain, the cooldown is not started and the next bleed
                // tries again.
                if (gained <= 0) return;                      // at max already → no swallow; retry later

                // Example: with 3 copies, a bleed at t = 10.2 s heals 3 and blocks further bleed
                // heals until t = 11.2 s.
                _nextHealAt = Time.time + 1f;                 // stamp ONLY after a successful heal
                _heals++;
                int w = ApplyWoundsNearby(copies);           // excludes player/dead/minions
                _wounds += w;
                Probe.Append(string.Format("miracle grail: 流血回血 +{0:0.#}（1s 冷却，第 {1} 次，{2} 件）⇒ 周围创伤 {3} 次 ✓", gained, _heals, copies, w));
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] miracle grail bleed failed: " + ex);
            }
        }

        // ---------------------------------------------------------------
        // Wound trigger on ANY heal — no cooldown, every interaction fires.
        // Reached via the before/after heal hooks.
        // ---------------------------------------------------------------
        private static void TriggerWoundsOnHeal(Characters.Health health, HealState state, string source)
        {
            // Prefixes leave the state null when the owner carries no copies or nothing was
            // recorded, which ends the trigger here.
            if (state == null) return;
            TriggerWounds(health, state.before, source);
        }

        private static void TriggerWounds(Characters.Health health, double before, string source)
        {
            try
            {
                // Set only during the bleed-driven heal, which applies its own wounds.
                if (_inCupHeal) return;                      // anti-recursion guard
                if (health == null || health.owner == null) return;
                Characters.Character owner = health.owner;
                // Once a player is tracked, only its own heals count; before that, the first
                // healed player-type owner becomes _player below.
                if (_player != null && owner != _player) return;           // only this player's heals
                if (owner.type != Characters.Character.Type.Player) return;
                int copies = CopiesOf(owner);
                if (copies <= 0) return;
                // The 0.001 margin ignores heals that left the pool unchanged, such as a clamped
                // heal.
                if (health.currentHealth <= before + 0.001) return;        // no effective heal
                if (_player == null) _player = owner;

                int w = ApplyWoundsNearby(copies);           // excludes player/dead/minions
                _wounds += w;
                _healTriggers++;
                // Logs the first ten triggers, then every twentieth.
                if (_healTriggers <= 10 || _healTriggers % 20 == 0)
                    Probe.Append(string.Format("miracle grail: {0} 回血 +{1:0.#}（{2} 件）⇒ 周围创伤 {3} 次（无冷却，第 {4} 次）",
                        source, health.currentHealth - before, copies, w, _healTriggers));
            }
            catch { /* never surface to the heal loop */ }
        }

        /// <summary>When a Miracle-Grail-carrying player's pool is already above max,
        ///  applies the heal on top of it without clamping, optionally sends the onHealed
        ///  notification and fires the wound trigger. Returns true iff the heal was
        ///  handled here — the heal prefixes use that to skip vanilla's clamped heal.</summary>
        internal static bool TryHealAboveMax(Characters.Health health, double amount, bool notify, bool multiplyByHealStat, bool fireWounds, string source)
        {
            // The flag is saved on entry and restored in the finally, so it stays true until the
            // outermost call returns.
            bool wasReentry = _inHealAboveMax;
            try
            {
                if (health == null || health.owner == null) return false;
                if (CopiesOf(health.owner) <= 0) return false;
                // The negated comparison also rejects NaN amounts.
                if (!(amount > 0)) return false;
                // At or below max this returns false and the caller lets the original heal run.
                if (health.currentHealth <= health.maximumHealth) return false;  // not overhealed: vanilla handles it
                double healAmount = amount;
                // Example: an amount of 10 with a TakingHealAmount final value of 1.5 becomes 15.
                if (multiplyByHealStat && health.owner.stat != null)
                    healAmount *= health.owner.stat.GetFinal(Characters.Stat.Kind.TakingHealAmount);
                if (healAmount <= 0) return false;

                double before = health.currentHealth;
                double wanted = before + healAmount;

                // A nested call comes from code run during the outer call's notification that
                // heals again; it only adds to the pool.
                if (wasReentry)
                {
                    // Nested call from inside the outer write: write the value only,
                    // without a second notification.
                    _healReentryBlocked++;
                    health.SetCurrentHealth(wanted);             // silent write only
                    if (_healReentryBlocked <= 5 || _healReentryBlocked % 20 == 0)
                        Probe.Append(string.Format("miracle grail: onHealed 回调里再次回血（重入被挡，第 {0} 次）", _healReentryBlocked));
                    return true;
                }

                // Outer call: write the pool, then notify once. The flag is restored in
                // the finally block.
                _inHealAboveMax = true;
                health.SetCurrentHealth(wanted);
                // Example: max 100, before 105, heal 10: the pool becomes 115 and over is 15.
                double over = wanted - health.maximumHealth;   // overhealed part

                // The delegate receives the scaled heal amount and the part above max.
                if (notify) InvokeHealed(health, healAmount, over);   // vanilla HP bars / regen expect a notification

                // Passing the pre-write value lets TriggerWounds see the gain; the Heal(ref) patch
                // passes fireWounds false, so no wounds fire for it.
                if (fireWounds) TriggerWounds(health, before, source);

                _overHealEvents++;
                if (_overHealEvents <= 10 || _overHealEvents % 20 == 0)
                    Probe.Append(string.Format("miracle grail: 超上限回血 +{0:0.#}（{1}，第 {2} 次）⇒ 按真实回复量补发 onHealed（healed={3:0.#}, over={4:0.#}）✓", healAmount, source, _overHealEvents, healAmount, over));
                // Returning true tells the calling prefix to skip the original method.
                return true;
            }
            catch { return false; }
            finally { _inHealAboveMax = wasReentry; }
        }

        /// <summary>
        /// Calls the reflected onHealed delegate with (healed, over) through DynamicInvoke, which
        /// boxes both doubles; a delegate whose parameters don't accept them throws, and the
        /// exception is logged as a warning.
        /// </summary>
        private static void InvokeHealed(Characters.Health health, double healed, double over)
        {
            try
            {
                FieldInfo f = ResolveHealedField();
                Delegate d = f != null ? f.GetValue(health) as Delegate : null;
                // A null value means no listeners are attached or no field matched; the candidate
                // list is logged only the first time.
                if (d == null)
                {
                    if (!_onHealedWarned)
                    {
                        _onHealedWarned = true;
                        Probe.Append("miracle grail: 找不到 onHealed 委托，Health 字段候选 = " + DescribeHealedFields());
                    }
                    return;
                }
                d.DynamicInvoke(healed, over);
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("[STRONGERITEMS] miracle grail onHealed invoke failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves the field once and caches it. A field whose type name contains Healed wins over
        /// one matched by field name, and under each rule the first field in reflection order is
        /// kept.
        /// </summary>
        private static FieldInfo ResolveHealedField()
        {
            // A failed lookup leaves the cache null, so every later call scans again.
            if (_onHealedField != null) return _onHealedField;
            try
            {
                FieldInfo[] fs = typeof(Characters.Health).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo exact = null, byName = null;
                for (int i = 0; i < fs.Length; i++)
                {
                    FieldInfo f = fs[i];
                    if (exact == null && f.FieldType.Name.IndexOf("Healed", StringComparison.OrdinalIgnoreCase) >= 0) exact = f;
                    if (byName == null && (f.Name == "m_onHealed" || f.Name == "_onHealed" || f.Name == "onHealed" || f.Name == "OnHealed"))
                        byName = f;
                }
                _onHealedField = exact ?? byName;
                Probe.Append("miracle grail: onHealed 委托字段 = " + (_onHealedField != null ? _onHealedField.Name + " (" + _onHealedField.FieldType.Name + ")" : "未找到") + "；候选 = " + DescribeHealedFields());
            }
            catch { }
            return _onHealedField;
        }

        /// <summary>
        /// Lists the fields whose name contains "heal" or whose type name contains "Healed" as
        /// name:type pairs, for the diagnostic log.
        /// </summary>
        private static string DescribeHealedFields()
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (FieldInfo f in typeof(Characters.Health).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (f.Name.IndexOf("heal", StringComparison.OrdinalIgnoreCase) < 0
                        && f.FieldType.Name.IndexOf("Healed", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(f.Name).Append(':').Append(f.FieldType.Name);
                }
                return sb.Length == 0 ? "(无匹配字段)" : sb.ToString();
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Scans every loaded Character and keeps living, active, non-player enemies within Radius
        /// of _player; returns how many wound applications succeeded.
        /// </summary>
        private static int ApplyWoundsNearby(int copies)
        {
            int applied = 0;
            try
            {
                foreach (UnityEngine.Object obj in Resources.FindObjectsOfTypeAll(typeof(Characters.Character)))
                {
                    Characters.Character c = obj as Characters.Character;
                    // FindObjectsOfTypeAll also returns inactive objects, so those are skipped.
                    if (c == null || c == _player || c.gameObject == null || !c.gameObject.activeInHierarchy) continue;
                    if (c.health == null || c.health.dead) continue;                  // explicit HP>0 exclusion
                    if (c.type == Characters.Character.Type.Player || c.type == Characters.Character.Type.PlayerMinion) continue;
                    if (Vector3.Distance(c.transform.position, _player.transform.position) > Radius) continue;
                    // Example: 3 copies try 6 wounds per enemy; only applications that GiveStatus
                    // reports as successful are counted.
                    for (int i = 0; i < 2 * copies; i++)       // 2 × copies wounds
                        if (_player.GiveStatus(c, new Characters.CharacterStatus.ApplyInfo(Characters.CharacterStatus.Kind.Wound))) applied++;
                }
            }
            catch { /* never surface to the heal hook */ }
            // An exception partway through still returns the count reached so far.
            return applied;
        }

        /// <summary>Per-frame driver from <see cref="Tick"/>. While the player holds at
        ///  least one Miracle Grail, any HP ABOVE the max bleeds out at 1 HP/s; once the
        ///  player no longer carries one, the overheal is cut back to max at once.</summary>
        private static void DecayOverheal(Characters.Character pl, float deltaTime)
        {
            try
            {
                if (pl == null || pl.health == null) return;
                if (CopiesOf(pl) <= 0)
                {
                    if (pl.health.currentHealth > pl.health.maximumHealth) pl.health.SetCurrentHealth(pl.health.maximumHealth);
                    _overAccum = 0f; _lastOver = 0;
                    return;
                }
                double over = pl.health.currentHealth - pl.health.maximumHealth;
                if (over <= 0) { _overAccum = 0f; _lastOver = 0; return; }

                // Negative deltas are ignored.
                _overAccum += Mathf.Max(0f, deltaTime);
                // Example: three frames of 0.4 s accumulate to 1.2, remove one point on the third
                // frame and carry 0.2 forward; a single 2.5 s frame removes two points at once.
                while (_overAccum >= 1f)
                {
                    _overAccum -= 1f;
                    over = pl.health.currentHealth - pl.health.maximumHealth;
                    if (over <= 0) break;
                    // Math.Min keeps a fractional surplus such as 0.4 from dropping the pool below
                    // max.
                    pl.health.SetCurrentHealth(pl.health.currentHealth - Math.Min(1, over));
                }
                // over holds the surplus measured before the last decrement, or the starting
                // surplus when no whole second passed.
                if (Math.Abs(over - _lastOver) > 0.01) { _lastOver = over; Probe.Append(string.Format("miracle grail: 超出血上限 {0:0.#} 点，每秒流失 1 点", over)); }
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // Overheal: the heal runs as vanilla; afterwards the pool is raised to
        // before + heal when that lies above max, so heals below max are untouched.
        // ---------------------------------------------------------------

        /// <summary>State carried from prefix to postfix for the heal patches.
        ///  `beforeMax` snapshots maximumHealth before a SetHealth call.</summary>
        private sealed class HealState
        {
            /// <summary>
            /// Pool value when the prefix ran.
            /// </summary>
            public double before;
            public double beforeMax;
            /// <summary>
            /// Requested heal before TakingHealAmount scaling; left 0 by the SetHealth prefix.
            /// </summary>
            public double amount;
        }

        /// <summary>
        /// Wraps SetHealth(double,double) so a call made while overhealed keeps the surplus: the
        /// prefix records it and the postfix restores it on top of the new maximum.
        /// </summary>
        [HarmonyPatch(typeof(Characters.Health), "SetHealth", new System.Type[] { typeof(double), typeof(double) })]
        [HarmonyPrefix]
        private static void BeforeSetHealth(Characters.Health __instance, out HealState __state)
        {
            __state = null;
            try
            {
                if (__instance == null || __instance.owner == null) return;
                if (CopiesOf(__instance.owner) <= 0) return;
                // Only an existing surplus is recorded; otherwise the state stays null and the
                // postfix does nothing.
                if (__instance.currentHealth <= __instance.maximumHealth) return;   // not overhealed
                __state = new HealState { before = __instance.currentHealth, beforeMax = __instance.maximumHealth };
            }
            catch { /* never surface to the hot path */ }
        }

        [HarmonyPatch(typeof(Characters.Health), "SetHealth", new System.Type[] { typeof(double), typeof(double) })]
        [HarmonyPostfix]
        private static void AfterSetHealth(Characters.Health __instance, HealState __state)
        {
            try
            {
                if (__instance == null || __state == null || __instance.owner == null) return;
                if (CopiesOf(__instance.owner) <= 0) return;
                double over = __state.before - __state.beforeMax;
                if (over <= 0) return;
                // Example: 120 of max 100 before the call and a new max of 110 give a target of
                // 130.
                double newMax = __instance.maximumHealth + over;
                // Only raises the pool, so a call that already left it higher is kept.
                if (__instance.currentHealth < newMax) __instance.SetCurrentHealth(newMax);   // restore overheal
            }
            catch { /* never surface */ }
        }

        // ---------------------------------------------------------------
        // Heal hooks: overheal fill + wound trigger. No cooldown — every
        // interaction fires.
        // ---------------------------------------------------------------

        [HarmonyPatch(typeof(Characters.Health), "Heal", new System.Type[] { typeof(double), typeof(bool) })]
        [HarmonyPrefix]
        private static void BeforeHeal(Characters.Health __instance, double amount, out HealState __state)
        {
            __state = null;
            try
            {
                if (__instance == null || __instance.owner == null) return;
                if (CopiesOf(__instance.owner) <= 0) return;
                // Recorded for every carrier, not only when overhealed, because ApplyOverheal
                // needs the starting point to let a heal cross the max.
                __state = new HealState { before = __instance.currentHealth, amount = amount };
            }
            catch { /* never surface to the hot path */ }
        }

        [HarmonyPatch(typeof(Characters.Health), "Heal", new System.Type[] { typeof(double), typeof(bool) })]
        [HarmonyPostfix]
        private static void AfterHeal(Characters.Health __instance, HealState __state)
        {
            // Order matters: at full health the original's clamp leaves no gain, and only after
            // ApplyOverheal raises the pool does TriggerWounds see an effective heal.
            ApplyOverheal(__instance, __state, true);
            TriggerWoundsOnHeal(__instance, __state, "Heal");
        }

        // FixedAmountHeal does not route through Heal, so it gets its own hooks.

        [HarmonyPatch(typeof(Characters.Health), "FixedAmountHeal", new System.Type[] { typeof(double), typeof(bool) })]
        [HarmonyPrefix]
        private static bool BeforeFixedHeal(Characters.Health __instance, double amount, bool notify, out HealState __state)
        {
            // An already-overhealed pool takes the heal on top here and the original
            // (which would clamp to max) is skipped.
            __state = null;
            try
            {
                if (__instance == null || __instance.owner == null) return true;
                if (CopiesOf(__instance.owner) <= 0) return true;
                // TryHealAboveMax has already notified and fired wounds; returning false skips the
                // original, and the postfix still runs but sees a null state and does nothing.
                if (TryHealAboveMax(__instance, amount, notify, false, true, "FixedAmountHeal")) return false; // pool grows past max
                __state = new HealState { before = __instance.currentHealth, amount = amount };
            }
            catch { /* never surface to the heal path */ }
            // Any exception falls through to the original method.
            return true;
        }

        [HarmonyPatch(typeof(Characters.Health), "FixedAmountHeal", new System.Type[] { typeof(double), typeof(bool) })]
        [HarmonyPostfix]
        private static void AfterFixedHeal(Characters.Health __instance, HealState __state)
        {
            // The fixed amount is not scaled by TakingHealAmount, so the overheal target is before
            // + amount.
            ApplyOverheal(__instance, __state, false);
            TriggerWoundsOnHeal(__instance, __state, "FixedAmountHeal");
        }

        [HarmonyPatch(typeof(Characters.Health), "Heal", new System.Type[] { typeof(Characters.Health.HealInfo) })]
        [HarmonyPrefix]
        private static void BeforeHealInfo(Characters.Health __instance, Characters.Health.HealInfo info, out HealState __state)
        {
            __state = null;
            try
            {
                if (__instance == null || __instance.owner == null) return;
                if (CopiesOf(__instance.owner) <= 0) return;
                // Same flow as Heal(double,bool), with the amount read from info; this overload
                // has no above-max prefix, so the postfix restores any overheal.
                __state = new HealState { before = __instance.currentHealth, amount = info.amount };
            }
            catch { /* never surface to the heal hot path */ }
        }

        [HarmonyPatch(typeof(Characters.Health), "Heal", new System.Type[] { typeof(Characters.Health.HealInfo) })]
        [HarmonyPostfix]
        private static void AfterHealInfo(Characters.Health __instance, HealState __state)
        {
            // Scaled by TakingHealAmount, then checked for an effective heal as in the other
            // postfixes.
            ApplyOverheal(__instance, __state, true);
            TriggerWoundsOnHeal(__instance, __state, "Heal(HealInfo)");
        }

        /// <summary>
        /// Raises the pool to before + received when that exceeds max and the original left it
        /// lower, so heals that stay under max are untouched.
        /// </summary>
        private static void ApplyOverheal(Characters.Health health, HealState state, bool multiplyByHealStat)
        {
            try
            {
                if (health == null || state == null || health.owner == null) return;
                if (CopiesOf(health.owner) <= 0) return;

                double received = state.amount;
                if (multiplyByHealStat && health.owner.stat != null)
                    received *= health.owner.stat.GetFinal(Characters.Stat.Kind.TakingHealAmount);

                double wanted = state.before + received;
                // Example: before 95, max 100, amount 10 with scale 1: the original leaves 100,
                // wanted is 105 > 100, so the pool becomes 105.
                if (wanted > health.maximumHealth && health.currentHealth < wanted)
                    health.SetCurrentHealth(wanted);
            }
            catch { /* never surface to the heal hot path */ }
        }

        /// <summary>
        /// Counts matching inventory items; a missing inventory or any exception gives 0, which
        /// turns off every effect that checks copies.
        /// </summary>
        private static int CopiesOf(Characters.Character pl)
        {
            try
            {
                Characters.Player.Inventory inv = pl != null && pl.playerComponents != null ? pl.playerComponents.inventory : null;
                List<Item> items = inv != null && inv.item != null ? inv.item.items : null;
                if (items == null) return 0;
                int n = 0;
                for (int i = 0; i < items.Count; i++)
                {
                    Item it = items[i];
                    if (it == null || it.name == null) continue;
                    string nm = it.name;
                    // Instantiated Unity objects carry a "(Clone)" suffix, so
                    // "MiracleGrail(Clone)" also counts.
                    if (nm.EndsWith("(Clone)", StringComparison.Ordinal)) nm = nm.Substring(0, nm.Length - "(Clone)".Length);
                    if (nm == ItemName) n++;
                }
                return n;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Detaches the bleed handler and clears per-player state; the next Tick or player Awake
        /// subscribes again.
        /// </summary>
        internal static void ResetRun()
        {
            try { if (_player != null && _player.status != null) _player.status.onApplyBleed -= OnApplyBleed; } catch { }
            _player = null;
            _subscribedPlayerId = 0;
            _nextHealAt = 0f;
            _overAccum = 0f;
            _lastOver = 0;
            _inCupHeal = false;
            _healTriggers = 0;
            _overHealEvents = 0;
        }

        /// <summary>Startup self-check: verify the bleed event exists and the heal
        ///  / wound hook methods all resolve. Does NOT exercise gameplay; run once
        ///  at load so schema drift fails LOUD instead of silently disabling.</summary>
        internal static void SelfCheck()
        {
            try
            {
                // Each probe resolves a member the patches rely on by exact name and signature; a
                // renamed member or changed parameter types show as MISSING.
                bool bleedEvt = typeof(Characters.CharacterStatus).GetEvent("onApplyBleed") != null;
                bool fixedHeal = AccessTools.Method(typeof(Characters.Health), "FixedAmountHeal", new System.Type[] { typeof(double), typeof(bool) }) != null;
                bool healInfo = AccessTools.Method(typeof(Characters.Health), "Heal", new System.Type[] { typeof(Characters.Health.HealInfo) }) != null;
                bool setHealth = AccessTools.Method(typeof(Characters.Health), "SetHealth", new System.Type[] { typeof(double), typeof(double) }) != null;
                bool healRef = AccessTools.Method(typeof(Characters.Health), "Heal", new System.Type[] { typeof(double).MakeByRefType(), typeof(bool) }) != null;
                bool woundKind = System.Enum.IsDefined(typeof(Characters.CharacterStatus.Kind), Characters.CharacterStatus.Kind.Wound);
                string line = "self-check miracle grail: onApplyBleed=" + (bleedEvt ? "ok" : "MISSING")
                    + " FixedAmountHeal=" + (fixedHeal ? "ok" : "MISSING") + " HealInfo=" + (healInfo ? "ok" : "MISSING")
                    + " HealRef=" + (healRef ? "ok" : "MISSING")
                    + " SetHealth=" + (setHealth ? "ok" : "MISSING")
                    + " Kind.Wound=" + (woundKind ? "ok" : "MISSING")
                    + " " + string.Format("=> {0} (原效果保留；流血回 1×件数 生命/1s + 任意回血 ⇒ 周围 2×件数 次创伤·无冷却 + 超上限每秒流失 1；heals={1}, healTriggers={2}, overHealEvents={3}, wounds={4})",
                        bleedEvt && fixedHeal && healInfo && healRef && setHealth && woundKind ? "PASS" : "FAIL", _heals, _healTriggers, _overHealEvents, _wounds);
                Probe.Append(line);
                if (!(bleedEvt && fixedHeal && healInfo && healRef && woundKind) && Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] " + line);
            }
            catch (Exception ex)
            {
                Probe.Append("self-check miracle grail failed: " + ex.Message);
            }
        }
    }
}
