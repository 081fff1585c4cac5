using System;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Gear.Items;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// Doubles the damage read from AttackDamage objects whose GameObject carries the item's name,
    /// and zeroes the item's trigger cooldown whenever it gets an owner. Every patch catches and
    /// logs its own exceptions, so none propagate into the game's call.
    /// </summary>
    internal static class CursedLiveEmbersPatch
    {
        internal const string ItemName = "CursedLiveEmbers";
        internal const double ExplosionDamageMultiplier = 2.0;
        private static long _explosionHits;
        private static string _lastRangeReport;

        internal static bool IsCursedLiveEmbers(Item item)
        {
            try
            {
                if (item == null || item.name == null)
                {
                    return false;
                }

                return NameMatches(item.name);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null never matches. A trailing "(Clone)" is stripped, then a prefix test runs, so
        /// "CursedLiveEmbers(Clone)" and any name beginning with ItemName both match.
        /// </summary>
        internal static bool NameMatches(string name)
        {
            if (name == null)
            {
                return false;
            }

            if (name.EndsWith("(Clone)", StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - "(Clone)".Length);
            }

            return name.StartsWith(ItemName, StringComparison.Ordinal);
        }

        // ---------------------------------------------------------------
        // 爆炸伤害 ×2
        // ---------------------------------------------------------------
        // AttackDamage 所在的 GameObject 名为 "CursedLiveEmbers"（含 "(Clone)" 拷贝）时，
        // 把 amount 的结果乘以倍率。

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Characters.AttackDamage), "get_amount")]
        private static void ExplosionDamageAmountPostfix(
            Characters.AttackDamage __instance,
            ref float __result)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }

                GameObject go = __instance.gameObject;
                if (go == null || !NameMatches(go.name))
                {
                    return;
                }

                float before = __result;
                // This postfix runs on every read of amount, not once per hit. A getter returning
                // 12.5 yields 25, and _explosionHits counts reads.
                __result = (float)(__result * ExplosionDamageMultiplier);

                _explosionHits++;
                string rangeReport = string.Format(
                    "{0}-{1} x{2:0.##}",
                    __instance.minAttackDamage,
                    __instance.maxAttackDamage,
                    ExplosionDamageMultiplier);
                // One line is logged per distinct min/max pair. Otherwise only reads 2 and 3 are
                // logged: the counter is bumped before the check, and the first read always
                // differs from the null starting report.
                if (rangeReport != _lastRangeReport)
                {
                    _lastRangeReport = rangeReport;
                    Probe.Append(string.Format(
                        "cursed embers explosion: base range {0}..{1} x{2:0.##} -> {3:0.##}..{4:0.##}  (this hit {5:0.###} -> {6:0.###})",
                        __instance.minAttackDamage,
                        __instance.maxAttackDamage,
                        ExplosionDamageMultiplier,
                        __instance.minAttackDamage * ExplosionDamageMultiplier,
                        __instance.maxAttackDamage * ExplosionDamageMultiplier,
                        before,
                        __result));
                }
                else if (_explosionHits <= 3)
                {
                    Probe.Append(string.Format(
                        "cursed embers explosion hit #{0}: {1:0.###} -> {2:0.###} (range {3}..{4})",
                        _explosionHits,
                        before,
                        __result,
                        __instance.minAttackDamage,
                        __instance.maxAttackDamage));
                }
            }
            catch (Exception exception)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] cursed embers damage patch failed: " + exception);
                }
            }
        }

        // ---------------------------------------------------------------
        // _ability.cooldownTime → 0
        // ---------------------------------------------------------------
        // 每次有 Item 被装上（Item.SetOwner 后置）时，若它是这把诅咒装备，
        // 就把它触发效果组件上的冷却置 0。

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Characters.Gear.Items.Item), "SetOwner")]
        private static void ZeroAbilityCooldown(
            Characters.Gear.Items.Item __instance,
            Characters.Character character)
        {
            try
            {
                if (!IsCursedLiveEmbers(__instance))
                {
                    return;
                }

                // Passing true includes inactive children, so components that start disabled are
                // also cleared.
                OperationByTriggerComponent[] operationComponents = __instance
                    .GetComponentsInChildren<OperationByTriggerComponent>(true);
                if (operationComponents == null || operationComponents.Length == 0)
                {
                    Probe.Append(
                        "cursed embers: OperationByTriggerComponent NOT FOUND under '" +
                        __instance.name + "' - 内置 cd 没被取消");
                    return;
                }

                // If a field exists but is not a float, SetValue throws and the outer catch ends
                // the loop for the remaining components.
                foreach (OperationByTriggerComponent component in operationComponents)
                {
                    if (component == null)
                    {
                        continue;
                    }

                    object ability = GetField(component, "_ability");
                    if (ability == null)
                    {
                        Probe.Append(
                            "cursed embers: '_ability' 字段取不到 - 内置 cd 没被取消");
                        continue;
                    }

                    object cooldownValue = GetField(ability, "_cooldownTime");
                    float before = cooldownValue is float
                        ? (float)cooldownValue
                        : float.NaN;
                    // The write is unconditional; only the log is skipped when the value was
                    // already 0. NaN marks a field that is missing or not a float, and it is
                    // logged as "?".
                    SetField(ability, "_cooldownTime", 0f);
                    if (float.IsNaN(before) || before != 0f)
                    {
                        Probe.Append(
                            "cursed embers: ability _cooldownTime " +
                            (float.IsNaN(before) ? "?" : before.ToString("0.###")) +
                            " -> 0 (item '" + __instance.name + "', ability " +
                            ability.GetType().Name + ")");
                    }
                }
            }
            catch (Exception exception)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] cursed embers cooldown patch failed: " + exception);
                }
            }
        }

        // ---------------------------------------------------------------
        // 反射工具（取引擎未公开的内部字段）
        // ---------------------------------------------------------------

        private static FieldInfo FindField(Type type, string name)
        {
            // GetField with DeclaredOnly looks at one type at a time, and private fields of a base
            // class are not visible through a derived type. The loop therefore climbs BaseType,
            // and the most derived declaration wins.
            for (Type current = type; current != null; current = current.BaseType)
            {
                FieldInfo field = current.GetField(
                    name,
                    BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field;
                }
            }

            return null;
        }

        private static object GetField(object target, string name)
        {
            if (target == null)
            {
                return null;
            }

            // The lookup uses the runtime type, so fields on a subclass of the declared type are
            // also found.
            FieldInfo field = FindField(target.GetType(), name);
            return field == null ? null : field.GetValue(target);
        }

        private static void SetField(object target, string name, object value)
        {
            if (target == null)
            {
                return;
            }

            FieldInfo field = FindField(target.GetType(), name);
            if (field != null)
            {
                field.SetValue(target, value);
            }
        }

        internal static void SelfCheck()
        {
            try
            {
                // 桥接字段（OperationByTriggerComponent._ability / AbilityByTrigger._cooldownTime）
                // 若引擎改名，补丁就会静默失效；这里先核实它们还在。
                FieldInfo abilityField = FindField(typeof(Characters.Abilities.OperationByTriggerComponent), "_ability");
                // The lookup uses the declared type of _ability; fields that exist only on a
                // runtime subtype are not seen here.
                FieldInfo cooldownField = abilityField == null
                    ? null
                    : FindField(abilityField.FieldType, "_cooldownTime");
                // 爆炸造伤数值的 getter 也核实：AttackDamage.amount 若改名，爆炸×2 会静默失效。
                PropertyInfo amountProperty = AccessTools.Property(typeof(Characters.AttackDamage), "amount");
                // PASS needs all three members. A FAIL also goes to the error log.
                bool okBridge = abilityField != null && cooldownField != null && amountProperty != null;
                string verdict = "self-check cursed embers: " +
                    "OperationByTriggerComponent._ability=" + (abilityField != null ? "ok" : "MISSING") + ", " +
                    "_cooldownTime=" + (cooldownField != null ? "ok" : "MISSING") + ", " +
                    "AttackDamage.amount=" + (amountProperty != null ? "ok" : "MISSING") + " " +
                    string.Format("-> {0} (cd -> 0, explosion base x{1:0.##})", okBridge ? "PASS" : "FAIL", ExplosionDamageMultiplier);
                Probe.Append(verdict);
                if (!okBridge && Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] " + verdict);
                }
            }
            catch (Exception exception)
            {
                Probe.Append("self-check cursed embers failed: " + exception.Message);
            }
        }
    }
}
