/*
 * Boosts the Desair item's spirits in two ways. First, Enforce halves the attack interval of
 * spirits under a Desair item, but only when no SpiritAttackIntervalPatch postfix is on
 * Spirit.OnIntialize. Second, the SetOwner postfix registers Tick and calls Enforce. Twice a
 * second, while the item is held, Tick doubles the min and max damage of every AttackDamage under
 * any Spirit in the scene and records the old values in Boosted. Once the item is no longer held,
 * Tick writes all saved values back and empties Boosted.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Characters;
using Characters.Abilities.Spirits;
using Characters.Gear.Items;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 德赛尔 (Desair)：自带精灵的攻击间隔减半；持有期间所有精灵伤害 2 倍。
    /// 间隔：SpiritAttackIntervalPatch 已在 Spirit.OnIntialize 把每只精灵减半，挂着它时 Enforce 不再减；
    /// 没挂时 Enforce 自己把道具下的精灵减半一次。伤害：装上时登记的 Tick 把场上精灵的
    /// AttackDamage 写成原版 ×2，不再持有时改回。
    /// </summary>
    internal static class DesairPatch
    {
        internal const string ItemName = "Desair";
        internal const float IntervalMultiplier = 0.5f;
        internal const float SpiritDamageMultiplier = 2f;
        /// <summary>
        /// Weak keys let destroyed spirits drop out. Only presence matters, since the value is
        /// null, and the check in Enforce means a spirit is halved there at most once.
        /// </summary>
        private static readonly ConditionalWeakTable<Spirit, object> Halved = new ConditionalWeakTable<Spirit, object>();
        /// <summary>Spirit AttackDamage components now doubled, with their vanilla min/max.</summary>
        private static readonly Dictionary<AttackDamage, Vector2> Boosted = new Dictionary<AttackDamage, Vector2>();
        private static float _next;

        internal static void Enforce(Item item)
        {
            try
            {
                if (item == null || item.name == null || item.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) return;
                // Returns before any change when that postfix is present; otherwise a 2 s interval
                // becomes 1 s here.
                if (SpiritIntervalHooked()) return;
                foreach (Spirit spirit in item.GetComponentsInChildren<Spirit>(true))
                {
                    // Spirits with a zero or negative interval are skipped, as are spirits already
                    // in Halved.
                    if (spirit == null || spirit._attackInterval <= 0f || Halved.TryGetValue(spirit, out _)) continue;
                    float before = spirit._attackInterval;
                    spirit._attackInterval = before * IntervalMultiplier;
                    Halved.Add(spirit, null);
                    Probe.Append("desair: 自带精灵攻击间隔 " + before.ToString("0.###") + " -> " + spirit._attackInterval.ToString("0.###") + " 秒（道具 '" + item.name + "'）");
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] desair enforce failed: " + e); }
        }

        // SpiritAttackIntervalPatch 的 OnIntialize 后置挂着 ⇒ 精灵已经减半过
        private static bool SpiritIntervalHooked()
        {
            MethodInfo init = AccessTools.Method(typeof(Spirit), "OnIntialize");
            // Harmony.GetPatchInfo returns null for a method with no patches, which counts as not
            // hooked.
            Patches info = init != null ? Harmony.GetPatchInfo(init) : null;
            if (info == null) return false;
            foreach (Patch p in info.Postfixes)
                if (p.PatchMethod != null && p.PatchMethod.DeclaringType == typeof(SpiritAttackIntervalPatch)) return true;
            return false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Item), "SetOwner")]
        private static void OnSetOwner(Item __instance)
        {
            try
            {
                if (__instance == null || __instance.name == null || __instance.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) return;
                // Tick is throttled by _next, so extra calls within the same half second return
                // early.
                Ticker.Register(Tick);
                Enforce(__instance);
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] desair set owner failed: " + e); }
        }

        // 每 0.5 秒：持有 ⇒ 新出现的精灵伤害 ×2；不再持有 ⇒ 全部改回原版
        private static void Tick(float _)
        {
            try
            {
                if (Time.time < _next) return;
                _next = Time.time + 0.5f;
                // A count of zero takes the restore branch.
                bool held = ItemCopies.Count(ItemName) > 0;
                if (!held)
                {
                    if (Boosted.Count == 0) return;
                    foreach (KeyValuePair<AttackDamage, Vector2> b in Boosted)
                        if (b.Key != null) { b.Key.minAttackDamage = b.Value.x; b.Key.maxAttackDamage = b.Value.y; }
                    Probe.Append("desair: 不再持有 -> " + Boosted.Count + " 处精灵伤害改回原版");
                    Boosted.Clear();
                    return;
                }
                int added = 0;
                // Searches every active Spirit in the scene, not just those under the Desair item,
                // so all of their damage is doubled.
                foreach (Spirit spirit in UnityEngine.Object.FindObjectsOfType<Spirit>())
                {
                    if (spirit == null) continue;
                    foreach (AttackDamage damage in spirit.GetComponentsInChildren<AttackDamage>(true))
                    {
                        // Components already in Boosted are skipped, so each one is doubled only
                        // once while the item is held; a spirit that appears later is doubled on
                        // the next pass.
                        if (damage == null || Boosted.ContainsKey(damage)) continue;
                        Boosted[damage] = new Vector2(damage.minAttackDamage, damage.maxAttackDamage);
                        damage.minAttackDamage *= SpiritDamageMultiplier;
                        damage.maxAttackDamage *= SpiritDamageMultiplier;
                        added++;
                    }
                }
                if (added > 0) Probe.Append("desair: 持有期间精灵伤害 ×" + SpiritDamageMultiplier + "（新增 " + added + " 处，共 " + Boosted.Count + " 处）");
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] desair tick failed: " + e); }
        }
    }
}
