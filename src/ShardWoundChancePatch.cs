/*
 * Raises the chance of one specific ApplyStatus operation just before it runs. Harmony prefixes on
 * both ApplyStatus.Run overloads pass the instance to Fix. Fix checks the operation's top-level
 * root object and, when that root's name contains the prefix, rewrites the private _chance field
 * from 10 to 20. SelfCheck looks up the same two overloads and the field again and reports PASS or
 * FAIL along with the number of rewrites so far.
 */
using System;
using System.Reflection;
using Characters.Operations;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 盛开的刀刃碎片（HorribleBladeShards_2_Slash）命中时施加创伤的概率 10% -> 20%。
    /// 在 ApplyStatus.Run 的两个重载前，把根对象名包含该前缀的 ApplyStatus 的
    /// _chance 10 -> 20；其他 ApplyStatus 不受影响。
    /// </summary>
    internal static class ShardWoundChancePatch
    {
        /// <summary>
        /// Ordinal substring match on the root name, so a suffix such as "(Clone)" after the prefix
        /// still matches.
        /// </summary>
        internal const string PrefabRootPrefix = "HorribleBladeShards_2_Slash";
        internal const int ExpectedChance = 10;
        internal const int NewChance = 20;

        private static FieldInfo _chanceField;
        private static int _patched;
        private static string _lastReport;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ApplyStatus), nameof(ApplyStatus.Run), new Type[] { typeof(Characters.Character), typeof(Characters.Character) })]
        private static void RunTwoArgsPrefix(ApplyStatus __instance)
        {
            Fix(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ApplyStatus), nameof(ApplyStatus.Run), new Type[] { typeof(Characters.Character) })]
        private static void RunOneArgPrefix(ApplyStatus __instance)
        {
            Fix(__instance);
        }

        private static void Fix(ApplyStatus operation)
        {
            try
            {
                if (operation == null) return;

                // Uses transform.root, so the prefix may sit on any top-level ancestor, not only
                // on the operation's own object.
                Transform root = operation.transform != null ? operation.transform.root : null;
                if (root == null || root.name == null) return;
                if (root.name.IndexOf(PrefabRootPrefix, StringComparison.Ordinal) < 0) return;

                // The lookup result is cached in a static, but while it stays null the lookup is
                // retried on every call.
                if (_chanceField == null)
                {
                    _chanceField = AccessTools.Field(typeof(ApplyStatus), "_chance");
                }
                if (_chanceField == null) return;

                object value = _chanceField.GetValue(operation);
                // A boxed non-int or null becomes -1 and fails the check below. After the write
                // the field reads 20, so later runs of the same instance skip it and each instance
                // is rewritten at most once.
                int current = value is int ? (int)value : -1;
                if (current != ExpectedChance) return;   // 形状变了就跳过，绝不乱写

                _chanceField.SetValue(operation, NewChance);
                // Counts rewritten instances, not runs; for example, three spawned shard
                // operations give 3.
                _patched++;
                Probe.AppendOnce(ref _lastReport,
                    "shard wound chance: ApplyStatus._chance " + current + " -> " + NewChance
                    + " on '" + root.name + "'（盛开的刀刃碎片施加创伤概率）");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, and a void prefix lets the original Run proceed
                // either way.
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] shard wound chance failed: " + ex);
            }
        }

        internal static void SelfCheck()
        {
            try
            {
                MethodInfo three = AccessTools.Method(typeof(ApplyStatus), nameof(ApplyStatus.Run),
                    new Type[] { typeof(Characters.Character), typeof(Characters.Character) });
                MethodInfo one = AccessTools.Method(typeof(ApplyStatus), nameof(ApplyStatus.Run),
                    new Type[] { typeof(Characters.Character) });
                FieldInfo chance = AccessTools.Field(typeof(ApplyStatus), "_chance");
                // PASS requires all three reflection lookups to succeed; only a FAIL is also
                // written to the error log.
                bool allFound = three != null && one != null && chance != null;
                string msg = "self-check shard wound chance: ApplyStatus.Run(owner,target)="
                    + (three != null ? "ok" : "MISSING") + ", Run(target)="
                    + (one != null ? "ok" : "MISSING") + ", _chance="
                    + (chance != null ? "ok" : "MISSING") + " "
                    + "=> " + (allFound ? "PASS" : "FAIL")
                    + " (prefab '" + PrefabRootPrefix + "*': " + ExpectedChance + " -> "
                    + NewChance + ", patched=" + _patched + ")";
                Probe.Append(msg);
                if (!allFound && Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] " + msg);
            }
            catch (Exception ex)
            {
                Probe.Append("self-check shard wound chance failed: " + ex.Message);
            }
        }
    }
}
