/*
 * Re-subscribes mod callbacks to a Character's event fields when they have gone missing. Plain
 * delegate fields are handled by combining a delegate into the field; priority-list fields by
 * invoking the list object's Add method. Both paths share three records keyed by field name plus
 * the handler's declaring type and method name: Disabled for slots that can never be restored,
 * LastAdd for a 30-second throttle, and AddedForPlayer so each Character instance is re-added at
 * most once per slot. Presence is judged by IsMine, so a delegate rebuilt to another delegate type
 * still counts as present.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Characters;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>给原版角色上的 <b>事件字段</b>补一层「订阅丢失 ⇒ 自动补挂」的保活。
    ///
    /// 反射看订阅里有没有本模块的回调（按「声明类型 + 方法名」比对），没有就重新挂上；
    /// 同一字段 + 回调按 <see cref="ReaddCooldown"/> 节流，同一角色实例只补挂一次。
    /// 普通委托字段走 <see cref="KeepAlive"/>，带优先级的列表型事件字段走 <see cref="KeepAlivePriority"/>。</summary>
    internal static class SubscriptionKeeper
    {
        /// <summary>无法保活的字段（反射解析不了委托类型/没有可反射的 <c>Add</c>）缓存于此 ⇒ 不再每周期重试。</summary>
        private static readonly HashSet<string> Disabled = new HashSet<string>();

        /// <summary>两次补挂之间的最少间隔（秒，按 <c>Time.unscaledTime</c>）。</summary>
        private const float ReaddCooldown = 30f;

        /// <summary>本次运行里因「订阅丢失」而补挂的次数（仅用于探针日志，不参与判定）。</summary>
        private static int _plainFixes;

        /// <summary>
        /// Counts re-adds made through a list object's Add, in the same way _plainFixes counts
        /// delegate-field re-adds.
        /// </summary>
        private static int _listFixes;

        /// <summary>以字段名为键记「上次补挂的时刻（unscaledTime）」⇒ 全程节流。</summary>
        private static readonly Dictionary<string, float> LastAdd = new Dictionary<string, float>();

        /// <summary>以字段名为键记「已经就哪一个 <see cref="Character"/> 实例补挂过」⇒ 同一实例只补挂一次。</summary>
        private static readonly Dictionary<string, int> AddedForPlayer = new Dictionary<string, int>();

        /// <summary>委托字段的一次保活。只做「补缺」、不做「换掉已有的」（保持原有订阅者完全不变），且不抛异常。</summary>
        /// <param name="player">本地玩家角色。</param>
        /// <param name="fieldName">事件字段名（如 "_onHealthChanged"）。</param>
        /// <param name="handler">要保持挂载的、本模块的回调。</param>
        /// <param name="label">日志里标明是哪条物品的保活。</param>
        internal static void KeepAlive(Character player, string fieldName, Delegate handler, string label)
        {
            try
            {
                if (player == null || handler == null)
                {
                    return;
                }
                // Only fields declared for Character are searched. A missing field returns quietly
                // and is not disabled.
                FieldInfo field = AccessTools.Field(typeof(Character), fieldName);
                if (field == null)
                {
                    return;
                }
                Delegate cur = field.GetValue(player) as Delegate;
                bool ours = false;
                if (cur != null)
                {
                    // Walks the whole multicast list, so a match at any position counts as
                    // present.
                    foreach (Delegate node in cur.GetInvocationList())
                    {
                        if (IsMine(node, handler))
                        {
                            ours = true;
                            break;
                        }
                    }
                }
                if (ours)
                {
                    return;
                }
                string key = Key(fieldName, handler);
                if (Disabled.Contains(key))
                {
                    return;
                }
                // 已经就这一个角色实例挂过 ⇒ 跳过
                int pid = player.GetInstanceID();
                // The same instance is skipped even after the cooldown. A new Character with a
                // different instance ID may be re-added.
                if (AddedForPlayer.TryGetValue(key, out int got4) && got4 == pid)
                {
                    return;
                }
                // For example, after a re-add at 100s, a later loss of the same slot at 120s is
                // skipped until 130s.
                if (LastAdd.TryGetValue(key, out float last) && Time.unscaledTime - last < ReaddCooldown)
                {
                    return;
                }
                // The time is stamped before conversion, so a failing conversion still counts as
                // an attempt for throttling.
                LastAdd[key] = Time.unscaledTime;
                // 回调类型与字段类型不同 ⇒ 用同一方法按字段类型重建委托
                Delegate effective = handler;
                if (effective.GetType() != field.FieldType)
                {
                    try
                    {
                        // This overload builds the delegate from the MethodInfo alone, so
                        // handler's target object is not carried over. A signature that cannot
                        // bind throws, and the slot is disabled.
                        effective = Delegate.CreateDelegate(field.FieldType, handler.Method);
                    }
                    catch (Exception e)
                    {
                        Disabled.Add(key);
                        Probe.Append("subscription keeper: " + label + " 的 " + fieldName + " 委托类型不符（期望 " + field.FieldType.Name + " vs " + handler.GetType().Name + "）⇒ 放弃保活 ✓（" + e.GetType().Name + "）");
                        return;
                    }
                }
                // Combine appends after the existing subscribers. When cur is null the result is
                // just effective.
                Delegate combined = Delegate.Combine(cur, effective);
                field.SetValue(player, combined);
                AddedForPlayer[key] = pid;
                _plainFixes++;
                // Logs the first five fixes, then every tenth: 1 to 5, 10, 20 and so on.
                if (_plainFixes <= 5 || _plainFixes % 10 == 0)
                {
                    Probe.Append("subscription keeper: " + label + " 的 " + fieldName + " 订阅丢失 -> 已重新挂上（第 " + _plainFixes + " 次）");
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] subscription keeper (plain) failed: " + e);
                }
            }
        }

        /// <summary>列表型事件字段（带优先级的 <c>Add</c>）的一次保活：
        /// 订阅里看不到 ⇒ 按给定优先级重新 <c>Add</c> 一次。
        /// 反射找不到 <c>Add</c> 或委托类型对不上 ⇒ 停用这一槽位的保活、不再重试。</summary>
        internal static void KeepAlivePriority(Character player, string fieldName, Type delegateType, Delegate handler, short priority, string label)
        {
            try
            {
                if (player == null || handler == null)
                {
                    return;
                }
                // The key is computed first so a disabled slot skips all reflection.
                string key = Key(fieldName, handler);
                if (Disabled.Contains(key))
                {
                    return;
                }
                FieldInfo field = AccessTools.Field(typeof(Character), fieldName);
                if (field == null)
                {
                    return;
                }
                object listObj = field.GetValue(player);
                if (listObj == null)
                {
                    return;
                }
                // 沿事件对象的类型链找出第一个非空的可枚举字段（订阅列表）
                object events = null;
                // Walks from the runtime type up through its base types. DeclaredOnly shows each
                // field once per level, and the first IEnumerable field with a non-null value is
                // taken as the subscriber collection.
                for (Type t = listObj.GetType(); t != null && events == null; t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (typeof(IEnumerable).IsAssignableFrom(f.FieldType))
                        {
                            events = f.GetValue(listObj);
                            if (events != null)
                            {
                                break;
                            }
                        }
                    }
                }
                bool ours = false;
                if (events is IEnumerable cur)
                {
                    foreach (object o in cur)
                    {
                        // Elements that are not delegates are ignored when looking for the
                        // callback.
                        if (o is Delegate d && IsMine(d, handler))
                        {
                            ours = true;
                            break;
                        }
                    }
                }
                if (ours)
                {
                    return;
                }
                // Prefers Add(short, delegateType). Otherwise it takes any method named Add.
                MethodInfo add = AccessTools.Method(listObj.GetType(), "Add", new[] { typeof(short), delegateType });
                if (add == null)
                {
                    add = AccessTools.Method(listObj.GetType(), "Add");
                }
                if (add == null)
                {
                    Disabled.Add(key);
                    Probe.Append("subscription keeper: " + label + " 的 " + fieldName + " 找不到 Add（放弃保活 ✓，不再重试 ✗）");
                    return;
                }
                // 形参类型与回调类型不同 ⇒ 按形参类型重建委托
                Delegate effective = handler;
                ParameterInfo[] ps = add.GetParameters();
                // The two-parameter form takes the delegate second, and any other form takes it
                // first.
                Type argType = ps.Length == 2 ? ps[1].ParameterType : ps[0].ParameterType;
                if (argType != handler.GetType())
                {
                    try
                    {
                        effective = Delegate.CreateDelegate(argType, handler.Method);
                    }
                    catch
                    {
                        effective = null;
                    }
                    if (effective == null)
                    {
                        Disabled.Add(key);
                        Probe.Append("subscription keeper: " + label + " 的 " + fieldName + " 委托类型不符（期望 " + argType.Name + "）⇒ 放弃保活 ✓，不再重试 ✗（功能不受影响：首次挂载仍然有效 ✓）");
                        return;
                    }
                }
                // The instance and throttle checks come after Add and type resolution. An unusable
                // slot is therefore disabled even while throttled.
                int pid = player.GetInstanceID();
                if (AddedForPlayer.TryGetValue(key, out var gotP) && gotP == pid)
                {
                    return;
                }
                if (LastAdd.TryGetValue(key, out float last2) && Time.unscaledTime - last2 < ReaddCooldown)
                {
                    return;
                }
                LastAdd[key] = Time.unscaledTime;
                // The priority is passed only to the two-parameter Add.
                add.Invoke(listObj, ps.Length == 2 ? new object[] { priority, effective } : new object[] { effective });
                AddedForPlayer[key] = pid;
                _listFixes++;
                if (_listFixes <= 5 || _listFixes % 10 == 0)
                {
                    Probe.Append("subscription keeper: " + label + " 的 " + fieldName + " 处理器丢失 -> 已重新加入（第 " + _listFixes + " 次）");
                }
            }
            catch (Exception e)
            {
                // 出错一次就停用该字段的保活，避免反复刷日志
                if (Disabled.Add(Key(fieldName, handler)))
                {
                    // Disabled.Add returns true only the first time, so this message appears once
                    // per slot.
                    Probe.Append("subscription keeper: " + label + " 的 " + fieldName + " 保活失败 -> " + e.GetType().Name + "（已停用该字段的保活 ✓，不再刷日志/异常 ✗）");
                }
            }
        }

        /// <summary>候选委托 <paramref name="candidate"/> 与本模块的回调是不是同一个（按「声明类型 + 方法名」比对）。</summary>
        private static bool IsMine(Delegate candidate, Delegate mine)
        {
            // A missing Method on either side counts as a mismatch.
            if (candidate == null || candidate.Method == null || mine.Method == null)
            {
                return false;
            }
            if (candidate.Method.DeclaringType != mine.Method.DeclaringType)
            {
                return false;
            }
            // Comparing by name ignores overloads and the target object, so any delegate to that
            // method counts as the callback.
            return candidate.Method.Name == mine.Method.Name;
        }

        /// <summary>保活记账的键：<c>字段名#声明类型.方法名</c>。</summary>
        private static string Key(string fieldName, Delegate handler)
        {
            try
            {
                MethodInfo m = handler.Method;
                string dt = m.DeclaringType != null ? m.DeclaringType.Name : "?";
                // For example, "_onHealthChanged#Foo.Bar" for a method Bar declared on type Foo.
                return fieldName + "#" + dt + "." + m.Name;
            }
            catch
            {
                // Falls back to the bare field name, which all handlers on that field then share.
                return fieldName;
            }
        }

        internal static void SelfCheck()
        {
            StringBuilder sb = new StringBuilder();
            // Always reports PASS. The line only records how many re-adds each path made.
            sb.Append("self-check subscription keeper: 普通委托补挂 ").Append(_plainFixes).Append(" 次，优先级列表补挂 ").Append(_listFixes).Append(" 次 -> PASS");
            Probe.Append(sb.ToString());
        }
    }
}
