/*
 * Strengthens two weapons, recognised by substrings of their name or display name. It edits their
 * freeze chances, rolls extra freezes on hits, and, when _isFrozenSoul is set, strikes again at
 * any enemy the player freezes. Install adds two Harmony prefixes and registers Tick, which every
 * 0.25 s reads the current weapon, sets the shared flags and chance, subscribes to the player's
 * damage, action and freeze events, and configures each new weapon instance once. Using an icy
 * skill opens a 3-second capture window in which the prefixes record attack segments and up to two
 * damage samples. CastIceRiver first clones and runs the player's GlacierSlash operations, then
 * falls back to replaying the captured data. All state is static; it is reset when the weapon or
 * player instance id changes, and the many Dump methods only write diagnostics through Probe.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Plugins.Common;
using Characters.Gear.Weapons;
using Characters;
using Characters.Operations;
using UnityEngine;
using Action = Characters.Actions.Action;

namespace StrongerItems
{
    // 古代冰河（GlacialSkull_2）/ 冰封的灵魂（GlacialSkull_3）：普攻/技能结冰几率、5 秒 AoE 结冰几率、冰封时自动划破冰河。
    internal static class GlacialSkullPatch
    {
        /// <summary>
        /// Matched ordinally, so case-sensitively, against the weapon's joined name and display
        /// name. When a name matches both this and NameFrozen, Tick treats it only as the ancient
        /// weapon.
        /// </summary>
        const string NameAncient = "古代冰河";
        /// <summary>
        /// Also matched ordinally in Tick; a name that matches it but also matches the ancient
        /// tests does not set _isFrozenSoul.
        /// </summary>
        const string NameFrozen = "冰封";
        /// <summary>
        /// Display-name fragment that both OnStartAction (to open the capture window) and
        /// FindIceRiverAssets (to pick a skill) look for.
        /// </summary>
        const string IceRiverSkillName = "划破冰河";
        const bool AutoCastEnabled = true;

        /// <summary>
        /// Cached by Tick only when CurrentPlayer returns a character, and read by CaptureAssets
        /// and DumpCaptureWindow, which run in the same tick right after it is set.
        /// </summary>
        static Character _player;
        /// <summary>
        /// Time.time deadline for the throttled part of Tick; each pass pushes it 0.25 s ahead, so
        /// the weapon checks run about four times a second whatever the frame rate.
        /// </summary>
        static float _next;
        /// <summary>
        /// Together with _subPlayerId, lets EnsureSubscribed subscribe once per player instance and
        /// again whenever the instance id changes.
        /// </summary>
        static bool _subscribed;
        static int _subPlayerId;

        /// <summary>
        /// Instance id of the weapon seen last; when Tick sees a different id it drops every
        /// per-weapon cache so data from the old weapon is never replayed.
        /// </summary>
        static int _weaponId;
        /// <summary>
        /// Read by OnGaveDamage, OnFreezeApplied and Configure; Tick clears both flags whenever the
        /// held weapon matches neither name set.
        /// </summary>
        static bool _isAncient;
        static bool _isFrozenSoul;
        /// <summary>
        /// Percent chance compared against Random.value * 100 in OnGaveDamage; Tick sets it to 3
        /// for the ancient weapon and 5 otherwise.
        /// </summary>
        static double _freezeChance;

        static int _skipSameTick;

        /// <summary>
        /// Earliest Time.time at which OnFreezeApplied may cast again. With the 0.05 s cooldown,
        /// freezes at 10.00 and 10.03 yield one cast, while one at 10.06 casts again.
        /// </summary>
        static float _nextCastAt;
        static float _castCooldown = 0.05f;
        static float _lastCastAt = -999f;

        /// <summary>
        /// One recorded piece of an attack, replayed by CastIceRiver's segment fallback and used as
        /// an effect source in its sample fallback.
        /// </summary>
        sealed class Segment
        {
            /// <summary>
            /// Damage amount fed to GetDamage. BeforeInstantAttackRun may store -1 when only a
            /// HitInfo was found, and CastIceRiver skips segments whose Base is not positive.
            /// </summary>
            public double Base;
            /// <summary>
            /// Held as object and cast back to HitInfo when damage is built; null makes the segment
            /// unusable for damage, though its Effect may still be played.
            /// </summary>
            public object HitInfo;
            /// <summary>
            /// Whatever object ExtractEffect found, identified only by a type name containing
            /// EffectInfo; SpawnEffectAt calls its Spawn overloads by reflection.
            /// </summary>
            public object Effect;
            public string Type;
        }

        /// <summary>
        /// Entry point; must run before anything else because it resolves _operationInfoType, which
        /// every OperationInfo scan passes to IsInstanceOfType, and it starts Tick through
        /// Ticker.Register.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            _operationInfoType = AccessTools.TypeByName("Characters.Operations.OperationInfo");
            Ticker.Register(Tick);

            // InstantAttack.Run 前缀抓取攻击段；Health.TakeDamage 前缀在捕获窗口内记录玩家造成的伤害样本。
            try
            {
                // Looked up by exact parameter list; if no Run(Character) overload exists
                // AccessTools returns null and the prefix is simply not added.
                var infoRun = AccessTools.Method(typeof(Characters.Operations.Attack.InstantAttack), "Run",
                    new Type[] { typeof(Character) });
                if (infoRun != null)
                {
                    // A void prefix never skips the original, so the attack still runs normally
                    // and the prefix only observes it.
                    harmony.Patch(infoRun,
                        prefix: new HarmonyMethod(typeof(GlacialSkullPatch), nameof(BeforeInstantAttackRun)));
                }
                // MakeByRefType is needed because TakeDamage takes both arguments by ref; a lookup
                // with plain types would not match that overload.
                var healthTake = AccessTools.Method(typeof(Characters.Health), "TakeDamage",
                    new Type[] { typeof(Characters.Damage).MakeByRefType(), typeof(double).MakeByRefType() });
                if (healthTake != null)
                {
                    harmony.Patch(healthTake,
                        prefix: new HarmonyMethod(typeof(GlacialSkullPatch), nameof(BeforeHealthTakeDamage)));
                }
                Probe.Append("[冰河] 已挂 InstantAttack.Run + Health.TakeDamage 前缀（抓取划破冰河真实伤害）✓");
            }
            catch (Exception e) { Probe.Append("[冰河] InstantAttack 前缀失败 ✗ " + e.GetType().Name); }

            Probe.Append("[冰河] 补丁已启动（古代冰河 / 冰封的灵魂：普攻或技能结冰、5 秒 AoE 概率、冰封自动划破冰河）");
        }

        // ---- 介绍旁注：写进 LocalizationStringResource 的物品描述 ----
        const string NoteOpen = "<color=#F25D1C>（本模组：";
        const string NoteClose = "）</color>";
        static bool _notesDone;
        static int _noteTries;

        // 捕获的划破冰河特效资产（用于在敌人位置播放）。
        static object _iceRiverEffect;

        /// <summary>
        /// Called at the start of every Tick before the throttle, so it retries each tick until a
        /// row is annotated or the try budget runs out. It rewrites the string array in place, so
        /// any later read of the localized text sees the appended note.
        /// </summary>
        static void TryNotes()
        {
            // Every call, including ones where the resource is not loaded yet, spends one try, so
            // at most 41 attempts are made (counts 0 through 40 pass the check).
            if (_notesDone || _noteTries > 40) return;
            _noteTries++;
            try
            {
                var lsr = GameResources.LocalizationStringResource.instance;
                // A missing resource instance just ends this attempt; the next Tick tries again.
                if (lsr == null) return;
                var sbs = lsr.stringsByLanguage;
                // Only column 3 (Simplified Chinese) of each row is examined.
                int column = 3;
                // Counts of annotated rows per weapon; either being non-zero ends all future
                // attempts.
                int cn = 0, fz = 0;
                for (int i = 0; i < sbs.Length; i++)
                {
                    var arr = sbs[i].strings;
                    // Skips rows without a string array or with fewer than four entries, since
                    // column 3 would be out of range.
                    if (arr == null || column < 0 || column >= arr.Length) continue;
                    string t = arr[column];
                    // Empty rows and rows shorter than 8 characters cannot hold the marker phrases
                    // and are skipped cheaply.
                    if (string.IsNullOrEmpty(t) || t.Length < 8) continue;
                    // A row that already carries the note is skipped, so a retry never appends the
                    // suffix twice.
                    if (t.IndexOf("（本模组", StringComparison.Ordinal) >= 0) continue;
                    // 标记：每 5 秒 AoE 是两件冰系物品界面描述里的固定句式
                    if (t.IndexOf("每5秒对周围敌人造成", StringComparison.Ordinal) < 0) continue;
                    // Both the AoE phrase and this phrase must be present; any row missing either
                    // is left alone.
                    if (t.IndexOf("普通攻击时", StringComparison.Ordinal) < 0) continue;
                    // The extra phrase about nearby frozen enemies separates the second weapon's
                    // description; rows without it are treated as the first weapon.
                    if (t.IndexOf("靠近处于结冰状态的敌人", StringComparison.Ordinal) >= 0)
                    {
                        // 冰封的灵魂
                        arr[column] = t + " <color=#F25D1C>（本模组：普通攻击或技能有 5% 几率赋予结冰；每 5 秒的范围攻击赋予结冰几率提高到 100%；对敌人施加结冰后自动在其位置释放一次划破冰河）</color>";
                        fz++;
                    }
                    else
                    {
                        // 古代冰河
                        arr[column] = t + " <color=#F25D1C>（本模组：普通攻击或技能有 3% 几率赋予结冰；每 5 秒的范围攻击赋予结冰几率提高到 50%）</color>";
                        cn++;
                    }
                }
                // With no matching row the flag stays false, so the loader keeps retrying until
                // the try cap is reached.
                if (cn > 0 || fz > 0)
                {
                    _notesDone = true;
                    Probe.Append("[冰河] 介绍旁注已写入 古代冰河 " + cn + " 行 / 冰封的灵魂 " + fz + " 行 ✓");
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] glacial notes failed: " + e); }
        }

        /// <summary>
        /// Runs from Ticker; deltaTime is not read, since timing comes from Time.time. Any
        /// exception in the throttled body is caught and only the first five are logged.
        /// </summary>
        static void Tick(float deltaTime)
        {
            TryNotes();
            try
            {
                // Throttle: the whole weapon pass below runs only once the 0.25 s deadline has
                // passed.
                if (Time.time < _next) return;
                _next = Time.time + 0.25f;

                var pl = ItemCopies.CurrentPlayer();
                if (pl == null) return;
                _player = pl;

                // Any null along playerComponents, inventory or weapon yields no weapon, which
                // ends this pass without touching the flags.
                var w = pl.playerComponents != null && pl.playerComponents.inventory != null && pl.playerComponents.inventory.weapon != null
                    ? pl.playerComponents.inventory.weapon.current : null;
                if (w == null) return;

                // Joining both names with a separator lets each test below search the internal
                // name and the displayed name in one string.
                string nm = w.name + "|" + w.displayName;
                // 按注册名（GlacialSkull_2 / GlacialSkull_3）、中文名或英文名识别两件物品
                bool ancient = nm.IndexOf(NameAncient, StringComparison.Ordinal) >= 0
                    || nm.IndexOf("GlacialSkull_2", StringComparison.OrdinalIgnoreCase) >= 0
                    || nm.IndexOf("Ancient Frost", StringComparison.OrdinalIgnoreCase) >= 0;
                bool frozen = nm.IndexOf(NameFrozen, StringComparison.Ordinal) >= 0
                    || nm.IndexOf("GlacialSkull_3", StringComparison.OrdinalIgnoreCase) >= 0
                    || nm.IndexOf("Frozen Soul", StringComparison.OrdinalIgnoreCase) >= 0;
                // With any other weapon, both flags are cleared so no roll or auto-cast applies.
                if (!ancient && !frozen) { _isAncient = false; _isFrozenSoul = false; return; }
                _isAncient = ancient;
                // If both tests match, only the ancient flag is set; for example a name holding
                // both GlacialSkull_2 and the frozen name gets _isAncient true and _isFrozenSoul
                // false.
                _isFrozenSoul = frozen && !ancient;
                _freezeChance = _isAncient ? 3 : 5;

                // These three run on every throttled pass while either weapon is held; the capture
                // helpers return at once unless the window is open.
                EnsureSubscribed(pl);
                CaptureAssets();
                DumpCaptureWindow();
                int wid = w.GetInstanceID();
                // A new weapon instance resets the ice river base to -1 (unknown), its HitInfo,
                // segments, samples and GlacierSlash ops; setting _cutRetryAt to 0 makes the retry
                // branch below collect ops again on this same pass.
                if (_weaponId != wid)
                {
                    _weaponId = wid;
                    _iceRiverBase = -1;
                    _iceRiverHitInfo = null;
                    _segments.Clear();
                    _dmgTemplates.Clear();
                    _cutOps.Clear();                       // 重新收集划破冰河操作
                    _cutFailLogged = false;                // 重置失败提示
                    _cutRetryAt = 0f;                      // 切入武器时立即重试
                }

                // 结冰几率一次性配置
                if (!_configuredWeapons.Contains(wid))
                {
                    _configuredWeapons.Add(wid);
                    Configure(w);
                }

                // 玩家实例变化 ⇒ 清空配置缓存，重新应用；
                // 划破冰河操作缺失时按 2 秒节奏重试收集。
                int playerId = pl.GetInstanceID();
                // The first pass always lands here because _cutPlayerId starts at 0. Since
                // Configure above already ran, clearing _configuredWeapons and _segments makes
                // Configure run again on the next pass and rebuild the runner segments for the new
                // player.
                if (_cutPlayerId != playerId)
                {
                    _cutPlayerId = playerId;
                    _cutOps.Clear();
                    _cutFailLogged = false;
                    CollectGlacierSlashOps(pl);
                    _configuredWeapons.Clear();
                    _segments.Clear();
                    _dmgTemplates.Clear();
                    // Dropping the runner prefab lets CollectRunnerSegments cache the one under
                    // the new player's weapon.
                    _runnerPrefab = null;
                    Probe.Append("[冰河] 玩家实例变化 ⇒ 清空配置/分段缓存，重新应用 ✓");
                }
                else if (_cutOps.Count == 0 && Time.time >= _cutRetryAt)
                {
                    _cutRetryAt = Time.time + 2f;
                    CollectGlacierSlashOps(pl);
                }
            }
            catch (Exception e)
            {
                // Capped at five log lines so a failure that repeats on every pass does not flood
                // the log.
                if (_logFail < 5) { _logFail++; Probe.Append("[冰河] Tick 失败 ✗ " + e.GetType().Name + "：" + e.Message); }
            }
        }

        // ---- 抓取「划破冰河」的分段（base / HitInfo / 特效）----
        static readonly List<Segment> _segments = new List<Segment>();
        /// <summary>
        /// -1 means not yet found; the finders fill it only while it is negative, so the first
        /// amount found wins until a weapon change resets it.
        /// </summary>
        static double _iceRiverBase = -1;
        static object _iceRiverHitInfo;            // HitInfo

        // InstantAttack.Run 前缀：捕获窗口内，记录玩家攻击操作的伤害段（_attackDamage.amount + HitInfo + 特效 _effect）。
        static void BeforeInstantAttackRun(Characters.Operations.Attack.InstantAttack __instance)
        {
            try
            {
                if (__instance == null || Time.time > _captureUntil) return;
                string tn = __instance.GetType().Name;
                var pl = ItemCopies.CurrentPlayer();
                if (pl == null) return;
                // 仅玩家的攻击操作
                var owner = __instance.GetComponentInParent<Character>();
                // An operation with no Character above it is still recorded; only operations owned
                // by some other character are ignored.
                if (owner != null && owner != pl) return;

                // -1 marks that no _attackDamage amount could be read, so a segment may carry only
                // a HitInfo.
                double d = -1;
                var adField = AccessTools.Field(__instance.GetType(), "_attackDamage");
                object adObj = adField != null ? adField.GetValue(__instance) : null;
                if (adObj != null)
                {
                    var amountProp = adObj.GetType().GetProperty("amount", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                    if (amountProp != null) d = Convert.ToDouble(amountProp.GetValue(adObj, null));
                }
                var hi = ExtractHitInfo(__instance, 0, new HashSet<object>());
                object eff = AccessTools.Field(__instance.GetType(), "_effect")?.GetValue(__instance);
                // An operation with neither a positive amount nor a HitInfo gives nothing to
                // replay and is not recorded.
                if (d <= 0 && hi == null) return;
                // The multiplier is read only for the log line; -1 stands for no HitInfo.
                double m = hi != null ? hi.damageMultiplier : -1;
                // 去重（同一段可能被复用）
                for (int i = 0; i < _segments.Count; i++)
                    if (Math.Abs(_segments[i].Base - d) < 0.0001) return;
                _segments.Add(new Segment { Base = d, HitInfo = hi, Effect = eff, Type = tn });
                Probe.Append("[冰河] 捕获攻击段 #" + _segments.Count + "（" + tn + "）：base=" + d + "，mult=" + m
                    + "，hitInfo=" + (hi != null ? "ok" : "null") + "，effect=" + (eff != null ? "ok" : "null"));
            }
            catch { /* 旁路 */ }
        }

        /// <summary>
        /// Set by CollectRunnerSegments from an Iceberg runner and cleared when the player instance
        /// changes.
        /// </summary>
        static OperationRunner _runnerPrefab; // 划破冰河 OperationRunner 预制体
        static int _cutPlayerId;              // 玩家实例 ID（收集划破冰河操作用，玩家重载时清空重试）
        static float _cutRetryAt;             // 下一次重试 GlacierSlash 的时间
        static bool _cutFailLogged;           // 仅首次提示

        // 武器下的 SummonOperationRunner：缓存名含 Iceberg 的 runner，并把其中的攻击操作记为分段。
        static void CollectRunnerSegments(Weapon w)
        {
            try
            {
                foreach (var mb in w.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // Matched by type-name substring, so any component type whose name contains
                    // SummonOperationRunner is treated the same way.
                    if (mb == null || mb.GetType().Name.IndexOf("SummonOperationRunner", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    object runner = AccessTools.Field(mb.GetType(), "_operationRunner")?.GetValue(mb);
                    if (runner == null) { Probe.Append("[冰河] SummonOperationRunner 没有 _operationRunner 字段/值 ✗"); continue; }
                    var runnerMb = runner as MonoBehaviour;
                    if (runnerMb == null) { Probe.Append("[冰河] _operationRunner 不是 MonoBehaviour（" + runner.GetType().Name + "）"); continue; }
                    // Only runners whose GameObject name contains Iceberg are used; if several
                    // match, the last one is kept as _runnerPrefab.
                    if ((runnerMb.gameObject.name ?? "").IndexOf("Iceberg", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    _runnerPrefab = runner as OperationRunner;
                    if (_runnerPrefab != null) Probe.Append("[冰河] 已缓存划破冰河 runner 预制体 ✓");

                    // 武器 AttackDamage（分段缺省 base）
                    double weaponBase = -1;
                    object weaponEffect;
                    try
                    {
                        var wad = w.GetComponentInChildren<AttackDamage>(true);
                        if (wad != null) weaponBase = wad.amount;
                    }
                    catch { }

                    // runner 上的特效资产（EffectInfo）
                    weaponEffect = ExtractEffect(runnerMb, 0, new HashSet<object>());

                    Probe.Append("[冰河] 划破冰河 runner：" + runnerMb.gameObject.name + "，开始收集攻击段（武器基础值 " + weaponBase + "，runner 特效 " + (weaponEffect != null ? "ok" : "null") + "）");
                    // runner 子树上类型名含 Attack / Sweep 的组件：有伤害或 HitInfo 即记一段
                    foreach (var op in runnerMb.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        if (op == null) continue;
                        string tn = op.GetType().Name;
                        // Filter by type name only: components named with Attack or Sweep are
                        // examined, all others skipped.
                        if (tn.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) < 0 && tn.IndexOf("Sweep", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        double amount;
                        // The bool result is ignored; amount stays 0 (or the non-positive value
                        // read) when no positive damage is found.
                        TryAttackDamageAmount(op, out amount);
                        var hi2 = ExtractHitInfo(op, 0, new HashSet<object>());
                        object effect = ExtractEffect(op, 0, new HashSet<object>());
                        // A component needs a positive amount or a HitInfo to become a segment.
                        if (amount <= 0 && hi2 == null) continue;
                        if (amount <= 0) amount = weaponBase;           // 没有 AttackDamage ⇒ 用武器基础伤害
                        if (effect == null) effect = weaponEffect;     // 没有 EffectInfo ⇒ 用 runner 上的
                        _segments.Add(new Segment { Base = amount, HitInfo = hi2, Effect = effect, Type = tn });
                        Probe.Append("[冰河]   runner 段 #" + _segments.Count + "：" + tn + " base=" + amount + " hitInfo=" + (hi2 != null ? "ok" : "null") + " effect=" + (effect != null ? "ok" : "null"));
                    }
                }
            }
            catch (Exception e) { Probe.Append("[冰河] CollectRunnerSegments 失败 ✗ " + e.GetType().Name); }
        }

        /// <summary>
        /// Diagnostic only: logs each operation reached through OperationInfo components under the
        /// weapon, about 80 at most. It returns at once if Install could not resolve the
        /// OperationInfo type.
        /// </summary>
        static void DumpAllOperationInfos(Weapon w)
        {
            try
            {
                if (_operationInfoType == null) return;
                int n = 0;
                foreach (var mb in w.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null) continue;
                    if (!_operationInfoType.IsInstanceOfType(mb)) continue;
                    CharacterOperation op = null;
                    // The operation is read through a property named operation found by
                    // reflection; any failure leaves op null and the entry is skipped.
                    try { var op2 = mb.GetType().GetProperty("operation", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public); op = op2 != null ? op2.GetValue(mb, null) as CharacterOperation : null; } catch { }
                    if (op == null) continue;
                    n++;
                    if (n > 80) break;
                    string k = "";
                    try { k = op.gameObject.name ?? ""; } catch { }
                    Probe.Append("[冰河] 操作信息 " + n + ": " + op.GetType().Name + " @" + k);
                }
                Probe.Append("[冰河] 武器下 OperationInfo 共 " + n + " 个");
            }
            catch { }
        }

        // 按名字转储场景中 Glacial 相关对象及其组件
        static void DumpGlacialCutObjects()
        {
            try
            {
                var all = Resources.FindObjectsOfTypeAll(typeof(GameObject));
                int n = 0;
                for (int i = 0; i < all.Length && n < 60; i++)
                {
                    var go = all[i] as GameObject; if (go == null) continue;
                    string gn = go.name ?? "";
                    if (gn.IndexOf("GlacialCut", StringComparison.OrdinalIgnoreCase) < 0 && gn.IndexOf("Glacial", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    n++;
                    string comps = "";
                    foreach (var c in go.GetComponents<Component>())
                    {
                        if (c == null) continue;
                        comps += c.GetType().Name + ",";
                        var ad = c as AttackDamage;
                        if (ad != null) comps += "(amount=" + ad.amount + ")";
                    }
                    Probe.Append("[冰河] Glacial 对象: '" + gn + "' 组件=[" + comps + "] active=" + go.activeInHierarchy);
                }
                Probe.Append("[冰河] Glacial 对象共 " + n + " 个");
            }
            catch (Exception e) { Probe.Append("[冰河] DumpGlacialCutObjects 失败：" + e.GetType().Name); }
        }

        /// <summary>
        /// Diagnostic only: logs every SummonOperationRunner's runner object name under the weapon,
        /// with no Iceberg filter, unlike CollectRunnerSegments.
        /// </summary>
        static void DumpAllRunners(Weapon w)
        {
            try
            {
                int n = 0;
                foreach (var mb in w.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null || mb.GetType().Name.IndexOf("SummonOperationRunner", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    object runner = AccessTools.Field(mb.GetType(), "_operationRunner")?.GetValue(mb);
                    var runnerMb = runner as MonoBehaviour; if (runnerMb == null) continue;
                    n++;
                    Probe.Append("[冰河] 全部 runner #" + n + ": " + runnerMb.gameObject.name + "（挂在 " + mb.gameObject.name + " 上）");
                }
                Probe.Append("[冰河] 全部 runner 共 " + n + " 个");
            }
            catch { }
        }

        // 按 key / 显示名找「冰河之刃」，收集其 SweepAttack / SpawnEffect 操作。
        static void CollectBladeOps(Weapon w)
        {
            _bladeOps.Clear();
            try
            {
                foreach (var info in w.GetComponentsInChildren<SkillInfo>(true))
                {
                    if (info == null) continue;
                    string k = info.key ?? "";
                    // displayName is read inside try because its getter can throw; a failure
                    // leaves an empty name, so only the key can match.
                    string dn = ""; try { dn = info.displayName ?? ""; } catch { }
                    if (k.IndexOf("GlacialBlade", StringComparison.OrdinalIgnoreCase) < 0
                        && dn.IndexOf("冰河之刃", StringComparison.Ordinal) < 0) continue;
                    var action = info.action;
                    if (action == null || action.motions == null) continue;
                    foreach (var motion in action.motions)
                    {
                        if (motion == null) continue;
                        foreach (var mb in motion.GetComponentsInChildren<MonoBehaviour>(true))
                        {
                            if (mb == null || !_operationInfoType.IsInstanceOfType(mb)) continue;
                            CharacterOperation op = null;
                            try { var p = mb.GetType().GetProperty("operation", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public); op = p != null ? p.GetValue(mb, null) as CharacterOperation : null; } catch { }
                            if (op == null) continue;
                            string tn = op.GetType().Name;
                            // Only operations whose type names contain SweepAttack or SpawnEffect
                            // are kept; other operations of the skill are ignored.
                            if (tn.IndexOf("SweepAttack", StringComparison.OrdinalIgnoreCase) >= 0
                                || tn.IndexOf("SpawnEffect", StringComparison.OrdinalIgnoreCase) >= 0)
                                _bladeOps.Add(op);
                        }
                    }
                }
                if (_bladeOps.Count > 0)
                {
                    string names = "";
                    foreach (var o in _bladeOps) names += o.GetType().Name + ",";
                    Probe.Append("[冰河] 冰河之刃 已收集操作 " + _bladeOps.Count + " 个：" + names);
                }
            }
            catch (Exception e) { Probe.Append("[冰河] CollectBladeOps 失败：" + e.GetType().Name); }
        }

        // 冰河之刃 运行期组件转储（Probe）
        static void DumpBladeFields(Weapon w)
        {
            try
            {
                int n = 0;
                foreach (var info in w.GetComponentsInChildren<SkillInfo>(true))
                {
                    if (info == null) continue;
                    string k = info.key ?? ""; string dn = ""; try { dn = info.displayName ?? ""; } catch { }
                    if (k.IndexOf("GlacialBlade", StringComparison.OrdinalIgnoreCase) < 0
                        && dn.IndexOf("冰河之刃", StringComparison.Ordinal) < 0) continue;
                    var comps = info.GetComponentsInChildren<MonoBehaviour>(true);
                    Probe.Append("[冰河] 冰河之刃 组件数 " + comps.Length);
                    for (int ci = 0; ci < comps.Length && n < 50; ci++)
                    {
                        var mb = comps[ci]; if (mb == null) continue; n++;
                        Probe.Append("[冰河] 冰河之刃 组件: " + mb.GetType().Name + " @" + mb.gameObject.name);
                        foreach (var f in mb.GetType().GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
                        {
                            // Stops scanning further fields once the shared budget is spent,
                            // though later components still fail the loop test and end the walk.
                            if (n >= 50) break;
                            object val = null; try { val = f.GetValue(mb); } catch { }
                            // 展开 _operationInfos 数组，显示每个操作的 hitInfo
                            if (f.Name == "_operationInfos")
                            {
                                var arr = val as Array;
                                if (arr != null)
                                {
                                    for (int ai = 0; ai < arr.Length && n < 50; ai++)
                                    {
                                        object oi = arr.GetValue(ai);
                                        if (oi == null) continue;
                                        CharacterOperation op = null;
                                        try { var p = oi.GetType().GetProperty("operation", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public); op = p != null ? p.GetValue(oi, null) as CharacterOperation : null; } catch { }
                                        n++;
                                        if (op == null) { Probe.Append("[冰河]   冰河之刃 操作[" + ai + "] = null"); continue; }
                                        var hi = ExtractHitInfo(op, 0, new HashSet<object>());
                                        object eff = ExtractEffect(op, 0, new HashSet<object>());
                                        string extra = (hi != null ? " hitInfo{mult=" + hi.damageMultiplier + ",attr=" + hi.attribute + ",type=" + hi.attackType + "}" : "")
                                            + (eff != null ? " effect=ok" : "");
                                        Probe.Append("[冰河]   冰河之刃 操作[" + ai + "] " + op.GetType().Name + extra);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        // 转储武器下所有 SkillInfo 的显示名 + 技能 key + runner 名。
        static void DumpAllSkills(Weapon w)
        {
            try
            {
                int n = 0;
                foreach (var info in w.GetComponentsInChildren<SkillInfo>(true))
                {
                    if (info == null) continue;
                    string dn = ""; try { dn = info.displayName ?? ""; } catch { }
                    string runners = "";
                    try
                    {
                        var action = info.action;
                        if (action != null && action.motions != null)
                        {
                            foreach (var m in action.motions)
                            {
                                if (m == null) continue;
                                foreach (var mb in m.GetComponentsInChildren<MonoBehaviour>(true))
                                {
                                    if (mb == null || mb.GetType().Name.IndexOf("SummonOperationRunner", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                    object runner = AccessTools.Field(mb.GetType(), "_operationRunner")?.GetValue(mb);
                                    var runnerMb = runner as MonoBehaviour;
                                    if (runnerMb != null) runners += runnerMb.gameObject.name + " ";
                                }
                            }
                        }
                    }
                    catch { }
                    Probe.Append("[冰河] 技能一览: '" + dn + "' key='" + info.key + "' runner=[" + runners + "]");
                    if (++n >= 30) break;
                }
            }
            catch { }
        }

        // 转储 key 含 Iceberg（或显示名含「冰山」）的技能下所有组件的类型、字段，以及各操作的 HitInfo / 特效。
        static void DumpIcebergFields(Weapon w)
        {
            try
            {
                int n = 0;
                foreach (var info in w.GetComponentsInChildren<SkillInfo>(true))
                {
                    if (info == null) continue;
                    string k = info.key ?? "";
                    string dn = ""; try { dn = info.displayName ?? ""; } catch { }
                    if (k.IndexOf("Iceberg", StringComparison.OrdinalIgnoreCase) < 0
                        && dn.IndexOf("冰山", StringComparison.Ordinal) < 0) continue;
                    var comps = info.GetComponentsInChildren<MonoBehaviour>(true);
                    for (int ci = 0; ci < comps.Length && n < 60; ci++)
                    {
                        var mb = comps[ci]; if (mb == null) continue;
                        var t = mb.GetType(); n++;
                        Probe.Append("[冰河] 冰山组件: " + t.Name + " @" + mb.gameObject.name);
                        foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly))
                        {
                            if (n >= 60) break;
                            object v = null; try { v = f.GetValue(mb); } catch { }
                            // Unity objects are shown by name, other values by type name, so no
                            // values are expanded beyond one word.
                            string vs = v == null ? "null" : (v is UnityEngine.Object u) ? u.name : v.GetType().Name;
                            n++;
                            Probe.Append("[冰河]   字段 " + f.Name + " : " + f.FieldType.Name + " = " + vs);
                            if (f.Name == "_operationInfos" && v is Array arr)
                            {
                                for (int ai = 0; ai < arr.Length && n < 60; ai++)
                                {
                                    object oi = arr.GetValue(ai);
                                    if (oi == null) continue;
                                    CharacterOperation op = null;
                                    try { var p = oi.GetType().GetProperty("operation", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public); op = p != null ? p.GetValue(oi, null) as CharacterOperation : null; } catch { }
                                    n++;
                                    if (op == null) { Probe.Append("[冰河]     操作[" + ai + "] = null"); continue; }
                                    var hi = ExtractHitInfo(op, 0, new HashSet<object>());
                                    object eff = ExtractEffect(op, 0, new HashSet<object>());
                                    string extra = (hi != null ? " hitInfo{mult=" + hi.damageMultiplier + ",attr=" + hi.attribute + ",type=" + hi.attackType + "}" : "")
                                        + (eff != null ? " effect=ok" : "");
                                    Probe.Append("[冰河]     操作[" + ai + "] " + op.GetType().Name + extra);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        // 「冰天雪地」（key=IcedField）：转储含 Attack/Sweep/Hit/Bounds 的组件的 hitInfo 与 AttackDamage.amount。
        static void DumpIcedFieldOps(Weapon w)
        {
            try
            {
                foreach (var info in w.GetComponentsInChildren<SkillInfo>(true))
                {
                    if (info == null) continue;
                    string k = info.key ?? ""; string dn = ""; try { dn = info.displayName ?? ""; } catch { }
                    if (k.IndexOf("IcedField", StringComparison.OrdinalIgnoreCase) < 0
                        && dn.IndexOf("冰天雪地", StringComparison.Ordinal) < 0) continue;
                    int n = 0;
                    foreach (var mb in info.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        if (mb == null || n >= 30) break;
                        string tn = mb.GetType().Name;
                        if (tn.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) < 0
                            && tn.IndexOf("Sweep", StringComparison.OrdinalIgnoreCase) < 0
                            && tn.IndexOf("Hit", StringComparison.OrdinalIgnoreCase) < 0
                            && tn.IndexOf("Bounds", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        var hi = ExtractHitInfo(mb, 0, new HashSet<object>());
                        string extra = "";
                        if (hi != null)
                            extra = " hitInfo{mult=" + hi.damageMultiplier + ", attr=" + hi.attribute + ", type=" + hi.attackType + ", motion=" + hi.motionType + "}";
                        var ad = AccessTools.Field(mb.GetType(), "_attackDamage")?.GetValue(mb) as AttackDamage;
                        if (ad != null) extra += " attackDamage=" + ad.amount;
                        Probe.Append("[冰河] 冰天雪地 组件 " + tn + extra);
                        n++;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Weapon instance ids Configure has already run on; cleared when the player instance
        /// changes so the new player's weapon gets configured again.
        /// </summary>
        static readonly HashSet<int> _configuredWeapons = new HashSet<int>();

        // 结冰几率：武器下 3% 的结冰 ApplyStatus 清零（普攻/技能改由 OnGaveDamage 接管）；10% 的（5 秒 AoE）提到 50% / 100%
        static readonly List<Damage> _dmgTemplates = new List<Damage>();      // 捕获的玩家伤害样本（最多 2 个）
        static readonly List<Component> _bladeOps = new List<Component>();      // 冰河之刃 操作（SweepAttack/SpawnEffect）
        static readonly List<Component> _cutOps = new List<Component>();      // 划破冰河 操作，冰封时克隆到敌人位置
        static int _logApply;                                               // 诊断日志限额：普攻/技能结冰
        static int _logChance;                                              // 诊断日志限额：结冰概率配置
        static int _logCast;                                                // 诊断日志限额：冰封释放子实体/操作
        static int _logFail;                                                // 诊断日志限额：Tick 异常

        /// <summary>
        /// Edits only freeze ApplyStatus components under the weapon. A chance of exactly 3 becomes
        /// 0, and exactly 10 becomes 50 for the ancient weapon or 100 otherwise. Any other value is
        /// left as is, so a second pass over an edited weapon changes nothing. It then logs
        /// operations and collects runner segments.
        /// </summary>
        static void Configure(Weapon w)
        {
            int zeroed = 0, raised = 0;
            foreach (var mb in w.GetComponentsInChildren<MonoBehaviour>(true))
            {
                var apply = mb as ApplyStatus;
                if (apply == null || !IsFreezeStatus(apply)) continue;
                int chance = apply._chance;
                // After this edit the 3% roll no longer happens inside the weapon, so without
                // OnGaveDamage basic attacks and skills would not freeze at all.
                if (chance == 3) { apply._chance = 0; zeroed++; }
                else if (chance == 10) { apply._chance = _isAncient ? 50 : 100; raised++; }
            }
            DumpAllOperationInfos(w);
            CollectRunnerSegments(w);
            // Only the first 20 configurations are logged.
            if (_logChance < 20)
            {
                _logChance++;
                Probe.Append("[冰河] '" + w.displayName + "' 结冰概率：普攻/技能由本补丁接管（原 3% 清零 " + zeroed
                    + " 处）；5 秒 AoE 10% → " + (_isAncient ? 50 : 100) + "%（" + raised + " 处）✓");
            }
        }

        /// <summary>
        /// True only when the status kind is Freeze; a missing status or any exception while
        /// reading it returns false, so the component is skipped.
        /// </summary>
        static bool IsFreezeStatus(ApplyStatus apply)
        {
            try
            {
                if (apply == null || apply._status == null) return false;
                return apply._status.kind == CharacterStatus.Kind.Freeze;
            }
            catch { return false; }
        }

        /// <summary>
        /// Subscribes handlers for one player instance. The flag and id are set before the
        /// attempts, so a failed subscription is not retried until the player instance changes.
        /// </summary>
        static void EnsureSubscribed(Character pl)
        {
            int id = pl.GetInstanceID();
            if (_subscribed && _subPlayerId == id) return;
            _subPlayerId = id;
            _subscribed = true;
            // Each subscription sits in its own try so a failure of one does not prevent the
            // others.
            try { SubscriptionKeeper.KeepAlive(pl, "onGaveDamage", (e<ITarget, Damage, Damage, double>)OnGaveDamage, "glacial skull"); } catch { }
            try { SubscriptionKeeper.KeepAlive(pl, "onStartAction", (System.Action<Action>)OnStartAction, "glacial skull"); } catch { }
            try
            {
                // Removing before adding keeps exactly one copy of the handler if this ever runs
                // twice for the same status object; both apply and refresh events go to the same
                // handler.
                pl.status.onApplyFreeze -= OnFreezeApplied;
                pl.status.onApplyFreeze += OnFreezeApplied;
                pl.status.onRefreshFreeze -= OnFreezeApplied;
                pl.status.onRefreshFreeze += OnFreezeApplied;
                Probe.Append("[冰河] 已订阅 onGaveDamage + onApplyFreeze/onRefreshFreeze ✓");
            }
            catch { }
        }

        // 普攻/技能命中：按 3% / 5% 几率给目标施加结冰
        static void OnGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
        {
            try
            {
                if (!_isAncient && !_isFrozenSoul) return;
                var pl = ItemCopies.CurrentPlayer();
                if (pl == null) return;
                var victim = target != null ? target.character : null;
                if (victim == null || victim == pl || victim.health == null || victim.health.dead) return;
                if (gaveDamage.motionType != Damage.MotionType.Basic && gaveDamage.motionType != Damage.MotionType.Skill) return;
                if (gaveDamage.attackType == Damage.AttackType.Additional || gaveDamage.motionType == Damage.MotionType.Quintessence) return;
                if (UnityEngine.Random.value * 100d >= _freezeChance) return;
                pl.GiveStatus(victim, new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Freeze));
                if (_logApply < 20)
                {
                    _logApply++;
                    Probe.Append("[冰河] 普攻/技能命中 ⇒ 结冰（" + _freezeChance + "% 档）✓");
                }
            }
            catch { }
        }

        // 冰封的灵魂：玩家对敌人施加/刷新结冰 ⇒ 在其位置释放划破冰河
        static void OnFreezeApplied(Character attacker, Character target)
        {
            try
            {
                if (!_isFrozenSoul) return;
                var pl = ItemCopies.CurrentPlayer();
                if (pl == null || attacker != pl || target == null || target == pl) return;
                if (Time.time < _nextCastAt) return;
                _nextCastAt = Time.time + _castCooldown;
                CastIceRiver(pl, target);
            }
            catch { }
        }

        // 依次尝试：克隆 GlacierSlash 操作 → 伤害样本 → 捕获的分段 → 技能资产兜底
        static void CastIceRiver(Character pl, Character target)
        {
            try
            {
                // The target's position is taken once; the conversion to Vector2 drops z, and
                // every later stage uses this point.
                Vector2 pos = target.transform.position;
                if (CastOpsAt(_cutOps, "GlacierSlash（划破冰河）", pos, pl)) return;

                // Sample stage: each recorded damage sample is dealt to the frozen target alone.
                // After each hit, up to two segment effects are played, or the stored ice river
                // effect if no segment has one.
                if (_dmgTemplates.Count > 0)
                {
                    int hits = 0;
                    for (int i = 0; i < _dmgTemplates.Count; i++)
                    {
                        // Checked before every sample, so if the first sample kills the target the
                        // second is skipped and not counted in hits.
                        if (target == null || target.health == null || target.health.dead) continue;
                        var dmg = _dmgTemplates[i];
                        pl.Attack(target, ref dmg);
                        hits++;
                        int shown = 0;
                        for (int s = 0; s < _segments.Count && shown < 2; s++)
                        {
                            var seg = _segments[s];
                            if (seg.Effect == null) continue;
                            SpawnEffectAt(seg.Effect, pos);
                            shown++;
                        }
                        if (shown == 0) SpawnIceRiverEffect(pos);
                    }
                    if (_logCast < 20)
                    {
                        _logCast++;
                        Probe.Append("[冰河] 冰封 ⇒ 复刻划破冰河 " + _dmgTemplates.Count + " 段真实伤害（命中 " + hits + " 次，特效 " + _segments.Count + " 段候选）✓");
                    }
                    return;
                }

                // Segment stage: every usable segment hits each live non-player Character within
                // 2.2 units of the position. A Character found at 2.0 units is hit, one at 2.5 is
                // not.
                int segCount = _segments.Count;
                if (segCount > 0)
                {
                    int hits = 0;
                    for (int s = 0; s < segCount; s++)
                    {
                        var seg = _segments[s];
                        // A segment needs a positive Base and a HitInfo to deal damage; skipped
                        // ones also play no effect.
                        if (seg.Base <= 0 || seg.HitInfo == null) continue;
                        // The scene is searched again for each segment, so enemies killed by an
                        // earlier segment are filtered by the dead check.
                        var all = UnityEngine.Object.FindObjectsOfType(typeof(Character));
                        for (int j = 0; all != null && j < all.Length; j++)
                        {
                            var enemy = all[j] as Character;
                            if (enemy == null || enemy == pl || enemy.health == null || enemy.health.dead) continue;
                            if (Vector2.Distance(enemy.transform.position, pos) > 2.2f) continue;
                            // Damage is built from the player's stats with the segment's base and
                            // HitInfo, so it scales with the player as the recorded attack would.
                            var dmg = pl.stat.GetDamage(seg.Base, enemy.transform.position, (HitInfo)seg.HitInfo);
                            pl.Attack(enemy, ref dmg);
                            hits++;
                        }
                        if (seg.Effect != null) SpawnEffectAt(seg.Effect, pos);
                    }
                    if (_logCast < 20)
                    {
                        _logCast++;
                        Probe.Append("[冰河] 冰封 ⇒ 复刻划破冰河 " + segCount + " 段（命中 " + hits + " 次，base=" + _segments[0].Base + "）✓");
                    }
                    return;
                }

                // Last stage: asset lookup happens lazily here and only while the base or HitInfo
                // is still unknown.
                var weapon = pl.playerComponents.inventory.weapon.current;
                if (_iceRiverBase < 0 || _iceRiverHitInfo == null) FindIceRiverAssets(weapon);
                if (_iceRiverBase < 0 || _iceRiverHitInfo == null)
                {
                    if (_logCast < 5) { _logCast++; Probe.Append("[冰河] 冰封：找不到划破冰河的 AttackDamage/HitInfo ✗（自动释放不生效）"); }
                    return;
                }
                int count = 0;
                var chars = UnityEngine.Object.FindObjectsOfType(typeof(Character));
                for (int j = 0; chars != null && j < chars.Length; j++)
                {
                    var enemy = chars[j] as Character;
                    if (enemy == null || enemy == pl || enemy.health == null || enemy.health.dead) continue;
                    if (Vector2.Distance(enemy.transform.position, pos) > 2.2f) continue;
                    var dmg = pl.stat.GetDamage(_iceRiverBase, enemy.transform.position, (HitInfo)_iceRiverHitInfo);
                    pl.Attack(enemy, ref dmg);
                    count++;
                }
                SpawnIceRiverEffect(pos);
                if (_logCast < 20)
                {
                    _logCast++;
                    Probe.Append("[冰河] 冰封 ⇒ 在敌人位置释放划破冰河（命中 " + count + " 个，base=" + _iceRiverBase + "，未捕获分段）✓");
                }
            }
            catch (Exception e)
            {
                if (_logCast < 5) { _logCast++; Probe.Append("[冰河] 划破冰河释放失败 ✗ " + e.GetType().Name + "：" + e.Message); }
            }
        }

        // 在玩家身上找名含 GlacierSlash 的 Action，收集其 Attack / Sweep / SpawnEffect 操作
        static void CollectGlacierSlashOps(Character pl)
        {
            try
            {
                foreach (var action in pl.GetComponentsInChildren<Action>(true))
                {
                    if (action == null) continue;
                    if ((action.gameObject.name ?? "").IndexOf("GlacierSlash", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    Probe.Append("[冰河] 找到 GlacierSlash 动作：type=" + action.type + " active=" + action.gameObject.activeInHierarchy);
                    var motions = action.motions;
                    if (motions != null)
                    {
                        foreach (var motion in motions)
                        {
                            if (motion == null) continue;
                            foreach (var mb in motion.GetComponentsInChildren<MonoBehaviour>(true))
                            {
                                // Relies on _operationInfoType from Install; each
                                // OperationInfo-type component yields its operation through the
                                // operation property.
                                if (mb == null || !_operationInfoType.IsInstanceOfType(mb)) continue;
                                CharacterOperation op = null;
                                try { var p = mb.GetType().GetProperty("operation", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public); op = p != null ? p.GetValue(mb, null) as CharacterOperation : null; } catch { }
                                if (op == null) continue;
                                string tn = op.GetType().Name;
                                if (tn.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) >= 0
                                    || tn.IndexOf("Sweep", StringComparison.OrdinalIgnoreCase) >= 0
                                    || tn.IndexOf("SpawnEffect", StringComparison.OrdinalIgnoreCase) >= 0)
                                    _cutOps.Add(op);
                            }
                        }
                    }
                    string names = "";
                    foreach (var o in _cutOps) names += o.GetType().Name + ",";
                    _cutFailLogged = false;
                    Probe.Append("[冰河] GlacierSlash 已收集操作 " + _cutOps.Count + " 个：" + names);
                    return;
                }
                // Only the first miss is logged; a success or a player change resets the flag so a
                // later miss is reported again.
                if (!_cutFailLogged)
                {
                    _cutFailLogged = true;
                    Probe.Append("[冰河] 没找到 GlacierSlash 动作 ✗（每 2 秒重试，成功后会打「已收集」）");
                }
            }
            catch (Exception e) { Probe.Append("[冰河] CollectGlacierSlashOps 失败：" + e.GetType().Name); }
        }

        // 把操作所在对象克隆到指定位置并执行其中的 CharacterOperation，2 秒后销毁
        static bool CastOpsAt(List<Component> ops, string label, Vector2 pos, Character pl)
        {
            try
            {
                if (ops == null || ops.Count == 0 || pl == null) return false;
                int ran = 0;
                var weapon = pl.playerComponents != null && pl.playerComponents.inventory != null && pl.playerComponents.inventory.weapon != null
                    ? pl.playerComponents.inventory.weapon.current : null;
                // Looked up once per call and used to fill empty _attackDamage fields so copied
                // attacks have a damage source.
                var weaponDamage = weapon != null ? weapon.GetComponentInChildren<AttackDamage>(true) : null;
                foreach (var op in ops)
                {
                    if (op == null) continue;
                    var clone = UnityEngine.Object.Instantiate(op.gameObject, new Vector3(pos.x, pos.y, 0f), Quaternion.identity);
                    // Instantiate keeps the source's active state, so a copy of an inactive object
                    // must be activated before its operations can act.
                    clone.SetActive(true);
                    foreach (var mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        var cop = mb as CharacterOperation;
                        if (cop == null) continue;
                        try
                        {
                            var fld = AccessTools.Field(mb.GetType(), "_attackDamage");
                            // Only an existing, empty _attackDamage field is filled; operations
                            // with their own damage keep it.
                            if (fld != null && fld.GetValue(mb) == null && weaponDamage != null) fld.SetValue(mb, weaponDamage);
                        }
                        catch { }
                        // A throwing operation is skipped and not counted, so one failure does not
                        // stop the rest of the copy.
                        try { cop.Run(pl); ran++; } catch { }
                    }
                    UnityEngine.Object.Destroy(clone, 2f);
                }
                if (ran > 0)
                {
                    if (_logCast < 20) { _logCast++; Probe.Append("[冰河] " + label + " 在敌人位置临时释放 " + ran + " 个操作（2 秒后销毁）✓"); }
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                if (_logCast < 5) { _logCast++; Probe.Append("[冰河] " + label + " 释放失败：" + e.GetType().Name + " " + e.Message); }
                return false;
            }
        }

        /// <summary>
        /// Same copy-activate-run-destroy sequence as CastOpsAt, applied to _bladeOps. The weapon's
        /// AttackDamage is looked up again for every operation, and true is returned if any Run
        /// succeeded.
        /// </summary>
        static bool CastBladeAt(Vector2 pos, Character pl)
        {
            try
            {
                if (_bladeOps.Count == 0 || pl == null) return false;
                int ran = 0;
                foreach (var op in _bladeOps)
                {
                    if (op == null) continue;
                    var clone = UnityEngine.Object.Instantiate(op.gameObject, new Vector3(pos.x, pos.y, 0f), Quaternion.identity);
                    clone.SetActive(true);
                    var weapon = pl.playerComponents != null && pl.playerComponents.inventory != null && pl.playerComponents.inventory.weapon != null
                        ? pl.playerComponents.inventory.weapon.current : null;
                    var weaponDamage = weapon != null ? weapon.GetComponentInChildren<AttackDamage>(true) : null;
                    foreach (var mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        var cop = mb as CharacterOperation;
                        if (cop == null) continue;
                        try
                        {
                            var fld = AccessTools.Field(mb.GetType(), "_attackDamage");
                            if (fld != null && fld.GetValue(mb) == null && weaponDamage != null) fld.SetValue(mb, weaponDamage);
                        }
                        catch { }
                        try { cop.Run(pl); ran++; } catch { }
                    }
                    UnityEngine.Object.Destroy(clone, 2f);
                }
                if (ran > 0)
                {
                    if (_logCast < 20) { _logCast++; Probe.Append("[冰河] 冰河之刃 在敌人位置临时释放 " + ran + " 个操作（2 秒后销毁）✓"); }
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                if (_logCast < 5) { _logCast++; Probe.Append("[冰河] 冰河之刃 释放失败：" + e.GetType().Name + " " + e.Message); }
                return false;
            }
        }

        // 由缓存的 runner 预制体生成实例，移到指定位置后执行其 OperationInfos
        static bool CastRunnerAt(Vector2 pos, Character pl)
        {
            try
            {
                if (_runnerPrefab == null) return false;
                var runner = _runnerPrefab.Spawn();
                if (runner == null) return false;
                var infos = runner.operationInfos;
                if (infos == null) return false;
                infos.transform.SetPositionAndRotation(new Vector3(pos.x, pos.y, 0f), Quaternion.identity);
                var weapon = pl != null && pl.playerComponents != null && pl.playerComponents.inventory != null && pl.playerComponents.inventory.weapon != null
                    ? pl.playerComponents.inventory.weapon.current : null;
                var runnerDamage = runner.attackDamage;
                var weaponDamage = weapon != null ? weapon.GetComponentInChildren<AttackDamage>(true) : null;
                // The damage range is copied only when both the runner and the weapon have an
                // AttackDamage; otherwise the runner keeps its own values.
                if (runnerDamage != null && weaponDamage != null)
                {
                    runnerDamage.minAttackDamage = weaponDamage.minAttackDamage;
                    runnerDamage.maxAttackDamage = weaponDamage.maxAttackDamage;
                }
                infos.Run(pl);
                if (_logCast < 20) { _logCast++; Probe.Append("[冰河] 隐形子实体释放划破冰河 @" + pos + "（runner 已生成，结束自动回收）✓"); }
                return true;
            }
            catch (Exception e)
            {
                if (_logCast < 5) { _logCast++; Probe.Append("[冰河] 子实体释放失败：" + e.GetType().Name + " " + e.Message); }
                return false;
            }
        }

        // 反射调用特效的 Spawn(Vector2/Vector3, ...) 重载
        static void SpawnEffectAt(object effect, Vector2 pos)
        {
            try
            {
                if (effect == null) return;
                var pl = ItemCopies.CurrentPlayer();
                if (pl == null) return;
                foreach (var mi in effect.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
                {
                    if (mi.Name != "Spawn") continue;
                    var ps = mi.GetParameters();
                    if (ps.Length < 1) continue;
                    var first = ps[0].ParameterType;
                    if (first != typeof(Vector2) && first != typeof(Vector3)) continue;
                    var args = new object[ps.Length];
                    for (int i = 0; i < ps.Length; i++)
                    {
                        var pt = ps[i].ParameterType;
                        if (pt == typeof(Vector2)) args[i] = pos;
                        else if (pt == typeof(Vector3)) args[i] = new Vector3(pos.x, pos.y, 0f);
                        else if (pt == typeof(Character)) args[i] = pl;
                        else if (pt == typeof(float)) args[i] = 1f;
                        else if (pt == typeof(bool)) args[i] = false;
                        else if (pt == typeof(int)) args[i] = 0;
                        else args[i] = null;
                    }
                    try
                    {
                        // Reflection wraps errors from inside Spawn in an outer exception, which
                        // is why the log prefers the inner exception's type and message.
                        mi.Invoke(effect, args);
                        if (_logCast < 20) { _logCast++; Probe.Append("[冰河] 分段特效已播放 @" + pos + "（" + ps.Length + " 参，" + mi.Name + "）✓"); }
                        return;
                    }
                    catch (Exception e)
                    {
                        if (_logCast < 20)
                        {
                            _logCast++;
                            Probe.Append("[冰河] 特效 Spawn 失败：" + (e.InnerException != null ? e.InnerException.GetType().Name + " " + e.InnerException.Message : e.Message));
                        }
                    }
                }
            }
            catch { }
        }

        // 反射调用划破冰河特效的 Spawn(Vector2, Character, ...) 重载
        static void SpawnIceRiverEffect(Vector2 pos)
        {
            try
            {
                if (_iceRiverEffect == null)
                {
                    if (_logCast < 5) { _logCast++; Probe.Append("[冰河] 没有抓到划破冰河的特效资产（_effect 为空）"); }
                    return;
                }
                var pl = ItemCopies.CurrentPlayer();
                if (pl == null) return;
                foreach (var mi in _iceRiverEffect.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
                {
                    if (mi.Name != "Spawn") continue;
                    var ps = mi.GetParameters();
                    if (ps.Length < 2 || ps[0].ParameterType != typeof(Vector2) || ps[1].ParameterType != typeof(Character)) continue;
                    var args = new object[ps.Length];
                    args[0] = pos;
                    args[1] = pl;
                    for (int i = 2; i < ps.Length; i++)
                        args[i] = ps[i].ParameterType == typeof(float) ? (object)1f : ps[i].ParameterType == typeof(bool) ? (object)false : (object)0;
                    try
                    {
                        mi.Invoke(_iceRiverEffect, args);
                        if (_logCast < 20) { _logCast++; Probe.Append("[冰河] 划破冰河特效已播放 @" + pos + "（" + ps.Length + " 参重载）✓"); }
                        return;
                    }
                    catch { }
                }
                if (_logCast < 5) { _logCast++; Probe.Append("[冰河] 没找到可用的 EffectInfo.Spawn(Vector2, Character) 重载 ✗"); }
            }
            catch { }
        }

        // 技能子树里找划破冰河的伤害与 HitInfo；找不到再扫武器全部组件兜底
        static void FindIceRiverAssets(Weapon w)
        {
            try
            {
                foreach (var info in w.GetComponentsInChildren<SkillInfo>(true))
                {
                    if (info == null) continue;
                    string dn = ""; try { dn = info.displayName ?? ""; } catch { }
                    string k = info.key ?? "";
                    if (dn.IndexOf("冰天雪地", StringComparison.Ordinal) < 0
                        && k.IndexOf("IcedField", StringComparison.OrdinalIgnoreCase) < 0
                        && dn.IndexOf(IceRiverSkillName, StringComparison.Ordinal) < 0) continue;
                    CollectFrom(info, dn, k);
                    if (_iceRiverBase >= 0 && _iceRiverHitInfo != null) return;
                }
                int scanned = 0;
                foreach (var mb in w.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null) continue;
                    scanned++;
                    // Keeps the first HitInfo found; later components are still counted for the
                    // log but not searched.
                    if (_iceRiverHitInfo == null)
                    {
                        var hi = ExtractHitInfo(mb, 0, new HashSet<object>());
                        if (hi != null) _iceRiverHitInfo = hi;
                    }
                }
                if (_iceRiverBase < 0)
                {
                    var ad = w.GetComponentInChildren<AttackDamage>(true);
                    // Unlike the other finders this takes the amount without requiring it to be
                    // positive, so a zero amount still marks the base as found.
                    if (ad != null) _iceRiverBase = ad.amount;
                }
                if (_logCast < 5)
                {
                    _logCast++;
                    Probe.Append("[冰河] 划破冰河 兜底扫描：武器组件 " + scanned + " 个，base=" + _iceRiverBase + " hitInfo=" + (_iceRiverHitInfo != null ? "ok" : "null") + "（技能子树没找到）");
                }
            }
            catch (Exception e)
            {
                if (_logCast < 5) { _logCast++; Probe.Append("[冰河] FindIceRiverAssets 失败 ✗ " + e.GetType().Name); }
            }
        }

        /// <summary>
        /// Resolved by name in Install; every OperationInfo scan depends on it.
        /// </summary>
        static Type _operationInfoType;

        // ---- 捕获窗口：玩家使用冰系技能后开启，窗口内抓取伤害 / HitInfo ----
        static float _captureUntil;
        /// <summary>
        /// Shared log cap for CaptureAssets and OnStartAction, so messages from one use up the
        /// budget of the other.
        /// </summary>
        static int _captureLogs;

        static void CaptureAssets()
        {
            // Runs only while the capture window is open, because walking the whole player
            // hierarchy on every throttled tick is otherwise wasted. Once both a base amount and
            // a HitInfo are known, the scan is skipped while the window stays open for recording.
            if (Time.time > _captureUntil || (_iceRiverBase >= 0 && _iceRiverHitInfo != null)) return;
            try
            {
                // Uses the player Tick cached moments earlier in the same pass.
                var pl = _player;
                if (pl == null) return;
                int cand = 0;
                foreach (var comp in pl.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (comp == null) continue;
                    string dn = "";
                    try { dn = comp.gameObject.name ?? ""; } catch { }
                    // Only components on GameObjects whose names contain one of these fragments
                    // are considered; the first positive AttackDamage and the first HitInfo found
                    // are kept.
                    if (dn.IndexOf("Ice", StringComparison.OrdinalIgnoreCase) < 0
                        && dn.IndexOf("Frost", StringComparison.OrdinalIgnoreCase) < 0
                        && dn.IndexOf("River", StringComparison.OrdinalIgnoreCase) < 0
                        && dn.IndexOf("Berg", StringComparison.OrdinalIgnoreCase) < 0
                        && dn.IndexOf("冰", StringComparison.Ordinal) < 0) continue;
                    cand++;
                    if (_iceRiverBase < 0)
                    {
                        var ad = comp as AttackDamage;
                        if (ad != null && ad.amount > 0) _iceRiverBase = ad.amount;
                    }
                    if (_iceRiverHitInfo == null)
                    {
                        var hi = ExtractHitInfo(comp, 0, new HashSet<object>());
                        if (hi != null) _iceRiverHitInfo = hi;
                    }
                }
                if (_captureLogs < 20)
                {
                    _captureLogs++;
                    Probe.Append("[冰河] 抓取：候选 " + cand + " 个，base=" + _iceRiverBase + "，hitInfo=" + (_iceRiverHitInfo != null ? "ok" : "null") + "（path 含 Ice/Frost/冰）");
                }
                // Once both a base amount and a HitInfo are known, later ticks skip this scan, and
                // the window keeps running so segments and damage samples are still recorded.
            }
            catch { }
        }

        // 玩家使用冰系技能时开启 3 秒捕获窗口
        static void OnStartAction(Action action)
        {
            try
            {
                if (action == null) return;
                // The SkillInfo is looked up above the action; an action with no SkillInfo gives
                // empty name and key and never opens the window.
                var info = action.GetComponentInParent<SkillInfo>();
                string dn = info != null ? (SafeDisplayName(info) ?? "") : "";
                string k = info != null ? (info.key ?? "") : "";
                bool icyEtc = dn.IndexOf(IceRiverSkillName, StringComparison.Ordinal) >= 0
                    || dn.IndexOf("冰山", StringComparison.Ordinal) >= 0
                    || k.IndexOf("Iceberg", StringComparison.OrdinalIgnoreCase) >= 0
                    || k.IndexOf("Ice", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!icyEtc) return;
                _captureUntil = Time.time + 3f;
                _segments.Clear();                 // 抓取窗口开启 ⇒ 清空历史，只捕获本次实际演出的段

                if (_captureLogs < 10)
                {
                    _captureLogs++;
                    Probe.Append("[冰河] 玩家使用技能 '" + dn + "'/'" + k + "' ⇒ 开始抓取该技能的伤害资产（2 秒）");
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns an empty string when the displayName getter throws.
        /// </summary>
        static string SafeDisplayName(SkillInfo info)
        {
            try { return info.displayName; }
            catch { return ""; }
        }

        // 捕获窗口里，把玩家下新出现的组件类型打印出来（精确到类名）
        static readonly HashSet<string> _loggedTypes = new HashSet<string>();
        static void DumpCaptureWindow()
        {
            try
            {
                if (Time.time > _captureUntil) return;
                var pl = _player;                       // Tick 刚缓存过
                if (pl == null) return;
                var comps = pl.GetComponentsInChildren<MonoBehaviour>(true);
                for (int ci = 0; ci < comps.Length; ci++)
                {
                    var c = comps[ci]; if (c == null) continue;
                    var t = c.GetType();
                    string key = t.Name;
                    if (_loggedTypes.Add(key))
                    {
                        // The 81st new type is added to the set but not logged, and from then on
                        // every new type makes the dump return without logging.
                        if (_loggedTypes.Count > 80) return;
                        string dn = "";
                        try { dn = c.gameObject.name ?? ""; } catch { }
                        Probe.Append("[冰河] 窗口组件: " + key + " @" + dn);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the amount property of the object in the component's _attackDamage field by
        /// reflection. Returns true only for a positive amount; an amount of 0 leaves the out value
        /// 0 and returns false, as does any missing field, property or exception.
        /// </summary>
        static bool TryAttackDamageAmount(object comp, out double amount)
        {
            amount = 0;
            try
            {
                if (comp == null) return false;
                var fld = AccessTools.Field(comp.GetType(), "_attackDamage");
                object ad = fld != null ? fld.GetValue(comp) : null;
                if (ad == null) return false;
                var pi = ad.GetType().GetProperty("amount", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                if (pi == null) return false;
                amount = Convert.ToDouble(pi.GetValue(ad, null));
                return amount > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Log cap for recorded damage samples, at most 10 lines.
        /// </summary>
        static int _tplLogs;

        // Health.TakeDamage 前缀：捕获窗口内记录玩家对敌人造成的伤害样本（去重，最多 2 个）
        static void BeforeHealthTakeDamage(Health __instance, ref Damage damage)
        {
            try
            {
                if (Time.time > _captureUntil) return;
                var pl = ItemCopies.CurrentPlayer(); if (pl == null) return;
                // The health's owner is found by walking up to the nearest Character; health with
                // no Character above it is ignored.
                var target = __instance != null ? __instance.GetComponentInParent<Character>() : null;
                if (target == null || target == pl) return;
                if (damage.attacker.character != pl) return;
                if (damage.attackType == Damage.AttackType.Additional || damage.motionType == Damage.MotionType.Quintessence) return;
                double amount = damage.amount; if (amount <= 0) return;
                // The duplicate test runs before the cap test; both simply return, so the original
                // damage always proceeds.
                for (int i = 0; i < _dmgTemplates.Count; i++) if (Math.Abs(_dmgTemplates[i].amount - amount) < 0.01) return;
                if (_dmgTemplates.Count >= 2) return;
                _dmgTemplates.Add(damage);
                if (_tplLogs < 10)
                {
                    _tplLogs++;
                    Probe.Append("[冰河] 捕获伤害样本 #" + _dmgTemplates.Count + "：amount=" + amount + " motion=" + damage.motionType + " attack=" + damage.attackType + " key=" + damage.key);
                }
            }
            catch { }
        }

        // ---- 资产搜寻：冰硬编码伤害/特效 ----
        // 反射提取任意对象里的 HitInfo（取到的第一个即可）
        static HitInfo ExtractHitInfo(object obj, int depth, HashSet<object> seen)
        {
            if (obj == null || depth > 3) return null;
            var h = obj as HitInfo; if (h != null) return h;
            if (obj is string || obj.GetType().IsPrimitive) return null;
            if (!seen.Add(obj)) return null;
            var t = obj.GetType();
            try
            {
                foreach (var pi in t.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
                {
                    if (pi.GetIndexParameters().Length != 0) continue;
                    if (pi.PropertyType != typeof(HitInfo)) continue;
                    // A throwing getter is skipped and the search moves on to the next property.
                    try { var v = pi.GetValue(obj, null) as HitInfo; if (v != null) return v; } catch { }
                }
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
                {
                    object v = null; try { v = f.GetValue(obj); } catch { continue; }
                    if (v == null) continue;
                    if (v is HitInfo hv) return hv;
                    if (v is string || v.GetType().IsPrimitive || v is UnityEngine.Object) continue;
                    var r = ExtractHitInfo(v, depth + 1, seen);
                    if (r != null) return r;
                }
            }
            catch { }
            return null;
        }

        // 反射提取 object 内的 EffectInfo，匹配类型名
        static object ExtractEffect(object obj, int depth, HashSet<object> seen)
        {
            if (obj == null || depth > 3) return null;
            if (obj.GetType().Name.IndexOf("EffectInfo", StringComparison.Ordinal) >= 0) return obj;
            if (obj is string || obj.GetType().IsPrimitive) return null;
            if (!seen.Add(obj)) return null;
            try
            {
                foreach (var f in obj.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
                {
                    object v = null; try { v = f.GetValue(obj); } catch { continue; }
                    if (v == null) continue;
                    if (v.GetType().Name.IndexOf("EffectInfo", StringComparison.Ordinal) >= 0) return v;
                    if (v is string || v.GetType().IsPrimitive || v is UnityEngine.Object) continue;
                    var r = ExtractEffect(v, depth + 1, seen);
                    if (r != null) return r;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Second pass used by CollectFrom. It gathers the skill and each motion of its action,
        /// finds OperationInfo components beneath them and searches each operation's subtree. Only
        /// the base or HitInfo that is still missing gets filled, and n counts the values filled
        /// for the log.
        /// </summary>
        static void CollectFromOperationInfos(SkillInfo info, string dn, string k)
        {
            int opCount = 0, n = 0;
            var parents = new List<Component>();
            try
            {
                parents.Add(info);
                var action = info.action;
                if (action != null && action.motions != null)
                    foreach (var m in action.motions) if (m != null) parents.Add(m);
            }
            catch { }
            foreach (var parent in parents)
            {
                // Motions placed under the skill are searched again from each motion, so
                // components may be visited twice; the first value found is kept either way.
                foreach (var comp in parent.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (comp == null) continue;
                    if (!_operationInfoType.IsInstanceOfType(comp)) continue;
                    opCount++;
                    CharacterOperation op = null;
                    try { var p = comp.GetType().GetProperty("operation", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public); op = p != null ? p.GetValue(comp, null) as CharacterOperation : null; } catch { }
                    if (op == null) continue;
                    foreach (var mb2 in op.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        if (mb2 == null) continue;
                        if (_iceRiverBase < 0)
                        {
                            var ad = mb2 as AttackDamage;
                            if (ad != null && ad.amount > 0) { _iceRiverBase = ad.amount; n++; }
                        }
                        if (_iceRiverHitInfo == null)
                        {
                            var hi = ExtractHitInfo(mb2, 0, new HashSet<object>());
                            if (hi != null) { _iceRiverHitInfo = hi; n++; }
                        }
                    }
                }
            }
            if (_logCast < 10) { _logCast++; Probe.Append("[冰河] 操作 prefab 扫描：'" + dn + "'/'" + k + "' OperationInfo " + opCount + " 个，命中 " + n + "，base=" + _iceRiverBase + "，hitInfo=" + (_iceRiverHitInfo != null ? "ok" : "null")); }
        }

        /// <summary>
        /// Collects the skill itself plus every component under each motion of its action. In order
        /// it fills a missing base (directly from an AttackDamage, or through an _attackDamage
        /// field), a missing HitInfo, and a missing effect from an _effect field. It then runs
        /// CollectFromOperationInfos, which can only fill what is still missing.
        /// </summary>
        static void CollectFrom(SkillInfo info, string dn, string k)
        {
            int compsSeen = 0;
            var searchList = new List<MonoBehaviour>();
            searchList.Add(info);
            try
            {
                var action = info.action;
                if (action != null && action.motions != null)
                    foreach (var m in action.motions)
                    {
                        if (m == null) continue;
                        foreach (var mb in m.GetComponentsInChildren<MonoBehaviour>(true))
                            if (mb != null) searchList.Add(mb);
                    }
            }
            catch { }
            foreach (var comp in searchList)
            {
                if (comp == null) continue;
                compsSeen++;
                if (_iceRiverBase < 0)
                {
                    var ad = comp as AttackDamage;
                    if (ad != null && ad.amount > 0) _iceRiverBase = ad.amount;
                    else
                    {
                        double damageAmount;
                        if (TryAttackDamageAmount(comp, out damageAmount)) _iceRiverBase = damageAmount;
                    }
                }
                if (_iceRiverHitInfo == null)
                {
                    var hi = ExtractHitInfo(comp, 0, new HashSet<object>());
                    if (hi != null) _iceRiverHitInfo = hi;
                }
                if (_iceRiverEffect == null)
                {
                    // Only the _effect field is checked here, with the value accepted by type
                    // name; the first match is kept for SpawnIceRiverEffect.
                    var fei = AccessTools.Field(comp.GetType(), "_effect");
                    object v = fei != null ? fei.GetValue(comp) : null;
                    if (v != null && v.GetType().Name.IndexOf("EffectInfo", StringComparison.Ordinal) >= 0)
                        _iceRiverEffect = v;
                }
            }
            CollectFromOperationInfos(info, dn, k);
            if (_logCast < 5) { _logCast++; Probe.Append("[冰河] 划破冰河技能：'" + dn + "'/'" + k + "' 子树组件 " + compsSeen + " 个，base=" + _iceRiverBase + "，hitInfo=" + (_iceRiverHitInfo != null ? "ok" : "null")); }
        }

        /// <summary>
        /// Logs whether the two status-operation types can be resolved by full name, for startup
        /// diagnostics.
        /// </summary>
        internal static void SelfCheck()
        {
            Probe.Append("self-check glacial: ApplyStatus=" + (AccessTools.TypeByName("Characters.Operations.ApplyStatus") != null)
                + " ApplyStatusFromEssenceOwner=" + (AccessTools.TypeByName("Characters.Operations.ApplyStatusFromEssenceOwner") != null));
        }
    }
}
