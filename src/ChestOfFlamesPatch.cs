using System;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Gear.Items;
using HarmonyLib;

namespace StrongerItems
{
    /// <summary>
    /// 火焰胸甲 (ChestOfFlames)：内置冷却改为 0.5 秒。
    /// 燃烧目标受到的魔法伤害加成归 BurnMagicDamagePatch，它用 CountHeld() 取持有份数。
    /// </summary>
    internal static class ChestOfFlamesPatch
    {
        internal const string ItemName = "ChestOfFlames";
        internal const float InternalCooldown = 0.5f;
        private static int _changed;

        /// <summary>Copies of the chest the current player holds; 0 when none or on any error.</summary>
        internal static int CountHeld()
        {
            return ItemCopies.Count(ItemName);
        }

        // 每次装上（SetOwner 后置）都把触发器能力的 _cooldownTime 写成 0.5
        [HarmonyPostfix, HarmonyPatch(typeof(Item), "SetOwner")]
        private static void SetCooldown(Item __instance)
        {
            try
            {
                if (__instance == null || __instance.name == null || __instance.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) return;
                foreach (OperationByTriggerComponent c in __instance.GetComponentsInChildren<OperationByTriggerComponent>(true))
                {
                    OperationByTrigger ability = c != null ? c._ability : null;
                    if (ability == null || ability._cooldownTime == InternalCooldown) continue;
                    float before = ability._cooldownTime;
                    ability._cooldownTime = InternalCooldown;
                    _changed++;
                    Probe.Append("chest of flames: 内置冷却 " + before.ToString("0.###") + " -> " + InternalCooldown.ToString("0.###") + " 秒（道具 '" + __instance.name + "'，第 " + _changed + " 次）");
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] chest of flames cooldown failed: " + e); }
        }

        internal static void SelfCheck()
        {
            try
            {
                FieldInfo cd = AccessTools.Field(typeof(OperationByTrigger), "_cooldownTime");
                MethodInfo setOwner = AccessTools.Method(typeof(Item), "SetOwner");
                bool ok = cd != null && setOwner != null;
                Probe.Append("self-check chest of flames: OperationByTrigger._cooldownTime=" + (cd != null ? "ok" : "MISSING")
                    + ", Item.SetOwner=" + (setOwner != null ? "ok" : "MISSING")
                    + " -> " + (ok ? "PASS" : "FAIL") + "（内置冷却 " + InternalCooldown + " 秒，已改 " + _changed + " 次；燃烧魔伤 x1.1 + 0.1/份 由 burn-magic 负责）");
            }
            catch (Exception e) { Probe.Append("self-check chest of flames failed: " + e.Message); }
        }
    }
}
