/*
 * Gives the player a flat physical and magic attack bonus while they hold the named quintessence
 * and carry a large cooldown-speed buff. Install caches stat kind and category indices and
 * registers two per-frame callbacks with Ticker. Every quarter second, Tick checks the
 * quintessence inventory, then scans the player's abilities by reflection for big cooldown-speed
 * values. On each change, Tick attaches or detaches a single owned Stat.Values block, tracked by
 * `_values` and `_applied`, and updates a badge. NoteTick retries once per second until the
 * essence's description row gets an explanatory suffix. ResetRun clears the applied flag and the
 * cached essence name between runs.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Characters.Abilities;
using Characters.Gear.Quintessences;
using Characters.Player;
using GameResources;
using HarmonyLib;
using Services;
using Singletons;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// Hareubang quintessence. Official text: "身在其周围时冷却速度增加200%".
    /// While the player holds the essence and carries its large cooldown-speed buff, physical and
    /// magic attack get +70% (PercentPoint); the bonus is removed when the buff goes away. The
    /// essence's description line gets a note explaining the bonus.
    /// </summary>
    internal static class HareubangPatch
    {
        /// <summary>
        /// Matched as a case-insensitive substring of quintessence object names by both
        /// HoldsEssence and EssenceEntityName.
        /// </summary>
        private const string DefaultEssenceNameHint = "Hareubang";
        private const double Bonus = 0.7;                                 // +70%, applied as PhysicalAttackDamage + MagicAttackDamage
        /// <summary>
        /// A Percent-category cooldown value counts only at 2.5 or more, so a Percent value of 2.0
        /// is ignored.
        /// </summary>
        private const double PercentThreshold = 2.5;
        /// <summary>
        /// A PercentPoint-category cooldown value counts at 1.5 or more, so 2.0 passes and 1.2 does
        /// not.
        /// </summary>
        private const double PercentPointThreshold = 1.5;
        private const string TextHint = "身在其周围时冷却速度增加200%";
        private const string Note = "站在石像周围（冷却速度增加期间）时，物理/魔法攻击力 +70%";

        private static Character _player;
        /// <summary>
        /// The one block this class attaches to the player's stat; non-null means it is currently
        /// attached.
        /// </summary>
        private static Stat.Values _values;
        private static Badge _badge;
        private static string _entityName;
        /// <summary>
        /// The last detected buff state; only a change in it triggers Apply and a log line.
        /// </summary>
        private static bool _applied;
        private static int _applyReports;
        private static int _detectReports;
        private static long _detects;
        private static int _noteTries;
        private static float _nextNoteTry;
        private static float _nextSample;
        private static bool _noteDone;
        private static bool _installed;
        /// <summary>
        /// Stays -1 until Install reads the real index, and SelfCheck reports FAIL while it is
        /// negative.
        /// </summary>
        private static int _cooldownKindIndex = -1;
        private static int _skillCooldownKindIndex = -1;
        private static int _percentIndex = -1;
        private static int _percentPointIndex = -1;

        internal static void Install(Harmony harmony)
        {
            // Guards against double registration, which would run Tick and NoteTick twice per
            // frame.
            if (_installed) return;
            _installed = true;
            try
            {
                _cooldownKindIndex = Stat.Kind.CooldownSpeed.index;
                _skillCooldownKindIndex = Stat.Kind.SkillCooldownSpeed.index;
                _percentIndex = Stat.Category.Percent.index;
                _percentPointIndex = Stat.Category.PercentPoint.index;
            }
            catch { }
            Ticker.Register(Tick);
            Ticker.Register(NoteTick);
            Probe.Append($"hareubang: 已启动 ✓（检测「+200% 冷却速度」这条 buff：有 ⇒ 物理/魔法攻击力 +70%（加算 ✓）；冷却 kind 索引 {_cooldownKindIndex}/{_skillCooldownKindIndex}）");
        }

        internal static void ResetRun()
        {
            _applied = false;
            _entityName = null;
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                // Sampling is throttled, so with Time.time at 10.0 the next check happens at 10.25
                // or later.
                if (Time.time < _nextSample) return;
                _nextSample = Time.time + 0.25f;
                Character pl = Singleton<Service>.Instance.levelManager.player;
                if (pl == null || pl.stat == null) return;
                _player = pl;
                // Losing the essence removes the bonus once, then returns before buff detection,
                // so the badge keeps its last state.
                if (!HoldsEssence(pl))
                {
                    if (_applied)
                    {
                        _applied = false;
                        Apply(pl, false);
                        Probe.Append("hareubang: 精华已不在身上 ⇒ 撤掉物/魔攻加成，停止检测 ✓");
                    }
                    return;
                }
                bool on = HasCooldownSpeedBuff(pl);
                if (on) _detects++;
                // Apply runs only on transitions, which keeps the stat from being rebuilt every
                // sample.
                if (on != _applied)
                {
                    _applied = on;
                    Apply(pl, on);
                    _applyReports++;
                    // Logs the first 8 toggles, then only every 25th, such as the 25th and 50th.
                    if (_applyReports <= 8 || _applyReports % 25 == 0)
                        Probe.Append("hareubang: " + (on ? "检测到冷却速度大幅加成 ⇒ 物/魔攻 +70% ✓" : "冷却速度加成消失 ⇒ 物/魔攻加成撤掉 ✓") + $"（第 {_applyReports} 次切换）");
                }
                else if (on && _values == null) Apply(pl, true);
                UpdateBadge(on);
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] hareubang tick failed: " + e); }
        }

        private static bool HoldsEssence(Character pl)
        {
            try
            {
                Inventory inv = pl.playerComponents != null ? pl.playerComponents.inventory : null;
                if (inv == null || inv.quintessence == null) return false;
                System.Collections.Generic.List<Quintessence> held = inv.quintessence.items;
                if (held == null) return false;
                for (int i = 0; i < held.Count; i++)
                {
                    Quintessence q = held[i];
                    if (q == null || q.name == null) continue;
                    if (q.name.IndexOf(DefaultEssenceNameHint, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch { }
            return false;
        }

        private static bool HasCooldownSpeedBuff(Character pl)
        {
            try
            {
                CharacterAbilityManager abilityManager = pl.ability;
                if (abilityManager == null) return false;
                // Each index and ability read is guarded on its own so one faulty entry is
                // skipped; the first qualifying ability ends the scan with true.
                for (int i = 0; i < abilityManager.Count; i++)
                {
                    IAbilityInstance inst = null;
                    try { inst = abilityManager[i]; } catch { }
                    if (inst == null) continue;
                    IAbility a = null;
                    try { a = inst.ability; } catch { }
                    double mag;
                    if (a == null || !AbilityHasBigCooldownSpeed(a, out mag)) continue;
                    // Only the first 6 detections are logged, so later hits stay silent.
                    if (_detectReports < 6)
                    {
                        _detectReports++;
                        Probe.Append($"hareubang: ★命中冷却速度 buff：'{a.GetType().Name}' 里发现 {mag:0.##} 的冷却速度加成 ✓（累计检测 {_detects} 次）");
                    }
                    return true;
                }
                return false;
            }
            catch { return false; }
        }

        private static bool AbilityHasBigCooldownSpeed(IAbility ability, out double hitValue)
        {
            hitValue = 0;
            try
            {
                Type t = ability.GetType();
                // DeclaredOnly returns only fields declared at each level, so the loop climbs base
                // types, stopping before object, to reach inherited Stat.Values fields.
                for (Type tt = t; tt != null && tt != typeof(object); tt = tt.BaseType)
                {
                    FieldInfo[] fs = tt.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                    for (int i = 0; i < fs.Length; i++)
                    {
                        FieldInfo f = fs[i];
                        if (f.FieldType != typeof(Stat.Values)) continue;
                        Stat.Values v = null;
                        try { v = f.GetValue(ability) as Stat.Values; }
                        catch { continue; }
                        if (v?.values == null) continue;
                        for (int k = 0; k < v.values.Length; k++)
                        {
                            Stat.Value sv = v.values[k];
                            if (sv == null) continue;
                            // Only the two cooldown kinds are considered; a value must also meet
                            // the threshold of its own category, Percent or PercentPoint.
                            if (sv.kindIndex == _cooldownKindIndex || sv.kindIndex == _skillCooldownKindIndex)
                            {
                                if (sv.categoryIndex == _percentIndex && sv.value >= PercentThreshold)
                                {
                                    hitValue = sv.value;
                                    return true;
                                }
                                if (sv.categoryIndex == _percentPointIndex && sv.value >= PercentPointThreshold)
                                {
                                    hitValue = sv.value;
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        private static void Apply(Character pl, bool on)
        {
            try
            {
                // The old block is detached first, so repeated Apply calls never stack two
                // bonuses.
                if (_values != null && pl.stat != null)
                {
                    pl.stat.DetachValues(_values);
                    _values = null;
                }
                if (!on)
                {
                    // Turning off only refreshes the stat after the detach and attaches nothing.
                    if (pl.stat != null) pl.stat.Update();
                    return;
                }
                // Two PercentPoint values of 0.7, one for physical and one for magic attack
                // damage.
                _values = new Stat.Values(new Stat.Value[]
                {
                    new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.PhysicalAttackDamage, Bonus),
                    new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage, Bonus)
                });
                pl.stat.AttachValues(_values);
                pl.stat.Update();
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] hareubang apply failed: " + e); }
        }

        private static void UpdateBadge(bool active)
        {
            try
            {
                if (_player == null) return;
                // Created once on first use; the icon callback captures the essence name resolved
                // at that moment, falling back to the hint.
                if (_badge == null)
                {
                    string resolved = EssenceEntityName(_player) ?? DefaultEssenceNameHint;
                    _badge = new Badge("hareubang (statue cooldown buff)",
                        () => Badge.QuintessenceIcon(resolved),
                        Badge.Glyph.Arrow, new Color(0.75f, 0.80f, 0.95f, 1f));
                }
                // Attach is repeated only when the badge reports itself detached, such as on a new
                // player object.
                if (!_badge.attached) _badge.Attach(_player);
                _badge.Update(0f, 0);
                _badge.SetActive(active);
            }
            catch { /* badge is cosmetic */ }
        }

        private static string EssenceEntityName(Character pl)
        {
            try
            {
                // The first matching name is cached until ResetRun clears it.
                if (_entityName != null) return _entityName;
                Inventory inv = pl.playerComponents != null ? pl.playerComponents.inventory : null;
                if (inv == null || inv.quintessence == null) return null;
                System.Collections.Generic.List<Quintessence> held = inv.quintessence.items;
                if (held == null) return null;
                for (int i = 0; i < held.Count; i++)
                {
                    Quintessence q = held[i];
                    if (q == null || q.name == null) continue;
                    if (q.name.IndexOf(DefaultEssenceNameHint, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _entityName = q.name;
                        return _entityName;
                    }
                }
            }
            catch { }
            return null;
        }

        // ── Description note: appended to the essence's description line in every language that holds it.
        private static void NoteTick(float deltaTime)
        {
            try
            {
                // Once the note succeeds, or a final failure makes AppendNote return true, this
                // callback does nothing.
                if (_noteDone) return;
                if (Time.time < _nextNoteTry) return;
                _nextNoteTry = Time.time + 1f;
                if (AppendNote()) _noteDone = true;
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] hareubang note failed: " + e); }
        }

        private static bool AppendNote()
        {
            try
            {
                // The resource type is found by name, with or without namespace; a missing type
                // returns false, so it is retried later.
                Type resType = AccessTools.TypeByName("GameResources.LocalizationStringResource") ?? AccessTools.TypeByName("LocalizationStringResource");
                if (resType == null) return false;
                const BindingFlags staticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                const BindingFlags instanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                PropertyInfo instanceProp = resType.GetProperty("instance", staticFlags) ?? resType.GetProperty("Instance", staticFlags);
                object resource = instanceProp != null ? instanceProp.GetValue(null, null) : null;
                if (resource == null) return false;
                PropertyInfo byLanguage = resource.GetType().GetProperty("stringsByLanguage", instanceFlags);
                if (byLanguage == null)
                {
                    Probe.Append("hareubang: [文案] 没有 stringsByLanguage ✗");
                    // Returning true here stops retries, since the property will not appear later.
                    return true;
                }
                Array languages = byLanguage.GetValue(resource, null) as Array;
                if (languages == null) return false;
                // The suffix carries the Note text in a colored rich-text span prefixed with a
                // marker string.
                string suffix = "<color=#F25D1C>（本模组：" + Note + "）</color>";
                int appended = 0;
                for (int i = 0; i < languages.Length; i++)
                {
                    object lang = languages.GetValue(i);
                    if (lang == null) continue;
                    FieldInfo stringsField = lang.GetType().GetField("strings", instanceFlags);
                    if (stringsField == null) continue;
                    string[] strings = stringsField.GetValue(lang) as string[];
                    // Only column 3 (Simplified Chinese) of each row is examined; rows with 3 or
                    // fewer entries are skipped.
                    if (strings == null || strings.Length <= 3) continue;
                    string text = strings[3];
                    if (string.IsNullOrEmpty(text) || text.Length < 20) continue;
                    // Rows already holding the marker are skipped so the suffix is never appended
                    // twice; rows must also contain TextHint.
                    if (text.IndexOf("本模组", StringComparison.Ordinal) >= 0 || text.IndexOf(TextHint, StringComparison.Ordinal) < 0) continue;
                    strings[3] = text + suffix;
                    appended++;
                    Probe.Append($"hareubang: [文案] ★已往第 {i} 行追加说明 ✓（{strings[3].Length} 字 ✓）");
                }
                if (appended == 0)
                    Probe.Append("hareubang: [文案] 没找到含「" + TextHint + "」的说明行 ✗（或已写过）");
                // False when nothing was appended, so NoteTick tries again one second later.
                return appended > 0;
            }
            catch (Exception e)
            {
                Probe.Append("hareubang: [文案] 出错：" + e.GetType().Name + " ✗");
                // Any exception counts as final so the retry loop ends.
                return true;
            }
        }

        internal static void SelfCheck()
        {
            try
            {
                // PASS or FAIL depends only on whether the cooldown kind index was read.
                string line = $"self-check hareubang: cooldown kind indices={_cooldownKindIndex}/{_skillCooldownKindIndex}, percent={_percentIndex}/{_percentPointIndex}, bonus=+70% (PercentPoint phys+magic), detects +200% cooldown buffer -> " + (_cooldownKindIndex >= 0 ? "PASS" : "FAIL");
                Probe.Append(line);
                if (_cooldownKindIndex < 0) Plugin.Log?.LogError("[STRONGERITEMS] " + line);
            }
            catch (Exception e) { Probe.Append("self-check hareubang failed: " + e.Message); }
        }
    }
}
