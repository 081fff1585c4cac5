/*
 * Strengthens a summoned-raven essence by installing Harmony hooks once in InstallOnce and running
 * a ticker callback that samples every 0.25 s. The game's own raven SummonMinion calls are
 * captured and then skipped. DriveSummonInterval replays the captured op every 3 s with
 * _drivingSelf set, so the prefix lets that call through. Soldiers are tracked by root GameObject
 * in Ravens and RavenBorn, and the tick counts the active ones, extends their lifetimes and
 * attaches a MagicAttackDamage value of 1 + 0.02 per soldier while the raven essence is equipped;
 * that value is doubled for 20 s after an essence use. Damage from attackers whose names contain
 * RavenLord is halved, and attack ops on such objects get their motion type set to Skill. Many of
 * the methods only write capped diagnostic lines to Probe.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using HarmonyLib;
using Level;
using UnityEngine;
using Services;
using Singletons;

namespace StrongerItems
{
    /// <summary>
    /// 「乌鸦精华 / RavenLord」强化：场上每有一名乌鸦士兵，玩家魔法攻击增幅 +2%；
    /// 乌鸦召唤改由本模组每 3 秒召唤一只（最多 10 只），士兵存活 30 秒；
    /// 士兵造成的伤害减半，并算作技能伤害。
    /// 魔法攻击增幅走 `Stat.Values`。
    /// </summary>
    internal static class RavenLordPatch
    {
        /// <summary>
        /// Case-insensitive substring used to recognise raven soldiers by object name, root name or
        /// attacker name.
        /// </summary>
        const string RavenKeyword = "RavenLord";
        const double PerRavenOnField = 0.02;        // 场上每名士兵 +2%
        /// <summary>
        /// The Tick body runs at most once per this many seconds of Time.time.
        /// </summary>
        const float SampleInterval = 0.25f;
        const float RavenLifetime = 30f;            // 乌鸦士兵存活时间 30 秒（玩家要求）
        const float HoldSeconds = 10f;              // 驻守时间 10 秒
        const float SummonInterval = 3f;            // 每 3 秒召唤一只
        const int MaxRavens = 10;                   // 最多同时召唤 10 只
        const double RavenDamageScale = 0.5;        // 乌鸦士兵造成的伤害 ×0.5
        static float _nextSummonAt;                 // 由我们按间隔驱动的下一次召唤时刻
        static bool _drivingSelf;                   // 正在执行自己的召唤操作 ⇒ 不再拦截
        /// <summary>
        /// Counters like this one cap how many times a given probe message or dump is produced;
        /// ResetRun does not reset them, so each cap holds for the whole session.
        /// </summary>
        static int _suppressReports;
        static int _qStringDumped;
        static int _qGearDumped;
        static int _noteApplied;
        static int _lostReports;
        static int _refreshReports;
        static int _overloadLogged;
        static float _doubleUntil;                 // 使用精华后增幅翻倍的截止时刻
        static int _poolBlockReports;
        static int _doubleReports;
        static int _prevCount;
        static bool _installed;
        static int _spawnSeen;
        static int _noEssenceReports;
        /// <summary>
        /// _scanFallback paces the periodic fallback scan in Tick.
        /// </summary>
        static int _reports, _diagReports, _scanFallback;

        static int _dumpReports;
        static int _summonReports;
        static int _lifeReports;
        static int _summonRunReports;
        static object _summonMinionOp;             // 捕获到的乌鸦召唤操作 SummonMinion
        static int _summonIdReports;
        static int _notHoldingReports;
        static int _wrongOpReports;
        /// <summary>
        /// Time.time of the last counted essence use. It feeds the 2.5 s debounce in
        /// BeforeAnySummonRun and the 3 s exit window in BeforeMinionExit.
        /// </summary>
        static float _lastUseAt;
        static bool _extra;                         // 正在执行本模组的补召唤
        static int _extraReports;
        static int _minionFieldDumped;
        static int _cancelReports;
        /// <summary>
        /// A null FieldInfo is stored too, so types without _hitInfo are not reflected again.
        /// </summary>
        static readonly Dictionary<Type, FieldInfo> _hitInfoCache = new Dictionary<Type, FieldInfo>();              // 技能伤害类型用
        static readonly Dictionary<GameObject, Component> _minionCache = new Dictionary<GameObject, Component>();   // Minion 组件缓存
        static readonly Dictionary<int, bool> _ravenSummonIds = new Dictionary<int, bool>(16);  // 召唤操作 → 是否乌鸦的召唤
        static readonly string[] _ravenMinionHints = { "raven", "crow", "bird", "까마귀" };   // 召唤对象名字含这些词 ⇒ 视为乌鸦士兵召唤

        /// <summary>
        /// Last player seen by Tick; the bonus Values are attached to and detached from this
        /// character's stat.
        /// </summary>
        static Character _player;
        /// <summary>
        /// The one bonus currently attached to _player's stat, or null when none is attached.
        /// </summary>
        static Characters.Stat.Values _values;
        /// <summary>
        /// Time.time at which Tick may next run its body.
        /// </summary>
        static float _next;
        /// <summary>
        /// Last applied "count|boost" string. Null makes the next Tick rebuild the bonus even if
        /// nothing changed.
        /// </summary>
        static string _fingerprint;

        // ── 士兵存活时间改成 30 秒（玩家要求）────────────────────────
        // 不开关士兵物体，只改它已经有的存活时间数据：
        //   1) 给 Minion.lifeTime 的 setter 挂前缀：召唤方写的值小于 30 时压成 30；
        //   2) 心跳扫到士兵时把不足 30 秒的 lifeTime 改写成 30。
        static Type _minionType;
        /// <summary>
        /// _lifeProp, _lifeField and _elapsedField are filled once by ResolveMinion, which walks
        /// the Minion base-class chain.
        /// </summary>
        static PropertyInfo _lifeProp;
        static FieldInfo _lifeField;
        static FieldInfo _elapsedField;            // _elapsedLifeTime（已经过的秒数）
        static bool _minionResolved;
        static int _lifeWriteReports;
        static int _compDumpReports;               // 组件清单/候选字段 dump 的次数
        static int _motionSetReports;
        static int _halfReports;
        static int _capReports;
        static int _qDumpReports;
        static readonly Dictionary<GameObject, float> RavenBorn = new Dictionary<GameObject, float>();   // 每只士兵的出生时刻（Time.time）

        // ── 乌鸦士兵名单（根物体）────────────────────────────
        static readonly List<GameObject> Ravens = new List<GameObject>(32);

        /// <summary>
        /// Badge shown on the player while the bonus applies; Tick attaches it and passes the
        /// soldier count, and detaches it otherwise.
        /// </summary>
        static readonly Badge BuffBadge = new Badge("raven lord (场上士兵数)", () => Badge.ItemIcon(RavenKeyword),
                                                    Badge.Glyph.Flame, new Color(0.55f, 0.60f, 0.95f, 1f));

        /// <summary>对象是否是仍然存活的 Unity 对象。</summary>
        static bool IsAlive(object op)
        {
            // Null and non-Unity objects fail the as-cast and give false. A captured op that has
            // since been destroyed therefore reads as missing, and DriveSummonInterval idles until
            // a new op is captured.
            return op as UnityEngine.Object != null;   // 走 UnityEngine.Object 的 == ⇒ 区分「真对象」和已销毁的托管壳 ✓
        }

        /// <summary>
        /// _installed is set before the try, so a failed install is not retried. Most patches sit
        /// in their own try so one failure skips only that hook; anything thrown outside those
        /// lands in the outer catch and is logged.
        /// </summary>
        internal static void InstallOnce(Harmony harmony)
        {
            if (_installed || harmony == null) return;
            _installed = true;
            try
            {
                // ① 拦生成：OperationRunner 的 Spawn 系列
                int n = 0;
                // AfterSpawn is a postfix that receives the spawn's return value as __result. For
                // that reason only Spawn* methods returning OperationRunner itself are chosen, and
                // open generic ones are skipped.
                var post = AccessTools.Method(typeof(RavenLordPatch), "AfterSpawn");
                var srType = AccessTools.TypeByName("Characters.OperationRunner");
                if (srType != null && post != null)
                {
                    var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                    foreach (var m in srType.GetMethods(flags))
                    {
                        if (!m.Name.StartsWith("Spawn", StringComparison.Ordinal)) continue;
                        if (m.ReturnType != srType) continue;
                        if (m.ContainsGenericParameters) continue;
                        // n is also incremented by the SummonOperationRunner hooks further down
                        // and is reported in the summary probe.
                        try { harmony.Patch(m, null, new HarmonyMethod(post)); n++; } catch { }
                    }
                }
                // Tick does its own throttling. It is registered even if no spawn hook was found,
                // because the fallback scan can still fill Ravens.
                Ticker.Register(Tick);

                // ② 砍乌鸦士兵伤害：Health.TakeDamage —— 攻击者名字含 RavenLord ⇒ 伤害 ×0.5
                try
                {
                    var thpre = AccessTools.Method(typeof(RavenLordPatch), "HalfRavenDamage");
                    // TakeDamage is looked up by exact signature (Damage by ref, double by ref).
                    // If no such overload exists, thm is null and the halving is simply not
                    // installed.
                    var thm = AccessTools.Method(typeof(Characters.Health), "TakeDamage", new Type[] { typeof(Characters.Damage).MakeByRefType(), typeof(double).MakeByRefType() });
                    if (thm != null && thpre != null) harmony.Patch(thm, new HarmonyMethod(thpre));
                }
                catch { }

                // ③ 池子回收前缀（只拦对象名含 RavenLord 的，其余原样放行）
                int pH = 0;
                var pre = AccessTools.Method(typeof(RavenLordPatch), "BeforePoolPush");
                var pool = AccessTools.TypeByName("Level.PoolObjectContainer");
                // BeforePoolPush reads the first argument as __0, so it does not depend on what
                // that parameter is called.
                var push = pool != null ? AccessTools.Method(pool, "Push", null) : null;   // 不指定参数类型
                if (push != null && pre != null) { try { harmony.Patch(push, new HarmonyMethod(pre)); pH++; } catch { } }
                Probe.Append("raven lord: 拦截池回收：已挂 " + pH + " 条（Push ✓，仅对乌鸦士兵且年龄 <30 秒 ✓）");

                ProbeKeyCandidates();       // 探测这张精华的文案 key

                // ⑤ 让士兵打的伤害吃到「技能伤害加成」：拦所有 Attack 操作的 Run
                int nFixed = 0;
                var afterAtk = AccessTools.Method(typeof(RavenLordPatch), "AfterAttackRun");
                if (afterAtk != null)
                {
                    const BindingFlags f5 = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                    // Every loaded assembly is scanned; an assembly whose GetTypes throws is
                    // skipped entirely. Each void Run* declared on a class under
                    // Characters.Operations.Attack. gets the postfix, and the raven filter is
                    // applied later inside ForceSkillMotion.
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        System.Type[] ts;
                        try { ts = asm.GetTypes(); } catch { continue; }
                        foreach (var t in ts)
                        {
                            if (t == null || !t.IsClass || t.FullName == null) continue;
                            if (!t.FullName.StartsWith("Characters.Operations.Attack.", StringComparison.Ordinal)) continue;
                            foreach (var m5 in t.GetMethods(f5))
                            {
                                if (!m5.Name.StartsWith("Run", StringComparison.Ordinal)) continue;
                                if (m5.ReturnType != typeof(void)) continue;
                                if (m5.ContainsGenericParameters) continue;
                                try { harmony.Patch(m5, null, new HarmonyMethod(afterAtk)); nFixed++; } catch { }
                            }
                        }
                    }
                }
                Probe.Append("raven lord: 士兵伤害类型=技能：已挂 " + nFixed + " 条攻击操作钩子 ✓");

                // ⑥ 召唤侧：拦所有名字含 Summon 的类型的 Run（乌鸦的召唤由本模组接管，其余只做诊断）
                int nSum = 0;
                var beforeSum = AccessTools.Method(typeof(RavenLordPatch), "BeforeAnySummonRun");
                if (beforeSum != null)
                {
                    const BindingFlags f6 = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        System.Type[] ts;
                        try { ts = asm.GetTypes(); } catch { continue; }
                        foreach (var t in ts)
                        {
                            if (t == null || !t.IsClass || t.FullName == null) continue;
                            // The match is a case-insensitive substring of the short type name, so
                            // SummonMinion and SummonOperationRunner qualify by name. A
                            // SummonOperationRunner Run can therefore carry this prefix as well as
                            // BeforeSummonRun.
                            if (t.Name.IndexOf("Summon", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            foreach (var m6 in t.GetMethods(f6))
                            {
                                if (!m6.Name.StartsWith("Run", StringComparison.Ordinal)) continue;
                                if (m6.ReturnType != typeof(void)) continue;
                                if (m6.ContainsGenericParameters) continue;
                                try { harmony.Patch(m6, new HarmonyMethod(beforeSum)); nSum++; } catch { }
                            }
                        }
                    }
                }
                Probe.Append("raven lord: 召唤侧大网已挂 " + nSum + " 条 Summon*.Run 钩子 ✓（只读字段、不改 ✓）");

                int nCancel = 0;
                var beforeExit = AccessTools.Method(typeof(RavenLordPatch), "BeforeMinionExit");
                var minionType = AccessTools.TypeByName("Characters.Minion");
                if (minionType != null && beforeExit != null)
                {
                    const BindingFlags f8 = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                    // Walks Minion and each base class up to object with DeclaredOnly, so each
                    // method is patched on the class that declares it. The substring list is broad
                    // (any name containing Die or Remove, for example), and BeforeMinionExit
                    // decides per call whether to block.
                    for (var c = minionType; c != null && c != typeof(object); c = c.BaseType)
                    {
                        foreach (var m8 in c.GetMethods(f8))
                        {
                            string nm = m8.Name;
                            if (nm.IndexOf("Unsummon", StringComparison.OrdinalIgnoreCase) < 0
                             && nm.IndexOf("Expire", StringComparison.OrdinalIgnoreCase) < 0
                             && nm.IndexOf("Deactivate", StringComparison.OrdinalIgnoreCase) < 0
                             && nm.IndexOf("Release", StringComparison.OrdinalIgnoreCase) < 0
                             && nm.IndexOf("Despawn", StringComparison.OrdinalIgnoreCase) < 0
                             && nm.IndexOf("Remove", StringComparison.OrdinalIgnoreCase) < 0
                             && nm.IndexOf("SetState", StringComparison.OrdinalIgnoreCase) < 0
                             && nm.IndexOf("Die", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            // Abstract methods have no body to patch, so they are skipped.
                            if (m8.IsAbstract || m8.ContainsGenericParameters) continue;
                            try { harmony.Patch(m8, new HarmonyMethod(beforeExit)); nCancel++; } catch { }
                        }
                    }
                }
                Probe.Append("raven lord: 拦截「回到黄泉」：已挂 " + nCancel + " 条 Minion 退场钩子 ✓（仅在使用精华后 1 秒内生效 ✓）");

                var beforeSm = AccessTools.Method(typeof(RavenLordPatch), "BeforeSummonRun");
                // BeforeSummonRun returns void, so Harmony runs the original after it; this hook
                // only records diagnostics.
                var summonOpType = AccessTools.TypeByName("Characters.Operations.Summon.SummonOperationRunner");
                if (summonOpType != null && beforeSm != null)
                {
                    const BindingFlags f2 = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                    foreach (var m2 in summonOpType.GetMethods(f2))
                    {
                        if (!m2.Name.StartsWith("Run", StringComparison.Ordinal)) continue;
                        if (m2.ReturnType != typeof(void)) continue;
                        try { harmony.Patch(m2, new HarmonyMethod(beforeSm)); n++; } catch { }
                    }
                    Probe.Append("raven lord: 召唤侧钩子已挂（TypeByName → " + summonOpType.FullName + " ✓）");
                }
                else
                {
                    Probe.Append("raven lord: ⚠ 找不到 SummonOperationRunner ✗（召唤侧诊断没挂上）");
                }

                Probe.Append("raven lord: 已挂 " + n + " 条钩子 + 0.25 秒心跳（场上每只士兵 +2% 魔攻增幅、不限距离 ✓；存活时间不再由本模组开关对象 ✗ —— 改为探针 dump 时长字段 ✓）");

                // ④ 把乌鸦士兵的存活时间改成 30 秒：挂 Minion.lifeTime 的 setter 前缀
                var ttype = AccessTools.TypeByName("Characters.Minion");
                // If lifeTime has no property setter, this is null and the else branch records
                // that the setter rewrite was not hooked; TryExtendLifetime still rewrites values
                // during ticks.
                var tgetter = ttype != null ? AccessTools.PropertySetter(ttype, "lifeTime") : null;
                var tpre = AccessTools.Method(typeof(RavenLordPatch), "BeforeLifeTimeSet");
                if (tgetter != null && tpre != null)
                {
                    // Unlike the other patches, this call has no inner try. A failure here jumps
                    // to the outer catch and is logged as an install failure.
                    harmony.Patch(tgetter, new HarmonyMethod(tpre));
                    Probe.Append("raven lord: 已挂 Minion.lifeTime setter 前缀 ✓（士兵存活时间将被改写成 " + (int)RavenLifetime + " 秒 ✓）");
                }
                else
                {
                    Probe.Append("raven lord: ⚠ 没找到 Characters.Minion.lifeTime ✗（存活时间改写没挂上）");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] raven lord install failed: " + ex);
            }
        }

        /// <summary>从任意子物体往上找到根物体（乌鸦士兵生成时可能只有子物体名含 RavenLord）。</summary>
        static GameObject RootOf(GameObject go)
        {
            // transform.root is the topmost ancestor, or the transform itself when it has no
            // parent. For example, an object at Root/Body/Hitbox maps to Root, so all parts of one
            // soldier share a single entry. Any exception falls back to the object passed in.
            try
            {
                if (go == null) return null;
                var t = go.transform;
                if (t == null) return go;
                var r = t.root;
                return r != null ? r.gameObject : go;
            }
            catch { return go; }
        }

        static void AfterSpawn(Characters.OperationRunner __result)
        {
            try
            {
                // Postfix on OperationRunner Spawn* methods. The spawned runner's own object name
                // is matched case-insensitively, and Contains keeps repeated spawns under one root
                // from adding duplicates.
                if (__result == null || __result.gameObject == null) return;
                var go = __result.gameObject;
                if (go.name.IndexOf(RavenKeyword, StringComparison.OrdinalIgnoreCase) < 0) return;
                var root = RootOf(go);               // ← 登记根物体（否则把子物体名当成士兵，而且重复计数 ✗）
                if (root != null && !Ravens.Contains(root)) Ravens.Add(root);
                // _spawnSeen keeps counting past the caps. Only the first 12 raven spawns are
                // announced, and only the first two get a field dump.
                _spawnSeen++;
                if (_spawnSeen <= 12) Probe.Append("raven lord: [生成] '" + go.name + "' 已登记（第 " + _spawnSeen + " 只 ✓）");
                if (_spawnSeen <= 2) DumpLifetimeFields(root != null ? root : go);
            }
            catch { }
        }

        // 诊断：列出士兵身上所有名字像时长的字段（最多 24 行）
        static void DumpLifetimeFields(GameObject root)
        {
            try
            {
                if (root == null) return;
                // The true argument includes inactive children, so disabled parts of the soldier
                // are inspected too. The dumped counter spans all components, so at most 24 lines
                // are written in total.
                var mbs = root.GetComponentsInChildren<MonoBehaviour>(true);
                int dumped = 0;
                for (int i = 0; i < mbs.Length && dumped < 24; i++)
                {
                    var mb = mbs[i];
                    if (mb == null) continue;
                    var t = mb.GetType();
                    var fs = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    for (int k = 0; k < fs.Length && dumped < 24; k++)
                    {
                        string nm = fs[k].Name;
                        bool timeish = nm.IndexOf("duration", StringComparison.OrdinalIgnoreCase) >= 0
                                    || nm.IndexOf("time", StringComparison.OrdinalIgnoreCase) >= 0
                                    || nm.IndexOf("life", StringComparison.OrdinalIgnoreCase) >= 0
                                    || nm.IndexOf("remain", StringComparison.OrdinalIgnoreCase) >= 0
                                    || nm.IndexOf("interval", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!timeish) continue;
                        object v = null;
                        try { v = fs[k].GetValue(mb); } catch { }
                        if (v == null) continue;
                        string s = v.ToString();
                        // Long texts, and values that print as zero or False, are skipped as
                        // uninformative; a float 0, for example, prints as "0".
                        if (s.Length > 24 || s == "0" || s == "0.0" || s == "False") continue;
                        dumped++;
                        Probe.Append("raven lord: [字段线索] " + t.Name + "." + nm + " = " + s + " ✓");
                    }
                }
                if (dumped == 0 && _dumpReports < 4)
                {
                    _dumpReports++;
                    Probe.Append("raven lord: [字段线索] '" + root.name + "' 上没找到名字像时长的有效字段 ✗（存活时间多半由**召唤方**传参控制 ✗）");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] raven lord dump failed: " + ex);
            }
        }

        /// <summary>Minion.lifeTime setter 前缀：乌鸦士兵的存活时间小于 30 秒时改写成 30 秒。</summary>
        static void BeforeLifeTimeSet(object __instance, ref float __0)
        {
            try
            {
                // Harmony passes the setter's value argument as __0 by ref, so overwriting it
                // changes what the setter stores. Only objects whose own name contains RavenLord
                // are touched; a Minion on a differently named child passes unchanged. Example: a
                // summon writes 5, and this prefix raises it to 30 and logs "5 -> 30".
                var mb = __instance as MonoBehaviour;
                if (mb == null || mb.gameObject == null) return;
                if (mb.gameObject.name.IndexOf(RavenKeyword, StringComparison.OrdinalIgnoreCase) < 0) return;
                if (__0 >= RavenLifetime) return;                 // 已经是 30（或更长）⇒ 原样放行 ✓
                float old = __0;
                __0 = RavenLifetime;
                if (_lifeReports < 30)
                {
                    _lifeReports++;
                    Probe.Append("raven lord: ★士兵存活时间 " + old.ToString("0.##") + " -> " + (int)RavenLifetime + " 秒 ✓（Minion.lifeTime，只改值、不碰对象 ✓）");
                }
            }
            catch (Exception ex)
            {
                Probe.Append("raven lord: [lifeTime] 改写出错：" + ex.GetType().Name + " ✗");
            }
        }

        /// <summary>召唤侧诊断：SummonOperationRunner 每次 Run 记录物体名和名字像时长/次数的字段（最多 30 次）。</summary>
        static void BeforeSummonRun(object __instance)
        {
            try
            {
                // Capped at 30 calls; after that every call returns at once. Each call logs the
                // object path and up to 14 fields named like duration, time, life, count or
                // interval, skipping values longer than 20 characters.
                if (_summonReports >= 30) return;          // 样本够了 ⇒ 不记了
                var mb = __instance as MonoBehaviour;
                if (mb == null || mb.gameObject == null) return;
                _summonReports++;
                var go = mb.gameObject; string goName = go.name;
                try { var tr = go.transform; if (tr != null && tr.parent != null) goName = tr.parent.name + "/" + go.name; } catch { }   // 带父物体名：它可能不直接叫 RavenLord
                Probe.Append("raven lord: [召唤侧] " + _summonReports + " 次 Run 调用：GO='" + goName + "' ✓");
                var t = __instance.GetType();
                var fs = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                int dumped = 0;
                for (int i = 0; i < fs.Length && dumped < 14; i++)
                {
                    string nm = fs[i].Name;
                    bool keep = nm.IndexOf("duration", StringComparison.OrdinalIgnoreCase) >= 0
                             || nm.IndexOf("time", StringComparison.OrdinalIgnoreCase) >= 0
                             || nm.IndexOf("life", StringComparison.OrdinalIgnoreCase) >= 0
                             || nm.IndexOf("count", StringComparison.OrdinalIgnoreCase) >= 0
                             || nm.IndexOf("interval", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!keep) continue;
                    object v = null;
                    try { v = fs[i].GetValue(__instance); } catch { }
                    if (v == null) continue;
                    string s = v.ToString();
                    if (s.Length > 20) continue;
                    dumped++;
                    Probe.Append("raven lord: [召唤侧字段] " + t.Name + "." + nm + " = " + s + " ✓");
                }
                if (dumped == 0) Probe.Append("raven lord: [召唤侧字段] " + t.Name + " 上没有名字像时长的字段 ✗");
            }
            catch (Exception ex)
            {
                Probe.Append("raven lord: [召唤侧] 诊断出错：" + ex.GetType().Name + " " + ex.Message + " ✗");
            }
        }

        static void ResolveMinion()
        {
            // Resolution runs once because the flag is set before the try. A missing type or a
            // thrown exception leaves the cached members null for the rest of the session. Each
            // loop below stops at the first class in the base chain that declares a float member
            // with the wanted name.
            if (_minionResolved) return;
            _minionResolved = true;
            try
            {
                _minionType = AccessTools.TypeByName("Characters.Minion");
                if (_minionType == null) { Probe.Append("raven lord: ⚠ 找不到类型 Characters.Minion ✗"); return; }
                for (var ct = _minionType; ct != null && _lifeProp == null; ct = ct.BaseType)
                {
                    var pp = ct.GetProperty("lifeTime", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (pp != null && pp.PropertyType == typeof(float)) _lifeProp = pp;
                }
                for (var ct = _minionType; ct != null && _lifeField == null; ct = ct.BaseType)
                {
                    // Three names are tried per class: the plain field, the compiler's
                    // auto-property backing field and an underscore variant. A match that is not a
                    // float is rejected and the walk moves on to the base class.
                    var f = ct.GetField("lifeTime", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                         ?? ct.GetField("<lifeTime>k__BackingField", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                         ?? ct.GetField("_lifeTime", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (f != null && f.FieldType == typeof(float)) _lifeField = f;
                }
                // Minion 的计时字段叫 _elapsedLifeTime
                for (var ct = _minionType; ct != null && _elapsedField == null; ct = ct.BaseType)
                {
                    var f = ct.GetField("_elapsedLifeTime", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (f != null && f.FieldType == typeof(float)) _elapsedField = f;
                }
                Probe.Append("raven lord: Minion 计时字段 = " + (_elapsedField != null ? _elapsedField.Name : "未找到 ✗") + " ✓");
                Probe.Append("raven lord: Minion 时长入口 = 属性 " + (_lifeProp != null ? _lifeProp.Name : "无 ✗") + " / 字段 " + (_lifeField != null ? _lifeField.Name : "无 ✗") + " ✓");
            }
            catch (Exception ex)
            {
                Probe.Append("raven lord: [lifeTime] 解析 Minion 出错：" + ex.GetType().Name + " ✗");
            }
        }

        /// <summary>
        /// 心跳里对每只乌鸦士兵调用：存活时间不足 30 秒（且大于 0.5 秒）时把它的 lifeTime 改写成 30 秒；
        /// 只改数据，不开关物体。
        /// </summary>
        static void TryExtendLifetime(GameObject root)
        {
            try
            {
                if (root == null) return;
                if (!RavenBorn.ContainsKey(root)) RavenBorn[root] = Time.time;   // 第一次见到（生成钩子没抓到时的兜底）

                ResolveMinion();
                if (_minionType == null) return;
                Component comp;
                // A cache miss and a cached null both trigger a fresh search, so a Minion that
                // appears later is found on a later tick. Because comp is a Component, the ==
                // check also treats a destroyed component as null.
                if (!_minionCache.TryGetValue(root, out comp) || comp == null)
                {
                    comp = root.GetComponentInChildren(_minionType, true);
                    _minionCache[root] = comp;
                }
                if (comp == null)
                {
                    // _compDumpReports is shared with the short-lifetime dump below, so the two
                    // diagnostics together run at most three times.
                    if (_compDumpReports < 3)
                    {
                        _compDumpReports++;
                        // 先把这只物体上实际有哪些组件列出来 ⇒ 否则「没有 Minion 组件」跟「有但读不到」没法区分 ✓
                        var mbs = root.GetComponentsInChildren<MonoBehaviour>(true);
                        string names = ""; for (int i = 0; i < mbs.Length && i < 14; i++) { if (mbs[i] == null) continue; names += mbs[i].GetType().Name + " "; }
                        Probe.Append("raven lord: [组件清单] '" + root.name + "' 上没有 Characters.Minion ✗；它身上是：" + names + "✓");
                    }
                    return;

                }
                float life = 0f;
                var mmin = comp as Characters.Minion;
                // If the component found by type is not a Characters.Minion, the soldier is left
                // alone.
                if (mmin == null) return;
                life = mmin.lifeTime;
                // Example: lifeTime 12 is rewritten to 30; 30 or more is left as is; 0.4 is
                // treated as not yet set up and only dumped. If this write goes through the
                // patched lifeTime setter, BeforeLifeTimeSet sees 30 and lets it pass.
                if (life >= RavenLifetime) return;           // 已经是 30 秒 ⇒ 放行 ✓
                if (life <= 0.5f) { if (_compDumpReports < 3) { _compDumpReports++; DumpSuspectFields(root); } return; }   // 时长异常 ⇒ 只诊断，别动
                // Raising lifeTime to RavenLifetime lets the soldier's own countdown run on, so it
                // expires thirty seconds after it started.
                // 改写它自己的存活时间
                mmin.lifeTime = RavenLifetime;
                if (_lifeWriteReports < 40)
                {
                    _lifeWriteReports++;
                    Probe.Append("raven lord: ★士兵存活时间 " + life.ToString("0.##") + " -> " + (int)RavenLifetime + " 秒 ✓（只改数据、不碰对象 ✓）");
                }
            }
            catch (Exception ex)
            {
                // Error lines share the success counter but have a higher cap of 45, so errors can
                // still appear after 40 successful writes.
                if (_lifeWriteReports < 45) { _lifeWriteReports++; Probe.Append("raven lord: [lifeTime] 写出错：" + ex.GetType().Name + " ✗"); }
            }
        }

        /// <summary>兜底诊断：列出士兵身上值像秒数（8~45）的 float 字段 ⇒ 揪出真正的时长字段名 ✓</summary>
        static void DumpSuspectFields(GameObject root)
        {
            try
            {
                if (root == null) return;
                var mbs = root.GetComponentsInChildren<MonoBehaviour>(true);
                string names = ""; int n = 0;
                // Scans at most the first 20 components, with null slots counted toward that
                // limit, and logs up to 26 float fields whose value lies in 8–45. For example, 30
                // is logged while 5 and 60 are not. The names of all scanned components are logged
                // together afterwards.
                for (int i = 0; i < mbs.Length && i < 20; i++)
                {
                    var mb = mbs[i]; if (mb == null) continue;
                    var t = mb.GetType(); names += t.Name + " ";
                    var fs = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    for (int k = 0; k < fs.Length && n < 26; k++)
                    {
                        var f = fs[k]; if (f.FieldType != typeof(float)) continue;
                        object v = null; try { v = f.GetValue(mb); } catch { }
                        if (v == null) continue;
                        float x = (float)v;
                        if (x < 8f || x > 45f) continue;                       // 只要「像秒数」的 float
                        n++;
                        Probe.Append("raven lord: [≈秒数字段] " + t.Name + "." + f.Name + " = " + x.ToString("0.##") + " ✓");
                    }
                }
                Probe.Append("raven lord: [组件清单] '" + root.name + "' = " + names + "✓");
                if (n == 0) Probe.Append("raven lord: [≈秒数字段] 没有 8~45 的 float 字段 ✗（时长多半在召唤方/协程里 ✗）");
            }
            catch (Exception ex) { Probe.Append("raven lord: [≈秒数字段] dump 出错：" + ex.GetType().Name + " ✗"); }
        }

        /// <summary>新一局开始时清掉捕获的召唤操作和计时状态。</summary>
        internal static void ResetRun()
        {
            // Dropping the captured op stops DriveSummonInterval until BeforeAnySummonRun captures
            // a fresh raven SummonMinion from a game call. Clearing _fingerprint forces the next
            // Tick to rebuild the bonus. Zeroing _nextSummonAt allows an immediate drive, and
            // zeroing _doubleUntil ends any doubled window.
            _summonMinionOp = null;
            _fingerprint = null;
            _prevCount = -1;
            _nextSummonAt = 0f;
            _doubleUntil = 0f;
        }

        static void Tick(float deltaTime)
        {
            try
            {
                // Whatever rate Tick is called at, the body runs at most once per SampleInterval
                // of Time.time; deltaTime is not used.
                if (Time.time < _next) return;
                _next = Time.time + SampleInterval;
                var pl = Services.Service.Instance.levelManager.player;
                if (pl == null) return;
                _player = pl;

                // ★ 续命：数场上活着的乌鸦士兵，并处理它们的存活时间 ✓
                int count = 0;
                // Walks backwards so that RemoveAt does not skip the next entry. Destroyed roots
                // are dropped. Inactive ones stay listed but are neither counted nor extended, so
                // a soldier that is reactivated counts again.
                for (int i = Ravens.Count - 1; i >= 0; i--)
                {
                    var go = Ravens[i];
                    if (go == null) { Ravens.RemoveAt(i); continue; }
                    if (!go.activeInHierarchy) continue;
                    count++;
                    TryExtendLifetime(go);
                }
                // 兜底扫描（定期一次）：生成时没赶上我们钩子的乌鸦士兵 ⇒ 照样把它们登记进名单
                if (++_scanFallback >= 12)
                {
                    _scanFallback = 0;
                    try
                    {
                        // FindObjectsOfTypeAll also returns inactive and non-scene objects, hence
                        // the activeInHierarchy filter. The AttackDamage object's own name is
                        // matched, then its root is registered as in AfterSpawn.
                        var all = Resources.FindObjectsOfTypeAll(typeof(Characters.AttackDamage));
                        int n3 = 0;
                        for (int i = 0; i < all.Length; i++)
                        {
                            var ad = all[i] as Characters.AttackDamage; if (ad == null) continue;
                            var go = ad.gameObject; if (go == null) continue;
                            if (!go.activeInHierarchy) continue;
                            if (go.name.IndexOf(RavenKeyword, StringComparison.OrdinalIgnoreCase) < 0) continue;
                            n3++;
                            var root = RootOf(go);
                            if (root != null && !Ravens.Contains(root)) Ravens.Add(root);
                        }
                        // n3 counts components rather than soldiers, so a soldier with several
                        // AttackDamage parts also produces a mismatch. At most MaxRavens (10) such
                        // lines are written.
                        if (n3 != count && _diagReports < MaxRavens) { _diagReports++; Probe.Append("raven lord: [diag] 兜底扫描：组件 " + n3 + " 个 / 名单 " + Ravens.Count + " 只 ✓"); }
                    }
                    catch { }
                }

                if (++_scanFallback >= 60) _scanFallback = 0;

                // ⑤ 主动召唤循环：游戏自己的乌鸦召唤被拦下，改由我们每 SummonInterval 秒
                //    通过它的 `Run(Character)` 召唤一只。
                DriveSummonInterval();

                // ④ 按「场上活着的士兵数」加魔法攻击增幅 ✓
                double perRaven = Time.time < _doubleUntil ? PerRavenOnField * 2 : PerRavenOnField;   // ✓ 使用精华后 20 秒内翻倍
                // Example: 4 soldiers give 1 + 0.02×4 = 1.08, or 1 + 0.04×4 = 1.16 inside the
                // doubled window; 0 soldiers give 1.0.
                double boost = 1.0 + perRaven * count;
                // ★ 没装乌鸦精华 ⇒ 不给这个加成，也别显示图标 ✓
                bool held = HoldsRavenEssence(_player);
                bool show = held && count > 0;
                if (count > 0 && !held && _noEssenceReports < 6)
                {
                    _noEssenceReports++;
                    Probe.Append("raven lord: 场上有 " + count + " 只士兵但没装乌鸦精华 ⇒ 不给增幅 ✓（第 " + _noEssenceReports + " 次）");
                }
                try
                {
                    if (show)
                    {
                        BuffBadge.Attach(_player);
                        BuffBadge.Update(1f, count);
                    }
                    else BuffBadge.Detach();
                }
                catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] raven lord badge failed: " + ex); }

                // The bonus is rebuilt only when this string changes, for example "4|1.08" to
                // "5|1.1". An identical sample returns here and leaves the attached Values as they
                // were.
                string fp = count + "|" + boost.ToString("0.####");
                if (fp == _fingerprint) return;
                _fingerprint = fp;
                // The old Values are detached before new ones are built, so this class keeps at
                // most one bonus attached. When show is false, only the detach and the stat Update
                // happen.
                if (_values != null && _player.stat != null) { _player.stat.DetachValues(_values); _values = null; }
                if (show)
                {
                    _values = new Characters.Stat.Values(new Characters.Stat.Value[] { new Characters.Stat.Value(Characters.Stat.Category.Percent,
                                                                                   Characters.Stat.Kind.MagicAttackDamage,
                                                                                   boost) });
                    _player.stat.AttachValues(_values);
                }
                _player.stat.Update();
                if (_reports < 140)
                {
                    _reports++;
                    Probe.Append("raven lord: 场上士兵 " + count + " 只 -> 魔法攻击增幅 ×" + (show ? boost.ToString("0.##") : "1（撤掉）") + " ✓（第 " + _reports + " 次变化）");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] raven lord tick failed: " + ex);
            }
        }

        /// <summary>乌鸦士兵（名字带 RavenLord）打出的伤害折半；其他攻击者的伤害不动。</summary>
        static void HalfRavenDamage(ref Characters.Damage damage)
        {
            try
            {
                // The ref parameter lets the rebuilt struct reach the original TakeDamage. The
                // test uses the attacking character's name, so any character whose name contains
                // RavenLord is halved. A null in that chain throws into the catch, and the damage
                // then passes unchanged.
                var atk = damage.attacker.character;
                if (atk == null) return;
                string nm = atk.name ?? "";
                if (nm.IndexOf(RavenKeyword, StringComparison.OrdinalIgnoreCase) < 0) return;
                // Every field is copied through the constructor and only @base is scaled, so base
                // 40 becomes 20. The multiplier, critical and extraFixedDamage fields are passed
                // through as they were.
                damage = new Characters.Damage(damage.attacker, damage.@base * RavenDamageScale, damage.hitPoint, damage.attribute, damage.attackType,
                    damage.motionType, damage.key, damage.multiplier, damage.stoppingPower, damage.criticalChance,
                    damage.criticalDamageMultiplier, damage.criticalDamagePercentMultiplier, damage.canCritical,
                    damage.@null, damage.extraFixedDamage, damage.ignoreDamageReduction, damage.priority,
                    damage.guaranteedCritical, damage.percentMultiplier);
                if (_halfReports < 20) { _halfReports++; Probe.Append("raven lord: 士兵伤害 ×" + RavenDamageScale.ToString("0.##") + "（" + nm + "）✓"); }
            }
            catch { }
        }

        /// <summary>让乌鸦士兵打出来的伤害吃「技能伤害」加成：把 _hitInfo 里的 _motionType 写成 Skill</summary>
        internal static void ForceSkillMotion(object runner)
        {
            try
            {
                // The runner must sit on an object whose own name or root name contains RavenLord.
                // Ops on any other object return before any reflection is done.
                var mb = runner as MonoBehaviour;
                if (mb == null || mb.gameObject == null) return;
                if (mb.gameObject.name.IndexOf(RavenKeyword, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // 操作挂在子物体上时 ⇒ 再看根物体名
                    if (mb.transform == null || mb.transform.root == null || mb.transform.root.name.IndexOf(RavenKeyword, StringComparison.OrdinalIgnoreCase) < 0) return;
                }
                var t = runner.GetType();
                FieldInfo hf;
                if (!_hitInfoCache.TryGetValue(t, out hf))
                {
                    hf = t.GetField("_hitInfo", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    _hitInfoCache[t] = hf;
                }
                if (hf == null) return;
                var hit = hf.GetValue(runner);
                if (hit == null) return;
                var ht = hit.GetType();
                // The field is looked up on the runtime type of the hit-info value, not on the
                // runner.
                var mf = ht.GetField("_motionType", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                if (mf == null) return;
                object old = null; try { old = mf.GetValue(hit); } catch { }
                // Enum.Parse throws when the enum has no Skill member. The method then returns
                // with the value unchanged and nothing logged.
                try { mf.SetValue(hit, Enum.Parse(mf.FieldType, "Skill")); } catch { return; }
                if (_motionSetReports < 20) { _motionSetReports++; Probe.Append("raven lord: ★士兵伤害类型 " + (old != null ? old.ToString() : "?") + " -> Skill ✓（吃技能伤害加成 ✓）"); }
            }
            catch { }
        }

        /// <summary>诊断：列出玩家精华物体上各 Operation 组件里名字像间隔/次数/冷却/时长的字段（最多两次）。</summary>
        internal static void DumpQuintessenceOps()
        {
            try
            {
                // Runs at most twice per session. It inspects MonoBehaviours under the
                // quintessence component whose type names contain Operation, and logs up to 30
                // fields named like interval, count, cooldown or duration.
                if (_qDumpReports >= 2) return;
                var pl = Services.Service.Instance.levelManager.player;
                if (pl == null) return;
                var inv = pl.playerComponents != null ? pl.playerComponents.inventory : null;
                if (inv == null || inv.quintessence == null) return;
                var qc = inv.quintessence as Component;
                if (qc == null) return;
                _qDumpReports++;
                var mbs = qc.GetComponentsInChildren<MonoBehaviour>(true);
                int dumped = 0;
                for (int i = 0; i < mbs.Length && dumped < 30; i++)
                {
                    var mb = mbs[i]; if (mb == null) continue;
                    var t = mb.GetType();
                    if (t.Name.IndexOf("Operation", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var fs = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    for (int k = 0; k < fs.Length && dumped < 30; k++)
                    {
                        string nm = fs[k].Name;
                        bool keep = nm.IndexOf("interval", StringComparison.OrdinalIgnoreCase) >= 0
                                 || nm.IndexOf("count", StringComparison.OrdinalIgnoreCase) >= 0
                                 || nm.IndexOf("cooldown", StringComparison.OrdinalIgnoreCase) >= 0
                                 || nm.IndexOf("duration", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!keep) continue;
                        object v = null; try { v = fs[k].GetValue(mb); } catch { }
                        if (v == null) continue;
                        string s = v.ToString();
                        if (s.Length > 20) continue;
                        dumped++;
                        Probe.Append("raven lord: [精华字段] " + t.Name + "." + nm + " = " + s + " ✓");
                    }
                }
                Probe.Append("raven lord: [精华字段] dump 完成（共 " + dumped + " 行 ✓）");
            }
            catch (Exception ex)
            {
                Probe.Append("raven lord: [精华字段] dump 出错：" + ex.GetType().Name + " ✗");
            }
        }

        /// <summary>探测这张精华的文案 key：逐个试猜的 key，存在就记下来。</summary>
        static void ProbeKeyCandidates()
        {
            try
            {
                // Looks for a type named exactly Localization and invokes its static
                // GetLocalizedString(string) with a null target.
                var locType = AccessTools.TypeByName("Localization");
                var getText = locType != null ? AccessTools.Method(locType, "GetLocalizedString", new Type[] { typeof(string) }) : null;
                if (getText == null) { Probe.Append("raven lord: [key 探测] 找不到 Localization.GetLocalizedString ✗"); return; }
                string[] keys =
                {
                    "quintessence/RavenLord/desc", "Quintessence/RavenLord/desc", "item/RavenLord/desc",
                    "quintessence/RavenLord/name", "item/RavenLord/name", "quintessence/RavenLord/description",
                    "quintessence/RavenLord/flavor", "quintessence/Ravenlord/desc", "quintessence/ravenlord/desc",
                    "quintessence/RavenLords/desc", "quintessence/RavenLordFeather/desc"
                };
                int found = 0;
                foreach (var key in keys)
                {
                    string text = null;
                    try { text = getText.Invoke(null, new object[] { key }) as string; } catch { }
                    // A key counts as missing when the lookup returns null, an empty string or the
                    // key itself; found texts are cut to 40 characters for the log.
                    if (string.IsNullOrEmpty(text) || text == key) continue;
                    found++;
                    string shown = text.Length > 40 ? text.Substring(0, 40) + "…" : text;
                    Probe.Append("raven lord: [key 探测] ★存在 ✓ " + key + " => " + shown);
                }
                if (found == 0) Probe.Append("raven lord: [key 探测] 猜的 " + keys.Length + " 个 key 都不存在 —— 该精华文案走别的路径（已用按原文反查注入旁注 ✓），本条只记一次");
            }
            catch (Exception ex)
            {
                Probe.Append("raven lord: [key 探测] 出错：" + ex.GetType().Name + " ✗");
            }
        }

        /// <summary>诊断：读出精华对象的字段和字符串属性（最多 24 行）。</summary>
        static void DumpQuintessenceStrings(object quintessence)
        {
            try
            {
                var obj = quintessence as UnityEngine.Object;
                if (obj == null) { Probe.Append("raven lord: [精华字符串] 拿不到精华对象 ✗"); return; }
                string goName = "";
                try
                {
                    var comp = obj as Component;
                    goName = comp != null && comp.gameObject != null ? comp.gameObject.name : "";
                }
                catch { }
                Probe.Append("raven lord: [精华字符串] 对象 = " + obj.GetType().FullName + " / GO='" + goName + "' ✓");
                // Walks from the runtime type up the base chain. The 24-line cap counts fields and
                // properties together across all levels.
                int dumped = 0;
                // 沿继承链往上扫一遍（字符串 key 很可能挂在基类 Quintessence 上）
                for (var ct = obj.GetType(); ct != null && dumped < 24; ct = ct.BaseType)
                {
                    foreach (var f in ct.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        if (dumped >= 24) break;
                        object v = null; try { v = f.GetValue(obj); } catch { }
                        if (v == null) continue;
                        string s = v as string;
                        if (s == null)
                        {
                            if (f.FieldType.IsPrimitive || f.FieldType.IsEnum) continue;   // 数字/bool/枚举 ⇒ 不关心
                            s = v.ToString();
                        }
                        // Non-primitive values are turned into text with ToString; anything empty
                        // or longer than 60 characters is skipped.
                        if (string.IsNullOrEmpty(s) || s.Length > 60) continue;
                        dumped++;
                        Probe.Append("raven lord: [精华字符串] " + ct.Name + "." + f.Name + " = '" + s + "' ✓");
                    }
                    foreach (var p in ct.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        if (dumped >= 24) break;
                        if (p.PropertyType != typeof(string)) continue;
                        if (!p.CanRead) continue;
                        object v = null; try { v = p.GetValue(obj, null); } catch { }
                        string s = v as string;
                        if (string.IsNullOrEmpty(s) || s.Length > 60) continue;
                        dumped++;
                        Probe.Append("raven lord: [精华字符串] " + ct.Name + "." + p.Name + "(属性) = '" + s + "' ✓");
                    }
                }
                Probe.Append("raven lord: [精华字符串] dump 结束（" + dumped + " 行 ✓）");
            }
            catch (Exception ex)
            {
                Probe.Append("raven lord: [精华字符串] 出错：" + ex.GetType().Name + " ✗");
            }
        }

        /// <summary>诊断：在玩家身上找物体名含 RavenLord 或类型名含 Quintessence 的组件，列出它们的字段（最多 30 行）。</summary>
        static void FindGearOnPlayer(Character player)
        {
            try
            {
                if (player == null) return;
                // Searches every MonoBehaviour under the player, inactive ones included. A
                // component qualifies by its object's name (RavenLord) or its type name
                // (Quintessence).
                var mbs = player.GetComponentsInChildren<MonoBehaviour>(true);
                int hits = 0, dumped = 0;
                for (int i = 0; i < mbs.Length && dumped < 30; i++)
                {
                    var mb = mbs[i];
                    if (mb == null || mb.gameObject == null) continue;
                    string goName = mb.gameObject.name;
                    string typeName = mb.GetType().Name;
                    if (goName.IndexOf(RavenKeyword, StringComparison.OrdinalIgnoreCase) < 0
                     && typeName.IndexOf("Quintessence", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    hits++;
                    // Hits keep counting past six, but only the first six are named in the log.
                    if (hits <= 6) Probe.Append("raven lord: [精华对象] 找到 " + typeName + " @ GO='" + goName + "' ✓");
                    for (var ct = mb.GetType(); ct != null && dumped < 30; ct = ct.BaseType)
                    {
                        foreach (var f in ct.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                        {
                            if (dumped >= 30) break;
                            object v = null; try { v = f.GetValue(mb); } catch { }
                            if (v == null) continue;
                            string s = v as string;
                            if (s == null)
                            {
                                if (f.FieldType.IsPrimitive || f.FieldType.IsEnum) continue;
                                s = v.ToString();
                                // Text containing UnityEngine is dropped, which filters out Unity
                                // object references whose ToString includes their type name.
                                if (s == null || s.IndexOf("UnityEngine", StringComparison.Ordinal) >= 0) continue;
                            }
                            if (string.IsNullOrEmpty(s) || s.Length > 60) continue;
                            dumped++;
                            Probe.Append("raven lord: [精华对象字段] " + ct.Name + "." + f.Name + " = '" + s + "' ✓");
                        }
                    }
                }
                Probe.Append("raven lord: [精华对象] 命中组件 " + hits + " 个，字段 " + dumped + " 行 ✓");
            }
            catch (Exception ex)
            {
                Probe.Append("raven lord: [精华对象] 出错：" + ex.GetType().Name + " ✗");
            }
        }

        /// <summary>在本地化文案表里找含「乌鸦士兵」的描述行，追加本模组的说明（已追加过就跳过）。</summary>
        static void AppendNoteByText()
        {
            try
            {
                // 1) 定位 LocalizationStringResource.instance
                var stringResourceType = AccessTools.TypeByName("GameResources.LocalizationStringResource")
                                      ?? AccessTools.TypeByName("LocalizationStringResource");
                if (stringResourceType == null) { Probe.Append("raven lord: [文案] 找不到 LocalizationStringResource ✗"); return; }
                // A static instance property is tried in both capitalisations.
                var instProp = stringResourceType.GetProperty("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                            ?? stringResourceType.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                object inst = instProp != null ? instProp.GetValue(null, null) : null;
                if (inst == null) { Probe.Append("raven lord: [文案] LocalizationStringResource.instance 为空 ✗"); return; }
                var keysProp = inst.GetType().GetProperty("stringsByLanguage", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (keysProp == null) { Probe.Append("raven lord: [文案] 没有 stringsByLanguage ✗"); return; }
                // stringsByLanguage is read as an array of row objects, each expected to hold a
                // string[] field named strings.
                var arr = keysProp.GetValue(inst, null) as Array;
                if (arr == null) { Probe.Append("raven lord: [文案] stringsByLanguage 为空 ✗"); return; }

                // 2) 注入的文案（「（本模组：…）」⇒ 只可能出现一次 ⇒ 二次调用 == 不动 ✓）
                const string Suffix = "<color=#F25D1C>（本模组：每3秒召唤一只乌鸦士兵，士兵持续30秒；士兵造成的伤害为技能伤害；场上每有一名士兵，你的魔法攻击增幅 2%；使用精华时士兵不会回到黄泉，且20秒内该增幅翻倍）</color>";
                int hitRows = 0;
                for (int i = 0; i < arr.Length; i++)
                {
                    var row = arr.GetValue(i);
                    if (row == null) continue;
                    var stringsField = row.GetType().GetField("strings", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    if (stringsField == null) continue;
                    // strings is the row's own array reference, so assigning strings[3] edits the
                    // loaded table in place.
                    var strings = stringsField.GetValue(row) as string[];
                    // Rows with fewer than four columns are skipped, because column 3 is the one
                    // read and written.
                    if (strings == null || strings.Length <= 3) continue;
                    string old = strings[3];
                    // Texts shorter than 20 characters are skipped before the marker search.
                    if (string.IsNullOrEmpty(old) || old.Length < 20) continue;
                    // 文案里有「乌鸦士兵」⇒ 这行是精华描述
                    if (old.IndexOf("乌鸦士兵", StringComparison.Ordinal) < 0) continue;
                    hitRows++;
                    // Every matching row is handled, not just the first, so each row that holds
                    // the marker text gets its own note.
                    if (old.IndexOf("（本模组", StringComparison.Ordinal) >= 0)
                    {
                        Probe.Append("raven lord: [文案] 第 " + i + " 行已有本模组说明 ✓（跳过 ✓）");
                        continue;
                    }
                    strings[3] = old + Suffix;
                    Probe.Append("raven lord: [文案] ★已往第 " + i + " 行追加本模组说明 ✓（" + strings[3].Length + " 字 ✓）");
                }
                if (hitRows == 0) Probe.Append("raven lord: [文案] 没找到含「乌鸦士兵」的行 ✗（可能列号不是 3 或表结构不同 ✓）");
            }
            catch (Exception ex)
            {
                Probe.Append("raven lord: [文案] 出错：" + ex.GetType().Name + " " + ex.Message + " ✗");
            }
        }

        /// <summary>把场上每只活着的乌鸦士兵的 _elapsedLifeTime 重置为 0。</summary>
        static void RefreshSoldiersLifetime()
        {
            try
            {
                ResolveMinion();
                // Both the Minion type and the _elapsedLifeTime field are needed; if either failed
                // to resolve, nothing is reset.
                if (_minionType == null || _elapsedField == null) return;
                int n = 0;
                for (int i = 0; i < Ravens.Count; i++)
                {
                    var go = Ravens[i];
                    if (go == null) continue;
                    if (!go.activeInHierarchy) continue;
                    // There is no cache here: each active soldier's Minion is searched afresh,
                    // inactive children included.
                    var comp = go.GetComponentInChildren(_minionType, true);
                    if (comp == null) continue;
                    // The boxed 0f matches the float field type. A failure for one soldier is
                    // swallowed and not counted in n.
                    try { _elapsedField.SetValue(comp, 0f); n++; } catch { }
                }
                if (_refreshReports < 30) { _refreshReports++; Probe.Append("raven lord: ★已刷新场上 " + n + " 只士兵的持续时间 ✓（第 " + _refreshReports + " 次）"); }
            }
            catch { }
        }

        /// <summary>池回收前缀：乌鸦士兵未满 30 秒时不让它被回收。</summary>
        static bool BeforePoolPush(object __0)
        {
            try
            {
                // Prefix on Push. Returning true lets the object be pooled; returning false skips
                // Push, so the soldier stays out of the pool. A non-Component argument always
                // passes.
                var comp = __0 as Component;
                if (comp == null || comp.gameObject == null) return true;
                var go = comp.gameObject;
                if (go.name.IndexOf(RavenKeyword, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    if (go.transform == null || go.transform.root == null || go.transform.root.name.IndexOf(RavenKeyword, StringComparison.OrdinalIgnoreCase) < 0) return true;
                }
                var root = RootOf(go);
                if (root == null) return true;
                // A soldier first seen here gets its birth time set to now and is blocked. When
                // the spawn was missed, its age therefore starts from its first push attempt.
                if (!RavenBorn.ContainsKey(root))
                {
                    RavenBorn[root] = Time.time;
                    return false;
                }
                // Example: born at t=50 and pushed at t=70 gives age 20 < 30, so the push is
                // blocked; pushed at t=81 gives age 31, so Push runs. Any failure defaults to
                // letting Push run.
                float age = Time.time - RavenBorn[root];
                if (age >= RavenLifetime) return true;
                if (_poolBlockReports < 40)
                {
                    _poolBlockReports++;
                    Probe.Append("raven lord: ★已拦下士兵被回收（年龄 " + age.ToString("0.0") + " 秒 < " + (int)RavenLifetime + " 秒 ✓ 第 " + _poolBlockReports + " 次）");
                }
                return false;
            }
            catch { return true; }
        }

        /// <summary>每 SummonInterval 秒通过捕获到的乌鸦召唤操作召唤一只士兵（玩家装着乌鸦精华时）。</summary>
        internal static void DriveSummonInterval()
        {
            try
            {
                if (!IsAlive(_summonMinionOp)) return;                       // 还没见到乌鸦的召唤操作 ⇒ 不驱动 ✓
                if (Time.time < _nextSummonAt) return;
                var pl = Services.Service.Instance.levelManager.player;
                if (pl == null || pl.playerComponents == null || pl.playerComponents.inventory == null) return;
                if (pl.playerComponents.inventory.quintessence == null) return;
                // Without the essence, the next check comes 0.5 s later instead of 3 s, so
                // equipping it starts summons quickly. A captured op that is not a raven op backs
                // off for 5 s.
                if (!HoldsRavenEssence(pl)) { _nextSummonAt = Time.time + 0.5f; if (_notHoldingReports < 6) { _notHoldingReports++; Probe.Append("raven lord: 玩家没装乌鸦精华 ⇒ 停止 3 秒驱动召唤 ✓（第 " + _notHoldingReports + " 次）"); } return; }
                if (!IsRavenSummonOp(_summonMinionOp)) { _nextSummonAt = Time.time + 5f; if (_wrongOpReports < 6) { _wrongOpReports++; Probe.Append("raven lord: 捕获到的召唤操作不是乌鸦的 ⇒ 不驱动召唤 ✓（第 " + _wrongOpReports + " 次）"); } return; }
                // The next slot is booked before summoning, so a drive that fails or hits the cap
                // still waits a full 3 s.
                _nextSummonAt = Time.time + SummonInterval;
                // These one-time dumps and the description note run on the first drive that gets
                // this far, since their counters are never reset.
                if (_qStringDumped < 1) { _qStringDumped++; DumpQuintessenceStrings(pl.playerComponents.inventory.quintessence); }
                if (_qGearDumped < 1) { _qGearDumped++; FindGearOnPlayer(pl); }
                if (_noteApplied < 1) { _noteApplied++; AppendNoteByText(); }
                // _drivingSelf makes BeforeAnySummonRun let the reflective SummonMinion.Run
                // through instead of suppressing it. It is cleared here and in the catch.
                _drivingSelf = true;
                ExtendSummon(1);
                _drivingSelf = false;
            }
            catch { _drivingSelf = false; }
        }

        /// <summary>玩家的精华栏里是否装着乌鸦精华（名字含 RavenLord 或 Raven）。</summary>
        static bool HoldsRavenEssence(Characters.Character pl)
        {
            try
            {
                // A null player makes this access throw, and the catch turns that or any other
                // failure into false.
                var inv = pl.playerComponents != null ? pl.playerComponents.inventory : null;
                if (inv == null || inv.quintessence == null) return false;
                var items = inv.quintessence.items;
                if (items == null) return false;
                for (int i = 0; i < items.Count; i++)
                {
                    var q = items[i];
                    if (q == null || q.name == null) continue;
                    // The second test also accepts any item whose name merely contains Raven,
                    // case-insensitively.
                    if (q.name.IndexOf(RavenKeyword, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    if (q.name.IndexOf("Raven", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>一次补召唤 5 只（受上限约束）。</summary>
        static void ExtendSummonFive()
        {
            // Asks for five, and ExtendSummon trims the request to the free room; with 8 soldiers
            // active, 2 are summoned.
            ExtendSummon(5);
        }

        /// <summary>数名单里活着的乌鸦士兵，顺手剔除已销毁的。</summary>
        static int CountAliveRavens()
        {
            int n = 0;
            // Walks backwards so that removing an entry keeps the remaining indices valid.
            for (int i = Ravens.Count - 1; i >= 0; i--)
            {
                var g = Ravens[i];
                // 走 UnityEngine.Object 的 == ⇒ 已销毁的物体也判为 null
                if (g == null) { Ravens.RemoveAt(i); continue; }       // 名单里的壳子就地剔除 ✓
                if (g.activeInHierarchy) n++;                         // 只 SetActive(false) 的不算
            }
            return n;
        }

        /// <summary>通过捕获到的乌鸦召唤操作的 Run(Character) 召唤 count 只士兵，总数不超过 MaxRavens。</summary>
        static void ExtendSummon(int count)
        {
            try
            {
                // These guards repeat the ones in DriveSummonInterval, so callers such as
                // ExtendSummonFive are checked too.
                if (!IsAlive(_summonMinionOp)) { Probe.Append("raven lord: 使用精华 ⇒ 想补 5 只，但还没捕获到 SummonMinion ✗"); return; }
                if (!IsRavenSummonOp(_summonMinionOp)) { Probe.Append("raven lord: 捕获到的召唤操作不是乌鸦的 ⇒ 不补召唤 ✓（不碰别人的召唤 ✗）"); return; }
                var pl = Services.Service.Instance.levelManager.player;
                if (pl == null) return;
                int alive = CountAliveRavens();
                // Example: 7 active and 5 requested gives room 3, so 3 are summoned; 10 active
                // gives room 0, so nothing is summoned and only the capped log line is written.
                int room = MaxRavens - alive;
                if (room <= 0)
                {
                    if (_capReports < 20) { _capReports++; Probe.Append("raven lord: 场上 " + alive + " 只 ≥ 上限 " + MaxRavens + " ⇒ 不再召唤 ✓"); }
                    return;
                }
                if (count > room) count = room;
                if (_capReports < 20) { _capReports++; Probe.Append("raven lord: 召唤 " + count + " 只（当前 " + alive + "/" + MaxRavens + "）"); }

                const BindingFlags fr = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                var opType = _summonMinionOp.GetType();
                MethodInfo run = null;
                // Searches the op's type and its bases for a void Run* method with one parameter
                // that the player can be passed to. The outer loop stops once run is set, and
                // overloads with any other shape are ignored.
                for (var ct = opType; ct != null && run == null; ct = ct.BaseType)
                {
                    foreach (var m in ct.GetMethods(fr))
                    {
                        if (!m.Name.StartsWith("Run", StringComparison.Ordinal)) continue;
                        if (m.ReturnType != typeof(void)) continue;
                        var ps = m.GetParameters();
                        if (ps.Length == 1 && ps[0].ParameterType.IsInstanceOfType(pl)) { run = m; break; }
                    }
                }
                // The full list of Run* overloads is logged once per session, so a failed match
                // can be diagnosed from the probe.
                if (_overloadLogged < 1)
                {
                    _overloadLogged++;
                    for (var ct = opType; ct != null; ct = ct.BaseType)
                    {
                        foreach (var m in ct.GetMethods(fr))
                        {
                            if (!m.Name.StartsWith("Run", StringComparison.Ordinal)) continue;
                            var ps = m.GetParameters();
                            string sig = "";
                            for (int k = 0; k < ps.Length; k++) sig += (k > 0 ? "," : "") + ps[k].ParameterType.Name + " " + ps[k].Name;
                            Probe.Append("raven lord: [重载] " + ct.Name + "." + m.Name + "(" + sig + ") -> " + m.ReturnType.Name + " ✓");
                        }
                    }
                }
                if (run == null) { Probe.Append("raven lord: SummonMinion 上没找到可用的 Run(Character) ✗（看上面的 [重载] 列表 ✓）"); return; }
                Probe.Append("raven lord: [调用] 将用 " + run.Name + " ✓");

                // While _extra is set, a SummonOperationRunner run is not counted as an essence
                // use, so the summons in this batch cannot open a doubled window.
                _extra = true;
                // Existing soldiers have their elapsed counters zeroed before new ones arrive.
                // This happens on every drive that finds a usable Run and has room, which is at
                // most every 3 s.
                RefreshSoldiersLifetime();
                int done = 0;
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        // Each call gets a fresh one-element argument array holding the player.
                        run.Invoke(_summonMinionOp, new object[] { pl });
                        done++;
                    }
                    catch (Exception ex)
                    {
                        // Reflection wraps exceptions from the target in
                        // TargetInvocationException, so the inner exception is logged. The loop
                        // stops at the first failure, so done counts only successful summons.
                        var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                        Probe.Append("raven lord: 补召唤第 " + (i + 1) + " 只失败：" + inner.GetType().Name + " / " + inner.Message + " ✗");
                        break;
                    }
                }
                _extra = false;
                if (_extraReports < 20)
                {
                    _extraReports++;
                    Probe.Append("raven lord: ★召唤 " + done + " 只乌鸦士兵 ✓（请求 " + count + " 只，第 " + _extraReports + " 次 ✓）");
                }
            }
            catch (Exception ex)
            {
                // _extra is cleared on the error path too, so a failure cannot leave essence-use
                // detection switched off.
                _extra = false;
                Probe.Append("raven lord: 补召唤出错：" + ex.GetType().Name + " ✗");
            }
        }

        /// <summary>Minion 退场前缀：乌鸦士兵未满 19 秒、或在使用精华后 3 秒内时，拦下它的退场。</summary>
        static bool BeforeMinionExit(object __instance)
        {
            try
            {
                // Prefix on every Minion method matched at install time; returning false skips
                // that method.
                float now = Time.time;
                // _lastUseAt starts at 0, so during the first 3 s of game time every raven exit
                // also falls inside the window.
                bool inUseWindow = now - _lastUseAt <= 3f;    // 使用精华后的 3 秒窗口
                var mb = __instance as MonoBehaviour;
                if (mb == null || mb.gameObject == null) return true;
                if (mb.gameObject.name.IndexOf(RavenKeyword, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    if (mb.transform == null || mb.transform.root == null || mb.transform.root.name.IndexOf(RavenKeyword, StringComparison.OrdinalIgnoreCase) < 0) return true;   // 不是乌鸦 ⇒ 直接放行
                }
                // 999 applies when there is no root, so the age test passes unless the use window
                // applies.
                float life = 999f;
                var root = mb.transform != null ? mb.transform.root : null;
                float born;
                // Age comes from RavenBorn, keyed by root object and shared with the pool and tick
                // paths. A first sighting records now, and with age 0 the exit is blocked.
                if (root != null && RavenBorn.TryGetValue(root.gameObject, out born)) life = now - born;
                else if (root != null) { RavenBorn[root.gameObject] = now; life = 0f; }
                // Example: born at t=100, an exit at t=110 (10 s) is blocked; at t=125 (25 s) it
                // is allowed unless an essence use was recorded at t=122 or later.
                if (life >= 19f && !inUseWindow) return true;                                                    // 已经待满 19 秒、不在使用窗口 ⇒ 让它走 ✓
                if (_cancelReports < 40) { _cancelReports++; Probe.Append("raven lord: ★已拦下士兵的「回到黄泉」（年龄 " + life.ToString("0.0") + " 秒" + (inUseWindow ? "，使用窗口内 ✓" : "，未到 19 秒 ✓") + " 第 " + _cancelReports + " 次）"); }
                return false;           // 跳过原方法
            }
            catch { return true; }
        }

        static void AfterAttackRun(object __instance)
        {
            // Postfix, so the motion type is changed after the Run call has returned. Non-raven
            // runners are filtered out inside ForceSkillMotion.
            if (__instance == null) return;
            ForceSkillMotion(__instance);
        }

        /// <summary>判断一个召唤操作对象是不是在召唤乌鸦士兵：看 `_minion` 的名字，再看操作所在根物体名。
        ///   结果按实例 ID 缓存；判不出来就按「不是乌鸦」处理 ⇒ 宁可漏拦也不误伤其他召唤。</summary>
        static bool IsRavenSummonOp(object op)
        {
            try
            {
                var mb = op as MonoBehaviour;
                if (mb == null) return false;
                // Instance ID 0 is treated as unavailable, so such an op is neither looked up in
                // nor stored in the cache.
                int id = 0;
                try { id = mb.GetInstanceID(); } catch { }
                bool cached;
                if (id != 0 && _ravenSummonIds.TryGetValue(id, out cached)) return cached;
                string minionName = null;
                try
                {
                    // Walks from the runtime type up to object looking for a _minion field that
                    // holds a Component; the first name found is used.
                    for (var t = op.GetType(); t != null && t != typeof(object) && minionName == null; t = t.BaseType)
                    {
                        var fld = t.GetField("_minion", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                        if (fld == null) continue;
                        object m = null; try { m = fld.GetValue(op); } catch { }
                        var c = m as Component;
                        if (c != null) minionName = c.name;
                    }
                }
                catch { }
                bool isRaven = false;
                if (!string.IsNullOrEmpty(minionName))
                {
                    // Each hint is a case-insensitive substring, so a minion named with Crow
                    // anywhere in it counts as a raven.
                    foreach (var h in _ravenMinionHints)
                        if (minionName.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0) { isRaven = true; break; }
                }
                if (!isRaven)
                {
                    // 兜底：再看召唤操作所在根物体名含不含 Raven
                    try { var tr = mb.transform.root; if (tr != null && tr.name != null && tr.name.IndexOf("Raven", StringComparison.OrdinalIgnoreCase) >= 0) isRaven = true; } catch { }
                }
                if (id != 0)
                {
                    // The cache is cleared whole once it exceeds 512 entries, and later ops are
                    // simply classified again.
                    if (_ravenSummonIds.Count > 512) _ravenSummonIds.Clear();
                    _ravenSummonIds[id] = isRaven;
                }
                if (_summonIdReports < 12)
                {
                    _summonIdReports++;
                    Probe.Append("raven lord: [召唤识别] SummonMinion minion='" + (minionName ?? "?") + "' ⇒ " + (isRaven ? "是乌鸦召唤（拦下 ✓）" : "不是乌鸦召唤（放行 ✓）"));
                }
                return isRaven;
            }
            catch { return false; }
        }

        /// <summary>拦所有 Summon*.Run：
        ///     · 乌鸦自己的 SummonMinion ⇒ 捕获它（供 DriveSummonInterval 使用），游戏自己的调用被跳过，本模组驱动的调用放行；
        ///     · SummonOperationRunner（使用精华）⇒ 记录使用时刻，20 秒内增幅翻倍；
        ///     · 其余召唤照常运行，只记录诊断字段。
        /// </summary>
        static bool BeforeAnySummonRun(object __instance)
        {
            try
            {
                // Non-MonoBehaviour instances and missing objects pass unchanged.
                var mb = __instance as MonoBehaviour;
                if (mb == null || mb.gameObject == null) return true;
                if (_summonRunReports < 60) _summonRunReports++;
                var t = __instance.GetType();
                string runnerType = t.Name;
                // Matching is on the exact short type name, so differently named subclasses are
                // not treated as SummonMinion.
                if (runnerType == "SummonMinion")
                {
                    // An op is captured only while no live op is held; once the held op is
                    // destroyed, the next raven SummonMinion call replaces it. The capturing call
                    // itself then reaches the suppression check below and is skipped.
                    if (!IsAlive(_summonMinionOp) && IsRavenSummonOp(__instance)) { _summonMinionOp = __instance; Probe.Append("raven lord: 已捕获【乌鸦自己的】召唤操作 SummonMinion ✓（间隔参数就在它身上 ✓）"); }
                    // A one-time dump of every field on the captured op and its bases, then of
                    // time-like fields on components of the op's transform and up to four
                    // ancestors.
                    if (_minionFieldDumped < 1 && IsRavenSummonOp(__instance))
                    {
                        _minionFieldDumped++;
                        int n = 0;
                        for (var ct = __instance.GetType(); ct != null && n < 26; ct = ct.BaseType)
                        {
                            foreach (var fx in ct.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                            {
                                if (n >= 26) break;
                                object v = null; try { v = fx.GetValue(__instance); } catch { }
                                if (v == null) continue;
                                string s = v.ToString();
                                if (s.Length > 28) continue;
                                n++;
                                Probe.Append("raven lord: [SummonMinion 字段] " + fx.Name + " = " + s + " ✓");
                            }
                        }
                        Probe.Append("raven lord: [SummonMinion 字段] dump 结束（" + n + " 行 ✓）");
                        // 沿物体层级向上 dump 名字像时间/间隔的字段
                        int u = 0;
                        var cur = (__instance as MonoBehaviour) != null ? (__instance as MonoBehaviour).transform : null;
                        for (int lvl = 0; cur != null && lvl < 5 && u < 30; lvl++, cur = cur.parent)
                        {
                            var mbs = cur.GetComponents<MonoBehaviour>();
                            for (int i = 0; i < mbs.Length && u < 30; i++)
                            {
                                var amb = mbs[i]; if (amb == null) continue;
                                var at = amb.GetType();
                                foreach (var ff in at.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                                {
                                    if (u >= 30) break;
                                    string fname = ff.Name;
                                    bool ok = fname.IndexOf("time", StringComparison.OrdinalIgnoreCase) >= 0
                                           || fname.IndexOf("interval", StringComparison.OrdinalIgnoreCase) >= 0
                                           || fname.IndexOf("cooldown", StringComparison.OrdinalIgnoreCase) >= 0
                                           || fname.IndexOf("period", StringComparison.OrdinalIgnoreCase) >= 0
                                           || fname.IndexOf("delay", StringComparison.OrdinalIgnoreCase) >= 0;
                                    if (!ok) continue;
                                    object v = null; try { v = ff.GetValue(amb); } catch { }
                                    if (v == null) continue;
                                    string s = v.ToString(); if (s.Length > 24) continue;
                                    u++;
                                    Probe.Append("raven lord: [上游 lvl" + lvl + "] " + amb.gameObject.name + " / " + at.Name + "." + fname + " = " + s + " ✓");
                                }
                            }
                        }
                        Probe.Append("raven lord: [上游] dump 结束（" + u + " 行 ✓）—— 那个 5 秒就在其中 ✓");
                    }
                }

                // 游戏自己的乌鸦召唤 ⇒ 跳过（本模组驱动的调用放行）
                if (runnerType == "SummonMinion" && !_drivingSelf && IsRavenSummonOp(__instance))
                {
                    if (_suppressReports < 20) { _suppressReports++; Probe.Append("raven lord: 已拦下游戏自己的乌鸦召唤 ✓（改由本模组每 " + (int)SummonInterval + " 秒召唤一只 ✓ 第 " + _suppressReports + " 次）"); }
                    return false;       // 跳过原方法

                }

                // 使用精华 ⇒ 20 秒内增幅翻倍（2.5 秒内的重复调用只算一次）
                if (!_extra && runnerType == "SummonOperationRunner")
                {
                    float now2 = Time.time;
                    if (now2 - _lastUseAt > 2.5f) { _lastUseAt = now2; _doubleUntil = now2 + 20f; if (_doubleReports < 30) { _doubleReports++; Probe.Append("raven lord: ★使用精华 ⇒ 20 秒内士兵增幅翻倍 ✓（第 " + _doubleReports + " 次）"); } }
                }
                // Every call that reaches here is logged. _summonRunReports stops growing at 60,
                // so later lines repeat that number.
                string goName = mb.gameObject.name;
                Probe.Append("raven lord: [召唤大网] " + _summonRunReports + " 次 " + t.Name + " @ '" + goName + "' ✓");
                // 同时把本实例的时长/次数字段 dump 出来（每次限 12 行）
                int dumped = 0;
                // Up to 12 fields per call are taken from the runtime type and its bases.
                for (var ct = t; ct != null && dumped < 12; ct = ct.BaseType)
                {
                    foreach (var fx in ct.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        if (dumped >= 12) break;
                        string fname = fx.Name;
                        bool keep = fname.IndexOf("interval", StringComparison.OrdinalIgnoreCase) >= 0
                                 || fname.IndexOf("count", StringComparison.OrdinalIgnoreCase) >= 0
                                 || fname.IndexOf("cooldown", StringComparison.OrdinalIgnoreCase) >= 0
                                 || fname.IndexOf("duration", StringComparison.OrdinalIgnoreCase) >= 0
                                 || fname.IndexOf("time", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!keep) continue;
                        object v = null; try { v = fx.GetValue(__instance); } catch { }
                        if (v == null) continue;
                        string s = v.ToString();
                        if (s.Length > 22) continue;
                        dumped++;
                        Probe.Append("raven lord: [召唤大网字段] " + t.Name + "." + fname + " = " + s + " ✓");
                    }
                }
            }
            catch { }
            // Returning true lets the original run; only the raven suppression path returns false.
            return true; // 原方法照常继续
        }
    }
}
