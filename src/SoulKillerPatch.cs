/*
 * Multiplies the numeric fields of each SoulKiller item's abilities by 1.5 once the item gets an
 * owner. A postfix on Item.SetOwner finds every component under the item that has an _ability
 * field. Scale then walks that ability's class chain and writes each eligible int, float or double
 * field back through ItemDataTweaksPatch.Write. A weak table marks each ability object as done, so
 * later SetOwner calls skip it.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Characters.Gear.Items;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 灵魂杀手 (SoulKiller)：数值 1.5 倍。
    /// SetOwner 后置：道具下每个组件的 _ability 上的全部数字字段（int/float/double）×1.5，
    /// 冷却与剩余时间类字段不动；每个 ability 实例只放大一次。
    /// </summary>
    internal static class SoulKillerPatch
    {
        internal const string ItemName = "SoulKiller";
        internal const double Multiplier = 1.5;
        /// <summary>
        /// Keyed by object reference and does not keep the ability alive; the presence of an entry
        /// alone means it was scaled.
        /// </summary>
        private static readonly ConditionalWeakTable<object, object> Scaled = new ConditionalWeakTable<object, object>();
        /// <summary>
        /// Running count of abilities scaled across all items, shown in the log line and the
        /// self-check.
        /// </summary>
        private static int _abilities;

        [HarmonyPostfix, HarmonyPatch(typeof(Item), "SetOwner")]
        private static void ScaleValues(Item __instance)
        {
            try
            {
                if (__instance == null || __instance.name == null || __instance.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) return;
                foreach (Component c in __instance.GetComponentsInChildren<Component>(true))
                {
                    // Components with no _ability field, or with a null one, are skipped.
                    FieldInfo af = c != null ? AccessTools.Field(c.GetType(), "_ability") : null;
                    object ability = af != null ? af.GetValue(c) : null;
                    if (ability == null || Scaled.TryGetValue(ability, out _)) continue;
                    // The ability is marked before scaling, so even if Scale throws it is not
                    // scaled a second time.
                    Scaled.Add(ability, null);
                    int n = Scale(ability);
                    _abilities++;
                    Probe.Append("soul killer: " + ability.GetType().Name + " 的 " + n + " 个数值 x" + Multiplier + "（道具 '" + __instance.name + "'，第 " + _abilities + " 个能力）");
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] soul killer patch failed: " + e); }
        }

        private static int Scale(object ability)
        {
            int n = 0;
            // DeclaredOnly plus the walk up BaseType reaches private fields of base classes, which
            // GetFields on the leaf type would not return.
            for (Type t = ability.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // 冷却放大等于削弱，剩余时间是运行状态，都跳过
                    if (f.IsInitOnly || f.Name.IndexOf("cooldown", StringComparison.OrdinalIgnoreCase) >= 0 || f.Name.IndexOf("remain", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (f.FieldType != typeof(int) && f.FieldType != typeof(float) && f.FieldType != typeof(double)) continue;
                    // Example: a float 10 becomes 15, and an int 3 is handed to Write as 4.5.
                    ItemDataTweaksPatch.Write(f, ability, Convert.ToDouble(f.GetValue(ability)) * Multiplier);
                    n++;
                }
            }
            return n;
        }

        internal static void SelfCheck()
        {
            try
            {
                bool ok = AccessTools.Method(typeof(Item), "SetOwner") != null;
                Probe.Append("self-check soul killer: Item.SetOwner=" + (ok ? "ok" : "MISSING") + " -> " + (ok ? "PASS" : "FAIL") + "（数值 x" + Multiplier + "，已放大 " + _abilities + " 个能力）");
            }
            catch (Exception e) { Probe.Append("self-check soul killer failed: " + e.Message); }
        }
    }
}
