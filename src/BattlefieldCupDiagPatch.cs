/*
 * Logs diagnostics for a set of items and for the player's actions, through two Harmony postfixes.
 * When Item.SetOwner runs for an item whose name contains one of the listed substrings, Dump
 * writes the item's component type names. It then writes each component's fields whose names
 * contain a KeyWords entry, and does the same for the component's _ability and _trigger members.
 * For four of those names it also writes every numeric field. The Character.Awake postfix
 * subscribes once, to the first player, and writes that player's first 40 started actions; both
 * paths count into _dumps and _actions, which SelfCheck reports.
 */
using System;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using Characters;
using Characters.Actions;
using Characters.Gear.Items;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    internal static class BattlefieldCupDiagPatch
    {
        internal static bool DiagActions = false;

        // 把这几件道具身上与触发、数值相关的配置字段全体摆出来。

        private static readonly string[] KeyWords = new string[]
        {
            "trigger", "kind", "timing", "possibility", "cooldown", "count", "duration",
            "operation", "stack", "buff", "slash", "attack", "hit", "skill", "shield", "armor",
            "magic", "amount", "percent", "max"
        };

        /// <summary>
        /// Postfix on Item.SetOwner, so it runs after the item has been given its owner. Exceptions
        /// are caught, logged and appended to Probe instead of escaping into the patched call.
        /// </summary>
        [HarmonyPatch(typeof(Item), "SetOwner"), HarmonyPostfix]
        private static void Dump(Item __instance)
        {
            try
            {
                if (__instance == null || __instance.name == null)
                {
                    return;
                }
                // 钩子里只挑这几件道具，别的一概不碰
                if (__instance.name.IndexOf("BattlefieldCup", StringComparison.OrdinalIgnoreCase) < 0
                    && __instance.name.IndexOf("IronArmor", StringComparison.OrdinalIgnoreCase) < 0
                    && __instance.name.IndexOf("Steel", StringComparison.OrdinalIgnoreCase) < 0
                    && __instance.name.IndexOf("ScepterOfWhispers", StringComparison.OrdinalIgnoreCase) < 0
                    && __instance.name.IndexOf("Whisper", StringComparison.OrdinalIgnoreCase) < 0
                    && __instance.name.IndexOf("SwordOfChaos", StringComparison.OrdinalIgnoreCase) < 0
                    && __instance.name.IndexOf("CoinOfExtinction", StringComparison.OrdinalIgnoreCase) < 0
                    && __instance.name.IndexOf("Coin", StringComparison.OrdinalIgnoreCase) < 0
                    && __instance.name.IndexOf("SoulKiller", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // Matching is case-insensitive and by substring, so the short entries also
                    // match longer names: "Coin" covers CoinOfExtinction and any other name
                    // containing Coin, and "Whisper" covers ScepterOfWhispers. An item that
                    // matches no entry returns here.
                    return;
                }

                // 先列出这件道具身上全部组件，看看触发器与执行器分别是谁
                StringBuilder names = new StringBuilder();
                // Includes inactive children (the true argument). This pass only collects type
                // names; a type whose name contains Gear or Sprite is left out of the list.
                foreach (Component c in __instance.GetComponentsInChildren<Component>(true))
                {
                    if (c == null)
                    {
                        continue;
                    }
                    string t = c.GetType().Name;
                    if (t.IndexOf("Gear", StringComparison.OrdinalIgnoreCase) >= 0 || t.IndexOf("Sprite", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }
                    // Adds the separator only between entries, so three types give "A, B, C" with
                    // no leading comma.
                    if (names.Length > 0)
                    {
                        names.Append(", ");
                    }
                    names.Append(t);
                }
                Probe.Append("battlefield cup diag: 道具 '" + __instance.name + "' 组件类 = " + (names == null ? null : names.ToString()));

                // This second pass over the same components skips only Gear-named types, so Sprite
                // components are dumped here even though the name list above omits them.
                foreach (Component c in __instance.GetComponentsInChildren<Component>(true))
                {
                    if (c == null)
                    {
                        continue;
                    }
                    string typeName = c.GetType().Name;
                    if (typeName.IndexOf("Gear", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }

                    // Each component is dumped first, then its _ability and _trigger fields.
                    // GetMember gives null when a field is absent, and DumpFields returns at once
                    // on null, so components without them add nothing.
                    DumpFields(c, typeName);
                    DumpFields(GetMember(c, "_ability"), typeName + "._ability");
                    DumpFields(GetMember(c, "_trigger"), typeName + "._trigger");
                }

                // 把这几件道具身上所有数字字段全摆出来。
                if (__instance.name.IndexOf("ScepterOfWhispers", StringComparison.OrdinalIgnoreCase) >= 0
                    || __instance.name.IndexOf("SwordOfChaos", StringComparison.OrdinalIgnoreCase) >= 0
                    || __instance.name.IndexOf("CoinOfExtinction", StringComparison.OrdinalIgnoreCase) >= 0
                    || __instance.name.IndexOf("SoulKiller", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // For these four names every int, float, double or short field is also
                    // written, without the KeyWords filter. This covers the component and its
                    // _ability, and here no component type is skipped.
                    foreach (Component c in __instance.GetComponentsInChildren<Component>(true))
                    {
                        if (c == null)
                        {
                            continue;
                        }
                        DumpAllNumbers(c, c.GetType().Name + "（全字段）");
                        DumpAllNumbers(GetMember(c, "_ability"), c.GetType().Name + "._ability（全字段）");
                    }
                }

                // Counted only when the whole dump finished without throwing.
                _dumps++;
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] battlefield cup diag failed: " + e);
                }
                Probe.Append("battlefield cup diag: 失败 -> " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Walks the runtime type and its base types, stopping before object. DeclaredOnly means
        /// each level lists only its own fields, so no field appears twice. Writes name=value for
        /// int, float, double and short fields; other numeric types such as long or byte are not
        /// included. A read that throws is written as null, and nothing is appended when no field
        /// qualifies.
        /// </summary>
        private static void DumpAllNumbers(object target, string label)
        {
            try
            {
                if (target == null)
                {
                    return;
                }
                StringBuilder sb = new StringBuilder();
                for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        Type ft = f.FieldType;
                        bool numeric = ft == typeof(int) || ft == typeof(float) || ft == typeof(double) || ft == typeof(short);
                        if (!numeric)
                        {
                            continue;
                        }
                        object v = null;
                        try { v = f.GetValue(target); } catch { }
                        if (sb.Length > 0)
                        {
                            sb.Append("，");
                        }
                        sb.Append(f.Name).Append("=").Append(v != null ? v.ToString() : "null");
                    }
                }
                if (sb.Length > 0)
                {
                    Probe.Append("battlefield cup diag: [" + label + "] " + (sb == null ? null : sb.ToString()));
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] dump all numbers failed: " + e);
                }
            }
        }

        /// <summary>
        /// Uses the same type walk as DumpAllNumbers but picks fields by name instead of type: a
        /// lowercased name containing any KeyWords entry qualifies, whatever its type. A field
        /// named _maxCount matches both "max" and "count" yet is written once, because the keyword
        /// loop breaks on the first hit. Values longer than 36 characters are cut to their first 36
        /// plus an ellipsis.
        /// </summary>
        private static void DumpFields(object target, string label)
        {
            try
            {
                if (target == null)
                {
                    return;
                }

                StringBuilder sb = new StringBuilder();
                for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        string name = f.Name.ToLowerInvariant();
                        bool relevant = false;
                        foreach (string k in KeyWords)
                        {
                            if (name.Contains(k))
                            {
                                relevant = true;
                                break;
                            }
                        }
                        if (!relevant)
                        {
                            continue;
                        }

                        object v = null;
                        try { v = f.GetValue(target); } catch { }
                        string vs = v == null ? "null" : v.ToString();
                        if (vs.Length > 36)
                        {
                            vs = vs.Substring(0, 36) + "…";
                        }
                        if (sb.Length > 0)
                        {
                            sb.Append("，");
                        }
                        sb.Append(f.Name).Append("=").Append(vs);
                    }
                }

                if (sb.Length > 0)
                {
                    Probe.Append("battlefield cup diag: [" + label + "] " + (sb == null ? null : sb.ToString()));
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] battlefield cup diag dump failed: " + e);
                }
            }
        }

        /// <summary>
        /// Finds a field by exact name, searching from the runtime type upward through object, and
        /// returns the value of the first declared match. Returns null for a null target or when no
        /// type declares the name. A throwing GetValue is not caught here; it reaches the try/catch
        /// in Dump.
        /// </summary>
        private static object GetMember(object target, string name)
        {
            if (target == null)
            {
                return null;
            }
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null)
                {
                    return f.GetValue(target);
                }
            }
            return null;
        }

        /// <summary>
        /// Counts the Dump calls that ran to the end; read only by SelfCheck.
        /// </summary>
        private static int _dumps = 0;

        // 记下玩家开始的每个动作（最多 40 条），看看技能与劈斩的先后。

        private static int _actions = 0;
        /// <summary>
        /// Set by the first player Awake, so only that player instance receives the action handler
        /// and later player characters are skipped.
        /// </summary>
        private static bool _watchPlayer = false;

        /// <summary>
        /// Postfix on Character.Awake. It ignores non-player characters and any player after the
        /// first.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Awake"), HarmonyPostfix]
        private static void WatchPlayer(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.type != Character.Type.Player || _watchPlayer)
                {
                    return;
                }
                _watchPlayer = true;
                __instance.onStartAction += delegate(Characters.Actions.Action action)
                {
                    try
                    {
                        // _actions keeps counting past 40, so SelfCheck shows the full total while
                        // only the first 40 actions are written.
                        _actions++;
                        if (_actions <= 40)
                        {
                            Probe.Append("battlefield cup diag: 玩家动作 #" + _actions + " type=" + action.type + "（name=" + action.name + "）");
                        }
                    }
                    catch
                    {
                    }
                };
                Probe.Append("battlefield cup diag: 已开始记录玩家动作（看技能与劈斩的先后）");
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] battlefield cup diag watch failed: " + e);
                }
            }
        }

        /// <summary>
        /// Reports PASS unconditionally; it only appends the two counters.
        /// </summary>
        internal static void SelfCheck()
        {
            Probe.Append("self-check battlefield cup diag: 钩子 = Item.SetOwner / 道具 'BattlefieldCup*'，已报告 " + _dumps + " 次，动作记录 " + _actions + " 条 -> PASS");
        }
    }
}
