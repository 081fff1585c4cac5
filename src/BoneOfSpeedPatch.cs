/*
 * Raises the speed bone's base damage by 50% when the item gets an owner. The class-level
 * HarmonyPatch attribute attaches BoostBaseDamage as a postfix on Item.SetOwner. For items that
 * pass IsBoneOfSpeed, the postfix finds every BoneOfSpeedComponent under the item, follows its
 * private _ability field and multiplies that object's private _baseDamage through reflection. A
 * ConditionalWeakTable keyed by the ability object ensures each ability is scaled only once,
 * however often SetOwner runs, without keeping the ability alive. SelfCheck confirms that both
 * private fields exist.
 */
using BepInEx.Logging;
using Characters;
using Characters.Abilities.Customs;
using Characters.Gear.Items;
using HarmonyLib;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace StrongerItems
{
    // 需求：疾速之骨的基础伤害（_baseDamage）增加 50%。
    //
    // 实现：patch Item.SetOwner 的 postfix：
    //   若 item 名以 "BoneOfSpeed" 开头，就 GetComponentsInChildren<BoneOfSpeedComponent>，
    //   对每一个组件取 _ability → 把 _baseDamage（私有字段，反射取）×1.5。
    //   每个 ability 实例只放大一次（ConditionalWeakTable 去重）。
    [HarmonyPatch(typeof(Item), "SetOwner")]
    internal static class BoneOfSpeedPatch
    {
        internal const string ItemNamePrefix = "BoneOfSpeed";
        internal const double BaseDamageMultiplier = 1.5;

        // 已处理过的 ability 实例
        private static readonly ConditionalWeakTable<object, object> Boosted =
            new ConditionalWeakTable<object, object>();

        /// <summary>
        /// Counts successful scalings; it is only incremented.
        /// </summary>
        private static int _boostedItems;

        /// <summary>
        /// For example, "BoneOfSpeed(Clone)" is trimmed to "BoneOfSpeed" and matches. The
        /// comparison is case-sensitive and checks the prefix only, so a name that contains
        /// BoneOfSpeed later on does not match.
        /// </summary>
        internal static bool IsBoneOfSpeed(Item item)
        {
            try
            {
                if (item == null || item.name == null)
                {
                    return false;
                }
                // 克隆出来的物件名带 "(Clone)" 后缀
                string n = item.name;
                if (n.EndsWith("(Clone)", StringComparison.Ordinal))
                {
                    n = n.Substring(0, n.Length - "(Clone)".Length);
                }
                // 按前缀匹配，不按子串匹配
                return n.StartsWith(ItemNamePrefix, StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        [HarmonyPostfix]
        private static void BoostBaseDamage(Item __instance, Character character)
        {
            try
            {
                if (!IsBoneOfSpeed(__instance))
                {
                    return;
                }
                // Passing true includes components on inactive child objects.
                BoneOfSpeedComponent[] comps =
                    __instance.GetComponentsInChildren<BoneOfSpeedComponent>(true);
                if (comps == null || comps.Length == 0)
                {
                    Probe.Append("bone of swiftness: BoneOfSpeedComponent NOT FOUND under '" + __instance.name
                        + "' - 基础伤害没被放大");
                    return;
                }
                foreach (BoneOfSpeedComponent comp in comps)
                {
                    if (comp == null)
                    {
                        continue;
                    }
                    object ability = GetField(comp, "_ability");
                    if (ability == null)
                    {
                        Probe.Append("bone of swiftness: '_ability' 字段取不到 - 基础伤害没被放大");
                        continue;
                    }
                    object dummy;
                    // The weak table is keyed by object identity, so the same ability reached
                    // through several components or several SetOwner calls is scaled once.
                    if (Boosted.TryGetValue(ability, out dummy))
                    {
                        continue; // ability._baseDamage 已经处理过一次
                    }
                    // The ability is marked before _baseDamage is read, so one whose field is
                    // missing or not a double is never retried.
                    Boosted.Add(ability, ability);
                    object raw = GetField(ability, "_baseDamage");
                    if (!(raw is double))
                    {
                        Probe.Append("bone of swiftness: '_baseDamage' 不是 double（实际 "
                            + (raw?.GetType().Name ?? "null") + "） - 没放大");
                        continue;
                    }
                    double before = (double)raw;
                    // For example, a base of 10 becomes 15; a later SetOwner on the same ability
                    // is skipped above, so the value never reaches 22.5.
                    double amplified = before * BaseDamageMultiplier;
                    SetField(ability, "_baseDamage", amplified);
                    _boostedItems++;
                    Probe.Append(string.Format(
                        "bone of swiftness: _baseDamage {0:0.####} -> {1:0.####} (x{2:0.##}, item '{3}', ability {4})",
                        before, amplified, BaseDamageMultiplier, __instance.name, ability.GetType().Name));
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] bone of swiftness patch failed: " + e);
                }
            }
        }

        /// <summary>
        /// Walks from the runtime type up through its base types using DeclaredOnly, because
        /// GetField on a derived type does not return private fields declared on a base class.
        /// </summary>
        private static FieldInfo FindField(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (f != null)
                {
                    return f;
                }
            }
            return null;
        }

        private static object GetField(object target, string name)
        {
            if (target == null) return null;
            FieldInfo f = FindField(target.GetType(), name);
            // A missing field yields null, which callers treat as "not available".
            return f != null ? f.GetValue(target) : null;
        }

        private static void SetField(object target, string name, object value)
        {
            if (target == null) return;
            FieldInfo f = FindField(target.GetType(), name);
            if (f != null)
            {
                // A missing field leaves the target unchanged.
                f.SetValue(target, value);
            }
        }

        internal static void SelfCheck()
        {
            try
            {
                FieldInfo ability = FindField(typeof(BoneOfSpeedComponent), "_ability");
                // Checks _baseDamage on the BoneOfSpeed type, while the postfix reads the field
                // from whatever runtime type _ability holds.
                FieldInfo bDamage = FindField(typeof(BoneOfSpeed), "_baseDamage");
                bool ok = ability != null && bDamage != null;
                string line = "self-check bone of swiftness: BoneOfSpeedComponent._ability="
                    + (ability != null ? "ok" : "MISSING")
                    + ", "
                    + string.Format(
                        "BoneOfSpeed._baseDamage={0} -> {1} (x{2:0.##} once per item)",
                        bDamage != null ? "ok" : "MISSING",
                        ok ? "PASS" : "FAIL",
                        BaseDamageMultiplier);
                Probe.Append(line);
                if (!ok && Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] " + line);
                }
            }
            catch (Exception e)
            {
                Probe.Append("self-check bone of swiftness failed: " + e.Message);
            }
        }
    }
}
