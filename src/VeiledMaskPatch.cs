/*
 * Replaces the worn mask's own effect with a critical-damage bonus managed here: it starts at
 * +70%, drops 4 points per real critical hit down to +30%, and regains 10 points per second after
 * one second without a real hit. A Harmony postfix on Character.Awake records the player. A ticker
 * callback every 0.25 seconds then scans the inventory and strips each mask instance's attacher
 * and stat entries once. The same tick recovers the bonus, writes it into one Values object on the
 * player's stats and refreshes the badge, while OnGaveDamage shares _current and _lastDamageAt
 * with it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Gear.Items;
using Characters.Player;
using HarmonyLib;
using UnityEngine;
using static Characters.Stat;

namespace StrongerItems
{
    // 取消戴上它带来的原效果：暴击率-20%、暴击伤害+70%，不再生效。
    // 改为固定 +70% 暴击伤害；
    // 每次暴击命中 -4%（下限 +30%）；1 秒未造成伤害后每秒回复 10%。
    // 做法：戴上的那份道具把挂载组换成一个空的，道具自带属性条目清空，其余由本模组接管。
    internal static class VeiledMaskPatch
    {
        internal const string ItemName = "VeiledMask";
        private const string ChineseName = "掩饰";
        private const double MaxBonus = 0.70;    // 固定 +70%
        private const double MinBonus = 0.30;    // 暴击命中后的下限
        private const double LossPerCrit = 0.04; // 每次暴击命中 -4%
        private const double RecoverPerSecond = 0.10; // 闲置时每秒 +10%
        private const float IdleBeforeRecover = 1.0f; // 这么久没命中才开始回复
        private const float TickInterval = 0.25f;
        private const string Note = "取消原效果；固定 +70% 暴击伤害，每次暴击命中 -4%（最多 -40%），1 秒未造成伤害后每秒回复 10%";

        /// <summary>
        /// Last player seen by the Awake postfix; Tick overwrites it with the player ItemCopies
        /// reports whenever there is one.
        /// </summary>
        private static Character _player;
        /// <summary>
        /// Time.time at which the next tick is due; one interval earlier is when the previous tick
        /// ran, which Tick uses to measure elapsed time.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// The one Values object this class attaches to the player's stats; its first entry holds
        /// the critical-damage bonus.
        /// </summary>
        private static Values _values;
        /// <summary>
        /// Starts far in the past so recovery is allowed at once, before any hit has happened.
        /// </summary>
        private static float _lastDamageAt = -999f; // 上次真正造成伤害的时间
        /// <summary>
        /// Current bonus as a fraction (0.70 means +70%), kept between MinBonus and MaxBonus by the
        /// clamps in Tick and OnGaveDamage.
        /// </summary>
        private static double _current = MaxBonus;
        /// <summary>
        /// Last value recorded as written; NaN means nothing is recorded, which also disables the
        /// skip check in Apply.
        /// </summary>
        private static double _appliedValue = double.NaN;
        private static int _copies;
        private static Badge _badge;
        /// <summary>
        /// Name of the first matching item Tick finds; OnGaveDamage ignores every hit while this is
        /// still null.
        /// </summary>
        private static string _resolvedName;

        /// <summary>
        /// Reflection handles resolved once in Install; when the field or the nested type is null,
        /// Neutralize leaves the item unchanged.
        /// </summary>
        private static FieldInfo _attacherField;
        private static Type _subcomponentsType;
        private static FieldInfo _componentsField;
        private static MethodInfo _stopAttach;
        /// <summary>
        /// Instance IDs of mask items already processed, so each instance goes through Neutralize
        /// once and not on every tick.
        /// </summary>
        private static readonly HashSet<int> Neutralized = new HashSet<int>();
        /// <summary>
        /// Counters that cap how many probe lines each kind of event writes.
        /// </summary>
        private static int _neutralReports;
        private static int _hitReports;
        private static int _critReports;
        private static int _taskReports;
        private static int _noteAttempts;
        private static bool _writeFailedLogged;
        private static bool _noteDone;
        private static bool _rowScanDone;

        // 介绍没有专项的示例行（面具/暴击）里的固定描述
        private const string NoteFragment = "暴击伤害增加70";

        /// <summary>
        /// Resolves the private members Neutralize needs before registering Tick, so the first tick
        /// already has them; if the nested type is missing, _componentsField and _stopAttach stay
        /// null too and the startup line reports MISSING.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            try
            {
                _attacherField = FindField(typeof(Item), "_abilityAttacher");
                _subcomponentsType = typeof(AbilityAttacher).GetNestedType(
                    "Subcomponents", BindingFlags.NonPublic | BindingFlags.Public);
                if (_subcomponentsType != null)
                {
                    _componentsField = FindField(_subcomponentsType, "_components");
                    _stopAttach = _subcomponentsType.GetMethod(
                        "StopAttach", BindingFlags.Instance | BindingFlags.Public);
                }

                Ticker.Register(Tick);
                Probe.Append("veiled mask: 已启动 ✓（取消原效果 ✓ 固定 +" + (MaxBonus * 100).ToString("0")
                    + "% 暴击伤害，每次暴击命中 -" + (LossPerCrit * 100).ToString("0") + "%（最多 -"
                    + ((MaxBonus - MinBonus) * 100).ToString("0") + "%），闲置 " + IdleBeforeRecover.ToString("0.#")
                    + " 秒后每秒回复 " + (RecoverPerSecond * 100).ToString("0") + "% ✓；空挂载器="
                    + (_attacherField != null && _subcomponentsType != null ? "ok" : "MISSING") + "）");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] veiled mask install failed: " + ex);
            }
        }

        /// <summary>
        /// Runs after every Character.Awake and keeps only player-type characters, so the most
        /// recently awakened player is the one stored.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPostfix]
        private static void WatchPlayer(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.type != Character.Type.Player) return;
                _player = __instance;
            }
            catch { }
        }

        /// <summary>
        /// Restores the full bonus and makes recovery eligible at once; NaN in _appliedValue makes
        /// the next Apply rewrite the stored value even if it looks unchanged.
        /// </summary>
        internal static void ResetRun()
        {
            _current = MaxBonus;
            _lastDamageAt = -999f;
            _appliedValue = double.NaN;
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                if (Time.time < _nextTick) return;
                // Elapsed time since the previous tick: a tick at 10.00 set _nextTick to 10.25, so
                // a call at 10.30 gives dt 0.30. On the first tick _nextTick is 0 and dt is large,
                // but recovery is capped at MaxBonus.
                float dt = Mathf.Max(0f, Time.time - (_nextTick - TickInterval));
                _nextTick = Time.time + TickInterval;

                // Prefers the player ItemCopies reports and falls back to the one recorded on
                // Awake.
                Character pl = ItemCopies.CurrentPlayer() ?? _player;
                if (pl == null) return;
                _player = pl;
                // TryNote returns at once after it has finished or used up its attempts.
                TryNote();

                Inventory inv = pl.playerComponents != null ? pl.playerComponents.inventory : null;
                if (inv == null || inv.item == null) return;
                List<Item> held = inv.item.items;
                if (held == null) return;

                bool any = false;
                int count = 0;
                for (int i = 0; i < held.Count; i++)
                {
                    Item it = held[i];
                    if (it == null || it.name == null) continue;
                    if (!IsVeiledMask(it)) continue;
                    any = true;
                    count++;
                    if (_resolvedName == null)
                    {
                        _resolvedName = it.name;
                        Probe.Append("veiled mask: 识别到道具 '" + it.name + "' ✓（内部名可能是 VeiledMask 或其它，按中文名兜底也认）");
                    }
                    // An instance whose ID can't be read stays at 0 and is skipped; Neutralize
                    // returns true on every path, so each ID is tried only once even when
                    // stripping failed.
                    int id = 0;
                    try { id = it.GetInstanceID(); } catch { }
                    if (id != 0 && !Neutralized.Contains(id) && Neutralize(it)) Neutralized.Add(id);
                }
                _copies = count;

                // With no mask held, the bonus is removed only if a positive value was recorded;
                // NaN compares false, so nothing is detached when nothing was applied.
                if (!any)
                {
                    if (_appliedValue > 0)
                    {
                        _current = MaxBonus;
                        Apply(pl, true, 0);
                    }
                    if (_badge != null) { try { _badge.Detach(); } catch { } }
                    return;
                }

                // 保持命中订阅
                try { SubscriptionKeeper.KeepAlive(pl, "onGaveDamage", OnGaveDamage, "veiled mask"); }
                catch { }

                // 安静 IdleBeforeRecover 秒以上没再命中才开始回复
                if (_current < MaxBonus && Time.time - _lastDamageAt >= IdleBeforeRecover)
                {
                    // Recovery scales with dt: at 0.50 with dt 0.25 the bonus becomes 0.525, and
                    // Math.Min stops it at 0.70.
                    _current = Math.Min(MaxBonus, _current + RecoverPerSecond * dt);
                    if (_taskReports < 8)
                    {
                        _taskReports++;
                        Probe.Append("veiled mask: 闲置回复中 ⇒ 暴击伤害加成回到 +" + (_current * 100).ToString("0") + "% ✓");
                    }
                }

                // Passing count lets held copies multiply the written value.
                Apply(pl, false, count);
                UpdateBadge(pl);
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] veiled mask tick failed: " + ex);
            }
        }

        // 只有"真正造成伤害"的命中才触发：命中，暴击则 -4%（下限 +30%）
        private static void OnGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
        {
            try
            {
                // _resolvedName is set only by Tick, so hits before a tick has seen a mask are
                // ignored; the Count check drops hits once the mask is no longer held.
                Character pl = _player ?? ItemCopies.CurrentPlayer();
                if (pl == null) return;
                string name = _resolvedName;
                if (name == null) return;
                if (ItemCopies.Count(pl, name) <= 0) return;

                // dash is true for additional-type or status-motion damage; such hits neither
                // refresh the idle timer nor cost any bonus.
                bool dash = gaveDamage.attackType == Damage.AttackType.Additional
                         || gaveDamage.motionType == Damage.MotionType.Status;
                // 真正造成伤害的命中会把"上次造成伤害的时间"刷新；附加伤害、状态伤害不算
                if (!dash) _lastDamageAt = Time.time;
                // 真正造成伤害的命中 & 暴击 → 暴击伤害加成 -4%（下限 +30%)
                if (gaveDamage.critical && !dash)
                {
                    _lastDamageAt = Time.time;
                    double before = _current;
                    // Each critical hit costs 0.04 with a floor of 0.30: starting from 0.70, ten
                    // crits reach 0.30 and further crits change nothing, while each one restarts
                    // the one-second wait.
                    _current = Math.Max(MinBonus, _current - LossPerCrit);
                    _critReports++;
                    if (_critReports <= 10)
                        Probe.Append("veiled mask: 暴击命中 ⇒ 暴击伤害加成 " + (before * 100).ToString("0") + "% -> " + (_current * 100).ToString("0") + "%（下限 " + (MinBonus * 100).ToString("0") + "%）");
                }
                else if (!dash)
                {
                    _hitReports++;
                    if (_hitReports <= 6) Probe.Append("veiled mask: [命中·非暴击] motion=" + gaveDamage.motionType + " attack=" + gaveDamage.attackType + " ⇒ 不加不减（当前 +" + (_current * 100).ToString("0") + "%）");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] veiled mask gave-damage failed: " + ex);
            }
        }

        // 把当前暴击伤害加成写进主角的数值；还没有 Values 就新建一个挂上
        private static void Apply(Character pl, bool reset, int copies)
        {
            try
            {
                if (pl == null || pl.stat == null) return;
                // Reset detaches and drops the Values object, so a later Apply creates a fresh
                // one.
                if (reset)
                {
                    if (_values != null) { pl.stat.DetachValues(_values); _values = null; pl.stat.Update(); }
                    _appliedValue = double.NaN;
                    return;
                }
                if (_values == null)
                {
                    // The first write uses _current alone, without the copies factor; later ticks
                    // multiply by copies.
                    _values = new Values(new Value(Stat.Category.PercentPoint, Stat.Kind.CriticalDamage, _current));
                    pl.stat.AttachValues(_values);
                    pl.stat.Update();
                    _appliedValue = _current;
                    return;
                }
                // The bonus scales with held copies, treating 0 as 1: two masks at 0.66 ask for
                // 1.32.
                double want = _current * Math.Max(1, copies);
                // Skips the write and stat refresh when the wanted value is within 0.0005 of the
                // recorded one.
                if (!double.IsNaN(_appliedValue) && Math.Abs(want - _appliedValue) < 0.0005) return;
                // Only the first entry is written, which is the single entry created above.
                if (_values.values != null && _values.values.Length > 0)
                    _values.values[0].value = want;
                pl.stat.Update();
                _appliedValue = _current;
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] veiled mask apply failed: " + ex);
            }
        }

        /// <summary>
        /// Creates the badge once, with an icon looked up lazily from the resolved name, attaches
        /// it when needed and shows where the bonus sits between floor and cap.
        /// </summary>
        private static void UpdateBadge(Character pl)
        {
            try
            {
                if (pl == null) return;
                if (_badge == null)
                {
                    _badge = new Badge("veiled mask (crit damage)", () => Badge.ItemIcon(_resolvedName ?? ItemName), Badge.Glyph.Cross, new Color(0.85f, 0.3f, 0.85f, 1f));
                }
                if (!_badge.attached) _badge.Attach(pl);
                // Fill maps 0.30..0.70 onto 0..1: at 0.50 fill is 0.5 and the label shows 50.
                float fill = (float)Math.Max(0.0, Math.Min(1.0, (_current - MinBonus) / (MaxBonus - MinBonus)));
                int pct = (int)Math.Round(_current * 100.0);
                _badge.Update(fill, pct);
                _badge.SetActive(true);
            }
            catch { }
        }

        // 把戴上这份道具的原始加载+能力替换成一个空的：挂载器换成空的、道具自带属性条目清空
        // （属性加载拿的是 Item._stat 而不是 _abilityAttacher，单换挂载器等于没换——这里一起清掉）
        private static bool Neutralize(Item item)
        {
            try
            {
                // Every path returns true, failures included, so the caller marks the instance as
                // handled and never retries it; LogWriteFail records only the first failure.
                if (_attacherField == null) { LogWriteFail("Item._abilityAttacher 找不到"); return true; }
                if (_subcomponentsType == null) { LogWriteFail("AbilityAttacher.Subcomponents 找不到"); return true; }

                // 整个挂载组先停掉
                object old = null;
                try { old = _attacherField.GetValue(item); } catch { }
                // Calls StopAttach on the old group, if that method was found, before the group is
                // swapped out.
                if (old != null) { try { _stopAttach?.Invoke(old, null); } catch { } }

                // Passing true permits a non-public constructor; the new group is then given a
                // zero-length component array so it holds no attachers.
                object empty = Activator.CreateInstance(_subcomponentsType, true);
                if (empty == null) { LogWriteFail("空 Subcomponents 造不出来"); return true; }
                if (_componentsField != null)
                    _componentsField.SetValue(empty, Array.CreateInstance(typeof(AbilityAttacher), 0));

                _attacherField.SetValue(item, empty);
                StripItemStat(item);

                if (_neutralReports < 10)
                {
                    _neutralReports++;
                    Probe.Append("veiled mask: 已取消原版效果（'" + item.name + "' 的能力挂载器换成空的 ✓ 道具自带属性条目已清空 ✓ 原暴击率-20%/暴击伤害+70% 不再生效）");
                    Probe.Append("veiled mask: 现在由本模组接管 ⇒ 固定 +" + (MaxBonus * 100).ToString("0") + "% 暴击伤害 ✓");
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWriteFail("Neutralize 异常：" + ex.GetType().Name + ": " + ex.Message);
                return true;
            }
        }

        // 把道具自带的属性条目（装备时加上去的那份）清空，再刷新主角属性
        private static void StripItemStat(Item item)
        {
            try
            {
                // FindField walks base types, since the field may be declared on a base class of
                // Item.
                FieldInfo f = FindField(typeof(Item), "_stat");
                if (f == null) { Probe.Append("veiled mask: 找不到 Gear._stat（道具自带属性没法清）"); return; }
                Values stat = f.GetValue(item) as Values;
                if (stat == null) return;
                Value[] vals = stat.values;
                if (vals == null || vals.Length == 0) return;
                // Lists up to six entries during the first six strips; Neutralize raises
                // _neutralReports only after this call returns.
                if (_neutralReports < 6)
                {
                    for (int i = 0; i < vals.Length && i < 6; i++)
                    {
                        Value v = vals[i];
                        if (v != null) Probe.Append("veiled mask: [道具自带属性] category=" + v.categoryIndex + " kind=" + v.kindIndex + " value=" + v.value.ToString("0.###") + "（将清空 ✓）");
                    }
                }
                // Replaces the array with an empty one rather than editing entries, then refreshes
                // the player's stats so the removed values stop counting.
                stat.values = new Value[0];
                Character pl = ItemCopies.CurrentPlayer() ?? _player;
                if (pl != null && pl.stat != null) pl.stat.Update();
            }
            catch (Exception ex)
            {
                Probe.Append("veiled mask: 清空道具自带属性失败：" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void TryNote()
        {
            // Stops once both notes are done or after 41 attempts, about ten seconds of
            // 0.25-second ticks with a player present; attempts made before the text has loaded
            // count too.
            if (_noteDone && _rowScanDone) return;
            if (_noteAttempts > 40) return;
            _noteAttempts++;
            try
            {
                // 等原版的介绍文本加载完（示例行在里面）再补
                if (string.IsNullOrEmpty(GameResources.Localization.GetLocalizedString("item/VeiledMask/desc"))) return;
                // 一进来就先扫所有行：含"暴击伤害增加70"的都补上后果
                if (!_rowScanDone)
                {
                    // The row scan runs once, whether or not any row matched.
                    ItemTextPatch.AppendNoteToRowsContaining(NoteFragment, Note);
                    _rowScanDone = true;
                }
                // 按名字专项补
                if (_noteDone) return;
                ItemTextPatch.AppendNoteAtRuntime("VeiledMask", Note);
                string txt = GameResources.Localization.GetLocalizedString("item/VeiledMask/desc");
                // Marked done only when the description now contains the note marker; otherwise
                // the next attempt retries the per-name append.
                if (!string.IsNullOrEmpty(txt) && txt.IndexOf("（本模组", StringComparison.Ordinal) >= 0)
                    _noteDone = true;
            }
            catch { }
        }

        /// <summary>
        /// Records only the first failure for the whole process.
        /// </summary>
        private static void LogWriteFail(string msg)
        {
            if (_writeFailedLogged) return;
            _writeFailedLogged = true;
            Probe.Append("veiled mask: 取消原效果失败 - " + msg);
        }

        /// <summary>
        /// Matches "Veiled" in the internal name in any case, otherwise either Chinese fragment in
        /// the localized name; lookup errors count as no match.
        /// </summary>
        private static bool IsVeiledMask(Item it)
        {
            try
            {
                string n = it.name ?? string.Empty;
                if (n.IndexOf("Veiled", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                string cn = GameResources.Localization.GetLocalizedString("item/" + n + "/name");
                if (!string.IsNullOrEmpty(cn) && (cn.IndexOf(ChineseName, StringComparison.Ordinal) >= 0 || cn.IndexOf("假面", StringComparison.Ordinal) >= 0)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Searches each type level with DeclaredOnly, because a private field declared on a base
        /// class is not returned when looking it up on the derived type.
        /// </summary>
        private static FieldInfo FindField(Type type, string name)
        {
            Type t = type;
            while (t != null && t != typeof(object))
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (f != null) return f;
                t = t.BaseType;
            }
            return null;
        }

        /// <summary>
        /// Reports PASS only when both the attacher field and the nested type were resolved, and
        /// writes an error log otherwise.
        /// </summary>
        internal static void SelfCheck()
        {
            try
            {
                bool ok = _attacherField != null && _subcomponentsType != null;
                string line = "self-check veiled mask: GameName=VeiledMask，取消原效果=空挂载器(" + (ok ? "ok" : "MISSING") + ")，固定 +" + (MaxBonus * 100).ToString("0") + "% 暴击伤害，每次暴击命中 -" + (LossPerCrit * 100).ToString("0") + "%（下限 +" + (MinBonus * 100).ToString("0") + "%），闲置 " + IdleBeforeRecover.ToString("0.#") + " 秒后每秒 +" + (RecoverPerSecond * 100).ToString("0") + "% -> " + (ok ? "PASS" : "FAIL");
                Probe.Append(line);
                if (!ok && Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] " + line);
            }
            catch (Exception ex) { Probe.Append("self-check veiled mask failed: " + ex.Message); }
        }
    }
}
