using System;
using System.Reflection;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// 铁甲 (IronArmor)：神秘刻印改为魔力循环刻印；技能护盾持续时间延长为 5 秒；
    /// 取消原护盾加魔法攻击力，改为每 5 点护盾 +4% 物理/魔法攻击力（增幅，至多 20%）。
    /// Enforce 做刻印、护盾时长与原版加成清零；装上时登记的 Tick 按当前护盾挂上增幅。
    /// </summary>
    internal static class IronArmorPatch
    {
        internal const string ItemName = "IronArmor";
        internal const float ShieldDuration = 5f;
        internal const double ShieldPerStep = 5.0, AmpPerStep = 0.04, AmpCap = 0.20;
        private static Character _owner;
        private static Stat.Values _values;
        private static float _next;
        private static int _swaps, _dropped, _logs;

        internal static void Enforce(Item item)
        {
            try
            {
                if (item == null || item.name == null || item.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) return;
                if (ItemDataTweaksPatch.SwapKeyword(item, Inscription.Key.Mystery, Inscription.Key.ManaCycle, "iron armor")) _swaps++;
                // 只延长有时限且短于 5 秒的（0 = 常驻，不动）
                ItemDataTweaksPatch.Retune(item, "_duration", o => o > 0 && o < ShieldDuration ? ShieldDuration : o, "iron armor（技能护盾持续时间）");
                DropVanillaMagicBonus(item);
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] iron armor enforce failed: " + e); }
        }

        // 原版「护盾加魔法攻击力」：道具能力上的魔法攻击力数值改成不加成（道具本体的基础属性不动）
        private static void DropVanillaMagicBonus(Item item)
        {
            foreach (object target in ItemDataTweaksPatch.Targets(item))
            {
                if (target is Characters.Gear.Gear) continue;
                foreach (FieldInfo f in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    Stat.Values values = f.FieldType == typeof(Stat.Values) ? f.GetValue(target) as Stat.Values : null;
                    if (values == null || values.values == null) continue;
                    foreach (Stat.Value v in values.values)
                    {
                        if (v == null || v.kindIndex != Stat.Kind.MagicAttackDamage.index) continue;
                        double none = v.categoryIndex == Stat.Category.Percent.index ? 1.0 : 0.0;
                        if (v.value == none) continue;
                        Probe.Append("iron armor: 取消原版护盾魔法攻击力 " + target.GetType().Name + "." + f.Name + " " + v.value.ToString("0.###") + " -> " + none + "（道具 '" + item.name + "'）");
                        v.value = none;
                        _dropped++;
                    }
                }
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Item), "SetOwner")]
        private static void OnSetOwner(Item __instance)
        {
            try
            {
                if (__instance == null || __instance.name == null || __instance.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) return;
                Ticker.Register(Tick);
                Enforce(__instance);
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] iron armor set owner failed: " + e); }
        }

        // 每 0.25 秒：每满 5 点护盾 +4% 物理/魔法攻击力增幅（Percent，乘算），至多 +20%
        private static void Tick(float _)
        {
            try
            {
                if (Time.time < _next) return;
                _next = Time.time + 0.25f;
                Character pl = ItemCopies.CurrentPlayer();
                bool held = pl != null && pl.stat != null && pl.health != null && pl.health.shield != null && ItemCopies.Count(pl, ItemName) > 0;
                double amp = held ? Math.Min(AmpCap, Math.Floor(pl.health.shield.amount / ShieldPerStep) * AmpPerStep) : 0.0;
                if (!ItemCopies.KeepBonus(ref _values, ref _owner, pl, amp > 0.0, null,
                    new Stat.Value(Stat.Category.Percent, Stat.Kind.PhysicalAttackDamage, 1.0 + amp), new Stat.Value(Stat.Category.Percent, Stat.Kind.MagicAttackDamage, 1.0 + amp))) return;
                if (_logs++ < 40) Probe.Append("iron armor: 护盾 " + pl.health.shield.amount.ToString("0.#") + " ⇒ 物理/魔法攻击力增幅 +" + (amp * 100).ToString("0") + "%");
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] iron armor tick failed: " + e); }
        }

        internal static void SelfCheck()
        {
            try
            {
                bool ok = AccessTools.Method(typeof(Item), "SetOwner") != null && AccessTools.Field(typeof(Item), "keyword1") != null;
                Probe.Append("self-check iron armor: Item.SetOwner/keyword1=" + (ok ? "ok" : "MISSING") + " -> " + (ok ? "PASS" : "FAIL")
                    + "（神秘 -> 魔力循环(" + (int)Inscription.Key.ManaCycle + ")，护盾 " + ShieldDuration + " 秒，每 5 护盾 +4% 增幅至多 20%；已换刻印 " + _swaps + " 次，原版加成清零 " + _dropped + " 处）");
            }
            catch (Exception e) { Probe.Append("self-check iron armor failed: " + e.Message); }
        }
    }
}
