/*
 * Removes the cooldown from the "Aftershocks" item each time an item gets an owner. A Harmony
 * postfix on Item.SetOwner checks the item's name, collects every OnApplyStatusComponent under it,
 * and uses reflection to set the private _cooldownTime and _remainCooldownTime of each component's
 * _trigger to 0. The reflection helpers search the runtime type and then its base types. Static
 * counters record how many items and triggers were changed, and Summary reports them. SelfCheck
 * confirms that the three private fields exist on the declared types.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Characters.Abilities.Triggers;
using Characters.Gear.Items;
using HarmonyLib;

namespace StrongerItems
{
    // 「余震」去冷却：
    //   在装备「余震」时（Item.SetOwner 之后），遍历该饰品挂着的
    //   Characters.Abilities.Triggers.OnApplyStatusComponent，拿出它私有字段
    //   _trigger（OnApplyStatus 触发器），把 _cooldownTime、_remainCooldownTime 都设 0。
    // 仅当物品叫 “Aftershocks” 才处理。
    // 其余字段（如 _possibility）一概不动。
    [HarmonyPatch(typeof(Item), "SetOwner")]
    internal static class AftershockPatch
    {
        /// <summary>
        /// The comparison is exact and case-sensitive, and it happens after one "(Clone)" suffix
        /// has been removed.
        /// </summary>
        internal const string ItemName = "Aftershocks";

        /// <summary>
        /// These static counters are never reset, so they add up over every SetOwner call in the
        /// process. Summary is the only reader.
        /// </summary>
        private static int _patchedItems;
        private static int _removedCooldowns;

        // 物品名可能带 "(Clone)" 后缀；去掉后与 "Aftershocks" 比较。
        internal static bool IsAftershocks(Item item)
        {
            // Any exception while reading the name counts as "not Aftershocks".
            try
            {
                if (item == null || item.name == null) return false;
                string name = item.name;
                // For example, "Aftershocks(Clone)" becomes "Aftershocks" and matches. Only one
                // suffix is removed, so "Aftershocks(Clone)(Clone)" becomes "Aftershocks(Clone)"
                // and does not match.
                if (name.EndsWith("(Clone)", StringComparison.Ordinal))
                    name = name.Substring(0, name.Length - "(Clone)".Length);
                return name == ItemName;
            }
            catch
            {
                return false;
            }
        }

        [HarmonyPostfix]
        private static void RemoveTriggerCooldown(Item __instance, Character character)
        {
            try
            {
                if (!IsAftershocks(__instance)) return;
                // Passing true also includes components on inactive child objects.
                OnApplyStatusComponent[] comps = __instance.GetComponentsInChildren<OnApplyStatusComponent>(true);
                if (comps == null || comps.Length == 0)
                {
                    Probe.Append($"aftershock: OnApplyStatusComponent NOT FOUND under '{__instance.name}' - 冷却没被去掉（预制体结构变了？）");
                    return;
                }
                // This counts the item once it has any component, even if every _trigger lookup
                // below then fails.
                _patchedItems++;
                foreach (OnApplyStatusComponent comp in comps)
                {
                    if (comp == null) continue;
                    // GetField returns null both when the field is missing and when it holds null,
                    // so the message below does not tell these cases apart.
                    object trigger = GetField(comp, "_trigger");
                    if (trigger == null)
                    {
                        Probe.Append("aftershock: '_trigger' 字段取不到 - 冷却没被去掉");
                        continue;
                    }
                    object beforeCooldown = GetField(trigger, "_cooldownTime");
                    // SetField does nothing if the field is missing. If the field exists but is
                    // not a float, SetValue throws, and the outer catch logs the error.
                    SetField(trigger, "_cooldownTime", 0f);
                    SetField(trigger, "_remainCooldownTime", 0f);
                    object afterCooldown = GetField(trigger, "_cooldownTime");
                    // This counter goes up even if neither field could be set.
                    _removedCooldowns++;
                    string path = PathOf(comp.transform);
                    // A float 2.5 formats as "2.5" and 0 formats as "0". A missing or non-float
                    // value gives "?".
                    string b = (beforeCooldown is float) ? ((float)beforeCooldown).ToString("0.###") : "?";
                    string a = (afterCooldown is float) ? ((float)afterCooldown).ToString("0.###") : "?";
                    // Triggers that were already at 0, such as on a repeated equip, are not
                    // logged. A "?" value still logs.
                    if (b != "0")
                        Probe.Append($"aftershock cd removed: {path} _cooldownTime {b} -> {a}  (item '{__instance.name}', possibility kept at 100%)");
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] aftershock cd patch failed: " + e);
            }
        }

        // ---- reflection (the fields are private) ----

        private static FieldInfo FindField(Type type, string name)
        {
            // Each step uses DeclaredOnly and moves to BaseType, so private fields declared on a
            // base class are found, which a single GetField on the derived type would not return.
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name,
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }

        private static object GetField(object target, string name)
        {
            if (target == null) return null;
            FieldInfo f = FindField(target.GetType(), name);
            if (f == null) return null;
            return f.GetValue(target);
        }

        private static void SetField(object target, string name, object value)
        {
            if (target == null) return;
            FieldInfo f = FindField(target.GetType(), name);
            // A missing field or a null target makes this call do nothing without any error.
            f?.SetValue(target, value);
        }

        private static string PathOf(UnityEngine.Transform t)
        {
            if (t == null) return "?";
            string path = t.name;
            UnityEngine.Transform parent = t.parent;
            // The guard stops after 32 ancestors, so a deeper hierarchy logs a cut-off path.
            int guard = 0;
            while (parent != null && guard < 32)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
                guard++;
            }
            return path;
        }

        // Logs whether the reflection targets exist.
        internal static void SelfCheck()
        {
            try
            {
                // These checks look at the declared types only, not at any subclass present at
                // runtime.
                FieldInfo triggerField = FindField(typeof(OnApplyStatusComponent), "_trigger");
                FieldInfo cooldownField = FindField(typeof(OnApplyStatus), "_cooldownTime");
                FieldInfo remainField = FindField(typeof(OnApplyStatus), "_remainCooldownTime");
                bool ok = triggerField != null && cooldownField != null && remainField != null;
                string msg = $"self-check aftershocks: OnApplyStatusComponent._trigger={(triggerField != null ? "ok" : "MISSING")}, "
                           + $"OnApplyStatus._cooldownTime={(cooldownField != null ? "ok" : "MISSING")}, "
                           + $"_remainCooldownTime={(remainField != null ? "ok" : "MISSING")} -> {(ok ? "PASS" : "FAIL")}";
                Probe.Append(msg);
                if (!ok) Plugin.Log?.LogError("[STRONGERITEMS] " + msg);
            }
            catch (Exception e)
            {
                Probe.Append("self-check aftershocks failed: " + e.Message);
            }
        }

        internal static string Summary() => $"aftershocks: patchedItems={_patchedItems}, cooldownsRemoved={_removedCooldowns}";
    }
}
