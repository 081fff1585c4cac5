/*
 * Reworks one sword item through three Harmony postfixes. Each postfix recognises the item by its
 * Unity object name. When the item gets an owner, its two inscription keywords are rewritten and
 * the crit driver is attached for that owner. When the gear resource initialises, the matching
 * item reference gets the same keywords on its prefab fields. Whenever any AttackDamage reports
 * its amount, the value is multiplied only if the component sits on a matching game object.
 * `_lastFlameReport` and `_flameHits` are shared across calls to keep the probe log short.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BepInEx.Logging;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using GameResources;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// Gunpowder Sword rework: forces its two inscriptions, attaches the per-copy crit driver
    /// and scales the damage of its flame explosion by a fixed multiplier.
    /// </summary>
    internal static class GunpowderPatch
    {
        /// <summary>
        /// Matched exactly after stripping the clone suffix, exactly against reference names, and
        /// as a name prefix on game objects.
        /// </summary>
        internal const string ItemName = "GunpowderSword";
        /// <summary>
        /// Only printed by SelfCheck here; the per-copy crit is applied by CritDriver, not in this
        /// class.
        /// </summary>
        internal const double CritPerCopy = 0.1;
        internal const double FlameDamageMultiplier = 1.3;
        private const Inscription.Key NewKeyword1 = Inscription.Key.VoidOrb;
        private const Inscription.Key NewKeyword2 = Inscription.Key.Unstable;

        /// <summary>
        /// Last flame summary written, so a new summary line appears only when the damage range or
        /// held-copy count changes.
        /// </summary>
        private static string _lastFlameReport;
        /// <summary>
        /// Counts every scaled hit since load and is never reset, so only hits 1 to 3 can get a
        /// detail line after a repeated summary.
        /// </summary>
        private static int _flameHits;

        internal static bool IsGunpowderSword(Item item)
        {
            try
            {
                if (item == null || item.name == null) return false;
                string n = item.name;
                // Instantiated Unity objects carry a "(Clone)" suffix, so "GunpowderSword(Clone)"
                // becomes "GunpowderSword" before the exact comparison.
                if (n.EndsWith("(Clone)", StringComparison.Ordinal)) n = n.Substring(0, n.Length - "(Clone)".Length);
                return n == ItemName;
            }
            catch { return false; }
        }

        // --- Inscriptions forced after SetOwner ---------------------------------------------------
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Item), "SetOwner")]
        private static void ForceInscription(Item __instance, Character character)
        {
            try
            {
                if (!IsGunpowderSword(__instance)) return;
                // The old keywords are kept so the probe line shows before and after values, and
                // it is written only when at least one keyword differed.
                Inscription.Key k1 = __instance.keyword1, k2 = __instance.keyword2;
                if (k1 != NewKeyword1) __instance.keyword1 = NewKeyword1;
                if (k2 != NewKeyword2) __instance.keyword2 = NewKeyword2;
                if (k1 != NewKeyword1 || k2 != NewKeyword2)
                    Probe.Append($"inscription: {ItemName} keywords {k1}({(int)k1})/{k2}({(int)k2}) -> {NewKeyword1}({(int)NewKeyword1})/{NewKeyword2}({(int)NewKeyword2})");
                // Runs on every SetOwner for this item, even when the keywords already matched.
                CritDriver.Attach(__instance, character);
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] inscription patch failed: " + e); }
        }

        // --- Reference prefab keywords ------------------------------------------------------------
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GearResource), "Initialize")]
        private static void ForceReferenceKeywords(GearResource __instance)
        {
            try
            {
                // A null resource or item list ends the patch without logging.
                ReadOnlyCollection<ItemReference> items = __instance != null ? __instance.items : null;
                if (items == null) return;
                for (int i = 0; i < items.Count; i++)
                {
                    ItemReference r = items[i];
                    if (r == null || r.name != ItemName) continue;
                    var k1 = r.prefabKeyword1; var k2 = r.prefabKeyword2;
                    r.prefabKeyword1 = NewKeyword1; r.prefabKeyword2 = NewKeyword2;
                    Probe.Append($"reference: {ItemName} prefabKeywords {k1}({(int)k1})/{k2}({(int)k2}) -> {NewKeyword1}({(int)NewKeyword1})/{NewKeyword2}({(int)NewKeyword2})  (rarity {r.rarity})");
                    // Stops at the first matching reference, so the not-found line below is
                    // written only when no entry matched.
                    return;
                }
                Probe.Append($"reference: '{ItemName}' NOT FOUND in GearResource.items - 刻印/伤害目标名可能不对");
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] reference keyword patch failed: " + e); }
        }

        // --- Flame explosion damage ---------------------------------------------------------------
        [HarmonyPostfix]
        [HarmonyPatch(typeof(AttackDamage), "get_amount")]
        private static void FlameDamageAmountPostfix(AttackDamage __instance, ref float __result)
        {
            try
            {
                // The filter comes first so every other attack's amount passes through unchanged.
                if (__instance == null || !IsGunpowderGameObject(__instance.gameObject)) return;
                // The copy count only feeds the log text; the multiplier stays fixed regardless of
                // how many are held.
                int copies = CountHeldCopies(__instance);
                double multiplier = FlameDamageMultiplier;
                float before = __result;
                // Example: a base amount of 20 becomes 26 with the 1.3 multiplier.
                __result = (float)(__result * multiplier);
                ++_flameHits;
                // This key combines the damage range, multiplier and copy count; hits that
                // reproduce it skip the full summary.
                string report = $"{__instance.minAttackDamage}-{__instance.maxAttackDamage} x{multiplier:0.####} (copies={copies})";
                if (report != _lastFlameReport)
                {
                    _lastFlameReport = report;
                    Probe.Append($"flame explosion: base range {__instance.minAttackDamage}..{__instance.maxAttackDamage}, copies={copies}, x{multiplier:0.####} -> {(__instance.minAttackDamage * multiplier):0.##}..{(__instance.maxAttackDamage * multiplier):0.##}  (this hit {before:0.###} -> {__result:0.###})");
                }
                else if (_flameHits <= 3)
                {
                    Probe.Append($"flame hit #{_flameHits}: {before:0.###} -> {__result:0.###}  (x{multiplier:0.####}, copies={copies}, range {__instance.minAttackDamage}..{__instance.maxAttackDamage})");
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] flame damage patch failed: " + e); }
        }

        private static bool IsGunpowderGameObject(GameObject go)
        {
            try
            {
                if (go == null) return false;
                string n = go.name;
                // A prefix match, so clone-suffixed names also pass; otherwise the Item component
                // on the object decides.
                if (n != null && n.StartsWith(ItemName, StringComparison.Ordinal)) return true;
                Item it = go.GetComponent<Item>();
                return it != null && IsGunpowderSword(it);
            }
            catch { return false; }
        }

        private static int CountHeldCopies(AttackDamage source)
        {
            try
            {
                // Copies are counted only when the damage component's own object has an Item with
                // an owner whose player inventory exists; otherwise the result is 0, as it is on
                // any exception.
                Item item = source != null ? source.GetComponent<Item>() : null;
                Character owner = item != null ? item.owner : null;
                if (owner == null || owner.playerComponents == null || owner.playerComponents.inventory == null) return 0;
                List<Item> items = owner.playerComponents.inventory.item != null ? owner.playerComponents.inventory.item.items : null;
                if (items == null) return 0;
                int n = 0;
                for (int i = 0; i < items.Count; ++i)
                {
                    Item it = items[i];
                    if (it != null && IsGunpowderSword(it)) ++n;
                }
                return n;
            }
            catch { return 0; }
        }

        internal static void SelfCheck()
        {
            try
            {
                // CritPerCopy is formatted as a whole percentage, so 0.1 prints as roughly 10 %
                // depending on culture.
                Probe.Append($"self-check: target item '{ItemName}', crit +{CritPerCopy:P0}/copy (held, stacks), flame explosion x{FlameDamageMultiplier:0.##} (fixed, no stacking)");
            }
            catch (Exception e) { Probe.Append($"self-check failed: {e.Message}"); }
        }
    }
}
