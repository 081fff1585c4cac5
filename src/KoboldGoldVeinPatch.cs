/*
 * Makes four gameplay changes through Harmony prefixes and a per-frame Ticker callback, and
 * reports each step to Probe. KoboldGoldVeinPatch prefixes Prop.Hit. When a prop's transform chain
 * has an ore-like name, it invokes the prop's destruction-phase TakeDamage with a huge value
 * before the normal hit runs, and it retries once a second to add a note to matching localization
 * rows. LandingGracePatch intercepts OnGrounded for air-type AirAndGroundAbility on two named
 * items and keeps per-ability countdowns in a dictionary. Tick drains those countdowns into Detach
 * calls, and OnJump or OnFall cancels them. LivingArmorNotesPatch annotates two weapon
 * descriptions, and LivingArmorPatch scales and refills the current weapon's ValueGauge by
 * tracking the player, the weapon instance and its skill actions across Tick, OnStartAction and
 * OnSkillEnd.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Characters;
using Characters.Abilities;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Level;
using HarmonyLib;
using Plugins.Singletons;
using UnityEngine;

// ============================================================================
// 金矿脉 = 一击破坏
//
// 在 Prop.Hit 上挂 Harmony 前缀：命中的破坏物被认作金矿脉时，
// 直接把极大的伤害（1e9）连同 owner / force 送进 Prop._destructionPhase.TakeDamage，
// 一次打穿全部阶段；其余破坏物原样放行。
// 另外给含「破坏金矿脉后可获得100个金币」的说明行追加本模组旁注。
// ============================================================================
namespace StrongerItems
{
    /// <summary>
    /// Static state shared by Install, the Prop.Hit prefix and the note tick. The reflected members
    /// stay null when a lookup fails, and every user checks them before use.
    /// </summary>
    internal static class KoboldGoldVeinPatch
    {
        /// <summary>
        /// Row marker searched with ordinal comparison. Only description rows that contain it
        /// receive the note.
        /// </summary>
        private const string TextHint = "破坏金矿脉后可获得100个金币";
        /// <summary>
        /// Text placed inside the colored suffix that AppendNote builds.
        /// </summary>
        private const string Note = "敲出的金矿脉一击即可破坏";

        private static MethodInfo _propHit;         // Prop.Hit(Character, ref Damage, Vector2)
        private static MethodInfo _phaseTakeDamage; // PropDestructionPhaseInfo.TakeDamage(pos, owner, damage, force)
        private static FieldInfo _phaseField;       // Prop._destructionPhase
        /// <summary>
        /// Count of successful one-hit drains, used only to throttle Probe logging in
        /// BeforePropHit.
        /// </summary>
        private static long _drains;
        private static int _noteTries;
        /// <summary>
        /// Time.time before which NoteTick does nothing. It starts at zero, so the first tick makes
        /// an attempt at once.
        /// </summary>
        private static float _nextNoteTry;
        /// <summary>
        /// Set once AppendNote returns true; from then on NoteTick returns immediately on every
        /// frame.
        /// </summary>
        private static bool _noteDone;
        /// <summary>
        /// Guards Install so that a second call neither patches Prop.Hit twice nor registers
        /// NoteTick twice.
        /// </summary>
        private static bool _installed;

        /// <summary>
        /// The TakeDamage lookup uses the phase field's declared type, so it is tried only when
        /// that field exists. A missing method still leaves the prefix installed; BeforePropHit
        /// then reports the problem and returns.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            if (_installed) return;
            // Set before any lookup, so lookups that failed are not retried by calling Install
            // again.
            _installed = true;

            // The exact parameter list, with Damage passed by reference, selects the overload
            // whose shape matches BeforePropHit's ref Damage parameter.
            _propHit = AccessTools.Method(typeof(Prop), "Hit",
                new Type[] { typeof(Character), typeof(Damage).MakeByRefType(), typeof(Vector2) });
            _phaseField = AccessTools.Field(typeof(Prop), "_destructionPhase");
            if (_phaseField != null)
                _phaseTakeDamage = AccessTools.Method(_phaseField.FieldType, "TakeDamage",
                    new Type[] { typeof(Vector3), typeof(Character), typeof(double), typeof(Vector2) });

            if (_propHit != null)
                harmony.Patch(_propHit, prefix: new HarmonyMethod(typeof(KoboldGoldVeinPatch).GetMethod(nameof(BeforePropHit), BindingFlags.Static | BindingFlags.NonPublic)));
            else
                Probe.Append("kobold: Prop.Hit NOT FOUND - 矿脉一击摧毁不会生效 ✗");

            // Registered whether or not Prop.Hit was found, so the description note is written
            // either way.
            Ticker.Register(NoteTick);
            Probe.Append("kobold: 已启动 ✓（金矿脉 = Prop：命中时一次打穿所有阶段 ⇒ 一击摧毁 ✓；" +
                         "阶段字段=" + (_phaseField != null ? "ok" : "MISSING") +
                         "，TakeDamage=" + (_phaseTakeDamage != null ? "ok" : "MISSING") + "）");
        }

        // 前缀，在 Prop.Hit 之前运行。__instance = 被命中的 Prop，owner = 攻击者。
        // 金矿脉 ⇒ 直接把阶段伤害打满，再放行原版逻辑。
        private static void BeforePropHit(Prop __instance, Character owner, ref Damage damage, Vector2 force)
        {
            // Every exception is caught and logged. The prefix returns void, so Harmony always
            // lets the original Prop.Hit run after it.
            try
            {
                if (__instance == null) return;
                // Non-vein props take the normal path untouched, and the name of each one is
                // logged at most once for tuning the keyword list.
                if (!IsGoldVein(__instance.gameObject)) { LogNameOnce(__instance.gameObject); return; }

                // 连同传入的 owner / force 一起送进阶段的 TakeDamage。
                if (_phaseField == null || _phaseTakeDamage == null)
                {
                    Probe.Append("kobold: 认出了金矿脉 '" + (__instance.gameObject != null ? __instance.gameObject.name : "?") +
                                 "' 但阶段字段/方法拿不到 ✗");
                    return;
                }
                // The private phase object is read on every hit because each Prop holds its own
                // instance.
                object phase = _phaseField.GetValue(__instance); // _destructionPhase : PropDestructionPhaseInfo
                if (phase == null) return;
                // The prop's world position is passed as the hit position. The literal 1e9 is a
                // double, matching the double parameter resolved in Install.
                _phaseTakeDamage.Invoke(phase, new object[] { __instance.transform.position, owner, 1e9, force });

                _drains++;
                // Logs the first 10 drains and then every 20th: drains 11 to 19 are silent, while
                // 20, 40 and 60 are logged.
                if (_drains <= 10 || (_drains % 20) == 0)
                    Probe.Append("kobold: 金矿脉 '" + (__instance.gameObject != null ? __instance.gameObject.name : "?") +
                                 "' 一击打穿全部阶段 ✓（第 " + _drains + " 次）");
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] kobold vein hit failed: " + ex); }
        }

        // Is this Prop a gold ore vein? Walk up the transform chain and look for "gold / vein /
        // lode / 광맥 / 금맥 / mine / ore / mineral" in any object name.
        private static bool IsGoldVein(GameObject go)
        {
            // Checks the object itself and at most three ancestors, from depth 0 for the prop up
            // to depth 3 for its great-grandparent. A null go throws inside the try and is
            // reported as false.
            try
            {
                Transform t = go.transform;
                for (int depth = 0; depth < 4 && t != null; depth++, t = t.parent)
                {
                    string n = t.name ?? string.Empty;
                    // gold-vein markers
                    if (n.IndexOf("gold", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    if (n.IndexOf("vein", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    if (n.IndexOf("lode", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    if (n.IndexOf("광맥", StringComparison.Ordinal) >= 0) return true;
                    if (n.IndexOf("금맥", StringComparison.Ordinal) >= 0) return true;
                    // ore / mine wrappers
                    if (Regex.IsMatch(n, @"(?i)\b(mine|ore|mineral)\b")) return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Names already reported by LogNameOnce. The comparer is ordinal, so names that differ
        /// only in case are logged separately.
        /// </summary>
        private static readonly HashSet<string> LoggedNames = new HashSet<string>(StringComparer.Ordinal);

        private static void LogNameOnce(GameObject go)
        {
            try
            {
                if (go == null) return;
                // Caps diagnostics at 25 distinct names; after that, non-vein hits log nothing.
                if (LoggedNames.Count >= 25) return;
                string name = go.name ?? "<null>";
                // Add returns false for a name already in the set, so each name is reported only
                // once.
                if (!LoggedNames.Add(name)) return;
                Probe.Append("kobold: [诊断] 命中破坏物 '" + name + "' → 不是矿脉，跳过（矿脉关键字：gold/vein/lode/광맥/금맥/mine/ore/mineral）");
            }
            catch { }
        }

        // 每秒重试一次，直到说明文案写入成功。
        private static void NoteTick(float deltaTime)
        {
            // The next attempt is scheduled before AppendNote is called, so attempts stay one
            // second apart whatever the result.
            try
            {
                if (_noteDone) return;
                if (Time.time < _nextNoteTry) return;
                _nextNoteTry = Time.time + 1f;
                // A false result means the resource is not ready or no row contains the hint. Both
                // cases are retried a second later, with no limit on attempts.
                if (AppendNote()) _noteDone = true;
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] kobold note tick failed: " + ex); }
        }

        /// <summary>写入文案。返回 true ⇒ 停止重试（找到并写入、已经写过、没有 stringsByLanguage 或出错）；
        /// 类型/实例/语言表还没准备好 ⇒ false，下一秒再试。</summary>
        private static bool AppendNote()
        {
            try
            {
                // The type is looked up by name, first with its namespace, so this class needs no
                // compile-time reference to it. LivingArmorNotesPatch below uses the same type
                // directly.
                Type rt = AccessTools.TypeByName("GameResources.LocalizationStringResource")
                       ?? AccessTools.TypeByName("LocalizationStringResource");
                if (rt == null) return false;                             // assembly not loaded yet ⇒ retry
                // Both the lowercase and the capitalized static property name are accepted.
                PropertyInfo instProp = rt.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                                     ?? rt.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                object inst = (instProp != null) ? instProp.GetValue(null, null) : null;
                if (inst == null) return false;                           // instance not built yet ⇒ retry
                PropertyInfo spProp = inst.GetType().GetProperty("stringsByLanguage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // A property missing from the type will not appear later, so returning true stops
                // further attempts.
                if (spProp == null) { Probe.Append("kobold: [文案] 没有 stringsByLanguage ✗"); return true; }
                // The value is handled as a plain Array so that each element can be read through
                // reflection whatever its element type.
                System.Array langArr = spProp.GetValue(inst, null) as System.Array;
                if (langArr == null) return false;                        // languages not built yet ⇒ retry
                // Concatenating constants keeps this a compile-time constant. The suffix wraps
                // Note in a rich-text color tag whose opening contains the marker tested below.
                const string NoteSuffix = "<color=#F25D1C>（本模组：" + Note + "）</color>";
                int added = 0;
                for (int i = 0; i < langArr.Length; i++)
                {
                    object pair = langArr.GetValue(i);
                    if (pair == null) continue;
                    FieldInfo sf = pair.GetType().GetField("strings", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (sf == null) continue;
                    string[] arr = sf.GetValue(pair) as string[];
                    // Only column 3 (Simplified Chinese) of each row is examined. Rows with three
                    // or fewer entries are skipped.
                    if (arr == null || arr.Length <= 3) continue;
                    string cur = arr[3];
                    // Empty rows and rows shorter than 20 characters are skipped before the
                    // substring searches.
                    if (string.IsNullOrEmpty(cur) || cur.Length < 20) continue;
                    if (cur.IndexOf(TextHint, StringComparison.Ordinal) < 0) continue;
                    if (cur.IndexOf("（本模组", StringComparison.Ordinal) >= 0) { added++; continue; }   // already appended
                    // The string[] is the same array object the entry holds, so assigning to its
                    // element edits the table in place and needs no write-back.
                    arr[3] = cur + NoteSuffix;
                    added++;
                    Probe.Append("kobold: [文案] ★已往第 " + i + " 行追加说明 ✓（" + arr[3].Length + " 字 ✓）");
                }
                if (added == 0) Probe.Append("kobold: [文案] 没找到含「" + TextHint + "」的说明行 ✗");
                // Rows that already carry the note count as added, so a repeat pass still returns
                // true and stops retrying.
                return added > 0;
            }
            catch (Exception ex) { Probe.Append("kobold: [文案] 出错：" + ex.GetType().Name + " ✗"); return true; }
        }

        // SELF_CHECK: every reflected symbol of the one-hit drain resolves, so a signature change shows at load.
        internal static void SelfCheck()
        {
            // Only reports status. Before Install runs, all three members are null and the result
            // reads FAIL.
            try
            {
                bool ok = _propHit != null && _phaseField != null && _phaseTakeDamage != null;
                string line = "self-check kobold: Prop.Hit=" + (_propHit != null ? "ok" : "MISSING")
                            + ", Prop._destructionPhase=" + (_phaseField != null ? "ok" : "MISSING")
                            + ", DestructionPhaseInfo.TakeDamage=" + (_phaseTakeDamage != null ? "ok" : "MISSING")
                            + ", one-hit drain -> " + (ok ? "PASS" : "FAIL");
                Probe.Append(line);
                // A failure is also sent to the error log, not only to Probe.
                if (!ok && Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] " + line);
            }
            catch (Exception ex) { Probe.Append("self-check kobold failed: " + ex.Message); }
        }
    }

    // ============================================================================
    // 【落地宽限】Rosary / WingArmor
    //
    // 这两件道具的效果挂在 AirAndGroundAbility 上（_type: 0 = Ground, 1 = Air）。
    // 空中型能力落地时，前缀吞掉原版 OnGrounded，改为 1 秒后再调用 Detach；
    // 宽限期内再次离地（OnJump / OnFall）⇒ 取消延时消失。
    // 计时由 Ticker 在主线程驱动。
    // ============================================================================
    internal static class LandingGracePatch
    {
        /// <summary>
        /// Item object names, compared exactly after a trailing "(Clone)" is removed.
        /// </summary>
        internal static readonly string[] Items = new string[] { "Rosary", "WingArmor" };
        /// <summary>
        /// Delay in seconds. Tick subtracts its deltaTime from each pending entry until the
        /// remainder reaches zero.
        /// </summary>
        internal const float GraceTime = 1f;

        /// <summary>
        /// Abilities awaiting a delayed Detach, mapped to their remaining seconds. OnGroundedPrefix
        /// writes entries, while Cancel and Tick remove them. Because the keys are Unity
        /// components, the ability == null test in Tick is also true once an ability has been
        /// destroyed.
        /// </summary>
        private static readonly Dictionary<AirAndGroundAbility, float> Pending = new Dictionary<AirAndGroundAbility, float>();
        /// <summary>
        /// Scratch list reused by each Tick to collect the keys to remove after the scan.
        /// </summary>
        private static readonly List<AirAndGroundAbility> Expired = new List<AirAndGroundAbility>();

        private static MethodInfo _detachMethod;
        private static FieldInfo _typeField;

        private static bool _tickerRegistered;
        /// <summary>
        /// Running totals, reported in Probe lines and in SelfCheck.
        /// </summary>
        private static int _scheduled;
        private static int _detached;
        private static int _cancelled;

        private enum GroundType { Ground = 0, Air = 1 }

        /// <summary>
        /// Resolved on first use and cached. A failed lookup stays null and is tried again on the
        /// next access.
        /// </summary>
        private static MethodInfo DetachMethod =>
            _detachMethod ?? (_detachMethod = AccessTools.Method(typeof(AirAndGroundAbility), "Detach"));

        private static FieldInfo TypeField =>
            _typeField ?? (_typeField = AccessTools.Field(typeof(AirAndGroundAbility), "_type"));

        // 挂着这件能力的是不是我们的道具（Rosary / WingArmor）。
        private static bool IsOurItem(AirAndGroundAbility ability)
        {
            // Finds the Item on the ability or an ancestor. Instantiated copies carry a "(Clone)"
            // suffix, so "WingArmor(Clone)" is cut to "WingArmor" before the exact comparison.
            try
            {
                if (ability == null) return false;
                var item = ability.GetComponentInParent<Characters.Gear.Items.Item>();
                if (item == null || item.name == null) return false;
                string n = item.name;
                if (n.EndsWith("(Clone)", StringComparison.Ordinal))
                    n = n.Substring(0, n.Length - "(Clone)".Length);
                for (int i = 0; i < Items.Length; i++)
                    if (string.Equals(n, Items[i], StringComparison.Ordinal)) return true;
                return false;
            }
            catch { return false; }
        }

        private static bool IsAirType(AirAndGroundAbility ability)
        {
            try
            {
                // Reads the private _type value through reflection, and Convert.ToInt32 accepts
                // either an enum or an integer value. A missing field or a failed read counts as
                // not air, which leaves the original OnGrounded in effect.
                FieldInfo f = TypeField;
                if (f == null) return false;
                return Convert.ToInt32(f.GetValue(ability)) == (int)GroundType.Air;
            }
            catch { return false; }
        }

        private static void EnsureTicker()
        {
            // Tick is registered only on the first delayed landing, so no per-frame work is added
            // until one of the items is in use.
            if (_tickerRegistered) return;
            _tickerRegistered = true;
            Ticker.Register(Tick);
        }

        // ---- 前缀：吞掉落地瞬间的 OnGrounded，改为延时 ----
        [HarmonyPrefix]
        [HarmonyPatch(typeof(AirAndGroundAbility), "OnGrounded")]
        private static bool OnGroundedPrefix(AirAndGroundAbility __instance)
        {
            // Returning false makes Harmony skip the original OnGrounded, so the effect stays
            // attached until Tick calls Detach.
            try
            {
                if (!IsOurItem(__instance) || !IsAirType(__instance)) return true;   // 别人的 / 不是空中型 ⇒ 原版走
                EnsureTicker();
                // Assigning through the indexer restarts the countdown at one second if the
                // ability is already pending, instead of adding a second entry.
                Pending[__instance] = GraceTime;
                _scheduled++;
                Probe.Append(string.Format("landing grace: '{0}' 落地 -> 效果延后 {1:0.###}s 再消失（累计 {2} 次）",
                    ItemName(__instance), GraceTime, _scheduled));
                return false;   // 跳过原版 OnGrounded
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] landing grace prefix failed: " + ex);
                // On error the original runs, so the effect is removed at once, exactly as it
                // would be without this patch.
                return true;
            }
        }

        // ---- 前缀：重新离地就取消延时消失 ----
        [HarmonyPrefix]
        [HarmonyPatch(typeof(AirAndGroundAbility), "OnJump")]
        private static void OnJumpPrefix(AirAndGroundAbility __instance) => Cancel(__instance);

        /// <summary>
        /// Both prefixes return void, so the original OnJump and OnFall still run after Cancel.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(AirAndGroundAbility), "OnFall")]
        private static void OnFallPrefix(AirAndGroundAbility __instance) => Cancel(__instance);

        private static void Cancel(AirAndGroundAbility ability)
        {
            try
            {
                // Abilities that are not pending are ignored, so ordinary jumps and falls leave
                // the counters unchanged.
                if (ability == null || !Pending.ContainsKey(ability)) return;
                Pending.Remove(ability);    // 宽限期内又腾空 ⇒ 不该消失
                _cancelled++;
                Probe.Append(string.Format("landing grace: '{0}' 重新离地 -> 取消延时消失（累计取消 {1} 次）",
                    ItemName(ability), _cancelled));
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] landing grace cancel failed: " + ex); }
        }

        // ---- 主线程轮询：到期执行 Detach ----
        private static void Tick(float deltaTime)
        {
            try
            {
                // The early exit keeps the idle cost per frame to a single count check.
                if (Pending.Count == 0) return;
                Expired.Clear();
                // 先收集到期的再 Detach，避免一边迭代一边改字典
                foreach (var kv in new List<KeyValuePair<AirAndGroundAbility, float>>(Pending))
                {
                    var ability = kv.Key;
                    if (ability == null) { Expired.Add(ability); continue; }   // 已销毁 ⇒ 直接移除
                    // Example: 1.0 second remaining with a deltaTime of 0.016 leaves 0.984. The
                    // entry expires on the frame where the remainder reaches zero or below, about
                    // 63 frames at that rate.
                    float left = kv.Value - deltaTime;
                    if (left <= 0f) Expired.Add(ability); else Pending[ability] = left;
                }
                for (int i = 0; i < Expired.Count; i++)
                {
                    var ability = Expired[i];
                    // Removed before Detach is invoked, so the current entry cannot fire again on
                    // the next frame even if the invocation throws.
                    Pending.Remove(ability);
                    if (ability == null) continue;
                    // 宽限到期 ⇒ 执行原版 Detach
                    DetachMethod?.Invoke(ability, null);
                    _detached++;
                    Probe.Append(string.Format("landing grace: '{0}' 落地宽限 {1:0.###}s 到期 -> 效果消失（累计 {2} 次）",
                        ItemName(ability), GraceTime, _detached));
                }
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] landing grace tick failed: " + ex); }
        }

        /// <summary>
        /// Returns the raw object name, including any "(Clone)" suffix, or "?" when no Item is
        /// found.
        /// </summary>
        private static string ItemName(AirAndGroundAbility ability)
        {
            try
            {
                var item = ability != null ? ability.GetComponentInParent<Characters.Gear.Items.Item>() : null;
                return item != null ? item.name : "?";
            }
            catch { return "?"; }
        }

        // SELF_CHECK: every reflected symbol of the delayed removal resolves, so a signature change shows at load.
        internal static void SelfCheck()
        {
            try
            {
                // Reading the lazy properties here also resolves them, so this check is meaningful
                // even before any landing has happened.
                bool ok = DetachMethod != null && TypeField != null;
                string line = "self-check landing grace: AirAndGroundAbility.Detach=" + (DetachMethod != null ? "ok" : "MISSING")
                            + ", _type=" + (TypeField != null ? "ok" : "MISSING")
                            + " " + string.Format("=> {0} (items={1}, grace={2:0.###}s, scheduled={3}, detached={4}, cancelled={5})",
                                ok ? "PASS" : "FAIL", string.Join("/", Items), GraceTime, _scheduled, _detached, _cancelled);
                Probe.Append(line);
                if (!ok && Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] " + line);
            }
            catch (Exception ex) { Probe.Append("self-check landing grace failed: " + ex.Message); }
        }
    }

    // ============================================================================
    // 【灵魂武装/灵魂骑士 介绍旁注】给两把武器的说明行追加本模组改动说明。
    // 每秒尝试一次，最多 40 次，写入成功即停止。
    // ============================================================================
    internal static class LivingArmorNotesPatch
    {
        /// <summary>
        /// Same colored wrapper as the gold-vein note. Its opening contains the marker used to
        /// detect rows that were already annotated.
        /// </summary>
        private const string NoteOpen = "<color=#F25D1C>（本模组：";
        private const string NoteClose = "）</color>";
        private const string NormalNote = "替换后立刻回满能量，第 1 个技能结束再次回满；能量获取随技能冷却速度提高";
        private const string LegendaryNote = "替换后立刻回满能量，第 1 个技能结束回满，第 2、3 个技能结束各回复 100 能量；能量获取随技能冷却速度提高";

        private static readonly HashSet<string> Notes = new HashSet<string> { NormalNote, LegendaryNote };

        /// <summary>
        /// _next limits attempts to one per second, _tries caps them at 40, and _done stops them
        /// after the first successful write.
        /// </summary>
        private static float _next;
        private static bool _done;
        private static int _tries;

        internal static void Install()
        {
            // Registering Tick is the whole install; all of the work happens in Tick.
            Ticker.Register(Tick);
            Probe.Append("living armor notes: 已启动 ✓（灵魂武装/灵魂骑士介绍旁注）");
        }

        private static void Tick(float dt)
        {
            try
            {
                // After 40 attempts, about 40 seconds of game time, the tick stops even if no row
                // was found.
                if (_done || _tries >= 40 || Time.time < _next) return;
                _next = Time.time + 1f;
                _tries++;

                // Uses the localization type directly rather than through reflection. A null
                // instance still uses up one of the 40 attempts.
                GameResources.LocalizationStringResource res = GameResources.LocalizationStringResource.instance;
                if (res == null) return;
                GameResources.LocalizationStringResource.StringsByLanguage[] languages = res.stringsByLanguage;
                // Only string index 3 of each language entry is examined.
                int line = 3;
                int added = 0;
                for (int i = 0; i < languages.Length; i++)
                {
                    string[] strings = languages[i].strings;
                    // Entries with no array, or with four or fewer strings, are skipped.
                    if (strings == null || line < 0 || line >= strings.Length) continue;
                    string cur = strings[line];
                    if (string.IsNullOrEmpty(cur) || cur.Length < 8) continue;
                    // The marker check makes repeated passes leave already-annotated rows
                    // unchanged.
                    if (cur.IndexOf("（本模组", StringComparison.Ordinal) >= 0) continue;   // already appended

                    string note = null;
                    // The source phrase selects the note: the first phrase selects the normal
                    // weapon's note and the second the legendary one. Rows with neither phrase are
                    // left alone.
                    if (cur.IndexOf("灵魂之火达到最大值时获得燃烧状态", StringComparison.Ordinal) >= 0)
                        note = NormalNote;
                    else if (cur.IndexOf("灵魂之火第1次叠满时变为燃烧状态", StringComparison.Ordinal) >= 0)
                        note = LegendaryNote;
                    if (note == null) continue;

                    // Edits the string array in place, with a single space between the original
                    // text and the colored note.
                    strings[line] = cur + " " + NoteOpen + note + NoteClose;
                    added++;
                }
                // Writing at least one row ends the retries. If no row was written, the remaining
                // attempts keep scanning.
                if (added > 0)
                {
                    _done = true;
                    Probe.Append("living armor notes: 已写入 " + added + " 行 ✓");
                }
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] living armor notes failed: " + ex); }
        }
    }

    // ============================================================================
    // 【灵魂武装/灵魂骑士 能量机制改动】只作用于当前装备的这把武器。
    //
    //   - ValueGauge.Add 前缀：能量获取 × 角色 Stat.Kind.SkillCooldownSpeed；
    //   - 替换动作开始 ⇒ 能量立即回满；
    //   - 灵魂武装：替换后第 1 个技能结束时再次回满；
    //   - 灵魂骑士：替换后第 1 个技能结束时回满，第 2、3 个技能结束时各回复 100 能量。
    // ============================================================================
    internal static class LivingArmorPatch
    {
        /// <summary>
        /// Caps the Probe lines about energy gain at 30 per run.
        /// </summary>
        private static int _logs;
        /// <summary>
        /// Player whose onStartAction has OnStartAction subscribed. It is kept so the handler can
        /// be removed when the player changes or on ResetRun.
        /// </summary>
        private static Character _tracked;
        /// <summary>
        /// Instance id of the weapon whose skill actions were last hooked; zero means none.
        /// </summary>
        private static int _weaponId;
        /// <summary>
        /// Refreshed on every Tick from the current weapon, and decides which refill schedule
        /// OnSkillEnd follows.
        /// </summary>
        private static bool _legendary;

        // 替换后状态：记录替换后已结束的技能数。
        private static bool _swapPending;
        /// <summary>
        /// Skill ends counted since the last swap start. Only the legendary schedule uses this
        /// count.
        /// </summary>
        private static int _skillsAfterSwap;

        /// <summary>
        /// Skill actions with OnSkillEnd subscribed, keyed by instance id so that the same action
        /// is never subscribed twice.
        /// </summary>
        private static readonly Dictionary<int, Characters.Actions.Action> HookedActions = new Dictionary<int, Characters.Actions.Action>();

        internal static void Install(Harmony harmony)
        {
            // Only the single-float overload of ValueGauge.Add is prefixed. If it is missing,
            // gains are not scaled, but the swap refills still work through Tick.
            var mGaugeAdd = AccessTools.Method(typeof(ValueGauge), "Add", new Type[] { typeof(float) });
            if (mGaugeAdd != null)
                harmony.Patch(mGaugeAdd, prefix: new HarmonyMethod(AccessTools.Method(typeof(LivingArmorPatch), "BeforeGaugeAdd")));
            Probe.Append("living armor: 已启动 ✓（能量获取 ×技能冷却速度；替换后回能）");

            Ticker.Register(Tick);
        }

        // 新一局开始时清空本模组自持的全部可变状态，避免旧局的角色/武器引用残留。
        internal static void ResetRun()
        {
            // Handlers are removed before the references are cleared, so the old player and the
            // old actions no longer call into this class.
            if (_tracked != null)
                _tracked.onStartAction -= OnStartAction;
            foreach (Characters.Actions.Action a in HookedActions.Values)
                if (a != null) a.onEnd -= OnSkillEnd;
            _logs = 0;
            _tracked = null;
            _weaponId = 0;
            _legendary = false;
            _swapPending = false;
            _skillsAfterSwap = 0;
            HookedActions.Clear();
        }

        private static Weapon CurrentWeapon()
        {
            // Each link of the inventory chain is checked for null. A missing link yields null,
            // which every caller treats as not the armor weapon.
            Character player = ItemCopies.CurrentPlayer();
            if (player == null || player.playerComponents == null || player.playerComponents.inventory == null || player.playerComponents.inventory.weapon == null)
                return null;
            return player.playerComponents.inventory.weapon.current;
        }

        private static bool IsLivingArmor(Weapon w)
        {
            if (w == null) return false;
            // The object name is joined to the display name with "|", so a marker found in either
            // one counts. "LivingArmor" is matched ignoring case.
            string id = w.name + "|" + w.displayName;
            return id.IndexOf("LivingArmor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   id.IndexOf("灵魂武装", StringComparison.Ordinal) >= 0 ||
                   id.IndexOf("灵魂骑士", StringComparison.Ordinal) >= 0;
        }

        private static bool IsLegendary(Weapon w)
        {
            if (w == null) return false;
            // "_2" anywhere in the object name or the display name counts as the legendary
            // variant.
            string id = w.name + "|" + w.displayName;
            return id.IndexOf("_2", StringComparison.Ordinal) >= 0 ||
                   id.IndexOf("灵魂骑士", StringComparison.Ordinal) >= 0;
        }

        private static void Tick(float dt)
        {
            try
            {
                Character player = ItemCopies.CurrentPlayer();
                Weapon cur = CurrentWeapon();
                // Does nothing while the current weapon is not the armor weapon, so subscriptions
                // start only once it is equipped.
                if (player == null || cur == null || !IsLivingArmor(cur)) return;

                // 角色若换了，先退订旧角色再订新角色，避免订阅泄漏。
                if (_tracked != player)
                {
                    if (_tracked != null)
                        _tracked.onStartAction -= OnStartAction;
                    _tracked = player;
                    player.onStartAction += OnStartAction;
                    HookedActions.Clear();
                    _swapPending = false;
                    _skillsAfterSwap = 0;
                }

                // Instance ids tell apart two copies with the same name, so equipping another copy
                // hooks its actions and resets the swap state.
                int id = cur.GetInstanceID();
                _legendary = IsLegendary(cur);
                if (id != _weaponId)
                {
                    _weaponId = id;
                    _swapPending = false;
                    _skillsAfterSwap = 0;
                    // 订阅技能动作结束事件，用于替换后技能结束时回能。
                    HookActions(cur);
                }
            }
            catch { }
        }

        private static void HookActions(Weapon w)
        {
            // 只订阅技能动作的结束事件。
            foreach (Characters.Actions.Action a in w.GetComponentsInChildren<Characters.Actions.Action>(true))
            {
                // The child search includes inactive objects, so disabled skill actions are hooked
                // as well.
                if (a == null) continue;
                // Only Skill-type actions are hooked; swaps and other action types are handled
                // through onStartAction.
                if (a.type != Characters.Actions.Action.Type.Skill) continue;
                int actionId = a.GetInstanceID();
                // Ids already hooked are skipped, so returning to a weapon does not double its
                // refills.
                if (HookedActions.ContainsKey(actionId)) continue;
                HookedActions[actionId] = a;
                a.onEnd += OnSkillEnd;
            }
        }

        private static void OnStartAction(Characters.Actions.Action action)
        {
            try
            {
                if (action == null) return;

                // 替换动作开始 ⇒ 立即回满能量，并开始计数替换后的技能。
                if (action.type == Characters.Actions.Action.Type.Swap)
                {
                    // Every swap resets the schedule first, so swapping while another weapon is
                    // equipped clears any pending schedule. Only a swap while the armor weapon is
                    // current starts a new one.
                    _swapPending = false;
                    _skillsAfterSwap = 0;
                    if (!IsLivingArmor(CurrentWeapon())) return;
                    _swapPending = true;
                    FillEnergy();
                    Probe.Append("living armor: 替换 ✓ ⇒ 立刻回满能量（后续技能结束仍会回能）");
                }
            }
            catch { }
        }

        // 替换后技能结束时补充能量：灵魂武装第 1 个技能结束回满；
        // 灵魂骑士第 1 个回满，第 2、3 个各回复 100。
        private static void OnSkillEnd()
        {
            try
            {
                // Skill ends outside a pending swap window are ignored.
                if (!_swapPending) return;
                if (!IsLivingArmor(CurrentWeapon()))
                {
                    _swapPending = false;
                    _skillsAfterSwap = 0;
                    return;
                }
                // Normal variant: the first skill end after the swap refills the gauge and closes
                // the window.
                if (!_legendary)
                {
                    FillEnergy();
                    _swapPending = false;
                    return;
                }

                // Legendary example: the first end refills, the second and third each add 100, and
                // the fourth only closes the window without adding energy.
                _skillsAfterSwap++;
                if (_skillsAfterSwap == 1)
                {
                    FillEnergy();
                }
                else if (_skillsAfterSwap == 2 || _skillsAfterSwap == 3)
                {
                    AddEnergyDirect(100f);
                }
                else
                {
                    _swapPending = false;
                }
            }
            catch { }
        }

        // 优先使用武器自己的能量组件；否则回退到子物体上的组件。
        private static ValueGauge CurrentGauge()
        {
            Weapon w = CurrentWeapon();
            if (w == null) return null;
            // The cast uses as, so a _gauge of another type falls through to the child search,
            // which returns the first ValueGauge found, including inactive ones.
            var g = w._gauge as ValueGauge;
            if (g != null) return g;
            foreach (ValueGauge c in w.GetComponentsInChildren<ValueGauge>(true))
                if (c != null) return c;
            return null;
        }

        private static void FillEnergy()
        {
            try
            {
                if (!IsLivingArmor(CurrentWeapon())) return;
                var g = CurrentGauge();
                // FillUp is called only when a gauge was found.
                if (g != null) g.FillUp();
            }
            catch { }
        }

        private static void AddEnergyDirect(float amount)
        {
            try
            {
                if (!IsLivingArmor(CurrentWeapon())) return;
                var g = CurrentGauge();
                if (g == null) return;
                // Clamped to maxValue: at 950 of 1000, adding 100 sets 1000, not 1050. Set is used
                // rather than Add, so BeforeGaugeAdd does not multiply this 100.
                g.Set(Math.Min(g.maxValue, g.currentValue + amount));
            }
            catch { }
        }

        // 前缀：当前武器（或其子物体）上的能量槽增加时，按技能冷却速度放大增量。
        private static bool BeforeGaugeAdd(ValueGauge __instance, ref float amount)
        {
            try
            {
                // Zero and negative amounts pass through unscaled, so spending energy is never
                // multiplied.
                if (__instance == null || amount <= 0f) return true;
                Weapon w = CurrentWeapon();
                if (!IsLivingArmor(w)) return true;
                // Only gauges on the weapon object or its descendants are scaled; other gauges are
                // left untouched.
                bool nested = __instance.transform == w.transform || __instance.transform.IsChildOf(w.transform);
                if (!nested) return true;
                Character player = ItemCopies.CurrentPlayer();
                // Example: a final SkillCooldownSpeed of 1.5 turns a gain of 10 into 15. A missing
                // player or stat uses a multiplier of 1.
                double mult = (player != null && player.stat != null) ? player.stat.GetFinal(Stat.Kind.SkillCooldownSpeed) : 1d;
                // Non-positive multipliers fall back to 1, so a gain is never cancelled or
                // reversed.
                if (mult <= 0d) mult = 1d;
                amount = amount * (float)mult;
                if (_logs < 30)
                {
                    _logs++;
                    Probe.Append("living armor: 能量获取 ×" + mult.ToString("0.###") + " ⇒ +" + amount.ToString("0.###") + "（" + (w.displayName ?? w.name) + "）");
                }
            }
            catch { }
            // Always returns true, so the original Add runs with the possibly scaled amount.
            return true;
        }
    }
}
