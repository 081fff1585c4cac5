/*
 * Clears state left over from the previous run when a new run starts, and tidies up leftovers
 * between resets. Three Harmony postfixes feed into ClearAll: one on each ResetGame overload and
 * one on the first player Awake of a session. ClearAll runs the registered callbacks, then every
 * static parameterless void ResetRun in this assembly. It then detaches and nulls static
 * Stat.Values fields and releases static Badge fields. SweepCallback, fed a frame delta, throttles
 * itself to once every two seconds and compares cached Stat.Values fields against the bonuses
 * actually attached to the current player. The reflection helpers swallow exceptions, so one
 * unreadable type or field never stops the rest, and every pass reports counts through Probe.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using HarmonyLib;
using Level;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 把「上一局的效果」在新一局开局时清干净。
    ///
    ///   ① 登记知道「怎么把自己这份效果拿掉」的回调：RunReset.Register(Action)。
    ///      每次重置都会依次跑一遍；回调应当自己判断「我这里有没有东西」，可以反复调用。
    ///
    ///   ② 本程序集里静态的 Stat.Values / Badge 字段会被按字段类型扫出来：
    ///      属性加成从玩家身上摘掉并置空（readonly 的只摘不置空），徽标释放。
    ///
    /// 精确钩子：LevelManager.ResetGame() / ResetGame(Chapter.Type)。
    /// 自动发现：本程序集里无参、返回 void、名叫 ResetRun 的静态方法也会在重置时被调用。
    /// 兜底扫描（每 2 秒）：把不再挂在玩家身上的静态加成置空，把已归零的加成摘掉，
    /// 释放绑在旧玩家身上的徽标。
    /// 每次重置记一行到 probe。
    /// </summary>
    internal static class RunReset
    {
        /// <summary>
        /// Callbacks kept for the whole session and never removed; Add does no duplicate check, so
        /// a hook registered twice runs twice per reset.
        /// </summary>
        private static readonly List<Action> Hooks = new List<Action>();
        /// <summary>
        /// Counts ClearAll calls, including ones where hooks threw; it is printed as the ordinal at
        /// the end of each reset line.
        /// </summary>
        private static int _runs;
        /// <summary>
        /// Zero is treated as "no player seen yet", which is what lets the first player Awake
        /// trigger a clear.
        /// </summary>
        private static int _lastPlayerId;     // 已见过的最近一个玩家实例
        private static bool _scanLogged;      // self-check 汇报只在第一次输出
        /// <summary>
        /// Time.time threshold for the next sweep; it starts at 0, so the first call always sweeps.
        /// </summary>
        private static float _nextSweep;
        /// <summary>
        /// Built lazily on the first sweep that finds a player stat, then never rebuilt.
        /// </summary>
        private static List<FieldInfo> _valueFields;
        /// <summary>
        /// Running total of neutral bonuses removed by sweeps, shown in each sweep log line.
        /// </summary>
        private static int _sweepRemoved;

        // ---------------------------- 注册 ----------------------------

        internal static void Register(Action hook)
        {
            // Null hooks are ignored without logging.
            if (hook != null)
            {
                Hooks.Add(hook);
            }
        }

        // -------------------------- 兜底扫描 --------------------------

        internal static void SweepCallback(float deltaTime)
        {
            try
            {
                // Throttle example: after a sweep at Time.time 10.0, _nextSweep is 12.0, so a call
                // at 10.3 returns here.
                if (Time.time < _nextSweep) return;
                // The next slot is booked before the player check, so with no player the sweep
                // still waits two seconds before trying again.
                _nextSweep = Time.time + 2f;

                Characters.Character player = SafePlayer();
                Characters.Stat playerStat = player != null ? player.stat : null;
                // Without a player stat there is nothing to compare against, and the field cache
                // also stays unbuilt until one exists.
                if (playerStat == null) return;

                if (_valueFields == null)
                {
                    _valueFields = new List<FieldInfo>();
                    foreach (Type t in SafeTypes())
                    {
                        foreach (FieldInfo f in SafeStaticFields(t))
                        {
                            try
                            {
                                // Exact type equality, so only fields declared as Stat.Values
                                // itself are collected.
                                if (f.FieldType == typeof(Stat.Values)) _valueFields.Add(f);
                            }
                            catch { }
                        }
                    }
                }

                // 玩家身上当前挂着的加成
                var attached = new HashSet<Stat.Values>();
                try
                {
                    // The attached set is read from the private lists _bonuses and
                    // _bonusesWithEvent. If a field is absent or a read throws, the catch leaves
                    // the set partial, and anything missing from it is handled as stale below.
                    FieldInfo bonusesField = AccessTools.Field(typeof(Stat), "_bonuses");
                    IEnumerable bonuses = bonusesField != null ? bonusesField.GetValue(playerStat) as IEnumerable : null;
                    if (bonuses != null)
                    {
                        foreach (object o in bonuses)
                        {
                            Stat.Values v = o as Stat.Values;
                            if (v != null) attached.Add(v);
                        }
                    }
                    FieldInfo eventField = AccessTools.Field(typeof(Stat), "_bonusesWithEvent");
                    IEnumerable withEvent = eventField != null ? eventField.GetValue(playerStat) as IEnumerable : null;
                    if (withEvent != null)
                    {
                        foreach (object o in withEvent)
                        {
                            // Entries of _bonusesWithEvent wrap their Values in a member named
                            // values, looked up on each entry's runtime type.
                            FieldInfo vf = AccessTools.Field(o.GetType(), "values");
                            Stat.Values v = vf != null ? vf.GetValue(o) as Stat.Values : null;
                            if (v != null) attached.Add(v);
                        }
                    }
                }
                catch { }

                // removed counts neutral bonuses detached from the player; stale counts static
                // values not attached to the current player at all.
                int removed = 0, stale = 0;
                foreach (FieldInfo f in _valueFields)
                {
                    try
                    {
                        Stat.Values values = f.GetValue(null) as Stat.Values;
                        if (values == null) continue;
                        // Stale values are nulled but not detached, because they are not on this
                        // player. A readonly field keeps its reference and is counted as stale
                        // again on each sweep.
                        if (!attached.Contains(values))
                        {
                            if (!f.IsInitOnly) f.SetValue(null, null);
                            stale++;
                            continue;
                        }
                        // An attached bonus is left in place unless every entry has returned to
                        // its neutral value.
                        if (!IsNeutral(values)) continue;
                        playerStat.DetachValues(values);
                        if (!f.IsInitOnly) f.SetValue(null, null);
                        removed++;
                    }
                    catch { }
                }
                if (removed > 0)
                {
                    // Stats are recomputed once, after all detaches, and only when something was
                    // actually removed.
                    playerStat.Update();
                    _sweepRemoved += removed;
                    Probe.Append("buff sweep: 摘掉 " + removed + " 份已归 0 的属性加成 ✓（累计 " + _sweepRemoved + " 份）");
                }
                if (stale > 0)
                {
                    Probe.Append("buff sweep: 清掉 " + stale + " 份上一局残留的静态属性加成（快速重开）✓");
                }

                int released = 0;
                // Badge fields are not cached, so every sweep walks all types and fields again.
                foreach (Type t in SafeTypes())
                {
                    foreach (FieldInfo f in SafeStaticFields(t))
                    {
                        try
                        {
                            Badge badge = f.FieldType == typeof(Badge) ? f.GetValue(null) as Badge : null;
                            if (badge == null) continue;
                            // A badge with no owner, or one owned by the current player, is kept;
                            // only badges bound to a different character are released.
                            if (badge.owner != null && badge.owner != player)
                            {
                                badge.Release();
                                released++;
                            }
                        }
                        catch { }
                    }
                }
                if (released > 0)
                {
                    Probe.Append("buff sweep: 释放 " + released + " 个绑在旧玩家身上的徽标（快速重开）✓");
                }
            }
            catch (Exception e)
            {
                // Any other failure is logged. Because the schedule has already advanced, the
                // sweep retries two seconds later.
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] buff sweep failed: " + e);
            }
        }

        // 一份加成里每一项都回到中性值（百分比类为 1，其余为 0）
        private static bool IsNeutral(Stat.Values values)
        {
            // Reads the backing array through the ReorderableArray<Stat.Value> cast. Example:
            // {Percent 1.0, other 0} is neutral, {Percent 1.2} is not. An empty or null array
            // returns false, so the sweep never detaches an empty bonus. Null entries are skipped,
            // so an all-null array returns true.
            try
            {
                Stat.Value[] items = values != null ? ((ReorderableArray<Stat.Value>)values).values : null;
                if (items == null || items.Length == 0) return false;
                for (int i = 0; i < items.Length; i++)
                {
                    Stat.Value v = items[i];
                    if (v == null) continue;
                    // The 1e-6 tolerance absorbs float noise, so 1.0000001 on a percent entry
                    // still counts as neutral.
                    double neutral = v.categoryIndex == Stat.Category.Percent.index ? 1d : 0d;
                    if (Math.Abs(v.value - neutral) > 1e-6) return false;
                }
                return true;
            }
            catch { return false; }
        }

        // -------------------------- 新一局 --------------------------

        internal static void ClearAll()
        {
            // Public entry point; the reason string only labels the probe line.
            ClearAll("LevelManager.ResetGame");
        }

        private static void ClearAll(string why)
        {
            // The run counter advances before any work, so a failing reset is still numbered.
            _runs++;

            int hooksDone = 0;
            foreach (Action hook in Hooks)
            {
                // Each hook is isolated; hooksDone counts only hooks that returned without
                // throwing.
                try { hook(); hooksDone++; }
                catch (Exception e)
                {
                    if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] run reset hook failed: " + e);
                }
            }

            int autoDone = 0;
            // ResetRun methods are found afresh on every reset. A type that both registers a hook
            // and declares ResetRun is therefore cleaned through both paths.
            foreach (MethodInfo m in FindResetMethods())
            {
                try { m.Invoke(null, null); autoDone++; }
                catch (Exception e)
                {
                    if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] run reset auto hook failed (" + m.DeclaringType?.Name + "): " + e);
                }
            }

            // 摘属性 / 隐藏徽标：按字段类型扫本程序集的静态字段；
            // readonly 字段只从玩家身上摘，不置空。
            Characters.Character player = SafePlayer();
            // With no player, values are still nulled below but nothing is detached.
            Characters.Stat playerStat = player != null ? player.stat : null;
            int detached = 0, valuesCleared = 0, badgesHidden = 0;
            // This scan runs after the hooks. A hook that nulls its own Stat.Values field hides it
            // from this scan, so such a hook must detach the value itself.
            foreach (Type t in SafeTypes())
            {
                foreach (FieldInfo f in SafeStaticFields(t))
                {
                    try
                    {
                        if (f.FieldType == typeof(Stat.Values))
                        {
                            Stat.Values values = f.GetValue(null) as Stat.Values;
                            if (values == null) continue;
                            if (playerStat != null)
                            {
                                // detached counts detach calls made, not bonuses that were
                                // actually on the player.
                                playerStat.DetachValues(values);   // 没挂着是空操作
                                detached++;
                            }
                            // Readonly fields keep their object; only writable fields are nulled
                            // and counted.
                            if (!f.IsInitOnly) { f.SetValue(null, null); valuesCleared++; }
                        }
                        else if (f.FieldType == typeof(Badge))
                        {
                            Badge badge = f.GetValue(null) as Badge;
                            if (badge == null) continue;
                            // Unlike the sweep, a reset releases every non-null static badge,
                            // whatever its owner.
                            badge.Release();
                            badgesHidden++;
                        }
                    }
                    catch { /* 单个字段清理失败不影响其他 */ }
                }
            }
            if (playerStat != null)
            {
                // One stat recompute after all detaches; a failure here does not stop the probe
                // report.
                try { playerStat.Update(); } catch { /* ignore */ }
            }

            Probe.Append("run reset: " + why + " -> 清理 " + (hooksDone + autoDone) + " 处补丁状态（注册 " + hooksDone + " + 自动 " + autoDone + "）、摘掉 " + detached + " 份玩家属性（置空 " + valuesCleared + "）、隐藏 " + badgesHidden + " 个徽标 ✓（第 " + _runs + " 次）");
        }

        // -------------------------- 挂钩 ---------------------------

        // 当前玩家；取不到时返回 null
        private static Characters.Character SafePlayer()
        {
            // Any exception from the lookup is reported to callers as "no player".
            try { return ItemCopies.CurrentPlayer(); } catch { return null; }
        }

        private static Type[] SafeTypes()
        {
            // On a partial load failure, the types that did load are still returned, with nulls
            // filtered out.
            try { return typeof(Plugin).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException rle)
            {
                // 只拿加载得出来的那几个
                var good = new List<Type>();
                if (rle.Types != null) foreach (Type t in rle.Types) if (t != null) good.Add(t);
                return good.ToArray();
            }
            catch { return new Type[0]; }
        }

        private static FieldInfo[] SafeStaticFields(Type t)
        {
            try
            {
                // DeclaredOnly lists each static field only on its declaring type, so inherited
                // statics are not visited again through subclasses.
                return t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            }
            catch { return new FieldInfo[0]; }   // 某些类型取 Fields 会抛
        }

        // 把本程序集里的无参 void ResetRun() 静态方法全收上（RunReset 自己除外）
        private static List<MethodInfo> FindResetMethods()
        {
            var found = new List<MethodInfo>();
            foreach (Type t in SafeTypes())
            {
                // RunReset itself is skipped, so none of its own members are ever invoked as a
                // reset.
                if (t == null || t == typeof(RunReset)) continue;
                MethodInfo m;
                try
                {
                    // Type.EmptyTypes matches only parameterless overloads, and the binding flags
                    // exclude instance methods. Any lookup exception skips that type.
                    m = t.GetMethod("ResetRun",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                        null, Type.EmptyTypes, null);
                }
                catch { continue; }
                // A ResetRun that returns a value is ignored.
                if (m != null && m.ReturnType == typeof(void)) found.Add(m);
            }
            return found;
        }

        /// <summary>通关 / 自愿重开：LevelManager.ResetGame()。</summary>
        [HarmonyPatch(typeof(LevelManager), "ResetGame", new Type[0])]
        [HarmonyPostfix]
        private static void AfterResetGame()
        {
            // Postfix, so the clear runs after the game's own reset has finished.
            ClearAll("LevelManager.ResetGame()");
        }

        /// <summary>死亡重开：LevelManager.ResetGame(Chapter.Type)。</summary>
        [HarmonyPatch(typeof(LevelManager), "ResetGame", new Type[] { typeof(Chapter.Type) })]
        [HarmonyPostfix]
        private static void AfterResetGameChapter()
        {
            // Same clear for the chapter overload, labelled separately in the probe line.
            ClearAll("LevelManager.ResetGame(Chapter.Type)");
        }

        // ---------------- 玩家实例创建时的清理 ----------------
        // 本会话第一个玩家实例被创建（Awake）时清一次残留。
        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPostfix]
        private static void AfterPlayerAwake(Character __instance)
        {
            try
            {
                // Only characters of player type count; every other Awake is ignored.
                if (__instance == null || __instance.type != Character.Type.Player) return;
                int id = __instance.GetInstanceID();
                // A repeated Awake on the same instance changes nothing.
                if (id == _lastPlayerId) return;      // 同一实例不重复处理
                bool first = _lastPlayerId == 0;
                _lastPlayerId = id;
                // Only the first player of the session triggers a clear. Later players just update
                // the id, and their leftovers are handled by the ResetGame postfixes and the
                // sweep.
                if (first) ClearAll("本会话首个玩家实例（id=" + id + "）");
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] run reset awake hook failed: " + e);
            }
        }

        // 自检：挂钩目标方法在不在，顺带把自动发现到的 ResetRun() 汇报出来；汇报只输出一次
        internal static void SelfCheck()
        {
            try
            {
                // Both ResetGame overloads that the postfixes target are looked up by exact
                // parameter list.
                bool byHasParams = AccessTools.Method(typeof(LevelManager), "ResetGame", new Type[0], null) != null;
                bool byHasType = AccessTools.Method(typeof(LevelManager), "ResetGame", new Type[] { typeof(Chapter.Type) }, null) != null;
                var found = FindResetMethods();
                // The ResetRun scan still runs on every call, but the report is written only the
                // first time.
                if (!_scanLogged)
                {
                    _scanLogged = true;
                    Probe.Append("self-check run reset: ResetGame=" + (byHasParams ? "ok" : "MISSING") + "，ResetGame(Chapter.Type)=" + (byHasType ? "ok" : "MISSING") + "，注册钩子 " + Hooks.Count + " 个，自动发现 ResetRun() " + found.Count + " 个 -> " + ((byHasParams && byHasType) ? "PASS" : "FAIL"));
                }
            }
            catch (Exception e)
            {
                // Self-check failures go to the probe file rather than the plugin error log.
                Probe.Append("self-check run reset failed: " + e.Message);
            }
        }
    }
}
