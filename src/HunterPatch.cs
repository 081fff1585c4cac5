/*
 * Adds extra critical bonuses and multi-stage skill charging for the player's Hunter-named
 * weapons, and appends a note to matching skull description strings. Tick runs at most every half
 * second: it works out the grade from the current weapon name, adds the grade's bonus on top of
 * cached original values in distance-damage abilities, keeps the damage-event subscription in
 * place and dumps charge actions once. A Harmony prefix on Action.DoMotion follows each charge
 * action's motions and queues a re-entry into the charging motion, which FastTick starts once it
 * is due. The shared _grade and _chargeStacks fields link these parts, and OnGiveDamage uses the
 * stack count to scale skill damage.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using UnityEngine;
using BepInEx.Logging;
using Characters;

namespace StrongerItems
{
internal static class HunterPatch
{
    /// <summary>
    /// Resolved once by reflection so IsHeld can read the action's button; if it is null, IsHeld
    /// treats the key as held.
    /// </summary>
    private static readonly PropertyInfo? DefaultButtonProp =
        AccessTools.Property(typeof(Characters.Actions.Action), "defaultButton");
    /// <summary>
    /// Keyed by action instance ID, this counts the charged motions seen since the anticipation
    /// motion or since a fresh charging motion that was not started as an extra stage.
    /// </summary>
    private static readonly Dictionary<int, int> ChargeCycles = new Dictionary<int, int>();
    /// <summary>
    /// Maps an action instance ID to the Time.time at which FastTick should start the next extra
    /// charge; entries are removed when due or when a new anticipation begins.
    /// </summary>
    private static readonly Dictionary<int, float> PendingExtraAt = new Dictionary<int, float>();
    // 额外蓄力开始时置 true；随后进入蓄力段时据此保留已蓄段数而不清零。
    private static readonly Dictionary<int, bool> InExtra = new Dictionary<int, bool>();
    /// <summary>
    /// Holds the action for each ID queued in PendingExtraAt, so that FastTick can call DoMotion on
    /// it without looking it up again.
    /// </summary>
    private static readonly Dictionary<int, Characters.Actions.Action> PendingAction = new Dictionary<int, Characters.Actions.Action>();
    private static readonly MethodInfo? DoMotionMethod =
        AccessTools.Method(typeof(Characters.Actions.Action), "DoMotion",
            new Type[] { typeof(Characters.Actions.Motion) });

    /// <summary>
    /// The five ModifyDamageByDistance lookups decide the "fields ok" flag in Install and
    /// SelfCheck; ApplyDistanceBonus writes the crit-chance, crit-damage and discrete fields
    /// through Set.
    /// </summary>
    private static readonly FieldInfo? SkipMaxOverField =
        AccessTools.Field(typeof(Characters.Abilities.ModifyDamageByDistance), "_skipMaxOver");
    private static readonly FieldInfo? SkipMinUnderField =
        AccessTools.Field(typeof(Characters.Abilities.ModifyDamageByDistance), "_skipMinUnder");
    private static readonly FieldInfo? CritChanceField =
        AccessTools.Field(typeof(Characters.Abilities.ModifyDamageByDistance), "additionalCriticalChance");
    private static readonly FieldInfo? CritDamageField =
        AccessTools.Field(typeof(Characters.Abilities.ModifyDamageByDistance), "_additionalCriticalDamagePercentMultiplier");
    private static readonly FieldInfo? DiscreteField =
        AccessTools.Field(typeof(Characters.Abilities.ModifyDamageByDistance), "_discrete");
    private static readonly FieldInfo? MaxBonusChanceField =
        AccessTools.Field(typeof(Characters.Abilities.Customs.CriticalChanceByDistance), "_maxBonusCriticalChance");

    private static readonly FieldInfo? ChargingField =
        AccessTools.Field(typeof(Characters.Actions.ChargeAction), "_charging");
    private static readonly FieldInfo? ChargedField =
        AccessTools.Field(typeof(Characters.Actions.ChargeAction), "_charged");
    private static readonly FieldInfo? FinishField =
        AccessTools.Field(typeof(Characters.Actions.ChargeAction), "_finish");
    private static readonly FieldInfo? EarlyFinishField =
        AccessTools.Field(typeof(Characters.Actions.ChargeAction), "_earlyFinish");
    private static readonly FieldInfo? AnticipationField =
        AccessTools.Field(typeof(Characters.Actions.ChargeAction), "_anticipation");

    /// <summary>
    /// One delegate instance is kept in a field so that each call to KeepAlivePriority passes the
    /// same handler object.
    /// </summary>
    private static readonly Characters.GiveDamageDelegate GiveDamageHandler = OnGiveDamage;

    /// <summary>
    /// Holds the weapon name from the last GetGrade call; it is "?" when no weapon was found.
    /// </summary>
    private static string _headName = "?";
    // 每个距离组件的原版 (additionalCriticalChance, _additionalCriticalDamagePercentMultiplier)，按实例缓存。
    private static readonly Dictionary<int, float[]> Originals = new Dictionary<int, float[]>();

    /// <summary>
    /// Tick does its work at most once per 0.5 seconds of game time, whatever rate Ticker calls it
    /// at.
    /// </summary>
    private const float TickInterval = 0.5f;
    private static float _nextTick;
    private static int _playerId;
    private static int _grade;
    private static int _logApply;
    private static int _logCharge;
    private static bool _zeroedByDistance;

    /// <summary>
    /// Must run once with the plugin's Harmony instance before any of the charge tracking can work,
    /// because the DoMotion prefix is the only thing that feeds the charge state.
    /// </summary>
    internal static void Install(HarmonyLib.Harmony harmony)
    {
        // Both callbacks are registered before patching, so Tick still applies the distance bonus
        // even when the DoMotion patch fails.
        Ticker.Register(Tick);
        Ticker.Register(FastTick);

        // ---- 多段蓄力：技能键按住时蓄满后再回到蓄力段 ⇒ 开始下一段蓄力（最多 +1 / +2）----
        try
        {
            MethodInfo? doMotionMi = AccessTools.Method(typeof(Characters.Actions.Action), "DoMotion",
                new Type[] { typeof(Characters.Actions.Motion) });
            if (doMotionMi != null)
            {
                // The prefix is resolved by name from this class, so renaming BeforeDoMotion would
                // break this patch.
                harmony.Patch(doMotionMi,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(HunterPatch), nameof(BeforeDoMotion))));
                Probe.Append("hunter: 已挂 Action.DoMotion 前缀（技能蓄满可回到蓄力段 ⇒ 多段蓄力）✓");
            }
            else Probe.Append("hunter: DoMotion 没找到 ✗（多段蓄力挂不上）");
        }
        catch (System.Exception e)
        {
            if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] hunter doMotion patch failed: " + e);
        }

        // This only controls a warning in the startup message; the hooks are installed whatever
        // the result, and Set skips each missing field on its own.
        bool fieldsOk = SkipMaxOverField != null && SkipMinUnderField != null
                        && CritChanceField != null && CritDamageField != null && DiscreteField != null;
        Probe.Append("hunter: 已启动 ✓（内圈→暴击伤害、外圈→暴击率；弓箭大师 12.5%、狙击手 25%）"
                     + (fieldsOk ? "" : " ⚠ 字段解析不全"));
    }

    /// <summary>
    /// Clears the per-run state so that cached originals and charge counters from a previous
    /// character do not carry over. InExtra and the log counters are left as they are.
    /// </summary>
    internal static void ResetRun()
    {
        _grade = 0; _headName = "?"; _playerId = 0;
        _zeroedByDistance = false;
        ChargeCycles.Clear(); PendingExtraAt.Clear(); PendingAction.Clear(); Originals.Clear();
    }

    // 做法：在「原版取暴/不暴」之上**追加**暴击率/暴击伤害，再把它设为离散（跨过级距自动更新）。
    private static void Tick(float deltaTime)
    {
        try
        {
            // The next due time is set before the enabled check, so that a disabled feature still
            // only checks twice a second.
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + TickInterval;
            if (!SkullEnhance.Enabled) return;

            Characters.Character? pl = ItemCopies.CurrentPlayer();
            if (pl == null || pl.stat == null || pl.ability == null) return;
            int id = pl.GetInstanceID();
            if (id != _playerId) { _playerId = id; _zeroedByDistance = false; }
            TryNotes();

            // The out parameters overwrite _grade and _headName on every tick, even when the
            // result is false, so a non-Hunter weapon leaves _grade at 0 and BeforeDoMotion goes
            // back to passing every motion through unchanged.
            if (!GetGrade(pl, out _grade, out _headName))
            {
                _grade = 0;
                // Charge state is only cleared and logged when there is something to clear, so
                // standing on a non-Hunter weapon does not log again on each tick.
                if (_chargeStacks != 0 || ChargeCycles.Count > 0 || PendingExtraAt.Count > 0)
                {
                    _chargeStacks = 0; _chargeUntil = 0f;
                    ChargeCycles.Clear(); PendingExtraAt.Clear(); PendingAction.Clear();
                    Probe.Append("hunter: 已不是弓箭系头骨 ⇒ 额外蓄力状态已清空 ✓");
                }
                return;
            }

            // Grade 3 gets 0.25; grades 1 and 2 both get 0.125.
            float bonus = (_grade == 3) ? 0.25f : 0.125f;   // 狙击手 +25%，弓箭大师 +12.5%
            ApplyDistanceBonus(pl, bonus);

            // The subscription is refreshed on every tick, and onStopCharging is moved over when
            // the player instance changes.
            KeepChargeSubscriptions(pl);
            DumpCharge(pl);
        }
        catch (System.Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] hunter tick failed: " + e); }
    }

    /// <summary>
    /// Matches the current weapon's object name by case-insensitive substring. The most specific
    /// pattern must come first because "Hunter" also matches the other two: "Hunter_2(Clone)" gives
    /// grade 2, while "Hunter_3" gives 3. Any failure along the way returns false with grade 0.
    /// </summary>
    private static bool GetGrade(Characters.Character pl, out int grade, out string name)
    {
        grade = 0; name = "?";
        try
        {
            Characters.Player.Inventory? inv = pl.playerComponents != null ? pl.playerComponents.inventory : null;
            Characters.Player.WeaponInventory? wep = inv != null ? inv.weapon : null;
            Characters.Gear.Weapons.Weapon? w = wep != null ? wep.current : null;
            if (w == null) return false;
            name = w.name ?? "?";
            // Only this name check sets grade 3, and grade 3 is the only grade with the larger
            // bonus and two extra stages.
            if (name.IndexOf("Hunter_3", StringComparison.OrdinalIgnoreCase) >= 0) { grade = 3; return true; }
            if (name.IndexOf("Hunter_2", StringComparison.OrdinalIgnoreCase) >= 0) { grade = 2; return true; }
            if (name.IndexOf("Hunter", StringComparison.OrdinalIgnoreCase) >= 0) { grade = 1; return true; }
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Adds the bonus to each distance ability's cached original values rather than to its current
    /// values, so repeated ticks do not compound. For example, with an original crit chance of 0.1
    /// at grade 3, every tick writes 0.35, not 0.35 and then 0.6.
    /// </summary>
    private static void ApplyDistanceBonus(Characters.Character pl, float bonus)
    {
        try
        {
            if (SkipMaxOverField == null || SkipMinUnderField == null) return;
            int changed = 0;
            for (int i = 0; i < pl.ability.Count; i++)
            {
                Characters.Abilities.IAbilityInstance? ai = pl.ability[i];
                if (ai == null) continue;
                // Only ModifyDamageByDistance abilities are changed. Those with both skip flags
                // set, or with neither set, are counted but left unchanged.
                if (!(ai.ability is Characters.Abilities.ModifyDamageByDistance mdbd)) continue;

                bool skipMax = mdbd._skipMaxOver, skipMin = mdbd._skipMinUnder;
                int key = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(mdbd);
                float[]? orig;
                // The originals are captured the first time an instance is seen, keyed by identity
                // hash; they are cleared only by ResetRun. A grade change then recomputes from the
                // same base values.
                if (!Originals.TryGetValue(key, out orig)) { orig = new[] { mdbd.additionalCriticalChance, mdbd._additionalCriticalDamagePercentMultiplier }; Originals[key] = orig; }

                // On the inner ring the chance is reset to its original and only crit damage gets
                // the bonus; the outer ring does the reverse. Setting discrete to true is part of
                // both writes.
                if (skipMax && !skipMin)       // 内圈（近身）⇒ 额外暴击伤害
                {
                    Set(CritChanceField, mdbd, orig[0]);
                    Set(CritDamageField, mdbd, orig[1] + bonus);
                    Set(DiscreteField, mdbd, true);
                    changed++;
                }
                else if (skipMin && !skipMax)  // 外圈 ⇒ 额外暴击率
                {
                    Set(CritChanceField, mdbd, orig[0] + bonus);
                    Set(CritDamageField, mdbd, orig[1]);
                    Set(DiscreteField, mdbd, true);
                    changed++;
                }
            }
            // Logs at most eight times, however many ticks change a component.
            if (changed > 0 && _logApply < 8)
            {
                _logApply++;
                Probe.Append("hunter: '" + _headName + "' 在**原版增益之上**追加：内圈暴击伤害+"
                             + (bonus * 100f).ToString("0.#") + "%、外圈暴击率+" + (bonus * 100f).ToString("0.#") + "% ✓"
                             + "（改了 " + changed + " 个距离组件，第 " + _logApply + " 次）");
            }
        }
        catch (System.Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] hunter distance failed: " + e); }
    }

    // ---- 多段蓄力：技能蓄满可回到蓄力段 ⇒ 开始下一段蓄力，最多再蓄 2 段（共 3 段）----
    // 订阅 onStopCharging（公开事件）只当个「蓄满了」的标记，真正触发靠 DoMotion 前缀。
    private const float ChargeWindow = 2f;
    private static Characters.Character? _chargeOwner;
    private static int _chargeSubId;
    private static int _chargeStacks;                 // 当前额外蓄力层数（0..n）；0 = 没吃到加成
    /// <summary>
    /// The Time.time after which OnGiveDamage drops the stacks; it is set to +10s on a charged
    /// motion, +6s on finish and +2s when an early finish is swapped.
    /// </summary>
    private static float _chargeUntil;
    private static int _logCharged;
    private static int _logChargeHit;
    private static int _chargeStops;
    private static int _logMotion;
    private static Badge? _chargeBadge;
    private static int _logExtraStart;

    // 换了主角时重新订阅 onStopCharging（公开事件，直接 += 即可）——
    // 只用来记「当前蓄满了」。真正的逻辑走 Action.DoMotion 前缀。
    private static void KeepChargeSubscriptions(Characters.Character pl)
    {
        try
        {
            int id = pl.GetInstanceID();
            // The player instance ID is compared so that a new character unsubscribes the old
            // owner and starts with zero stacks. Failures while subscribing or unsubscribing are
            // ignored.
            if (_chargeSubId != id)
            {
                if (_chargeOwner != null) { try { _chargeOwner.onStopCharging -= OnStopCharging; } catch { } }
                _chargeOwner = pl; _chargeSubId = id; _chargeStacks = 0; _chargeUntil = 0f;
                try { pl.onStopCharging += OnStopCharging; } catch { }
                Probe.Append("hunter: 已订阅 onStopCharging ✓（技能蓄满 ⇒ 额外蓄力层数 +1，层数越高技能伤害越高）");
            }
            // 额外蓄力的技能伤害加成挂在 onGiveDamage 上。
            Type gdType = AccessTools.TypeByName("Characters.GiveDamageDelegate") ?? typeof(Characters.GiveDamageDelegate);
            // The type is looked up by name first and falls back to the compile-time type, then
            // passed with priority 0 and a "hunter charge" label.
            SubscriptionKeeper.KeepAlivePriority(pl, "onGiveDamage", gdType, GiveDamageHandler, 0, "hunter charge");
        }
        catch (System.Exception e)
        {
            if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] hunter charge subscribe failed: " + e);
        }
    }

    /// <summary>
    /// Only counts and logs completed charges of Charge-type actions; it does not change stacks or
    /// timing.
    /// </summary>
    private static void OnStopCharging(Characters.Actions.Action action)
    {
        try
        {
            if (action == null || action.type != Characters.Actions.Action.Type.Charge) return;  // type 4 = 蓄力动作
            _chargeStops++;
            if (_logCharged < 10)
            {
                _logCharged++;
                Probe.Append("hunter: 技能蓄力完成（第 " + _chargeStops + " 次；多段蓄力见 `额外蓄力 第N段` 行）");
            }
        }
        catch (System.Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] hunter charging failed: " + e); }
    }

    // 每段技能伤害倍率与额外段数上限（狙击手 +75%/段、最多 2 段，其余 +50%/段、最多 1 段）。
    private static double PerChargeBonus() => (_grade == 3) ? 0.75 : 0.5;
    /// <summary>
    /// Together with PerChargeBonus this sets the cap: grade 3 allows two extra stages at +0.75
    /// each (up to ×2.5 skill damage); any other grade allows one at +0.5 (×1.5).
    /// </summary>
    private static int ExtraStagesWanted() => (_grade == 3) ? 2 : 1;

    // 技能键当前是否按住（defaultButton.IsPressed）
    private static bool IsHeld(Characters.Actions.Action action)
    {
        try
        {
            // Each failure path returns true, so a button state that cannot be read counts as held
            // and the extra charging goes on.
            if (DefaultButtonProp == null) return true;
            object? btn = DefaultButtonProp.GetValue(action);
            if (btn == null) return true;
            PropertyInfo? ip = btn.GetType().GetProperty("IsPressed", BindingFlags.Instance | BindingFlags.Public);
            if (ip == null) return true;
            return (bool)ip.GetValue(btn)!;
        }
        catch { return true; }
    }

    // 排队的额外蓄力：到点且技能键仍按住 ⇒ 重新进入蓄力段。
    private static void FastTick(float deltaTime)
    {
        try
        {
            if (PendingExtraAt.Count == 0) return;
            // Due IDs are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating it would throw.
            List<int>? due = null;
            foreach (KeyValuePair<int, float> kv in PendingExtraAt)
            {
                if (Time.time < kv.Value) continue;
                if (due == null) due = new List<int>();
                due.Add(kv.Key);
            }
            if (due == null) return;

            for (int i = 0; i < due.Count; i++)
            {
                int id = due[i];
                PendingExtraAt.Remove(id);
                Characters.Actions.Action action;
                // A queued stage is dropped rather than delayed if the key was let go during the
                // 0.25s wait.
                if (!PendingAction.TryGetValue(id, out action) || action == null || !IsHeld(action)) continue;
                Characters.Actions.Motion charging = ((Characters.Actions.ChargeAction)action)._charging;
                if (charging == null) continue;
                int cycles;
                ChargeCycles.TryGetValue(id, out cycles);
                // The flag must be set before DoMotion, because that call goes back through
                // BeforeDoMotion, which reads the flag to keep ChargeCycles instead of resetting
                // it to zero, and then clears it.
                InExtra[id] = true;
                action.DoMotion(charging);
                _logExtraStart++;
                if (_logExtraStart <= 12)
                    Probe.Append("hunter: 额外蓄力 第 " + Math.Max(1, cycles) + " 段开始（原本那段已演完，松开释放）");
            }
        }
        catch (System.Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] hunter fast tick failed: " + e); }
    }

    private static void UpdateChargeBadge(int extra, int want)
    {
        try
        {
            if (_chargeOwner == null) return;
            string icon = _headName != null ? _headName.Replace("(Clone)", "") : "Hunter";
            if (_chargeBadge == null)
                _chargeBadge = new Badge("hunter charge", () => Badge.ItemIcon(icon), Badge.Glyph.Cross,
                    new Color(0.55f, 0.9f, 0.6f, 1f));
            if (!_chargeBadge.attached) _chargeBadge.Attach(_chargeOwner);
            int shown = Math.Max(1, Math.Min(want, extra));
            _chargeBadge.Update(0f, shown);
            _chargeBadge.SetActive(true);
        }
        catch (System.Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] hunter charge badge failed: " + e); }
    }

    private static void HideChargeBadge()
    {
        try { if (_chargeBadge != null) _chargeBadge.SetActive(false); } catch { }
    }

    // Action.DoMotion 前缀：跟踪蓄力动作的各段。蓄满且仍按住 ⇒ 排队下一段额外蓄力；
    // 已蓄满过又提前松开 ⇒ 改放完全体，带着已蓄的额外段数。
    private static bool BeforeDoMotion(Characters.Actions.Action __instance, ref Characters.Actions.Motion motion)
    {
        try
        {
            // Every path returns true, so the original DoMotion always runs; only the ref motion
            // may change, and only when an early finish is swapped.
            if (__instance == null || motion == null) return true;
            if (_grade <= 0) return true;
            if (__instance.type != Characters.Actions.Action.Type.Charge) return true;
            if (!(__instance is Characters.Actions.ChargeAction charge)) return true;

            int id = __instance.GetInstanceID();
            Characters.Actions.Motion charging = charge._charging;
            Characters.Actions.Motion charged = charge._charged;
            Characters.Actions.Motion finish = charge._finish;
            Characters.Actions.Motion earlyFinish = charge._earlyFinish;
            Characters.Actions.Motion anticipation = charge._anticipation;
            int cycles;
            ChargeCycles.TryGetValue(id, out cycles);

            // Anticipation marks a new charge attempt: cycles and stacks are reset, and any queued
            // extra stage for this action is cancelled.
            if (anticipation != null && motion == anticipation)
            {
                ChargeCycles[id] = 0;
                _chargeStacks = 0;
                PendingExtraAt.Remove(id);
                PendingAction.Remove(id);
                return true;
            }

            if (_logMotion < 40)
            {
                _logMotion++;
                string kind = "other";
                if (charging != null && motion == charging) kind = "charging";
                else if (charged != null && motion == charged) kind = "charged";
                else if (finish != null && motion == finish) kind = "finish";
                else if (earlyFinish != null && motion == earlyFinish) kind = "earlyFinish";
                Probe.Append("hunter diag: DoMotion " + kind + "（松开=" + (!IsHeld(__instance)) + "，已完成蓄力 " + cycles + " 次）");
            }

            // A charging motion that was not started by FastTick is treated as a fresh charge, so
            // the count starts again from zero.
            if (charging != null && motion == charging)
            {
                bool inExtra;
                InExtra.TryGetValue(id, out inExtra);
                if (inExtra) InExtra[id] = false;
                else { ChargeCycles[id] = 0; cycles = 0; _chargeStacks = 0; }
            }

            int want = ExtraStagesWanted();
            // A trace at grade 3 shows the counting. The first charged gives cycles 1, extra 0 and
            // queues a stage; the second gives cycles 2 and stacks 1; the third gives cycles 3 and
            // stacks 2, which reaches want, so nothing more is queued.
            if (charged != null && motion == charged)
            {
                cycles++;
                ChargeCycles[id] = cycles;
                // The first charged motion is the normal full charge, so only cycles beyond one
                // count as extra stages.
                int extra = Math.Max(0, cycles - 1);
                _chargeStacks = Math.Min(want, extra);
                _chargeUntil = Time.time + 10f;
                // A stage is queued 0.25s ahead while the key is held and under the cap. The
                // damage shown in the log is for the stage that is about to start, not for the
                // current one.
                if (IsHeld(__instance) && extra < want && charging != null)
                {
                    PendingExtraAt[id] = Time.time + 0.25f;
                    PendingAction[id] = __instance;
                    if (_logCharged < 20)
                        Probe.Append("hunter: 蓄力第 " + cycles + " 段完成 ⇒ 准备额外蓄力 第 " + (extra + 1) + " 段（上限 " + want
                                     + "，松开释放；技能伤害 ×" + (1d + PerChargeBonus() * Math.Min(want, extra + 1)).ToString("0.##") + "）");
                }
                else if (extra >= want && _logCharged < 20)
                {
                    _logCharged++;
                    Probe.Append("hunter: 额外蓄力已满 " + want + " 段 ⇒ 技能伤害 ×"
                                 + (1d + PerChargeBonus() * _chargeStacks).ToString("0.##") + "（等松开释放）");
                }
                return true;
            }

            // Comparison is against the motion as it was passed in, so an early finish swapped to
            // finish below does not reach this line and keeps the 2s window.
            if (finish != null && motion == finish) _chargeUntil = Time.time + 6f;

            if (earlyFinish != null && motion == earlyFinish)
            {
                // An early release after at least one full charge becomes the full finish motion.
                // For example, releasing with cycles 2 at grade 3 gives stacks min(2, 1) = 1,
                // which is ×1.75 skill damage.
                if (cycles >= 1 && finish != null)
                {
                    motion = finish;
                    _chargeStacks = Math.Min(want, cycles - 1);
                    _chargeUntil = Time.time + 2f;
                    if (_logCharged < 20)
                        Probe.Append("hunter: 松开技能 ⇒ 放完全体（额外蓄力 " + _chargeStacks + " 段，技能伤害 ×"
                                     + (1d + PerChargeBonus() * _chargeStacks).ToString("0.##") + "）");
                }
                return true;
            }
            return true;
        }
        catch { return true; }
    }

    /// <summary>
    /// Scales only Skill-type damage by 1 + PerChargeBonus × _chargeStacks, and drops the stacks
    /// once the window has passed. It returns false on every path.
    /// </summary>
    private static bool OnGiveDamage(Characters.ITarget target, ref Characters.Damage damage)
    {
        try
        {
            if (_chargeStacks <= 0) return false;
            // A zero _chargeUntil means no expiry has been set.
            if (_chargeUntil > 0f && Time.time > _chargeUntil) { _chargeStacks = 0; _chargeUntil = 0f; return false; }
            if (damage.motionType != Characters.Damage.MotionType.Skill) return false;
            double mult = 1d + PerChargeBonus() * _chargeStacks;
            // The factor is multiplied into the existing percentMultiplier, so it stacks with
            // other multipliers rather than replacing them.
            damage.percentMultiplier *= mult;
            if (_logChargeHit < 10)
            {
                _logChargeHit++;
                string targetName = target != null && target.character != null ? target.character.name : "?";
                Probe.Append("hunter: 技能伤害吃到额外蓄力 ×" + mult.ToString("0.##") + "（" + _chargeStacks + " 层，目标 '" + targetName + "'）");
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// The opening marker includes "（本模组", which TryNotes looks for to skip text that already has
    /// the note.
    /// </summary>
    private const string NoteOpen = "<color=#F25D1C>（本模组：";
    private const string NoteClose = "）</color>";
    private const string MasterNote = "内圈额外 +12.5% 暴击伤害、外圈额外 +12.5% 暴击率（与原版叠加）；技能可多蓄 1 段，每段技能伤害 +50%，松开技能键释放";
    private const string SniperNote = "内圈额外 +25% 暴击伤害、外圈额外 +25% 暴击率（与原版叠加）；技能可多蓄 2 段，每段技能伤害 +75%，松开技能键释放";
    private static bool _notesDone;
    private static int _noteTries;

    // 在头骨介绍文字后面追加本模组的旁注（写成功一次即停，最多尝试 40 次）。
    private static void TryNotes()
    {
        if (!SkullEnhance.Enabled) return;
        // Stops trying once a note has been written or once the try counter passes 40, so a
        // resource that never loads does not keep being scanned.
        if (_notesDone || _noteTries > 40) return;
        _noteTries++;
        try
        {
            GameResources.LocalizationStringResource res = GameResources.LocalizationStringResource.instance;
            if (res == null) return;
            GameResources.LocalizationStringResource.StringsByLanguage[] langs = res.stringsByLanguage;
            // All language tables are checked at the same fixed entry index.
            int index = 3;
            int master = 0, sniper = 0;
            for (int i = 0; i < langs.Length; i++)
            {
                string[] strings = langs[i].strings;
                if (strings == null || index < 0 || index >= strings.Length) continue;
                string text = strings[index];
                if (string.IsNullOrEmpty(text) || text.Length < 8) continue;
                // Text that already has the note is skipped, so later attempts never append it a
                // second time.
                if (text.IndexOf("（本模组", StringComparison.Ordinal) >= 0) continue;
                if (text.IndexOf("按住攻击键", StringComparison.Ordinal) < 0
                    || text.IndexOf("完全蓄力后可强化攻击", StringComparison.Ordinal) < 0) continue;

                // The 50% variant gets the grade-3 note and the 25% variant gets the grade-2 note;
                // text that holds both required phrases but neither percentage is left unchanged.
                if (text.IndexOf("暴击率增加50%", StringComparison.Ordinal) >= 0)
                {
                    strings[index] = text + " " + NoteOpen + SniperNote + NoteClose;
                    sniper++;
                }
                else if (text.IndexOf("暴击率增加25%", StringComparison.Ordinal) >= 0)
                {
                    strings[index] = text + " " + NoteOpen + MasterNote + NoteClose;
                    master++;
                }
            }
            // Success on a single language is enough to stop further attempts.
            if (master + sniper > 0)
            {
                _notesDone = true;
                Probe.Append("hunter: 介绍旁注已写入 弓箭大师 " + master + " 行 / 狙击手 " + sniper + " 行 ✓");
            }
        }
        catch (System.Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] hunter notes failed: " + e); }
    }

    /// <summary>
    /// Writes a field by reflection only when the value differs: floats within 0.0001 count as
    /// equal, and bools must match exactly. Other types are always written. Errors and missing
    /// fields are ignored.
    /// </summary>
    private static void Set(FieldInfo? field, object target, object value)
    {
        try
        {
            if (field == null || target == null) return;
            object current = field.GetValue(target);
            if (current is float cf && value is float vf && Math.Abs(cf - vf) < 0.0001f) return;
            if (current is bool cb && value is bool vb && cb == vb) return;
            field.SetValue(target, value);
        }
        catch { }
    }

    private static void ZeroDistanceCritChance(Characters.Character pl)
    {
        if (_zeroedByDistance) return;
        try
        {
            if (MaxBonusChanceField == null) return;
            int zeroed = 0;
            for (int i = 0; i < pl.ability.Count; i++)
            {
                Characters.Abilities.IAbilityInstance? ai = pl.ability[i];
                if (ai == null) continue;
                if (!(ai.ability is Characters.Abilities.Customs.CriticalChanceByDistance ccbd)) continue;
                if (ccbd._maxBonusCriticalChance != 0)
                {
                    ccbd._maxBonusCriticalChance = 0;
                    zeroed++;
                }
            }
            if (zeroed > 0)
            {
                _zeroedByDistance = true;
                Probe.Append("hunter: 关掉按距离线性加暴击率的组件 " + zeroed + " 个 ✓（避免和新的外圈暴击率叠加）");
            }
        }
        catch { }
    }

    /// <summary>
    /// Logs up to six child actions whose type name contains "Charg", with their motion counts and
    /// types. The counter only advances when something is found, so each tick tries again until
    /// then.
    /// </summary>
    private static void DumpCharge(Characters.Character pl)
    {
        if (_logCharge >= 1) return;
        try
        {
            Characters.Actions.Action[] actions = pl.GetComponentsInChildren<Characters.Actions.Action>(true);
            if (actions == null) return;
            StringBuilder sb = new StringBuilder();
            int found = 0;
            for (int i = 0; i < actions.Length; i++)
            {
                Characters.Actions.Action act = actions[i];
                if (act == null) continue;
                string typeName = act.GetType().Name;
                if (typeName.IndexOf("Charg", StringComparison.OrdinalIgnoreCase) < 0) continue;
                int motionCount = 0;
                try
                {
                    Characters.Actions.Motion[] motions = act.motions;
                    motionCount = motions != null ? motions.Length : 0;
                }
                catch { }
                sb.Append(typeName + "(" + motionCount + " motions," + act.type + ") ");
                found++;
                if (found >= 6) break;
            }
            if (found > 0)
            {
                _logCharge++;
                Probe.Append("hunter: 蓄力动作 ⇒ " + sb);
            }
        }
        catch { }
    }

    /// <summary>
    /// PASS needs ModifyDamageByDistance and all five of its fields; CriticalChanceByDistance is
    /// reported but does not affect the result.
    /// </summary>
    internal static void SelfCheck()
    {
        try
        {
            bool typeOk = AccessTools.TypeByName("Characters.Abilities.ModifyDamageByDistance") != null;
            bool linearOk = AccessTools.TypeByName("Characters.Abilities.Customs.CriticalChanceByDistance") != null;
            bool fieldsOk = SkipMaxOverField != null && SkipMinUnderField != null
                            && CritChanceField != null && CritDamageField != null && DiscreteField != null;
            Probe.Append("self-check hunter: ModifyDamageByDistance=" + (typeOk ? "ok" : "MISSING")
                         + " CriticalChanceByDistance=" + (linearOk ? "ok" : "MISSING")
                         + " 字段=" + (fieldsOk ? "ok" : "MISSING")
                         + " -> " + (typeOk && fieldsOk ? "PASS" : "FAIL")
                         + "（内圈→暴击伤害、外圈→暴击率；弓箭大师 12.5%、狙击手 25%）");
        }
        catch (System.Exception e) { Probe.Append("self-check hunter failed: " + e.Message); }
    }
}
}
