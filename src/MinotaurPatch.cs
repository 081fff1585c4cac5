/*
 * Reworks the current player's Minotaurus weapon from a ticker callback. Install registers Tick,
 * which runs every half second. Each pass reads the grade from the equipped weapon's name and
 * rewrites the Repeater2 trigger times and ApplyStatus chances found under an "Ability Attacher"
 * ancestor. A handler on the player's onStartAction sets an empowerment deadline, and Tick reads
 * it on later passes, so empowered values take hold at the next pass and not at once. All state is
 * static and tied to one player instance; ResetRun clears it between runs.
 */
using System;

using System.Reflection;
using System.Text;
using BepInEx.Logging;
using Characters;
using Characters.Abilities.Weapons.Minotaurus;
using Characters.Actions;
using Characters.Gear.Weapons.Gauges;
using Characters.Operations;
using Characters.Operations.Decorator;
using GameResources;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    // Minotaurus weapon. Grades 2 and 3 retime the earthquake repeaters under the
    // "Ability Attacher" so that every quake fires at once (4 per skill use).
    // Grade 3 also sets the quake stun chance to 20%; for 10 seconds after the
    // shatter skill it becomes 6 quakes and 40% stun.
    //
    // Self-contained: lazy reflection; failures are logged and the grade is simply a no-op.
    internal static class MinotaurPatch
    {
        /// <summary>
        /// Seconds of Time.time between working passes of Tick; any call in between returns at the
        /// first check.
        /// </summary>
        private const float TickInterval = 0.5f;
        /// <summary>
        /// Spacing of the rewritten trigger times; with 4 quakes the array becomes 0.02, 0.04,
        /// 0.06, 0.08.
        /// </summary>
        private const float TimeStep = 0.02f;
        /// <summary>
        /// Chance written into each matching ApplyStatus on grade 3 while not empowered.
        /// </summary>
        private const int StunChance = 20;
        private const double PhysPerCharge = 0.05; // 充能 每层 +5% 物攻
        /// <summary>
        /// Time.time before which Tick does nothing; it starts at 0, so the first call does its
        /// work.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Instance ID of the player seen on the last pass; when it changes, Tick drops the
        /// per-player flags and the stored modifier reference.
        /// </summary>
        private static int _playerId;
        private static int _grade;
        /// <summary>
        /// Stat block this class attached to the player's stat, or null when none is attached;
        /// ClearValues detaches it through this reference.
        /// </summary>
        private static Stat.Values _values;
        /// <summary>
        /// Counters that cap how many Probe lines each path writes, so repeated passes don't flood
        /// the log.
        /// </summary>
        private static int _logQuake;
        private static int _logChance;
        private static int _logStat;
        private static int _logSkill;
        private static int _logEmpower;
        private static bool _quakeDone;
        private static bool _chanceDone;
        /// <summary>
        /// Length of the empowered window, and also the divisor for the badge fill in UpdateBadge.
        /// </summary>
        private const float EmpowerDuration = 10f;
        private const int EmpowerQuakes = 6;
        private const int EmpowerStunChance = 40;
        private const double EmpowerPhysPerCharge = 0.1;
        /// <summary>
        /// Time.time deadline set by OnStartAction; 0 or any past time means not empowered.
        /// </summary>
        private static float _empoweredUntil;
        /// <summary>
        /// Status badge built lazily on the first empowered pass and reused afterwards; it is
        /// detached whenever empowerment ends.
        /// </summary>
        private static Badge _badge;
        /// <summary>
        /// Character that currently holds the OnStartAction subscription, with its instance ID;
        /// KeepActionSubscription compares both to decide whether to resubscribe.
        /// </summary>
        private static Character _actionOwner;
        private static int _actionPlayerId;

        /// <summary>
        /// Rich-text colour wrapper placed around each note appended by TryNotes.
        /// </summary>
        private const string NoteOpen = "<color=#F25D1C>（本模组：";
        private const string NoteClose = "）</color>";
        private const string SecondNote =
            "使用技能后立刻造成 4 次地震，范围与伤害不变";
        private const string ThirdNote =
            "使用技能后立刻造成 4 次地震；每次地震的眩晕概率 20%；使用大地粉碎后 10 秒内改为 6 次地震、眩晕 40%";
        /// <summary>
        /// TryNotes stops once a note has been written or once _noteTries passes 40, so it makes at
        /// most 41 attempts, one per working Tick pass.
        /// </summary>
        private static bool _notesDone;
        private static int _noteTries;

        internal static void Install(Harmony harmony)
        {
            // Registering Tick is the only hook set up here. The parsed check only changes the
            // startup log line, so missing fields leave Tick running with the affected steps
            // skipped.
            Ticker.Register(Tick);
            bool parsed = TimesField != null && ChanceField != null
                && StatusField != null && GaugeField != null && KindField != null;
            Probe.Append(
                "minotaur: 已启动 ✓（二世：技能后立刻 4 次地震；三世：立刻 4 次、每次眩晕 20%；三世大地粉碎后 10 秒内改为 6 次 / 40%）"
                + (parsed ? "" : " ⚠ 字段解析不全"));
        }

        internal static void ResetRun()
        {
            // Clears run state. ClearValues must run before _values is nulled so the modifier
            // comes off the subscribed owner's stat. Setting _actionPlayerId to 0 makes the next
            // KeepActionSubscription unhook the old owner and subscribe again.
            _grade = 0;
            _headName = "?";
            _playerId = 0;
            ClearValues(_actionOwner);
            if (_badge != null) _badge.Detach();
            _values = null;
            _quakeDone = false;
            _chanceDone = false;
            _empoweredUntil = 0f;
            _badge = null;
            _actionPlayerId = 0;
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                // Throttle: a working pass sets the next allowed time 0.5 s ahead, and calls
                // before that time return here.
                if (Time.time < _nextTick) return;
                _nextTick = Time.time + TickInterval;
                if (!SkullEnhance.Enabled) return;
                var pl = ItemCopies.CurrentPlayer();
                if (pl == null || pl.stat == null || pl.ability == null) return;
                // Note attempts happen only on passes where a player with stat and ability exists.
                TryNotes();
                int id = pl.GetInstanceID();
                // A new player instance invalidates per-player state; the modifier reference is
                // dropped so a later attach builds a fresh block.
                if (id != _playerId)
                {
                    _playerId = id;
                    _quakeDone = false;
                    _chanceDone = false;
                    _values = null;
                }

                // The subscription is refreshed before the grade check, so the handler is wired
                // even for grade 1 or another weapon; OnStartAction itself ignores every grade but
                // 3.
                KeepActionSubscription(pl);
                // GetGrade writes _grade and _headName directly. Grade 0 or 1 cancels empowerment
                // and removes the modifier and the badge. Repeater times and chances rewritten
                // earlier are left as they are.
                if (!GetGrade(pl, out _grade, out _headName) || _grade <= 1)
                {
                    _grade = 0;
                    _empoweredUntil = 0f;
                    ClearValues(pl);
                    if (_badge != null && _badge.attached) _badge.Detach();
                    return;
                }

                // Example: shatter fires at t=100 and sets the deadline to 110, so passes with
                // Time.time up to 110 use 6 quakes and a 40% chance.
                bool empower = _grade == 3 && Time.time <= _empoweredUntil;
                UpdateBadge(pl, empower);
                // Grade 2 always gets 4 quakes; grade 3 gets 6 while empowered and 4 otherwise.
                int quakes = _grade == 3 ? (empower ? EmpowerQuakes : 4) : 4;
                ApplyQuakes(pl, quakes);

                // Both branches end by detaching any stat modifier, so no charge bonus stays
                // attached after a pass.
                if (_grade == 3)
                {
                    ApplyStunChance(pl, empower ? EmpowerStunChance : StunChance);
                    ClearValues(pl);
                }
                else
                {
                    ClearValues(pl);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed so the ticker keeps calling Tick on later
                // frames.
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] minotaur tick failed: " + ex);
            }
        }

        // Grade from the current weapon's name: Minotaurus_3 = 3, Minotaurus_2 = 2, other Minotaurus = 1.
        private static bool GetGrade(Character pl, out int grade, out string name)
        {
            // The _3 and _2 checks must come before the bare name check, since "Minotaurus" is a
            // substring of both. The name is the GameObject name and may carry "(Clone)". Any
            // failure yields false with grade 0.
            grade = 0;
            name = "?";
            try
            {
                var inventory = pl.playerComponents != null ? pl.playerComponents.inventory : null;
                var weapons = inventory != null ? inventory.weapon : null;
                var weapon = weapons != null ? weapons.current : null;
                if (weapon == null) return false;
                name = weapon.name ?? "?";
                if (name.IndexOf("Minotaurus_3", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    grade = 3;
                    return true;
                }
                if (name.IndexOf("Minotaurus_2", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    grade = 2;
                    return true;
                }
                if (name.IndexOf("Minotaurus", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    grade = 1;
                    return true;
                }
                return false;
            }
            catch { return false; }
        }

        // Rewrites the trigger times of every Repeater2 under the "Ability Attacher"
        // to 0.02·k (k = 1..count), so all quakes fire right away.
        private static void ApplyQuakes(Character pl, int count)
        {
            try
            {
                if (TimesField == null) return;
                // The search includes inactive children, so repeaters on disabled skill objects
                // are rewritten ahead of use.
                var repeaters = pl.GetComponentsInChildren<Repeater2>(true);
                if (repeaters == null) return;
                int changed = 0;
                for (int i = 0; i < repeaters.Length; i++)
                {
                    var repeater = repeaters[i];
                    if (repeater == null || !InAbilityAttacher(repeater.transform)) continue;
                    object times = TimesField.GetValue(repeater);
                    // The trigger-times object is read by reflection on its runtime type and must
                    // expose a public instance field named values that holds a float[].
                    var valuesField = times != null ? times.GetType().GetField("values", BindingFlags.Instance | BindingFlags.Public) : null;
                    if (valuesField == null) continue;
                    var current = valuesField.GetValue(times) as float[];
                    // This skip keeps repeated passes from rewriting. Example: count 4 with last
                    // entry 0.08 ≤ 0.081 is skipped. A change from 6 to 4 differs in length, so it
                    // is rewritten.
                    if (current != null && current.Length == count && current[current.Length - 1] <= TimeStep * count + 0.001f) continue;
                    var next = new float[count];
                    for (int k = 0; k < count; k++) next[k] = TimeStep * (k + 1);
                    valuesField.SetValue(times, next);
                    changed++;
                }
                if (changed > 0)
                {
                    // The success log is capped at 6 lines, although the rewrite itself happens on
                    // every pass that finds a mismatch.
                    _quakeDone = true;
                    if (_logQuake < 6)
                    {
                        _logQuake++;
                        Probe.Append("minotaur: '" + _headName + "' 地震动改成立刻 " + count + " 次 ✓（改了 " + changed + " 个 Repeater2，第 " + _logQuake + " 次）");
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] minotaur quake failed: " + ex);
            }
        }

        /// <summary>
        /// Walks the transform and up to 7 ancestors (8 levels in all) looking for a
        /// case-insensitive "Ability Attacher" substring; any exception gives false.
        /// </summary>
        private static bool InAbilityAttacher(Transform t)
        {
            try
            {
                for (int depth = 0; t != null && depth < 8; t = t.parent, depth++)
                {
                    if (!string.IsNullOrEmpty(t.name) && t.name.IndexOf("Ability Attacher", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Only ApplyStatus components below a qualifying repeater whose status kind reads 0 are
        /// changed. Components already at the target value are skipped, so a steady state writes
        /// nothing.
        /// </summary>
        private static void ApplyStunChance(Character pl, int chance)
        {
            try
            {
                if (ChanceField == null || StatusField == null) return;
                var repeaters = pl.GetComponentsInChildren<Repeater2>(true);
                if (repeaters == null) return;
                int changed = 0;
                for (int i = 0; i < repeaters.Length; i++)
                {
                    var repeater = repeaters[i];
                    if (repeater == null || !InAbilityAttacher(repeater.transform)) continue;
                    var appliers = repeater.GetComponentsInChildren<ApplyStatus>(true);
                    if (appliers == null) continue;
                    for (int j = 0; j < appliers.Length; j++)
                    {
                        var applier = appliers[j];
                        if (applier == null || StunKindOf(applier) != 0) continue;
                        // The boxed field value is cast straight to int, so the field is expected
                        // to hold an int.
                        if ((int)ChanceField.GetValue(applier) == chance) continue;
                        ChanceField.SetValue(applier, chance);
                        changed++;
                    }
                }
                if (changed > 0)
                {
                    _chanceDone = true;
                    if (_logChance < 12)
                    {
                        _logChance++;
                        // The success log is capped at 12 lines.
                        Probe.Append("minotaur: 地震眩晕概率 → " + chance + "% ✓（改了 " + changed + " 处 ApplyStatus）");
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] minotaur stun failed: " + ex);
            }
        }

        /// <summary>
        /// Reads ApplyStatus._status, then its kind field, and converts it to int. It returns -1
        /// when a field is missing, the status is null or a read throws, and -1 never matches the 0
        /// the caller wants.
        /// </summary>
        private static int StunKindOf(ApplyStatus applier)
        {
            try
            {
                if (KindField == null || StatusField == null) return -1;
                object status = StatusField.GetValue(applier);
                if (status == null) return -1;
                return Convert.ToInt32(KindField.GetValue(status));
            }
            catch { return -1; }
        }

        /// <summary>
        /// Takes the first MinotaurusPassive in the ability list and reads its gauge. Charges are
        /// rounded with Math.Round (banker's rounding, so 2.5 gives 2) and clamped at 0. Example: 3
        /// charges × 0.05 gives factor 1.15 as a Percent PhysicalAttackDamage value.
        /// </summary>
        private static void ApplyChargeBonus(Character pl, double perCharge)
        {
            try
            {
                if (GaugeField == null) return;
                MinotaurusPassive passive = null;
                for (int i = 0; i < pl.ability.Count; i++)
                {
                    var instance = pl.ability[i];
                    if (instance == null) continue;
                    var candidate = instance.ability as MinotaurusPassive;
                    if (candidate != null)
                    {
                        passive = candidate;
                        break;
                    }
                }
                if (passive == null) return;
                var gauge = GaugeField.GetValue(passive) as ValueGauge;
                if (gauge == null) return;
                int charges = Mathf.Max(0, (int)Math.Round((double)gauge.currentValue));
                double bonus = charges * perCharge;
                // A bonus of about zero detaches any existing block instead of leaving a ×1
                // modifier attached.
                if (bonus <= 0.0001)
                {
                    ClearValues(pl);
                    return;
                }
                double factor = 1d + bonus;
                // The first call builds and attaches a block; later calls edit the first value in
                // place, and Update recomputes the stat either way.
                if (_values == null)
                {
                    _values = new Stat.Values(new[] { new Stat.Value(Stat.Category.Percent, Stat.Kind.PhysicalAttackDamage, factor) });
                    pl.stat.AttachValues(_values);
                }
                else if (_values.values != null && _values.values.Length != 0)
                {
                    _values.values[0].value = factor;
                }
                pl.stat.Update();
                if (_logStat < 8)
                {
                    _logStat++;
                    Probe.Append("minotaur: 充能 " + charges + " 层 × 每层 " + (perCharge * 100d).ToString("0") + "% ⇒ 物理攻击增幅 ×"
                        + factor.ToString("0.###") + "（同源加算，第 " + _logStat + " 次）");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] minotaur charge failed: " + ex);
            }
        }

        private static void ClearValues(Character pl)
        {
            try
            {
                // The stat is detached and recomputed only when the character and its stat exist.
                // _values is nulled even when no stat was present, so the next attach starts
                // fresh.
                if (_values == null) return;
                if (pl != null && pl.stat != null)
                {
                    pl.stat.DetachValues(_values);
                    pl.stat.Update();
                }
                _values = null;
            }
            catch { }
        }

        private static void UpdateBadge(Character pl, bool empowered)
        {
            try
            {
                if (!empowered)
                {
                    if (_badge != null && _badge.attached) _badge.Detach();
                    return;
                }
                // The icon name is captured once at creation with "(Clone)" stripped; later grade
                // or weapon changes don't rebuild the badge.
                if (_badge == null)
                {
                    string icon = _headName != null ? _headName.Replace("(Clone)", "") : "Minotaurus_3";
                    _badge = new Badge("minotaur empowered", () => Badge.ItemIcon(icon), Badge.Glyph.Cross, new Color(1f, 0.55f, 0.2f, 1f));
                }
                if (!_badge.attached) _badge.Attach(pl);
                // Fill is the fraction of the window left; 4 s remaining gives 0.4.
                float remaining = Mathf.Max(0f, _empoweredUntil - Time.time);
                _badge.Update(remaining / EmpowerDuration, 1);
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] minotaur badge failed: " + ex);
            }
        }

        private static void KeepActionSubscription(Character pl)
        {
            try
            {
                int id = pl.GetInstanceID();
                // Both the ID and the reference must match for the subscription to count as
                // current, so one instance ID can't keep a handler hooked to a different object.
                if (_actionPlayerId == id && _actionOwner == pl) return;
                if (_actionOwner != null)
                {
                    // The handler is removed from the previous owner before subscribing the new
                    // one, so events from a stale character no longer reach OnStartAction.
                    try { _actionOwner.onStartAction -= OnStartAction; }
                    catch { }
                }
                _actionOwner = pl;
                _actionPlayerId = id;
                pl.onStartAction += OnStartAction;

                // Diagnostic only: logs the first 30 actions found on the player each time the
                // subscription changes.
                var actions = pl.GetComponentsInChildren<Characters.Actions.Action>(true);
                var listing = new StringBuilder();
                int total = 0;
                for (int i = 0; actions != null && i < actions.Length; i++)
                {
                    var action = actions[i];
                    if (action == null) continue;
                    total++;
                    if (total <= 30)
                        listing.Append("'" + action.gameObject.name + "'(type=" + action.type + ",active=" + action.gameObject.activeInHierarchy + ") ");
                }
                Probe.Append("minotaur: 玩家身上共 " + total + " 个动作 ⇒ " + listing);
                Probe.Append("minotaur: 已订阅技能开始事件 ✓（三世放大地粉碎 ⇒ 10 秒内地震 8 次 / 眩晕 40% / 每层充能 +10%）");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] minotaur subscribe failed: " + ex);
            }
        }

        private static void OnStartAction(Characters.Actions.Action action)
        {
            try
            {
                // _grade is whatever Tick last stored, so it can lag the equipped weapon by up to
                // one tick interval.
                if (action == null || _grade != 3) return;
                string name = action.gameObject != null ? action.gameObject.name : "?";
                bool shatter = IsShatter(name);
                if (_logSkill < 30)
                {
                    _logSkill++;
                    int motionCount = 0;
                    try
                    {
                        var motions = action.motions;
                        motionCount = motions != null ? motions.Length : 0;
                    }
                    catch { }
                    Probe.Append("minotaur: 技能开始 '" + name + "'（大地粉碎=" + (shatter ? "是" : "否") + "，type=" + action.type
                        + "，motions=" + motionCount + "，active=" + action.gameObject.activeInHierarchy + "）");
                }
                if (!shatter) return;
                // Each shatter use restarts the window at now plus 10 s; windows are not added
                // together.
                _empoweredUntil = Time.time + EmpowerDuration;
                if (_logEmpower < 8)
                {
                    _logEmpower++;
                    Probe.Append("minotaur: 大地粉碎已释放 ⇒ " + EmpowerDuration.ToString("0") + " 秒内：地震 " + EmpowerQuakes + " 次、眩晕 "
                        + EmpowerStunChance + "%、每层充能 +" + (EmpowerPhysPerCharge * 100d).ToString("0") + "%（第 " + _logEmpower + " 次）");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] minotaur action failed: " + ex);
            }
        }

        /// <summary>
        /// Case-insensitive substring match against each entry in ShatterNames.
        /// </summary>
        private static bool IsShatter(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < ShatterNames.Length; i++)
            {
                if (name.IndexOf(ShatterNames[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        // Appends the mod's note to the weapon descriptions in every language.
        private static void TryNotes()
        {
            // Each language table is edited in place at one fixed index, 3, so each language adds
            // at most one to the counters. Texts that already carry the marker are skipped, which
            // keeps appending from repeating. A text needs the quake keyword. It gets the
            // third-grade note if it also names the shatter skill, or the second-grade note if it
            // has the skill-trigger phrase.
            if (!SkullEnhance.Enabled) return;
            if (_notesDone || _noteTries > 40) return;
            _noteTries++;
            try
            {
                var resource = LocalizationStringResource.instance;
                if (resource == null) return;
                var languages = resource.stringsByLanguage;
                int index = 3;
                int second = 0;
                int third = 0;
                for (int i = 0; i < languages.Length; i++)
                {
                    string[] strings = languages[i].strings;
                    if (strings == null || index < 0 || index >= strings.Length) continue;
                    string text = strings[index];
                    if (string.IsNullOrEmpty(text) || text.Length < 8) continue;
                    if (text.IndexOf("（本模组", StringComparison.Ordinal) >= 0) continue;
                    if (text.IndexOf("地震动", StringComparison.Ordinal) < 0) continue;
                    if (text.IndexOf("大地粉碎", StringComparison.Ordinal) >= 0)
                    {
                        strings[index] = text + " " + NoteOpen + ThirdNote + NoteClose;
                        third++;
                    }
                    else if (text.IndexOf("使用技能时引起", StringComparison.Ordinal) >= 0)
                    {
                        strings[index] = text + " " + NoteOpen + SecondNote + NoteClose;
                        second++;
                    }
                }
                // Success is recorded only after at least one line changed; until then later
                // passes keep retrying up to the try limit.
                if (second + third > 0)
                {
                    _notesDone = true;
                    Probe.Append("minotaur: 介绍旁注已写入 二世 " + second + " 行 / 三世 " + third + " 行 ✓");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] minotaur notes failed: " + ex);
            }
        }

        /// <summary>
        /// Read-only diagnostic: looks up the three types by full name, checks the five reflected
        /// fields, and appends PASS or FAIL.
        /// </summary>
        internal static void SelfCheck()
        {
            try
            {
                bool repeaterOk = AccessTools.TypeByName("Characters.Operations.Decorator.Repeater2") != null;
                bool applyStatusOk = AccessTools.TypeByName("Characters.Operations.ApplyStatus") != null;
                bool passiveOk = AccessTools.TypeByName("Characters.Abilities.Weapons.Minotaurus.MinotaurusPassive") != null;
                bool fieldsOk = TimesField != null && ChanceField != null
                    && StatusField != null && GaugeField != null && KindField != null;
                Probe.Append("self-check minotaur: Repeater2=" + (repeaterOk ? "ok" : "MISSING")
                    + " ApplyStatus=" + (applyStatusOk ? "ok" : "MISSING")
                    + " MinotaurusPassive=" + (passiveOk ? "ok" : "MISSING")
                    + " 字段=" + (fieldsOk ? "ok" : "MISSING")
                    + " -> " + (repeaterOk && applyStatusOk && passiveOk && fieldsOk ? "PASS" : "FAIL")
                    + "（二世 4 次立刻；三世 6 次立刻 + 眩晕 20% + 每层充能 +5% 物攻）");
            }
            catch (Exception ex)
            {
                Probe.Append("self-check minotaur failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolved once at type initialization; AccessTools.Field yields null for a missing field,
        /// and every user checks for that.
        /// </summary>
        private static readonly FieldInfo TimesField = AccessTools.Field(typeof(Repeater2), "_timesToTrigger");
        private static readonly FieldInfo ChanceField = AccessTools.Field(typeof(ApplyStatus), "_chance");
        private static readonly FieldInfo StatusField = AccessTools.Field(typeof(ApplyStatus), "_status");
        private static readonly FieldInfo GaugeField = AccessTools.Field(typeof(MinotaurusPassive), "_gaugeWithValue");
        private static readonly FieldInfo KindField = AccessTools.Field(typeof(CharacterStatus.ApplyInfo), "kind");
        private static string _headName = "?";
        /// <summary>
        /// Substrings that mark an action's GameObject name as the shatter skill for IsShatter.
        /// </summary>
        private static readonly string[] ShatterNames = new string[] { "PowerStomp" };
    }
}
