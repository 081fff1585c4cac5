/*
 * Scales the thorn damage of two items by how many matching inscriptions their owner holds, and
 * caps the scepter's cooldown at 3 seconds. Enforce does all the work. It is reached from a
 * postfix on Item.SetOwner and, when that method is found, from a postfix on
 * Inventory.UpdateSynergy that reruns it for every inventory item, so the count follows
 * inscription changes.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Player;
using HarmonyLib;

namespace StrongerItems
{
    /// <summary>
    /// 低语权杖 (ScepterOfWhispers)：冷却时间降为 3 秒；每持有一个预兆或魔导工具刻印，荆棘伤害 +20%。
    /// 混沌之剑 (SwordOfChaos)：每持有一个预兆或武具刻印，荆棘伤害 +20%。
    /// 荆棘伤害按原版数值 × (1 + 0.2 × 刻印数) 写回道具的 AttackDamage；Enforce 每秒核对，
    /// 装上道具与刻印重算（Inventory.UpdateSynergy 后置）时立即重算。
    /// </summary>
    internal static class ScepterOfWhispersPatch
    {
        internal const string ScepterName = "ScepterOfWhispers";
        internal const string ChaosName = "SwordOfChaos";
        internal const float Cooldown = 3f;
        internal const double ThornPerInscription = 0.20;

        internal static void Enforce(Item item)
        {
            try
            {
                // Items are matched by name substring; anything that is neither the scepter nor
                // the sword returns here.
                if (item == null || item.name == null) return;
                bool scepter = item.name.IndexOf(ScepterName, StringComparison.OrdinalIgnoreCase) >= 0;
                if (!scepter && item.name.IndexOf(ChaosName, StringComparison.OrdinalIgnoreCase) < 0) return;
                // Math.Min only lowers the cooldown: 5 becomes 3, while 2 stays 2.
                if (scepter) ItemDataTweaksPatch.Retune(item, "_cooldownTime", o => Math.Min(o, Cooldown), "scepter of whispers（冷却）");
                // 权杖数 预兆+魔导工具，混沌之剑数 预兆+武具
                Character pl = item.owner != null ? item.owner : ItemCopies.CurrentPlayer();
                // Example: 2 Omen plus 1 Magic inscriptions give count 3 and factor 1 + 0.2 × 3 =
                // 1.6; with none the factor is 1.
                int count = ItemDataTweaksPatch.InscriptionCount(pl, Inscription.Key.Omen)
                    + ItemDataTweaksPatch.InscriptionCount(pl, scepter ? Inscription.Key.Magic : Inscription.Key.Weapon);
                double factor = 1.0 + ThornPerInscription * count;
                string tag = (scepter ? "scepter of whispers" : "sword of chaos") + "（荆棘伤害 ×" + factor.ToString("0.##") + "，刻印 " + count + " 个）";
                // Min and max damage get the same factor, so their ratio holds.
                ItemDataTweaksPatch.Retune(item, "minAttackDamage", o => o * factor, tag);
                ItemDataTweaksPatch.Retune(item, "maxAttackDamage", o => o * factor, tag);
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] scepter of whispers enforce failed: " + e); }
        }

        internal static void Install(Harmony harmony)
        {
            MethodInfo update = AccessTools.Method(typeof(Inventory), "UpdateSynergy");
            // Without UpdateSynergy only the SetOwner path is left.
            if (update == null)
            {
                Probe.Append("scepter of whispers: Inventory.UpdateSynergy NOT FOUND（刻印变化要等每秒核对才生效）");
                return;
            }
            harmony.Patch(update, postfix: new HarmonyMethod(typeof(ScepterOfWhispersPatch), nameof(AfterSynergy)));
            Probe.Append("scepter of whispers: 已挂 Inventory.UpdateSynergy（刻印数变化即重算荆棘伤害）");
        }

        private static void AfterSynergy(Inventory __instance)
        {
            try
            {
                if (__instance == null || __instance.item == null) return;
                // Every item goes through Enforce, which returns early for all but the two named
                // items.
                foreach (Item item in __instance.item.items) Enforce(item);
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] scepter of whispers synergy failed: " + e); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Item), "SetOwner")]
        private static void OnSetOwner(Item __instance) { Enforce(__instance); }
    }
}
