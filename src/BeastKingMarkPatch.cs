/*
 * Keeps the ManeOfBeastKing debuff on an enemy for several hits while the player holds that item.
 * Install attaches a postfix to the debuff instance's OnTookDamage. Each call counts the hit
 * against the instance's owner in Hits and re-adds the debuff ability, until the count reaches
 * HitsBeforeGone; then the entry is dropped and the ability is not re-added. The Character.Awake
 * postfix supplies _player, whose inventory Held scans, and SelfCheck confirms that the hooked
 * method and an owner member can be found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Player;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    internal static class BeastKingMarkPatch
    {
        // ManeOfBeastKing 的印记（Debuff.Instance）在目标受伤时被处理。
        // 玩家持有该道具时：每一次攻击都记下这个目标受到的次数，并把印记重新挂上；
        // 累计受到 3 次攻击之后才不再续挂，印记消失。

        internal const string ItemName = "ManeOfBeastKing";
        /// <summary>
        /// Example with 3: the first and second hits on a target re-add the debuff, and the third
        /// removes the target's entry and re-adds nothing.
        /// </summary>
        internal const int HitsBeforeGone = 3;

        // 只在玩家自己持有这件道具时才保活。
        private static Character _player;
        // 每个目标上的累计次数（键是 Character）
        private static readonly Dictionary<Character, int> Hits = new Dictionary<Character, int>();
        private static int _kept;
        private static int _gone;

        [HarmonyPatch(typeof(Character), "Awake"), HarmonyPostfix]
        private static void AttachToPlayer(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.type != Character.Type.Player)
                {
                    return;
                }
                _player = __instance;
                Probe.Append("beast king mark: watching player '" + __instance.name + "'（印记要受 " + HitsBeforeGone + " 次攻击才消失）");
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] beast king mark attach failed: " + e);
                }
            }
        }

        /// <summary>
        /// The postfix exists only after this runs with a non-null Harmony instance. If the
        /// argument is null or the method is not found, the debuff keeps its normal behaviour.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            if (harmony == null)
            {
                return;
            }
            Type instanceType = typeof(Characters.Abilities.Items.ManeOfBeastKing.Debuff.Instance);
            // 先试三参重载，找不到再按名字找。
            MethodInfo source = AccessTools.Method(instanceType, "OnTookDamage", new Type[] { typeof(Damage).MakeByRefType(), typeof(Damage).MakeByRefType(), typeof(double) })
                ?? AccessTools.Method(instanceType, "OnTookDamage");
            // The exact overload takes two Damage by reference and a double. The fallback resolves
            // OnTookDamage by name alone.
            if (source == null)
            {
                Probe.Append("beast king mark: ManeOfBeastKing.Debuff.Instance.OnTookDamage NOT FOUND - 印记次数没挂上");
                return;
            }
            // As a postfix, the counting and re-adding run after the original handler has
            // processed the hit.
            harmony.Patch(source, postfix: new HarmonyMethod(AccessTools.Method(typeof(BeastKingMarkPatch), "KeepMarkAlive")));
        }

        private static void KeepMarkAlive(Characters.Abilities.Items.ManeOfBeastKing.Debuff.Instance __instance)
        {
            try
            {
                if (__instance == null || _player == null || !Held())
                {
                    return;
                }

                Characters.Character target = __instance.owner;          // 挂印记的那个目标
                Characters.Abilities.Items.ManeOfBeastKing.Debuff src = __instance.ability;
                if (target == null || src == null)
                {
                    return;
                }

                // 这个目标上印记受到的攻击次数
                int count;
                // A target with no entry starts at 1, and a stored count rises by one per call.
                int hits = Hits.TryGetValue(target, out count) ? count + 1 : 1;
                if (hits >= HitsBeforeGone)
                {
                    // 受了 3 次攻击了 -> 印记就该消失了：不再续挂
                    Hits.Remove(target);
                    _gone++;
                    Probe.Append("beast king mark: '" + target.name + "' 第 " + hits + " 次攻击 -> 印记消失（累计消失 " + _gone + " 次）");
                    return;
                }

                // The count is stored before Add. Add receives the same Debuff ability that owns
                // this instance and puts it on the target's ability collection.
                Hits[target] = hits;
                target.ability.Add(src);
                _kept++;
                Probe.Append("beast king mark: '" + target.name + "' 第 " + hits + " 次攻击 -> 印记保留（还需 " + (HitsBeforeGone - hits) + " 次，累计保留 " + _kept + " 次）");
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] beast king mark failed: " + e);
                }
            }
        }

        // 只有玩家背包里有这件道具时才算持有。
        private static bool Held()
        {
            try
            {
                Characters.Player.Inventory inv = _player != null && _player.playerComponents != null
                    ? _player.playerComponents.inventory : null;
                System.Collections.Generic.List<Characters.Gear.Items.Item> items = inv != null && inv.item != null
                    ? inv.item.items : null;
                if (items == null)
                {
                    return false;
                }
                for (int i = 0; i < items.Count; i++)
                {
                    Characters.Gear.Items.Item it = items[i];
                    if (it == null || it.name == null)
                    {
                        continue;
                    }
                    string nm = it.name;
                    // Removes a trailing "(Clone)" before an exact, case-sensitive comparison:
                    // "ManeOfBeastKing(Clone)" matches, but "ManeOfBeastKing_2" does not.
                    if (nm.EndsWith("(Clone)", StringComparison.Ordinal))
                    {
                        nm = nm.Substring(0, nm.Length - "(Clone)".Length);
                    }
                    if (nm == ItemName)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// PASS requires both OnTookDamage and an owner property or field. A FAIL line is also
        /// written as an error, and the report includes the kept and gone counters.
        /// </summary>
        internal static void SelfCheck()
        {
            // 先试三参重载。
            try
            {
                Type t = typeof(Characters.Abilities.Items.ManeOfBeastKing.Debuff.Instance);
                MethodInfo ontook = AccessTools.Method(t, "OnTookDamage", new Type[] { typeof(Damage).MakeByRefType(), typeof(Damage).MakeByRefType(), typeof(double) })
                    ?? AccessTools.Method(t, "OnTookDamage");
                MemberInfo owner = (MemberInfo)AccessTools.Property(typeof(Characters.Abilities.Items.ManeOfBeastKing.Debuff.Instance), "owner") ?? AccessTools.Field(t, "owner");
                bool ok = ontook != null && owner != null;
                string line = "self-check beast king mark: Debuff.Instance.OnTookDamage=" + (ontook != null ? "ok" : "MISSING")
                    + ", owner=" + (owner != null ? "ok" : "MISSING") + " => " + (ok ? "PASS" : "FAIL") + " (印记受 " + HitsBeforeGone + " 次攻击才消失, kept=" + _kept + ", gone=" + _gone + ")";
                Probe.Append(line);
                if (!ok && Plugin.Log != null)
                {
                    Plugin.Log.LogError("[STRONGERITEMS] " + line);
                }
            }
            catch (Exception e)
            {
                Probe.Append("self-check beast king mark failed: " + e.Message);
            }
        }
    }
}
