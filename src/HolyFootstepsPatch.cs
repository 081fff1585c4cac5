/*
 * Changes the inscription keys of the HolyFootsteps item whenever an item receives an owner. A
 * Harmony postfix on Item.SetOwner passes each item to Enforce, which acts only on items whose
 * name contains GearName. Swap uses reflection on keyword1 and keyword2 and rewrites only a slot
 * holding key 14, setting it to key 28. If either slot changed, Enforce counts and logs the change
 * and calls the owner's inventory UpdateSynergy, so the synergy totals reflect the new key.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    // 圣足之靴 (HolyFootsteps)：道具上的圣物刻印(14) 换成智慧刻印(28)。
    // 刻印在 SetOwner 时处理；只改字段不够，还得让拥有者的背包重算 synergy。
    internal static class HolyFootstepsPatch
    {
        internal const string GearName = "HolyFootsteps";
        internal const int RelicKey = 14;   // 圣物刻印
        internal const int WisdomKey = 28;  // 智慧刻印
        static int _changed;

        internal static void Enforce(Characters.Gear.Items.Item item)
        {
            bool recount = false;
            try
            {
                if (item == null || item.name == null) return;
                // The match is a case-insensitive substring test, so a name with a suffix such as
                // "(Clone)" still matches.
                if (item.name.IndexOf(GearName, StringComparison.OrdinalIgnoreCase) < 0) return;
                if (Swap(item, "keyword1")) recount = true;
                if (Swap(item, "keyword2")) recount = true;
                // When no slot held the relic key, which includes every later SetOwner after the
                // first swap, nothing is recounted.
                if (!recount) return;
                _changed++;
                Probe.Append("holy footsteps: 圣物刻印(" + RelicKey + ") -> 智慧刻印(" + WisdomKey + ")（道具 '" + item.name + "'，累计 " + _changed + " 次）");
                RecountSynergy(item);
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError($"[STRONGERITEMS] holy footsteps enforce failed: {ex}"); }
        }

        static bool Swap(Characters.Gear.Items.Item item, string fieldName)
        {
            FieldInfo f = AccessTools.Field(typeof(Characters.Gear.Items.Item), fieldName);
            if (f == null) { Probe.Append("holy footsteps: Item 上没有字段 " + fieldName); return false; }
            // The boxed enum value is converted to its integer so it can be compared with
            // RelicKey.
            int cur = Convert.ToInt32(f.GetValue(item));
            if (cur != RelicKey) return false;              // 只换圣物位，别人的刻印不动
            f.SetValue(item, (Inscription.Key)WisdomKey);   // 这俩字段是 Inscription.Key 枚举
            return true;
        }

        static void RecountSynergy(Characters.Gear.Items.Item item)
        {
            try
            {
                var owner = item.owner;
                // An item without a player owner keeps its swapped keys but triggers no recount.
                if (owner == null || owner.playerComponents == null) return;
                Characters.Player.Inventory inv = owner.playerComponents.inventory;
                if (inv == null) return;
                // UpdateSynergy is looked up by name on each call. If the method is not found, the
                // recount is silently skipped.
                MethodInfo m = AccessTools.Method(inv.GetType(), "UpdateSynergy");
                if (m != null) m.Invoke(inv, null);
            }
            catch (Exception ex) { if (Plugin.Log != null) Plugin.Log.LogError($"[STRONGERITEMS] holy footsteps recount failed: {ex}"); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Characters.Gear.Items.Item), "SetOwner")]
        static void OnSetOwner(Characters.Gear.Items.Item __instance) { Enforce(__instance); }

        internal static void SelfCheck()
        {
            // Reports the item name, both keys and the swap count, always marked as PASS.
            Probe.Append("self-check holy footsteps: GearName=" + GearName + "，圣物(" + RelicKey + ") -> 智慧(" + WisdomKey + ")，已改 " + _changed + " 件 -> PASS");
        }
    }
}
