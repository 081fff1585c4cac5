/*
 * Uses Harmony hooks to change a shadow-knights essence in three ways: its hits count as skill
 * damage, its hits build a stacking physical attack bonus, and its cooldown is capped. Using the
 * essence opens a five second window, rewrites the essence's hit infos to Skill motion and lowers
 * its cooldown fields; spawned shadows get the same rewrite. Inside the window, BeforeGetDamage
 * marks whether the hit being computed is an essence hit, and BeforeVictimTakesDamage uses that
 * mark to decide whether to add a ten second stack. A throttled Tick expires stacks, swaps the
 * attached stat booster to match the stack count and drives a badge, while NoteTick adds a note to
 * a localized description once. All state is static and shared by the hooks; ResetRun clears it
 * and removes the booster.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Services;
using Singletons;
using Characters;
using Characters.Gear.Quintessences;
using Characters.Gear.Quintessences.Effects;
using Characters.Operations;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// Shadow-knights essence: its damage counts as skill damage, each damage it deals within one use adds a stack of +2% physical attack (10 s each), cooldown lowered to 40 s.
    /// </summary>
    internal static class ShadowKnightsPatch
    {
        /// <summary>
        /// Text markers matched against the essence's active description in IsShadowKnights; the
        /// first uses ordinal comparison, the second ignores case.
        /// </summary>
        private const string DescHint = "暗影骑士团";
        private const string DescHintEn = "Shadow Knight";
        /// <summary>
        /// Seconds after each recognised use during which damage is rewritten to Skill and can add
        /// stacks.
        /// </summary>
        private const float Window = 5f;
        /// <summary>
        /// Time.time at which the current window closes; starting far in the past keeps the window
        /// closed until the first use.
        /// </summary>
        private static float _windowUntil = -1000f;
        private const float StackLifetime = 10f;
        /// <summary>
        /// Bonus per stack as a fraction; with 3 live stacks Tick attaches a multiplier of 1 + 0.02
        /// × 3 = 1.06.
        /// </summary>
        private const double PerStack = 0.02;
        /// <summary>
        /// Cooldown ceiling in seconds; ApplyCooldown only lowers values above it and never raises
        /// lower ones.
        /// </summary>
        private const float TargetCooldown = 40f;
        /// <summary>
        /// TextHint locates the description text to extend; Note is the text AppendNote appends to
        /// it.
        /// </summary>
        private const string TextHint = "多数暗影骑士团进行突进造成";
        private const string Note = "造成伤害改为技能伤害；精华每造成一次伤害，物理攻击增幅 2%（持续 10 秒）；冷却时间降为 40 秒";

        // Per-stack expiry times (Time.time at expiry); oldest first
        private static readonly List<float> Stacks = new List<float>(32);

        // Hit infos belonging to the essence and its shadows; the flag marks that the last computed hit used one
        private static readonly HashSet<Characters.Operations.HitInfo> EssenceHits = new HashSet<Characters.Operations.HitInfo>();
        /// <summary>
        /// Set by BeforeGetDamage and read then cleared by the next BeforeVictimTakesDamage, so it
        /// carries over into exactly one damage application.
        /// </summary>
        private static bool _lastEssenceHit;

        /// <summary>
        /// Hook targets resolved once in Install; null means the lookup failed, and SelfCheck
        /// reports on the first three.
        /// </summary>
        private static MethodInfo _use, _spawn, _takeDamage, _getDamage;
        private static string _entityName;
        /// <summary>
        /// The booster currently attached to _player's stat, kept so it can be detached before a
        /// replacement is attached or on reset.
        /// </summary>
        private static Characters.Stat.Values _values;
        private static double _currentValue = 1.0;  // the stacked multiplier currently attached (1.0 = none)
        /// <summary>
        /// Last player seen by Tick; ResetRun uses it to detach the booster and UpdateBadge to
        /// attach the badge.
        /// </summary>
        private static Characters.Character _player;
        private static Badge _badge;
        /// <summary>
        /// Totals and throttling counters for log output; each report path stops logging once its
        /// own limit is reached.
        /// </summary>
        private static long _hits, _skillPatched, _cooldownWrites;
        private static int _useReports, _dumpReports, _stackReports, _boosterReports, _rejectReports;
        private static int _noteTries;
        /// <summary>
        /// Time.time thresholds that limit Tick to once per 0.25 s and NoteTick to one attempt per
        /// second.
        /// </summary>
        private static float _nextNoteTry, _nextSample;
        private static bool _noteDone, _installed;

        /// <summary>
        /// Registers hooks and tick callbacks at most once; each hook is patched on its own, so a
        /// missing target disables only its part and is logged.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            if (_installed)
            {
                return;
            }
            _installed = true;

            // Use is matched as the parameterless overload.
            _use = AccessTools.Method(typeof(Quintessence), "Use", Type.EmptyTypes);
            _spawn = AccessTools.Method(typeof(AbyssShadow), "Spawn", new Type[] { typeof(Vector2) });
            // TakeDamage is matched by two by-reference parameters, a Damage and a double, so the
            // prefix can receive the damage by ref.
            _takeDamage = AccessTools.Method(typeof(Characters.Health), "TakeDamage", new Type[] { typeof(Characters.Damage).MakeByRefType(), typeof(double).MakeByRefType() });

            if (_use != null)
            {
                harmony.Patch(_use, null, new HarmonyMethod(typeof(ShadowKnightsPatch), "AfterEssenceUsed"));
            }
            else
            {
                Probe.Append("shadow knights: Quintessence.Use NOT FOUND - 认不出精华");
            }

            if (_spawn != null)
            {
                harmony.Patch(_spawn, null, new HarmonyMethod(typeof(ShadowKnightsPatch), "AfterShadowSpawn"));
            }
            else
            {
                Probe.Append("shadow knights: AbyssShadow.Spawn NOT FOUND - 影子伤害改不成技能伤害 ✗");
            }

            if (_takeDamage != null)
            {
                harmony.Patch(_takeDamage, new HarmonyMethod(typeof(ShadowKnightsPatch), "BeforeVictimTakesDamage"));
            }
            else
            {
                Probe.Append("shadow knights: Health.TakeDamage NOT FOUND - 叠层不会生效 ✗");
            }

            _getDamage = AccessTools.Method(typeof(Characters.Stat), "GetDamage", new Type[] { typeof(double), typeof(Vector2), typeof(HitInfo) });
            if (_getDamage != null)
            {
                // Before damage is computed, flip the hit's motion from Quintessence to Skill (only while the window is open).
                harmony.Patch(_getDamage, new HarmonyMethod(typeof(ShadowKnightsPatch), "BeforeGetDamage"));
            }
            else
            {
                Probe.Append("shadow knights: Stat.GetDamage(double, Vector2, HitInfo) NOT FOUND - 伤害改不成技能伤害 ✗");
            }

            // Tick manages stacks, booster and badge; NoteTick retries the description note until
            // it is done.
            Ticker.Register(Tick);
            Ticker.Register(NoteTick);
            Probe.Append("shadow knights: 已启动 ✓（精华伤害→技能伤害 ✓；每次造成伤害 +2% 物理攻击增幅（10 秒，可叠）✓；CD 目标 " + TargetCooldown.ToString("0") + " 秒 ✓）");
        }

        // ===== use -> window ================================================

        private static void AfterEssenceUsed(Quintessence __instance)
        {
            // Postfix on Quintessence.Use: for a recognised essence it restarts the window,
            // remembers the name for the badge icon, rewrites the hit infos and lowers the
            // cooldown. Exceptions are logged, not passed back to the game's call.
            try
            {
                if (__instance == null)
                {
                    return;
                }
                string desc = null;
                // Reading activeDescription may throw; desc then stays null and recognition falls
                // back to the object name.
                try
                {
                    desc = __instance.activeDescription;
                }
                catch
                {
                }
                if (!IsShadowKnights(__instance, desc))
                {
                    return;
                }
                // Each use restarts the window from now instead of extending it, e.g. a use at 12
                // s sets the end to 17 s.
                _windowUntil = UnityEngine.Time.time + Window;
                // Only the first recognised essence's name is kept until ResetRun clears it; the
                // badge icon is built from it.
                if (_entityName == null)
                {
                    _entityName = __instance.name;
                    Probe.Append("shadow knights: 认下精华 '" + _entityName + "'（主动说明：" + Short(desc) + "）");
                }
                _useReports++;
                if (_useReports <= 5)
                {
                    Probe.Append("shadow knights: ★使用精华 ⇒ " + Window.ToString("0.#") + " 秒内认骑士团的伤害 ✓（第 " + _useReports + " 次）");
                }
                ScanEssenceForHitInfo(__instance);
                ApplyCooldown(__instance);
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] shadow knights use hook failed: " + e);
                }
            }
        }

        // Enumerate this essence's own component tree and flip any HitInfo fields' motionType to Skill.
        private static void ScanEssenceForHitInfo(Quintessence q)
        {
            // Includes inactive children (argument true), so hit infos on disabled objects are
            // rewritten too. When nothing was rewritten, up to three dumps list component type
            // names, capped near 600 characters.
            try
            {
                int patched = 0;
                MonoBehaviour[] behaviours = q.GetComponentsInChildren<MonoBehaviour>(true);
                if (behaviours != null)
                {
                    for (int i = 0; i < behaviours.Length; i++)
                    {
                        MonoBehaviour b = behaviours[i];
                        if (b == null)
                        {
                            continue;
                        }
                        patched += ForceSkillOn(b);
                    }
                }
                _skillPatched += patched;
                // Logs the first five uses and any use that rewrote something.
                if (_useReports <= 5 || patched > 0)
                {
                    Probe.Append("shadow knights: 精华对象树上的命中信息改成技能伤害 " + patched + " 处（累计 " + _skillPatched + "，组件 " + (behaviours != null ? behaviours.Length : 0) + " 个）");
                }
                if (patched == 0 && _dumpReports < 3)
                {
                    _dumpReports++;
                    // List the component types so we can see what to look at next
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    if (behaviours != null)
                    {
                        for (int i = 0; i < behaviours.Length && sb.Length < 600; i++)
                        {
                            if (behaviours[i] != null)
                            {
                                sb.Append(behaviours[i].GetType().Name).Append(' ');
                            }
                        }
                    }
                    Probe.Append("shadow knights: [诊断] 精华 '" + q.name + "' 树上的组件：" + (sb.Length > 0 ? sb.ToString() : "<空>"));
                }
            }
            catch (Exception e)
            {
                Probe.Append("shadow knights: 扫精华对象失败：" + e.GetType().Name);
            }
        }

        /// <summary>
        /// Recognises the essence by description text first, then by an object name containing
        /// "Shadow" in any case; an exception yields false.
        /// </summary>
        private static bool IsShadowKnights(Quintessence q, string desc)
        {
            try
            {
                if (!string.IsNullOrEmpty(desc))
                {
                    if (desc.IndexOf(DescHint, StringComparison.Ordinal) >= 0)
                    {
                        return true;
                    }
                    if (desc.IndexOf(DescHintEn, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
                string n = q.name ?? string.Empty;
                if (n.IndexOf("Shadow", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Log helper: newlines become spaces and text over 40 characters is cut to 40 plus an
        /// ellipsis; null or empty gives a placeholder.
        /// </summary>
        private static string Short(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "<空>";
            }
            s = s.Replace("\n", " ");
            return s.Length > 40 ? s.Substring(0, 40) + "…" : s;
        }

        // ===== cooldown ======================================================

        // Lower the serialised cooldown time and the runtime cooldown's timing fields through reflection.
        private static void ApplyCooldown(Quintessence q)
        {
            try
            {
                object cd = null;
                // Walks from the concrete type up through its base types and stops at the first
                // declaration of _cooldown, since DeclaredOnly hides inherited private fields.
                for (Type at = q.GetType(); at != null && at != typeof(object) && cd == null; at = at.BaseType)
                {
                    FieldInfo f = at.GetField("_cooldown", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (f != null)
                    {
                        cd = f.GetValue(q);
                    }
                }
                if (cd == null)
                {
                    Probe.Append("shadow knights: 找不到 Quintessence._cooldown ✗（CD 压不下去）");
                    return;
                }
                Type ct = cd.GetType();
                FieldInfo total = ct.GetField("_cooldownTime", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (total != null)
                {
                    float before = 0f;
                    try { before = Convert.ToSingle(total.GetValue(cd)); } catch { }
                    // Only lowers, e.g. 60 becomes 40 while 30 is left alone; a value that fails
                    // to convert reads as 0 and is not changed.
                    if (before > TargetCooldown)
                    {
                        total.SetValue(cd, TargetCooldown);
                        _cooldownWrites++;
                        if (_cooldownWrites <= 20)
                        {
                            Probe.Append("shadow knights: ★CD 序列化值 " + before.ToString("0.##") + " -> " + TargetCooldown.ToString("0.##") + " 秒 ✓");
                        }
                    }
                }
                // The runtime cooldown object is read from the backing field of the cooldown
                // auto-property; without it only the serialised value is lowered.
                FieldInfo backing = ct.GetField("<cooldown>k__BackingField", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                object runtime = backing != null ? backing.GetValue(cd) : null;
                if (runtime == null)
                {
                    return;
                }
                // Every float field in the runtime object's type chain whose lower-cased name
                // contains cool, time or duration and exceeds 40 is set to 40; other fields are
                // untouched.
                for (Type rt = runtime.GetType(); rt != null && rt != typeof(object); rt = rt.BaseType)
                {
                    FieldInfo[] fields = rt.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        if (fields[i].FieldType != typeof(float))
                        {
                            continue;
                        }
                        string name = fields[i].Name.ToLowerInvariant();
                        if (name.IndexOf("cool") < 0 && name.IndexOf("time") < 0 && name.IndexOf("duration") < 0)
                        {
                            continue;
                        }
                        object v = null;
                        try { v = fields[i].GetValue(runtime); } catch { }
                        if (v == null)
                        {
                            continue;
                        }
                        // FieldType was checked to be float, so the boxed value unboxes with this
                        // cast.
                        float cur = (float)v;
                        if (cur <= TargetCooldown)
                        {
                            continue;
                        }
                        fields[i].SetValue(runtime, TargetCooldown);
                        _cooldownWrites++;
                        if (_cooldownWrites <= 20)
                        {
                            Probe.Append("shadow knights: ★运行时冷却 " + rt.Name + "." + fields[i].Name + " " + cur.ToString("0.##") + " -> " + TargetCooldown.ToString("0.##") + " 秒 ✓");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Probe.Append("shadow knights: 压 CD 出错：" + e.GetType().Name);
            }
        }

        // ===== damage -> skill ==============================================

        // When a shadow spawns, flip the motionType of every HitInfo field in its component tree to Skill.
        private static void AfterShadowSpawn(AbyssShadow __instance)
        {
            // Postfix on AbyssShadow.Spawn: rewrites the hit infos of the new shadow and its
            // children, inactive ones included, and registers them in EssenceHits.
            try
            {
                if (__instance == null || __instance.gameObject == null)
                {
                    return;
                }
                int patched = 0;
                MonoBehaviour[] behaviours = __instance.GetComponentsInChildren<MonoBehaviour>(true);
                if (behaviours != null)
                {
                    for (int i = 0; i < behaviours.Length; i++)
                    {
                        MonoBehaviour b = behaviours[i];
                        if (b == null)
                        {
                            continue;
                        }
                        patched += ForceSkillOn(b);
                    }
                }
                _skillPatched += patched;
                // _dumpReports is shared with the other diagnostics, so once it reaches 3 from any
                // of them spawns are no longer logged.
                if (_dumpReports < 3)
                {
                    _dumpReports++;
                    Probe.Append("shadow knights: 影子 '" + __instance.gameObject.name + "' 命中信息改成技能伤害 " + patched + " 处（累计 " + _skillPatched + "）");
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] shadow knights spawn hook failed: " + e);
                }
            }
        }

        // Set the motionType of every HitInfo field on this component (and its base types) to Skill.
        private static int ForceSkillOn(Component b)
        {
            // Returns how many HitInfo fields were rewritten; null or unreadable fields are
            // skipped, and an exception ends the scan but keeps the count reached so far.
            int patched = 0;
            try
            {
                for (Type t = b.GetType(); t != null && t != typeof(object); t = t.BaseType)
                {
                    FieldInfo[] fields = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        if (fields[i].FieldType != typeof(Characters.Operations.HitInfo))
                        {
                            continue;
                        }
                        Characters.Operations.HitInfo hit = null;
                        try { hit = fields[i].GetValue(b) as Characters.Operations.HitInfo; } catch { }
                        if (hit == null)
                        {
                            continue;
                        }
                        // Looked up per hit; if _motionType is not found, no hit is rewritten or
                        // registered.
                        FieldInfo motion = AccessTools.Field(typeof(Characters.Operations.HitInfo), "_motionType");
                        if (motion == null)
                        {
                            continue;
                        }
                        motion.SetValue(hit, Characters.Damage.MotionType.Skill);
                        // Registering the instance lets BeforeGetDamage recognise later hits that
                        // use it, even though its motion is already Skill.
                        EssenceHits.Add(hit);
                        patched++;
                    }
                }
            }
            catch
            {
            }
            return patched;
        }

        /// <summary>
        /// Prefix on Stat.GetDamage: records whether the hit info belongs to the essence, and
        /// inside the window rewrites any remaining Quintessence-motion, non-Additional hit to
        /// Skill and registers it.
        /// </summary>
        private static void BeforeGetDamage(Stat __instance, HitInfo hitInfo)
        {
            try
            {
                // Runs before every early return, so the flag is refreshed on each damage
                // computation, including ones after the window has closed.
                _lastEssenceHit = hitInfo != null && EssenceHits.Contains(hitInfo);
                if (__instance == null || hitInfo == null)
                {
                    return;
                }
                if (UnityEngine.Time.time > _windowUntil)
                {
                    return;
                }
                // Only quintessence-motion hits that are not additional damage.
                if (hitInfo.motionType != Characters.Damage.MotionType.Quintessence)
                {
                    return;
                }
                if (hitInfo.attackType == Characters.Damage.AttackType.Additional)
                {
                    return;
                }
                FieldInfo motionField = AccessTools.Field(typeof(Characters.Operations.HitInfo), "_motionType");
                if (motionField == null)
                {
                    return;
                }
                object cur = null;
                try { cur = motionField.GetValue(hitInfo); } catch { }
                // Skips when the raw field is not a MotionType or is already Skill, so each hit
                // info is rewritten and counted only once.
                if (!(cur is Characters.Damage.MotionType) || (Characters.Damage.MotionType)cur == Characters.Damage.MotionType.Skill)
                {
                    return;
                }
                motionField.SetValue(hitInfo, Characters.Damage.MotionType.Skill);
                EssenceHits.Add(hitInfo);
                _lastEssenceHit = true;
                _skillPatched++;
                if (_dumpReports < 8)
                {
                    _dumpReports++;
                    Probe.Append("shadow knights: 命中信息改成技能伤害 ✓（" + (cur != null ? cur.ToString() : null) + " -> Skill，attackType=" + hitInfo.attackType + "，算伤害的 Stat 属于 '" + (__instance != null ? __instance.GetType().Name : "?") + "'，累计 " + _skillPatched + "）");
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] shadow knights motion failed: " + e);
                }
            }
        }

        // ===== stacking: each qualifying damage taken by a non-player target adds a 10 s stack =====

        // Health.TakeDamage receives the damage by reference before it's applied; while the window is open, each
        // qualifying hit on a living non-player character adds a stack.
        private static void BeforeVictimTakesDamage(Characters.Health __instance, ref Characters.Damage damage)
        {
            try
            {
                // The flag is taken and cleared before any early return, so a mark from one
                // computation never reaches a later, unrelated damage.
                bool essenceHit = _lastEssenceHit;
                _lastEssenceHit = false;
                if (__instance == null)
                {
                    return;
                }
                if (UnityEngine.Time.time > _windowUntil)
                {
                    return;
                }
                Characters.Character victim = __instance.owner;
                // A missing, dead or player victim adds nothing.
                if (victim == null || victim.health == null || victim.health.dead)
                {
                    return;
                }
                if (victim.type == Characters.Character.Type.Player)
                {
                    return;
                }
                _ = Service.Instance.levelManager.player;
                Characters.Character attacker = damage.attacker.character;
                // Count typed, non-additional, non-item damage delivered as quintessence or skill motion.
                bool qualify = damage.attackType != Characters.Damage.AttackType.None && damage.attackType != Characters.Damage.AttackType.Additional && damage.motionType != Characters.Damage.MotionType.Item;
                // Skill motion is accepted as well as Quintessence only when the hit used one of the
                // essence's hit infos, which are rewritten to Skill elsewhere in this class. The
                // attacker is not checked; it is read only for the log.
                bool viaShadow = damage.motionType == Characters.Damage.MotionType.Quintessence || (damage.motionType == Characters.Damage.MotionType.Skill && essenceHit);
                if (qualify && viaShadow)
                {
                    // Each stack keeps its own expiry; e.g. a hit at 20 s adds an entry expiring
                    // at 30 s, independent of earlier stacks.
                    Stacks.Add(UnityEngine.Time.time + StackLifetime);
                    _hits++;
                    if (_stackReports < 8)
                    {
                        _stackReports++;
                        Probe.Append("shadow knights: 精华命中 '" + victim.name + "' ⇒ +2% 物理攻击增幅（" + StackLifetime.ToString("0") + " 秒，当前 " + Stacks.Count + " 层，指纹 " + damage.motionType + "/" + damage.attackType + "/key='" + (damage.key ?? "<空>") + "'，攻击方=" + (attacker != null ? attacker.name : "<null>") + " ✓）");
                    }
                }
                else if (_rejectReports < 10)
                {
                    // Rejected damage inside the window is logged at most ten times with its
                    // motion, attack type, key and attacker.
                    _rejectReports++;
                    Probe.Append("shadow knights: [诊断] 窗口内一次伤害没算进来（指纹 " + damage.motionType + "/" + damage.attackType + "/key='" + (damage.key ?? "<空>") + "'，攻击方=" + (attacker != null ? attacker.name + "/" + attacker.type : "<null>") + "，受害者=" + victim.name + "）");
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] shadow knights stack failed: " + e);
                }
            }
        }

        /// <summary>
        /// Clears stacks, registered hit infos, the window and the remembered name, detaches any
        /// attached booster and hides the badge; the badge object and _player are kept.
        /// </summary>
        internal static void ResetRun()
        {
            Stacks.Clear();
            EssenceHits.Clear();
            _lastEssenceHit = false;
            _windowUntil = -1000f;
            _currentValue = 1.0;
            _entityName = null;
            try
            {
                if (_values != null && _player != null && _player.stat != null)
                {
                    _player.stat.DetachValues(_values);
                    _player.stat.Update();
                }
            }
            catch
            {
            }
            _values = null;
            try
            {
                if (_badge != null)
                {
                    _badge.SetActive(false);
                }
            }
            catch
            {
            }
        }

        // ===== tick: expire, re-attach the booster, drive the badge ==========

        private static void Tick(float deltaTime)
        {
            try
            {
                // The body runs at most once per 0.25 s of Time.time, whatever the frame rate.
                if (UnityEngine.Time.time < _nextSample)
                {
                    return;
                }
                _nextSample = UnityEngine.Time.time + 0.25f;

                // Drop expired stacks
                if (Stacks.Count > 0)
                {
                    float now = UnityEngine.Time.time;
                    // Iterates backward so RemoveAt does not shift entries that are still to be
                    // checked.
                    for (int i = Stacks.Count - 1; i >= 0; i--)
                    {
                        if (Stacks[i] <= now)
                        {
                            Stacks.RemoveAt(i);
                        }
                    }
                }

                Characters.Character player = Service.Instance.levelManager.player;
                if (player == null || player.stat == null)
                {
                    return;
                }
                _player = player;

                // Latest stack expiry of the current set (for the badge)
                float expire = 0f;
                if (Stacks.Count > 0)
                {
                    // Entries are appended in time order with the same lifetime, so the last one
                    // expires latest; the badge shows time until the whole set runs out.
                    expire = Stacks[Stacks.Count - 1];
                }

                double target = 1.0 + PerStack * Stacks.Count;
                double current = _values != null ? _currentValue : 1.0;
                // Rebuilds only when the stack count changed (0.0005 is far below one 0.02 step),
                // or when the last stack expired while a booster is still attached.
                if (Math.Abs(target - current) > 0.0005 || (Stacks.Count == 0 && _values != null))
                {
                    if (_values != null && player.stat != null)
                    {
                        // The old booster is detached before a new one is attached, so at most one
                        // Values instance from this class sits on the stat.
                        player.stat.DetachValues(_values);
                        _values = null;
                    }
                    if (Stacks.Count > 0)
                    {
                        // A single Percent entry on PhysicalAttackDamage carries the whole
                        // multiplier, e.g. 1.04 for two stacks.
                        Characters.Stat.Values v = new Characters.Stat.Values(new Characters.Stat.Value[]
                        {
                            new Characters.Stat.Value(Characters.Stat.Category.Percent, Characters.Stat.Kind.PhysicalAttackDamage, target)
                        });
                        player.stat.AttachValues(v);
                        _values = v;
                        _currentValue = target;
                    }
                    else
                    {
                        _currentValue = 1.0;
                    }
                    // Update runs after every attach or detach so the stat reflects the new
                    // multiplier.
                    player.stat.Update();
                    _boosterReports++;
                    // Logs the first 15 changes, then every 40th.
                    if (_boosterReports <= 15 || _boosterReports % 40 == 0)
                    {
                        Probe.Append("shadow knights: 物理攻击增幅 ×" + target.ToString("0.###") + "（" + Stacks.Count + " 层，第 " + _boosterReports + " 次变化 ✓）");
                    }
                }

                UpdateBadge(expire);
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] shadow knights tick failed: " + e);
                }
            }
        }

        /// <summary>
        /// Creates the badge once an essence name is known, attaches it to the player when needed
        /// and feeds it the fill and stack count; it stays hidden at zero stacks.
        /// </summary>
        private static void UpdateBadge(float expire)
        {
            try
            {
                if (_player == null)
                {
                    return;
                }
                if (_badge == null)
                {
                    if (_entityName == null)
                    {
                        return;
                    }
                    string name = _entityName;
                    _badge = new Badge("shadow knights (physical amp)", () => Badge.QuintessenceIcon(name), Badge.Glyph.Arrow, new Color(0.65f, 0.55f, 0.95f, 1f));
                }
                if (!_badge.attached)
                {
                    _badge.Attach(_player);
                }
                int n = Stacks.Count;
                // Fill is the share of the ten seconds left on the latest stack, clamped to 0–1;
                // e.g. 7 s left gives 0.7.
                float fill = n > 0 ? Mathf.Clamp01((expire - UnityEngine.Time.time) / StackLifetime) : 0f;
                _badge.Update(fill, n);
                _badge.SetActive(n > 0);
            }
            catch
            {
            }
        }

        // One-time description note
        private static void NoteTick(float deltaTime)
        {
            try
            {
                // Once AppendNote reports done, every later call returns here at once.
                if (_noteDone)
                {
                    return;
                }
                if (UnityEngine.Time.time < _nextNoteTry)
                {
                    return;
                }
                _nextNoteTry = UnityEngine.Time.time + 1f;
                if (AppendNote())
                {
                    _noteDone = true;
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] shadow knights note failed: " + e);
                }
            }
        }

        /// <summary>
        /// Returns true to stop retrying: after a note was added or found in at least one entry, or
        /// when stringsByLanguage is missing or an exception occurs. Returns false, for another try
        /// a second later, while the resource type, instance or array is unavailable or no entry
        /// matched.
        /// </summary>
        private static bool AppendNote()
        {
            try
            {
                // Both the qualified and the bare type name are tried, and both casings of the
                // static instance property.
                Type resType = AccessTools.TypeByName("GameResources.LocalizationStringResource") ?? AccessTools.TypeByName("LocalizationStringResource");
                if (resType == null)
                {
                    return false;
                }
                PropertyInfo instProp = resType.GetProperty("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) ?? resType.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                object inst = instProp != null ? instProp.GetValue(null, null) : null;
                if (inst == null)
                {
                    return false;
                }
                PropertyInfo byLang = inst.GetType().GetProperty("stringsByLanguage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (byLang == null)
                {
                    Probe.Append("shadow knights: [文案] 没有 stringsByLanguage ✗");
                    return true;
                }
                System.Array arr = byLang.GetValue(inst, null) as System.Array;
                if (arr == null)
                {
                    return false;
                }
                // The note is wrapped in a rich-text colour tag and starts with the marker that
                // TryAppend checks for.
                string note = "<color=#F25D1C>（本模组：" + Note + "）</color>";
                int scanned = 0;
                bool found = false;
                for (int i = 0; i < arr.Length; i++)
                {
                    object languageStrings = arr.GetValue(i);
                    if (languageStrings == null)
                    {
                        continue;
                    }
                    FieldInfo sfield = languageStrings.GetType().GetField("strings", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (sfield == null)
                    {
                        continue;
                    }
                    string[] strs = sfield.GetValue(languageStrings) as string[];
                    // Only column 3 of each entry is checked; "zh" is just the tag used in the
                    // log.
                    if (strs != null && TryAppend(strs, 3, TextHint, note, "zh", i))
                    {
                        scanned++;
                        found = true;
                    }
                }
                if (!found)
                {
                    Probe.Append("shadow knights: [文案] 没找到含「" + TextHint + "」的简中说明行 ✗");
                }
                return scanned > 0;
            }
            catch (Exception e)
            {
                Probe.Append("shadow knights: [文案] 出错：" + e.GetType().Name + " ✗");
                return true;
            }
        }

        /// <summary>
        /// Appends note to strs[col] when that text has at least 20 characters and contains hint.
        /// Text already carrying a marker counts as done without a second append, so repeated calls
        /// never stack notes.
        /// </summary>
        private static bool TryAppend(string[] strs, int col, string hint, string note, string tag, int row)
        {
            try
            {
                if (strs == null || col < 0 || col >= strs.Length)
                {
                    return false;
                }
                string t = strs[col];
                if (string.IsNullOrEmpty(t) || t.Length < 20)
                {
                    return false;
                }
                if (t.IndexOf(hint, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }
                if (t.IndexOf("（本模组", StringComparison.Ordinal) >= 0 || t.IndexOf("(Mod:", StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
                // Writes into the array element itself, so anything reading the same array sees
                // the extended text.
                strs[col] = t + note;
                Probe.Append("shadow knights: [文案] ★已往第 " + row + " 行（" + tag + " 列）追加说明 ✓（" + strs[col].Length + " 字 ✓）");
                return true;
            }
            catch
            {
                return false;
            }
        }

        // ===== self-check ===================================================

        internal static void SelfCheck()
        {
            try
            {
                // Passes only when Use, Spawn and TakeDamage were all found; the GetDamage hook is
                // not part of the check. A failure also goes to the error log.
                bool required = _use != null && _spawn != null && _takeDamage != null;
                string msg = "self-check shadow knights: Quintessence.Use=" + (_use != null ? "ok" : "MISSING") + ", AbyssShadow.Spawn(Vector2)=" + (_spawn != null ? "ok" : "MISSING") + ", Health.TakeDamage(ref Damage, out double)=" + (_takeDamage != null ? "ok" : "MISSING") + ", perStack=" + PerStack.ToString("0.##") + " / " + StackLifetime.ToString("0") + "s, cd=" + TargetCooldown.ToString("0") + " -> " + (required ? "PASS" : "FAIL");
                Probe.Append(msg);
                if (!required && Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] " + msg);
                }
            }
            catch (Exception e)
            {
                Probe.Append("self-check shadow knights failed: " + e.Message);
            }
        }
    }
}
