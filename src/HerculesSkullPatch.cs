/*
 * Reworks the Hercules weapon passive for two weapons, identified by matching the current weapon's
 * name and display name. Kind 1 is a name containing 苦行者 or Ascetic; kind 2 is a name containing
 * 至尊 or The Absolute. Tick runs every 0.25 s of game time. It first tries to append notes to the
 * localized descriptions, then classifies the weapon, and SetKind attaches a +3 PercentPoint
 * SkillAttackSpeed modifier while the kind is 1 or 2. For each HerculesPassive owned by that
 * weapon, Tick sets the stack clear time to 3 or 5 seconds. For kind 2 it also zeroes the per-grab
 * damage multiplier, caps the gauge at 5 and grants +10% physical damage per stack through
 * ApplyPhysAmp. A postfix on HerculesPassive.Instance.HandleOnGiveDamage reads the _kind Tick last
 * set and forces a guaranteed critical at two or more stacks.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Weapons.Hercules;
using Characters.Gear.Items;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    // 赫拉克之王（苦行者之骨 / 至尊之骨）
    //   1) 巨力持续时间：苦行者之骨 3 秒，至尊之骨 5 秒
    //   2) 至尊之骨：巨力上限 5 层；取消巨力对抓投攻击的层数增幅，改成「每层 +10% 物理攻击增幅」
    //   3) 至尊之骨：巨力 ≥2 层时抓投攻击必定暴击（强化版抓投攻击）
    //   4) 技能释放速度 +300%：至尊之骨和苦行者之骨都加
    //   5) 游戏内介绍里补这些说明
    internal static class HerculesSkullPatch
    {
        const float TickInterval = 0.25f;
        // 赫拉克之王 +300% 技能释放速度（苦行者之骨 + 至尊之骨都加）
        const float CastSpeedBonus = 3.0f;

        /// <summary>
        /// Time.time value at or after which the next Tick does its work.
        /// </summary>
        static float _next;
        /// <summary>
        /// Instance ID of the player Tick last saw.
        /// </summary>
        static int _playerId;
        /// <summary>
        /// Written only by SetKind. The damage postfix reads it to decide whether kind-2 behaviour
        /// applies.
        /// </summary>
        static int _kind;          // 0 = 其它，1 = 苦行者之骨，2 = 至尊之骨
        static Characters.Stat.Values _values;     // +300% 技能释放速度（SkillAttackSpeed，苦行者之骨 + 至尊之骨都加）
        /// <summary>
        /// Caps the change messages from Tick at ten.
        /// </summary>
        static int _log;
        /// <summary>
        /// Caps the diagnostic lines written from the damage postfix at twelve.
        /// </summary>
        static int _diag;
        static Characters.Stat.Values _physValues; // +10%/层 物理攻击增幅（仅至尊之骨赫拉克之王）
        /// <summary>
        /// The value -1 never equals a real stack count, so the first ApplyPhysAmp call always
        /// runs, even for 0 stacks.
        /// </summary>
        static int _physStacks = -1;
        /// <summary>
        /// Tick and the postfix use the FieldInfo values resolved in Install to reach the passive's
        /// private state.
        /// </summary>
        static FieldInfo _clearTimeField;
        static FieldInfo _gaugeField;
        static FieldInfo _critPriorityField;
        static FieldInfo _grabAmpField;
        /// <summary>
        /// The text of NoteOpen contains the "（本模组" marker that TryNotes searches for. That marker
        /// is how already annotated lines are recognised.
        /// </summary>
        const string NoteOpen = "<color=#F25D1C>（本模组：";
        const string NoteClose = "）</color>";
        static bool _notesDone;
        /// <summary>
        /// Counts TryNotes attempts. Because the check happens before the increment, at most 41
        /// attempts are made.
        /// </summary>
        static int _noteTries;

        internal static void Install(Harmony harmony)
        {
            // Tick is registered before the reflection lookups, so it stays registered even if
            // they throw.
            Ticker.Register(Tick);
            try
            {
                _clearTimeField = AccessTools.Field(typeof(HerculesPassive), "_clearTime");
                _gaugeField = AccessTools.Field(typeof(HerculesPassive), "_gauge");
                _critPriorityField = AccessTools.Field(typeof(HerculesPassive), "_guaranteedCriticalPriority");
                _grabAmpField = AccessTools.Field(typeof(HerculesPassive), "_damageMultiplierPerGrabbedTarget");
                var handle = AccessTools.Method(typeof(HerculesPassive.Instance), "HandleOnGiveDamage");
                // The nested Instance type's method is found by name and patched by hand. If it is
                // missing, only the guaranteed critical is lost.
                if (handle != null) harmony.Patch(handle, postfix: new HarmonyMethod(AccessTools.Method(typeof(HerculesSkullPatch), nameof(AfterGiveDamage))));
                else Probe.Append("hercules: 找不到 HandleOnGiveDamage ✗（≥2 层强化不生效）");
                // The ok flag leaves out _grabAmpField. When that field is null, Tick simply skips
                // zeroing the per-grab multiplier.
                bool ok = _clearTimeField != null && _gaugeField != null && _critPriorityField != null;
                Probe.Append("hercules: 已启动 ✓（苦行者 巨力 3s / 至尊 5s + 5 层 + ≥2 层强化；两只都 +300% 技能释放速度）" + (ok ? "" : " ⚠ 反射字段不全"));
            }
            catch (Exception ex)
            {
                Probe.Append("hercules: 安装失败 ✗ " + ex.GetType().Name + "：" + ex.Message);
            }
        }

        internal static void ResetRun()
        {
            // The modifiers are removed if a player exists. _kind and _values are then cleared
            // unconditionally, even when SetKind returned early because there was no player.
            SetKind(0, ItemCopies.CurrentPlayer());
            _kind = 0;
            _values = null;
            _playerId = 0;
        }

        // HerculesPassive.Instance.HandleOnGiveDamage 之后：至尊之骨巨力 ≥2 层时，
        // 按这条 ability 的 guaranteed-critical 优先级让本次伤害必定暴击。
        static void AfterGiveDamage(HerculesPassive.Instance __instance, ref Characters.Damage damage)
        {
            try
            {
                // Only kind 2 gets the guaranteed critical.
                if (_kind != 2 || __instance == null || __instance.ability == null) return;
                var h = __instance.ability;
                var pl0 = ItemCopies.CurrentPlayer();
                var w0 = pl0 != null && pl0.playerComponents != null && pl0.playerComponents.inventory != null && pl0.playerComponents.inventory.weapon != null
                    ? pl0.playerComponents.inventory.weapon.current : null;
                // 这条 ability 必须属于玩家当前武器
                if (!OwnedByCurrentWeapon(w0, h)) return;
                var gauge = _gaugeField != null ? _gaugeField.GetValue(h) as ValueGauge : null;
                if (gauge == null) return;
                // The 5-stack cap is reapplied here in case a hit lands before Tick has raised the
                // gauge.
                if (_kind == 2 && gauge.maxValue < 5f) gauge.maxValue = 5f;
                if (_diag < 12)
                {
                    _diag++;
                    Probe.Append("hercules diag: 抓投时 巨力 " + gauge.currentValue.ToString("0") + "/" + gauge.maxValue.ToString("0")
                        + " 层，每层增幅 " + (0.2f * gauge.currentValue).ToString("0.##") + "，本条 ability 的 max=" + gauge.maxValue.ToString("0")
                        + "（第 " + _diag + " 次）");
                }
                // With fewer than 2 stacks, for example 1.0, the damage is left unchanged.
                if (gauge.currentValue < 2f) return;
                // The priority comes from this ability's own field, with 0 if that field was not
                // found.
                int priority = _critPriorityField != null ? (int)_critPriorityField.GetValue(h) : 0;
                damage.SetGuaranteedCritical(priority, true);
            }
            catch
            {
            }
        }

        static void TryNotes()
        {
            // TryNotes stops once a note has been written or after its attempt budget is used up.
            if (_notesDone || _noteTries > 40) return;
            _noteTries++;
            try
            {
                var res = GameResources.LocalizationStringResource.instance;
                if (res == null) return;
                int ascetic = 0;
                int absolute = 0;
                var langs = res.stringsByLanguage;
                // Only column 3 (Simplified Chinese) of each row is inspected.
                int idx = 3;
                // Only the entry at column idx of each strings array is examined and rewritten.
                for (int l = 0; l < langs.Length; l++)
                {
                    var arr = langs[l].strings;
                    if (arr == null || idx < 0 || idx >= arr.Length) continue;
                    string s = arr[idx];
                    // 跳过空的、过短的条目，已写过旁注的不再写
                    if (string.IsNullOrEmpty(s) || s.Length < 8) continue;
                    // Lines that already carry the marker are skipped, so the notes are never
                    // appended twice.
                    if (s.IndexOf("（本模组", StringComparison.Ordinal) >= 0) continue;
                    // The kind-1 note goes on the line containing the 15%-per-stack text. The
                    // kind-2 note goes on the line containing the 20% text.
                    if (s.IndexOf("每层巨力15%", StringComparison.Ordinal) >= 0)
                    {
                        arr[idx] = s + " " + NoteOpen + "技能释放速度 +300%；巨力持续时间 3 秒" + NoteClose;
                        ascetic++;
                    }
                    else if (s.IndexOf("每层巨力20%", StringComparison.Ordinal) >= 0)
                    {
                        arr[idx] = s + " " + NoteOpen + "技能释放速度 +300%；巨力持续时间 5 秒、上限 5 层；取消巨力对抓投攻击的层数增幅，改为每层巨力 +10% 物理攻击增幅；巨力 2 层及以上时使用强化版抓投攻击" + NoteClose;
                        absolute++;
                    }
                }
                // If no line matched, the method is retried on a later Tick until the attempt
                // limit runs out.
                if (ascetic + absolute > 0)
                {
                    _notesDone = true;
                    Probe.Append("hercules: 介绍旁注已写入 苦行者 " + ascetic + " 行 / 至尊 " + absolute + " 行 ✓");
                }
            }
            catch (Exception ex) { Plugin.Log?.LogError("[STRONGERITEMS] hercules notes failed: " + ex); }
        }

        static void Tick(float deltaTime)
        {
            try
            {
                // The interval follows scaled Time.time, so ticking stops while the time scale is
                // zero. TryNotes runs once per due tick.
                if (Time.time < _next) return;
                TryNotes();
                _next = Time.time + TickInterval;
                var pl = ItemCopies.CurrentPlayer();
                // Any missing link is treated as kind 0, which removes both stat modifiers.
                if (pl == null || pl.stat == null || pl.playerComponents == null || pl.playerComponents.inventory == null || pl.playerComponents.inventory.weapon == null || pl.playerComponents.inventory.weapon.current == null)
                {
                    SetKind(0, pl);
                    return;
                }
                Weapon w = pl.playerComponents.inventory.weapon.current;
                // Joining both names lets each search cover both at once. The Ascetic test comes
                // first, so a name matching both patterns counts as kind 1.
                string nm = w.name + "|" + w.displayName;
                int kind = 0;
                bool hercGear = (nm.IndexOf("苦行者", StringComparison.Ordinal) >= 0) || (nm.IndexOf("Ascetic", StringComparison.OrdinalIgnoreCase) >= 0);
                if (hercGear)
                    kind = 1;  // 苦行者之骨 -> 巨力持续时间 3 秒
                else if ((nm.IndexOf("至尊", StringComparison.Ordinal) >= 0) || (nm.IndexOf("The Absolute", StringComparison.OrdinalIgnoreCase) >= 0))
                    kind = 2;  // 至尊之骨 -> 保持 5 秒
                int obj = _playerId;
                if (pl.GetInstanceID() != obj) _playerId = pl.GetInstanceID();
                // SetKind is called before the kind-0 return, so switching away from these weapons
                // removes the bonuses.
                SetKind(kind, pl);
                if (kind == 0) return;
                var abilities = pl.ability;
                for (int i = 0; i < abilities.Count; i++)
                {
                    IAbilityInstance ai = abilities[i];
                    if (ai == null) continue;
                    HerculesPassive hp = ai.ability as HerculesPassive;
                    // Only passives belonging to the equipped weapon are modified.
                    if (hp == null || !OwnedByCurrentWeapon(w, hp)) continue;
                    float want = kind == 1 ? 3.0f : 5.0f;
                    float now = (float)_clearTimeField.GetValue(hp);
                    // The clear time is written, and the change logged, only when it differs from
                    // the target by more than 0.001.
                    if (Math.Abs(now - want) > 0.001f)
                    {
                        _clearTimeField.SetValue(hp, want);
                        if (_log < 10) { _log++; Probe.Append("hercules: 巨力持续时间 " + now.ToString("0.##") + " -> " + want + " 秒 ✓（" + w.displayName + "）"); }
                    }
                    ValueGauge gauge = _gaugeField.GetValue(hp) as ValueGauge;
                    // 至尊之骨：取消巨力对抓投攻击的层数增幅
                    if (kind == 2 && _grabAmpField != null)
                        _grabAmpField.SetValue(hp, 0f);
                    // Stacks are rounded before use. For example, 2.6 stacks becomes 3, giving a
                    // factor of ×1.3.
                    if (kind == 2 && gauge != null) ApplyPhysAmp(pl, (int)Math.Round(gauge.currentValue));
                    if (kind == 2 && gauge != null && Math.Abs(gauge.maxValue - 5.0f) > 0.001f)
                    {
                        // 巨力上限固定 5 层，超出的层数丢弃
                        float was = gauge.maxValue;
                        gauge.maxValue = 5f;
                        // Stacks above the cap are dropped. For example, 7 stacks become 5.
                        if (gauge.currentValue > 5f) gauge.Set(5f);
                        if (_log < 10) { _log++; Probe.Append("hercules: 巨力上限层数 " + was.ToString("0") + " -> 5 ✓（取消抓投增幅 30% 封顶）"); }
                    }
                }
            }
            catch (Exception ex) { Plugin.Log?.LogError("[STRONGERITEMS] hercules tick failed: " + ex); }
        }

        /// <summary>
        /// Ownership is decided by two tests. The first is a HerculesPassiveComponent under the
        /// weapon whose baseAbility is this ability; inactive children are included by the true
        /// argument. The second is the ability's gauge being the weapon's gauge or a child of the
        /// weapon's transform.
        /// </summary>
        static bool OwnedByCurrentWeapon(Weapon w, HerculesPassive ability)
        {
            if (w == null || ability == null) return false;
            try
            {
                var comps = w.GetComponentsInChildren<HerculesPassiveComponent>(true);
                for (int i = 0; i < comps.Length; i++)
                {
                    var c = comps[i];
                    if (c != null && c.baseAbility == ability) return true;
                }
                // 其次用这条 ability 自己的 gauge 判断它是否属于当前武器；
                // w.gauge 为空时不认，避免改写其它武器的 gauge。
                var gaugeField = _gaugeField;
                var gauge = gaugeField != null ? gaugeField.GetValue(ability) as ValueGauge : null;
                if (gauge != null && w.gauge != null)
                {
                    if (w.gauge == gauge) return true;
                    if (gauge.transform != null && gauge.transform.IsChildOf(w.transform)) return true;
                }
            }
            catch { }
            // Any exception or failed test counts as not owned.
            return false;
        }
        static void ApplyPhysAmp(Characters.Character pl, int stacks)
        {
            // Unchanged stack counts skip the detach/attach cycle and the log line on each tick.
            // _physStacks is updated before the try, so a failed attach is not retried until the
            // count changes.
            if (stacks == _physStacks) return;
            _physStacks = stacks;
            try
            {
                if (pl == null || pl.stat == null) return;
                // The previous entry is removed first, so at most one physical-damage entry is
                // ever attached.
                if (_physValues != null)
                {
                    pl.stat.DetachValues(_physValues);
                    _physValues = null;
                }
                if (stacks > 0)
                {
                    // For example, 3 stacks give 1 + 0.1 × 3 = 1.3.
                    double f = 1.0 + 0.1 * stacks;
                    _physValues = new Characters.Stat.Values(new Characters.Stat.Value[]
                    {
                        new Characters.Stat.Value(Characters.Stat.Category.Percent, Characters.Stat.Kind.PhysicalAttackDamage, f)
                    });
                    pl.stat.AttachValues(_physValues);
                }
                // Update runs even for 0 stacks so that the removal takes effect.
                pl.stat.Update();
                Probe.Append("hercules: 巨力 " + stacks + " 层 ⇒ 物理攻击增幅 ×"
                    + (stacks > 0 ? (1.0 + 0.1 * stacks).ToString("0.##") : "1（撤掉）"));
            }
            catch (Exception ex)
            {
                Probe.Append("hercules: 物理增幅挂载失败 ✗ " + ex.GetType().Name);
            }
        }

        static void SetKind(int kind, Characters.Character pl)
        {
            // Repeated calls with the same kind do nothing, so the cast-speed entry is attached
            // once per weapon change.
            if (kind == _kind) return;
            _kind = kind;
            // Without a player, _kind still changes but no stat is touched.
            if (pl == null) return;
            try
            {
                // Leaving kind 2 removes the per-stack physical bonus.
                if (kind != 2)
                {
                    ApplyPhysAmp(pl, 0);
                }
                // The old entry is removed before a new one is attached, so switching between
                // kinds 1 and 2 does not stack the bonus.
                if (_values != null)
                {
                    pl.stat.DetachValues(_values);
                    pl.stat.Update();
                    _values = null;
                }
                if (kind != 0)
                {
                    // +300% 技能释放速度（SkillAttackSpeed PercentPoint 3）；至尊之骨 + 苦行者之骨同款
                    _values = new Characters.Stat.Values(new Characters.Stat.Value[]
                    {
                        new Characters.Stat.Value(Characters.Stat.Category.PercentPoint, Characters.Stat.Kind.SkillAttackSpeed, (double)CastSpeedBonus)
                    });
                    pl.stat.AttachValues(_values);
                    pl.stat.Update();
                }
                Probe.Append("hercules: " + (kind == 0 ? "离开苦行者/至尊 ⇒ 撤掉技能释放速度 +300%" : "技能释放速度 +300% 生效 ✓（" + (kind == 1 ? "苦行者" : "至尊") + "）"));
            }
            catch (Exception ex)
            {
                Probe.Append("hercules: 技能释放速度挂载失败 ✗ " + ex.GetType().Name);
            }
        }

        internal static void SelfCheck()
        {
            try
            {
                // The type check uses the full type name. The field check covers only the
                // clear-time and gauge fields.
                bool typeOk = AccessTools.TypeByName("Characters.Abilities.Weapons.Hercules.HerculesPassive") != null;
                bool fieldOk = _clearTimeField != null && _gaugeField != null;
                Probe.Append("self-check hercules: 类型=" + (typeOk ? "ok" : "MISSING") + " 字段=" + (fieldOk ? "ok" : "MISSING")
                    + " -> " + ((typeOk && fieldOk) ? "PASS" : "FAIL"));
            }
            catch (Exception ex) { Probe.Append("self-check hercules failed: " + ex.Message); }
        }
    }
}
