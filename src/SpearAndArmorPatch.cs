/*
 * Turns the dash attack damage bonus of Spear- and Armor-named items from an additive
 * percent-point value into a multiplier, and swaps Armor's Fortress inscription for Chase.
 * Everything happens in a postfix on Item.SetOwner. The stat list is rewritten in place, and when
 * anything changed the owner's stats are flagged for update. A description note is appended once
 * per item name.
 */
using System;
using System.Collections.Generic;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using HarmonyLib;

namespace StrongerItems
{
    /// <summary>
    /// 长枪与护甲两件疾驰道具，在 Item.SetOwner 之后处理：
    ///   长枪（名含 Spear）：道具自带的疾驰攻击伤害由「增加」(PercentPoint +v) 改为「增幅」(Percent ×(1+v))；
    ///   护甲（名含 Armor 且带要塞刻印）：同样改为增幅，并把要塞刻印换成追踪刻印（随后重算刻印）。
    /// 对同一件道具重复处理不再改动。旁注写到 item/&lt;道具名&gt;/desc。
    /// </summary>
    internal static class SpearAndArmorPatch
    {
        private const string SpearNote = "疾驰攻击伤害由「增加」改为「增幅」";
        private const string ArmorNote = "疾驰攻击伤害的「增加」改为「增幅」；刻印由要塞改为追踪";
        private static readonly HashSet<string> NoteNames = new HashSet<string>();
        private static bool _patched;
        private static int _changed;

        internal static void Install(Harmony harmony)
        {
            var setOwner = AccessTools.Method(typeof(Item), "SetOwner");
            if (setOwner != null)
            {
                harmony.Patch(setOwner, postfix: new HarmonyMethod(typeof(SpearAndArmorPatch), nameof(AfterSetOwner)));
                _patched = true;
            }
            Probe.Append("spear & armor: 已启动 ✓（疾驰攻击伤害 增加 -> 增幅；护甲 要塞刻印 -> 追踪刻印）"
                + (_patched ? "" : " ⚠ Item.SetOwner 不在，不会生效"));
        }

        private static void AfterSetOwner(Item __instance)
        {
            try
            {
                Item item = __instance;
                string name = item != null ? item.name ?? "" : "";
                bool spear = name.IndexOf("Spear", StringComparison.OrdinalIgnoreCase) >= 0;
                // Spear wins when a name contains both words; Armor also needs Fortress in either
                // keyword slot. A null item leaves the name empty, so both flags are false before
                // any member is read.
                bool armor = !spear && name.IndexOf("Armor", StringComparison.OrdinalIgnoreCase) >= 0
                    && (item.keyword1 == Inscription.Key.Fortress || item.keyword2 == Inscription.Key.Fortress);
                if (!spear && !armor) return;
                // The keyword swap is tried even when the stat conversion changed nothing.
                bool changed = DashToAmplify(item._stat);
                if (armor && ItemDataTweaksPatch.SwapKeyword(item, Inscription.Key.Fortress, Inscription.Key.Chase, "spear & armor")) changed = true;
                if (changed)
                {
                    _changed++;
                    // Stats are flagged for recomputation only when something actually changed.
                    if (item.owner != null && item.owner.stat != null) item.owner.stat.SetNeedUpdate();
                    Probe.Append("spear & armor: '" + name + "' 疾驰攻击伤害改为增幅" + (armor ? "，要塞刻印 -> 追踪刻印" : "") + "（累计 " + _changed + " 件）");
                }
                // The clone suffix is stripped so every instance of an item shares one note key.
                string plain = name.Replace("(Clone)", "").Trim();
                // NoteNames.Add runs only after the localization check passes, so a name is not
                // marked as done while notes cannot yet be written.
                if (GameResources.LocalizationStringResource.instance != null && NoteNames.Add(plain))
                    ItemTextPatch.AppendNoteAtRuntime(plain, spear ? SpearNote : ArmorNote);
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] spear & armor failed: " + e); }
        }

        // PercentPoint +v（加算）的疾驰攻击伤害 ⇒ Percent ×(1+v)（增幅）
        private static bool DashToAmplify(Stat.Values values)
        {
            bool changed = false;
            // A null stat list reports no change.
            if (values == null || values.values == null) return false;
            int dash = Stat.Kind.DashAttackDamage.index, point = Stat.Category.PercentPoint.index;
            foreach (Stat.Value v in values.values)
            {
                // Only PercentPoint entries of the DashAttackDamage kind are touched. Once
                // converted they are Percent, so a later pass finds nothing and returns false.
                if (v == null || v.kindIndex != dash || v.categoryIndex != point) continue;
                v.categoryIndex = Stat.Category.Percent.index;
                // Example: +0.3 as percent points becomes a Percent value of 1.3.
                v.value = 1.0 + v.value;
                changed = true;
            }
            return changed;
        }

        internal static void SelfCheck()
        {
            try
            {
                bool kinds = Stat.Kind.DashAttackDamage != null && Enum.IsDefined(typeof(Inscription.Key), Inscription.Key.Fortress);
                Probe.Append("self-check spear & armor: Item.SetOwner=" + (_patched ? "ok" : "MISSING") + " DashAttackDamage/Key.Fortress=" + (kinds ? "ok" : "MISSING")
                    + " -> " + (_patched && kinds ? "PASS" : "FAIL"));
            }
            catch (Exception e) { Probe.Append("self-check spear & armor failed: " + e.Message); }
        }
    }
}
