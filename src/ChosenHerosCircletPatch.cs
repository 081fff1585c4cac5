/*
 * Keeps two float fields on the player's ChosenHerosCirclet ability at 0.3 and 0.6 by reflection,
 * polling from a registered tick callback. Install registers Tick and resolves the FieldInfo
 * handles once. Tick runs at most every 0.25 seconds of game time: it finds the player's first
 * circlet, makes sure the handles are resolved, tries to append the text note, and passes both
 * fields to WriteField. The FieldInfo handles and the resolved flag are static state shared by
 * ResolveFields, Tick, SelfCheck and ResetRun, so clearing them in ResetRun makes the next call
 * redo the lookup. _recoverDamageUnit is only read, in SelfCheck.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Items;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 强化物品 ChosenHerosCirclet（Characters.Abilities.Items.ChosenHerosCirclet）：
    /// 生命值降到 30% 或以下触发「战无不胜」；结束后按期间造成的物理伤害回血，
    /// 回血量上限为最大生命值的 60%。
    /// 通过反射写入 _triggerHealthPercent / _recoverMaxPercent，且只在值不同步时写；
    /// _recoverDamageUnit 只读取用于自检，绝不写入。
    /// </summary>
    internal static class ChosenHerosCircletPatch
    {
        /// <summary>
        /// Item key handed to ItemTextPatch when appending Note.
        /// </summary>
        internal const string ItemName = "TheChosenHerosCirclet";
        private const float TriggerPercent = 0.3f;
        private const float RecoverMaxPercent = 0.6f;
        /// <summary>
        /// Seconds of Time.time between two passes of Tick; the float argument of Tick plays no
        /// part in timing.
        /// </summary>
        private const float TickInterval = 0.25f;

        // 追加到物品文本框的说明。
        private const string Note =
            "生命值降到 30% 或以下触发「战无不胜」；"
            + "结束后按期间造成的物理伤害回血，回血量上限为最大生命值的 60%";

        private static Character _player;
        /// <summary>
        /// Time.time after which Tick may run again; it starts at 0, so the first call always runs.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// _noteDone stops TryNote once an append has returned without throwing, and _noteTries
        /// caps how often it is attempted.
        /// </summary>
        private static bool _noteDone;
        private static int _noteTries;
        /// <summary>
        /// Counts real writes per field; WriteField logs only while its counter is at most 5, so
        /// repeated rewrites later in a run stay out of Probe.
        /// </summary>
        private static int _logTrigger;
        private static int _logRecover;
        private static FieldInfo _triggerField;
        private static FieldInfo _recoverField;
        private static FieldInfo _damageUnitField;
        /// <summary>
        /// Set before the lookup, so a failed or partial lookup is not retried until ResetRun
        /// clears it.
        /// </summary>
        private static bool _fieldsResolved;

        internal static void Install(Harmony harmony)
        {
            Ticker.Register(Tick);

            // Resolving here only reports the result; Tick resolves lazily too, so a MISSING
            // result does not keep the callback from being registered.
            bool fieldOk = ResolveFields();
            Probe.Append("chosen heros circlet: 已启动 ✓（触发阈值 → 生命 "
                         + (TriggerPercent * 100f).ToString("0")
                         + "%；回血上限 → 最大生命的 "
                         + (RecoverMaxPercent * 100f).ToString("0")
                         + "%，仍按不屈期间造成的物理伤害比例治疗；字段解析="
                         + (fieldOk ? "ok" : "MISSING") + "）");
        }

        // 新一局开始时重置反射缓存。
        internal static void ResetRun()
        {
            // Only the reflection cache is cleared; _nextTick, the note flags and the write
            // counters keep their values across runs.
            _fieldsResolved = false;
            _triggerField = null;
            _recoverField = null;
            _damageUnitField = null;
        }

        // 反射解析 _triggerHealthPercent / _recoverMaxPercent（以及仅用于自检的
        // _recoverDamageUnit）。
        private static bool ResolveFields()
        {
            try
            {
                if (_fieldsResolved)
                {
                    return _triggerField != null;
                }
                // Marked before the AccessTools calls, so even if one of them throws, later calls
                // take the early return.
                _fieldsResolved = true;
                var t = typeof(ChosenHerosCirclet);
                _triggerField = AccessTools.Field(t, "_triggerHealthPercent");
                _recoverField = AccessTools.Field(t, "_recoverMaxPercent");
                // A missing _recoverDamageUnit is not reported and does not change the result;
                // only SelfCheck reads it.
                _damageUnitField = AccessTools.Field(t, "_recoverDamageUnit");
                if (_triggerField == null)
                {
                    Probe.Append("chosen heros circlet: _triggerHealthPercent 找不到 ✗");
                }
                if (_recoverField == null)
                {
                    Probe.Append("chosen heros circlet: _recoverMaxPercent 找不到 ✗");
                }
                return _triggerField != null && _recoverField != null;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] chosen heros circlet resolve failed: " + ex);
                return false;
            }
        }

        // 每约 0.25 秒：在玩家的能力实例上写入 _triggerHealthPercent /
        // _recoverMaxPercent，改为 0.3f / 0.6f；值已同步时不动。
        private static void Tick(float _)
        {
            try
            {
                if (Time.time < _nextTick)
                {
                    return;
                }
                // The next slot is reserved before the player check, so with no player present
                // Tick still waits a full interval before looking again.
                _nextTick = Time.time + TickInterval;
                Character player = ItemCopies.CurrentPlayer();
                if (player == null || player.ability == null)
                {
                    return;
                }
                _player = player;

                ChosenHerosCirclet circlet = null;
                // Walks the ability list in order and keeps the first instance whose ability is a
                // ChosenHerosCirclet, skipping null entries.
                for (int i = 0; i < player.ability.Count; i++)
                {
                    var inst = player.ability[i];
                    if (inst == null)
                    {
                        continue;
                    }
                    var cast = inst.ability as ChosenHerosCirclet;
                    if (cast != null)
                    {
                        circlet = cast;
                        break;
                    }
                }
                if (circlet == null)
                {
                    return;
                }
                if (!ResolveFields())
                {
                    return;
                }

                // The note is attempted only after a circlet is found on the player, so it depends
                // on the item being held.
                TryNote();

                WriteField(circlet, _triggerField, TriggerPercent,
                    ref _logTrigger, "触发阈值",
                    "生命 ≤" + (TriggerPercent * 100f).ToString("0") + "% 触发战无不胜");
                WriteField(circlet, _recoverField, RecoverMaxPercent,
                    ref _logRecover, "回血上限",
                    "回血量上限 = 最大生命的 " + (RecoverMaxPercent * 100f).ToString("0")
                    + "%（比例公式保留）");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] chosen heros circlet tick failed: " + ex);
            }
        }

        // 将单个浮点设置为目标值（仅未同步时写）。计数器只计真正变更。
        private static void WriteField(object ability, FieldInfo field, float target,
            ref int counter, string label, string explain)
        {
            try
            {
                if (field == null)
                {
                    return;
                }
                object cur = field.GetValue(ability);
                // A value that is not a boxed float becomes NaN, which forces a write below.
                float curVal = cur is float f ? f : float.NaN;
                // The tolerance avoids rewriting equal floats: a current 0.3 against target 0.3 is
                // left alone, while 0.5 differs by 0.2 and is overwritten with 0.3.
                if (float.IsNaN(curVal) || Math.Abs(curVal - target) >= 0.0005f)
                {
                    field.SetValue(ability, target);
                    counter++;
                    // Only the first five writes per field reach Probe; later writes are still
                    // counted.
                    if (counter <= 5)
                    {
                        Probe.Append("chosen heros circlet: " + label + " "
                                     + (float.IsNaN(curVal) ? "?" : curVal.ToString("0.###"))
                                     + " -> " + target.ToString("0.###")
                                     + " ✓（" + explain + "；第 " + counter + " 次写入）");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] chosen heros circlet write "
                                     + label + " failed: " + ex);
            }
        }

        // 把 Note 追加到物品文本框；最多尝试约 40 次。
        private static void TryNote()
        {
            if (_noteDone || _noteTries > 40)
            {
                return;
            }
            // The attempt is counted before the call, so failures use up the budget; once the
            // count passes 40, TryNote returns at once.
            _noteTries++;
            try
            {
                ItemTextPatch.AppendNoteAtRuntime(ItemName, Note);
                // Reached only when AppendNoteAtRuntime returns without throwing.
                _noteDone = true;
            }
            catch
            {
                // 文本框未就位；下个时序再试。
            }
        }

        // 自检：输出字段解析结果与 _recoverDamageUnit 的原值。
        internal static void SelfCheck()
        {
            try
            {
                bool ok = ResolveFields();
                float effRecover = -1f;
                if (_damageUnitField != null)
                {
                    // A fresh instance yields the field's initial value rather than the player's,
                    // so SelfCheck needs no player and touches no live ability.
                    var probe = new ChosenHerosCirclet();
                    object du = _damageUnitField.GetValue(probe);
                    // -1 marks an unreadable value and is printed as a question mark.
                    effRecover = du is float f ? f : -1f;
                }
                Probe.Append("self-check chosen heros circlet: _triggerHealthPercent="
                             + (_triggerField != null ? "ok" : "MISSING")
                             + " _recoverMaxPercent="
                             + (_recoverField != null ? "ok" : "MISSING")
                             + " _recoverDamageUnit="
                             + (effRecover >= 0f ? effRecover.ToString("0") + "（原版 30000）" : "?")
                             + " -> " + (ok ? "PASS" : "FAIL")
                             + "（阈值 30%；回血上限 60%、仍按物理伤害比例）");
            }
            catch (Exception ex)
            {
                Probe.Append("self-check chosen heros circlet failed: " + ex.Message);
            }
        }
    }
}
