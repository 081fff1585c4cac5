/*
 * Changes the "ArchDemon" quintessence in three ways: a magic-attack bonus while it is held, a
 * stronger bonus for 10 seconds after use, and a 40-second cooldown. InstallOnce registers Tick
 * and patches Quintessence.Awake with a prefix and Quintessence.Use with a postfix. The Awake
 * prefix rewrites the private cooldown time, and SyncCooldown enforces it again on inventory
 * items. The Use postfix stores the time when the empowerment ends in _empoweredUntil. Every 0.25
 * seconds, Tick chooses 1.20 or 1.40, keeps one Values object attached to the player's stat while
 * the item is held, updates the badge, and detaches the bonus when the item is not held.
 * AppendNote runs once, the first time a player is found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Characters.Cooldowns;
using Characters.Gear.Quintessences;
using Characters.Player;
using static Characters.Stat;
using HarmonyLib;
using Services;
using Singletons;
using UnityEngine;

namespace StrongerItems
{
    internal static class ArchDemonPatch
    {
        /// <summary>
        /// This is matched case-insensitively as a substring of GameObject names, both in Holds and
        /// in IsArchDemon.
        /// </summary>
        private const string QuintKeyword = "ArchDemon";
        /// <summary>
        /// AppendNote only changes localization entries whose fourth string contains this text.
        /// </summary>
        private const string ChineseNameHint = "大恶魔";

        /// <summary>
        /// The log text shows these factors as percentages through (want - 1) * 100. For example,
        /// 1.40 shows as 40%.
        /// </summary>
        private const double MagicBonus = 1.20;
        private const double EmpowerBonus = 1.40;
        private const float EmpowerDuration = 10f;
        private const float CooldownTarget = 40f;
        /// <summary>
        /// This is a Time.time timestamp. Each use sets it to the current time plus
        /// EmpowerDuration.
        /// </summary>
        private static float _empoweredUntil;
        private static int _logEmpower;
        private static int _logCd;
        private const float SampleInterval = 0.25f;

        private static bool _installed;
        private static Character _player;
        /// <summary>
        /// This is the one Values object attached to the player's stat, or null when none is
        /// attached. It is changed in place rather than attached again.
        /// </summary>
        private static Values _values;
        private static float _next;
        private static bool _applied;
        /// <summary>
        /// _lastWant and _applied make the log line appear only when the wanted factor changes or
        /// the bonus is applied again.
        /// </summary>
        private static double _lastWant;
        private static Badge _badge;
        private static string _entityName;
        /// <summary>
        /// _reports caps the bonus log at 40 lines. _noteApplied makes AppendNote run only once.
        /// </summary>
        private static int _reports, _noteApplied;

        internal static void InstallOnce(Harmony harmony)
        {
            if (_installed) return;
            // This is set before the try block, so an install that fails part way is not tried
            // again.
            _installed = true;
            try
            {
                Ticker.Register(Tick);

                try
                {
                    // Each patch has its own try block, so if one fails the other is still
                    // attempted.
                    MethodInfo awake = AccessTools.Method(typeof(Quintessence), "Awake");
                    if (awake != null)
                    {
                        harmony.Patch(awake, prefix: new HarmonyMethod(AccessTools.Method(typeof(ArchDemonPatch), "BeforeEssenceAwake")));
                        Probe.Append("arch demon: 已挂 Quintessence.Awake 前缀（大恶魔 CD → 40 秒）✓");
                    }
                    else Probe.Append("arch demon: Quintessence.Awake 找不到 ✗（CD 改不了）");
                }
                catch (Exception e) { Probe.Append("arch demon: Awake 前缀挂载失败 ✗ " + e.GetType().Name); }

                try
                {
                    // Type.EmptyTypes selects the overload of Use that takes no parameters.
                    MethodInfo use = AccessTools.Method(typeof(Quintessence), "Use", Type.EmptyTypes);
                    if (use != null)
                    {
                        harmony.Patch(use, postfix: new HarmonyMethod(AccessTools.Method(typeof(ArchDemonPatch), "AfterEssenceUse")));
                        Probe.Append("arch demon: 已挂 Quintessence.Use 后置（使用后 10 秒增幅 40%）✓");
                    }
                    else Probe.Append("arch demon: Quintessence.Use 找不到 ✗（10 秒强化没法触发）");
                }
                catch (Exception e) { Probe.Append("arch demon: Use 后置挂载失败 ✗ " + e.GetType().Name); }

                Probe.Append("arch demon: 已启动 ✓（持有 ⇒ 魔法攻击增幅 20%（乘算）；使用后 10 秒 ⇒ 40%；CD 40 秒；每 0.25 秒核一次 ✓）");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] arch demon install failed: " + e);
            }
        }

        // ---------- tick：增幅 + 强化 Timer + CD 兜底 ----------
        private static void Tick(float deltaTime)
        {
            try
            {
                // This limits work to one pass per SampleInterval. For example, at Time.time 10.1
                // with _next at 10.25, the method returns at once.
                if (Time.time < _next) return;
                _next = Time.time + SampleInterval;
                Character pl = Singleton<Service>.Instance.levelManager.player;
                // There may be no player, for example between levels. Nothing changes until one
                // exists.
                if (pl == null) return;
                _player = pl;
                if (_noteApplied < 1) { _noteApplied++; AppendNote(); }
                bool holds = Holds();
                // For example, a use at t=100 sets _empoweredUntil to 110. Samples at 109.75 and
                // 110.0 are empowered, and the sample at 110.25 is not.
                bool empowered = Time.time <= _empoweredUntil;
                UpdateBadge(empowered);
                double want = empowered ? EmpowerBonus : MagicBonus;

                if (holds)
                {
                    // The cooldown is only enforced while the item is held.
                    SyncCooldown(pl);
                    if (_values == null)
                    {
                        _values = new Values(new Value(Category.Percent, Kind.MagicAttackDamage, want));
                        _player.stat.AttachValues(_values);
                        _applied = true;
                    }
                    else if (_values.values != null && _values.values.Length > 0 && Math.Abs(_values.values[0].value - want) > 0.0001)
                    {
                        _values.values[0].value = want;
                    }
                    // The stat is recalculated on every sample while the item is held, whether or
                    // not the value changed.
                    _player.stat.Update();
                    if (Math.Abs(want - _lastWant) > 0.0001 || !_applied)
                    {
                        _lastWant = want;
                        _applied = true;
                        if (_reports < 40)
                        {
                            _reports++;
                            Probe.Append("arch demon: 魔法攻击增幅 " + ((want - 1.0) * 100.0).ToString("0") + "%（乘算）" + (empowered ? " ON ✓（使用后 10 秒强化）" : " ON ✓（持有常态）"));
                        }
                    }
                }
                else
                {
                    // When the item is no longer held, the bonus is removed and _values is
                    // cleared, so the next hold attaches a fresh Values object.
                    if (_values != null && _player.stat != null)
                    {
                        _player.stat.DetachValues(_values);
                        _values = null;
                    }
                    _lastWant = 0.0;
                    _applied = false;
                    // The stat is recalculated here too, so the removed bonus stops counting right
                    // away.
                    if (_values == null && _player.stat != null) _player.stat.Update();
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] arch demon tick failed: " + e);
            }
        }

        private static bool Holds()
        {
            try
            {
                if (_player == null) return false;
                // This scans every MonoBehaviour under the player, including inactive ones. Any
                // object whose name contains the keyword counts as held, not only a quintessence
                // slot.
                foreach (MonoBehaviour mb in _player.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null || mb.gameObject == null) continue;
                    if (mb.gameObject.name.IndexOf(QuintKeyword, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
                return false;
            }
            catch { return false; }
        }

        private static bool IsArchDemon(Quintessence q)
        {
            // Any exception, such as a destroyed object, is treated as "not ArchDemon".
            try { return q != null && q.gameObject != null && q.gameObject.name.IndexOf(QuintKeyword, StringComparison.OrdinalIgnoreCase) >= 0; }
            catch { return false; }
        }

        // ---------- 原版加载执行之前：把大恶魔的 _cooldownTime 改成 40 秒 ----------
        private static void BeforeEssenceAwake(Quintessence __instance)
        {
            try
            {
                // The prefix runs for every Quintessence Awake. This filter limits the change to
                // ArchDemon objects, and it is applied before the original Awake runs.
                if (!IsArchDemon(__instance)) return;
                FieldInfo cdField = AccessTools.Field(typeof(Quintessence), "_cooldown");
                CooldownSerializer s = cdField != null ? cdField.GetValue(__instance) as CooldownSerializer : null;
                if (s == null) { Probe.Append("arch demon: [CD] _cooldown 为空 ✗"); return; }
                FieldInfo fi = AccessTools.Field(typeof(CooldownSerializer), "_cooldownTime");
                if (fi == null) { Probe.Append("arch demon: [CD] _cooldownTime 字段找不到 ✗"); return; }
                // The cast expects _cooldownTime to be a float. Any other type throws, and the
                // catch below logs the error.
                float before = (float)fi.GetValue(s);
                // 直接把内部字段设成 CooldownTarget（40 秒）
                if (Math.Abs(before - CooldownTarget) > 0.01f) fi.SetValue(s, CooldownTarget);
                if (_logCd < 8) { _logCd++; Probe.Append("arch demon: [CD] '" + __instance.gameObject.name + "' 冷却 " + before.ToString("0.#") + " -> " + CooldownTarget.ToString("0.#") + " 秒 ✓"); }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] arch demon cd prefix failed: " + e);
            }
        }

        // ---------- 原版「使用」之后：10 秒强化 ----------
        private static void AfterEssenceUse(Quintessence __instance)
        {
            try
            {
                if (!IsArchDemon(__instance)) return;
                // Each use restarts the window instead of adding to it. Uses at t=100 and t=105
                // end empowerment at 115, not 120.
                _empoweredUntil = Time.time + EmpowerDuration;
                if (_logEmpower < 12) { _logEmpower++; Probe.Append("arch demon: 使用精华 ⇒ " + EmpowerDuration.ToString("0") + " 秒内魔法攻击增幅 40%（乘算，第 " + _logEmpower.ToString() + " 次）"); }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] arch demon use postfix failed: " + e);
            }
        }

        // ---------- 兜底：逐个查精华栏里"名字含 ArchDemon"的精华，强制落实 CD ----------
        private static void SyncCooldown(Character pl)
        {
            try
            {
                // Each link in this chain is checked for null. Any gap ends the sync quietly.
                Inventory inv = pl.playerComponents != null ? pl.playerComponents.inventory : null;
                QuintessenceInventory qi = inv != null ? inv.quintessence : null;
                if (qi == null) return;
                List<Quintessence> items = qi.items;
                if (items == null) return;
                for (int i = 0; i < items.Count; i++)
                {
                    Quintessence q = items[i];
                    if (!IsArchDemon(q)) continue;
                    FieldInfo cdField = AccessTools.Field(typeof(Quintessence), "_cooldown");
                    CooldownSerializer s = cdField != null ? cdField.GetValue(q) as CooldownSerializer : null;
                    if (s == null) continue;
                    FieldInfo fi = AccessTools.Field(typeof(CooldownSerializer), "_cooldownTime");
                    if (fi == null) continue;
                    float cur = (float)fi.GetValue(s);
                    // Quintessences already within 0.01 of the target are skipped, so the
                    // follow-up calls below only run after a real change.
                    if (Math.Abs(cur - CooldownTarget) < 0.01f) continue;
                    fi.SetValue(s, CooldownTarget);
                    // Serialize and the reassignment of GetCooldownSpeed each have their own try
                    // block, so a failure in one does not skip the other or the log line.
                    try { s.Serialize(); } catch { }
                    try { if (q.owner != null && s.time != null) s.time.GetCooldownSpeed = q.owner.stat.GetQuintessenceCooldownSpeed; } catch { }
                    if (_logCd < 8) { _logCd++; Probe.Append("arch demon: [CD] 兜底把 '" + q.gameObject.name + "' 冷却 " + cur.ToString("0.#") + " -> " + CooldownTarget.ToString("0.#") + " 秒 ✓（重新 Serialize）"); }
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] arch demon cd sync failed: " + e);
            }
        }

        private static void UpdateBadge(bool empowered)
        {
            try
            {
                // Outside the window, the badge is detached if it is attached, and nothing else is
                // done.
                if (!empowered) { if (_badge != null && _badge.attached) _badge.Detach(); return; }
                if (_player == null) return;
                if (_badge == null)
                {
                    string n = _entityName; if (string.IsNullOrEmpty(n)) n = QuintKeyword;
                    // The badge is created once and reused for every later empowerment. The icon
                    // lambda falls back to the keyword when _entityName is empty.
                    _badge = new Badge("arch demon (empowered)", () => Badge.QuintessenceIcon(n), Badge.Glyph.Flame, new Color(0.90f, 0.35f, 0.85f, 1f));
                }
                if (!_badge.attached) _badge.Attach(_player);
                // The badge gets the fraction of time left. For example, 4 seconds remaining out
                // of 10 passes 0.4.
                float remaining = Mathf.Max(0f, _empoweredUntil - Time.time);
                _badge.Update(remaining / EmpowerDuration, 1);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] arch demon badge failed: " + e);
            }
        }

        // ---------- 大恶魔的说明文字后追加一行中文说明 ----------
        private static void AppendNote()
        {
            try
            {
                // The namespaced type name is tried first, then the bare name.
                Type srType = AccessTools.TypeByName("GameResources.LocalizationStringResource") ?? AccessTools.TypeByName("LocalizationStringResource");
                if (srType == null) { Probe.Append("arch demon: [文案] 找不到 LocalizationStringResource ✗"); return; }
                // Both the lower-case and the capitalised static property names are tried.
                PropertyInfo instanceProp = srType.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                                         ?? srType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                object inst = instanceProp != null ? instanceProp.GetValue(null, null) : null;
                if (inst == null) { Probe.Append("arch demon: [文案] instance 为空 ✗"); return; }
                PropertyInfo langProp = inst.GetType().GetProperty("stringsByLanguage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (langProp == null) { Probe.Append("arch demon: [文案] 没有 stringsByLanguage ✗"); return; }
                System.Array arr = langProp.GetValue(inst, null) as System.Array;
                if (arr == null) { Probe.Append("arch demon: [文案] 表为空 ✗"); return; }
                string suffix = "<color=#F25D1C>（本模组：持有时魔法攻击增幅 20%；使用后 10 秒内增幅提高到 40%；冷却 40 秒）</color>";
                int hits = 0;
                for (int i = 0; i < arr.Length; i++)
                {
                    object byKey = arr.GetValue(i);
                    if (byKey == null) continue;
                    FieldInfo stringsField = byKey.GetType().GetField("strings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (stringsField == null) continue;
                    string[] strs = stringsField.GetValue(byKey) as string[];
                    // Only the string at index 3 of each entry is examined. Entries with 3 or
                    // fewer strings are skipped.
                    if (strs == null || strs.Length <= 3) continue;
                    string s = strs[3];
                    // Strings shorter than 20 characters are skipped, along with empty ones.
                    if (string.IsNullOrEmpty(s) || s.Length < 20) continue;
                    if (s.IndexOf(ChineseNameHint, StringComparison.Ordinal) < 0) continue;
                    // The "（本模组" marker prevents adding the suffix twice. A string that already
                    // has it still counts as a hit.
                    if (s.IndexOf("（本模组", StringComparison.Ordinal) >= 0) { hits++; continue; }
                    // strs is the same array the field holds, so this assignment changes the
                    // resource's own string.
                    strs[3] = s + suffix;
                    hits++;
                    Probe.Append("arch demon: [文案] ★已往第 " + i.ToString() + " 行追加说明 ✓（" + strs[3].Length.ToString() + " 字 ✓）");
                }
                if (hits == 0) Probe.Append("arch demon: [文案] 没找到含「大恶魔」的说明行 ✗");
            }
            catch (Exception e) { Probe.Append("arch demon: [文案] 出错：" + e.GetType().Name + " ✗"); }
        }
    }
}
