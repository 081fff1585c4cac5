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
    /// 奇美拉之牙 (ChimerasFang)：持有期间中毒伤害 2 倍（PoisonTickDamagePatch 负责）；
    /// 每有一个毒杀刻印，斩杀线 +2.5 个百分点（最高 +10）。斩杀线按原版值 + 加成写回道具能力的
    /// _executeHealthPercent；Enforce 每秒核对，刻印重算（Inventory.UpdateSynergy 后置）时立即重算。
    /// </summary>
    internal static class ChimerasFangPatch
    {
        internal const string ItemName = "ChimerasFang";
        internal const double ExecutePerInscription = 2.5, ExecuteCap = 10.0;
        private static bool _hooked;

        internal static void Enforce(Item item)
        {
            try
            {
                if (item == null || item.name == null || item.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) return;
                Character pl = item.owner != null ? item.owner : ItemCopies.CurrentPlayer();
                int count = ItemDataTweaksPatch.InscriptionCount(pl, Inscription.Key.Poisoning);
                double bonus = Math.Min(ExecuteCap, ExecutePerInscription * count);
                ItemDataTweaksPatch.Retune(item, "_executeHealthPercent", o => o + bonus, "chimeras fang（斩杀线 +" + bonus.ToString("0.#") + "，毒杀刻印 " + count + " 个）");
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] chimeras fang enforce failed: " + e); }
        }

        internal static void Install(Harmony harmony)
        {
            MethodInfo update = AccessTools.Method(typeof(Inventory), "UpdateSynergy");
            if (update == null)
            {
                Probe.Append("chimeras fang: Inventory.UpdateSynergy NOT FOUND（斩杀线要等每秒核对才更新）");
                return;
            }
            harmony.Patch(update, postfix: new HarmonyMethod(typeof(ChimerasFangPatch), nameof(AfterSynergy)));
            _hooked = true;
            Probe.Append("chimeras fang: 已挂 Inventory.UpdateSynergy（毒杀刻印数变化即重算斩杀线）");
        }

        private static void AfterSynergy(Inventory __instance)
        {
            try
            {
                if (__instance == null || __instance.item == null) return;
                foreach (Item item in __instance.item.items) Enforce(item);
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] chimeras fang synergy failed: " + e); }
        }

        internal static void SelfCheck()
        {
            try
            {
                bool ok = AccessTools.Field(typeof(Characters.Abilities.Items.ChimerasFang), "_executeHealthPercent") != null
                    && AccessTools.Method(typeof(Inventory), "UpdateSynergy") != null;
                Probe.Append("self-check chimeras fang: ChimerasFang._executeHealthPercent/Inventory.UpdateSynergy=" + (ok ? "ok" : "MISSING") + ", hooked=" + _hooked
                    + " -> " + (ok ? "PASS" : "FAIL") + "（每个毒杀刻印(" + (int)Inscription.Key.Poisoning + ") 斩杀线 +" + ExecutePerInscription + " 个百分点，至多 +" + ExecuteCap + "；毒伤 ×2 由 PoisonTickDamagePatch 负责）");
            }
            catch (Exception e) { Probe.Append("self-check chimeras fang failed: " + e.Message); }
        }
    }
}
