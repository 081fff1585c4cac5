using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// Item data tweaks that no other class owns: each note's "X -> Y" is written onto the item's
    /// components, their _ability and _trigger. Only a field that held the vanilla X is changed,
    /// and the vanilla value is remembered per object, so a map change or save load that writes X
    /// back is corrected on the next check. TweakEnforcementPatch calls Enforce once a second.
    /// The field rewrite, the inscription swap and the inscription count are shared with the
    /// other Enforce classes (IronArmor, EvilSword, DarkClouds, ScepterOfWhispers, RedStar, ChimerasFang).
    /// </summary>
    internal static class ItemDataTweaksPatch
    {
        private sealed class Rule
        {
            internal readonly string Item, Field, What;
            internal readonly double From, To;
            internal Rule(string item, string field, double from, double to, string what) { Item = item; Field = field; From = from; To = to; What = what; }
        }

        // 数值与旁注一致（ItemTextPatch / ItemNotes）
        private static readonly Rule[] Rules =
        {
            new Rule("GunpowderArrow", "_cooldownTime", 0.3, 0, "内置冷却"),
            new Rule("HerosHolySword", "_duration", 2, 6, "效果持续时间"),
            new Rule("HorribleBladeShards", "_duration", 4, 10, "持续时间"),
            new Rule("WorldTreeSeed", "_cooldownTime", 60, 20, "冷却"),
            new Rule("WitchesBrew", "_duration", 4, 9, "效果持续时间 +5 秒"),
            new Rule("VictoryBaton", "_duration", 5, 10, "效果持续时间 +5 秒"),
            new Rule("StigmaLeg", "minAttackDamage", 8, 16, "附加伤害下限"),
            new Rule("StigmaLeg", "maxAttackDamage", 12, 24, "附加伤害上限"),
            new Rule("OldSpellBookCover", "_maxStack", 500, 300, "转化为恶魔集所需层数"),
        };

        /// <summary>Vanilla value of each rewritten field, per object; weak keys keep nothing alive.</summary>
        private static readonly ConditionalWeakTable<object, Dictionary<string, double>> Originals = new ConditionalWeakTable<object, Dictionary<string, double>>();
        private static int _logs;

        internal static void Enforce(Item item)
        {
            try
            {
                if (item == null || item.name == null) return;
                foreach (Rule r in Rules)
                {
                    if (item.name.IndexOf(r.Item, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    Retune(item, r.Field, o => Math.Abs(o - r.From) < 1e-3 ? r.To : o, "item data tweaks（" + r.Item + " " + r.What + "）");
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] item data tweaks enforce failed: " + e); }
        }

        /// <summary>Objects that carry an item's data: every component, its _ability and _trigger, and _ability._trigger.</summary>
        internal static IEnumerable<object> Targets(Component root)
        {
            if (root == null) yield break;
            foreach (Component c in root.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                yield return c;
                object ability = Member(c, "_ability");
                if (ability != null)
                {
                    yield return ability;
                    object inner = Member(ability, "_trigger");
                    if (inner != null) yield return inner;
                }
                object trigger = Member(c, "_trigger");
                if (trigger != null) yield return trigger;
            }
        }

        /// <summary>Numeric int/float/double fields with exactly this name on the item's targets.</summary>
        internal static IEnumerable<KeyValuePair<object, FieldInfo>> Fields(Component root, string field)
        {
            foreach (object target in Targets(root))
            {
                FieldInfo f = AccessTools.Field(target.GetType(), field);
                if (f != null && (f.FieldType == typeof(float) || f.FieldType == typeof(double) || f.FieldType == typeof(int)))
                    yield return new KeyValuePair<object, FieldInfo>(target, f);
            }
        }

        /// <summary>
        /// Writes rule(vanilla) into every field named <paramref name="field"/> on the item, where
        /// vanilla is the value first seen on that object. Returns how many fields changed.
        /// </summary>
        internal static int Retune(Component root, string field, Func<double, double> rule, string tag)
        {
            int changed = 0;
            foreach (KeyValuePair<object, FieldInfo> entry in Fields(root, field))
            {
                FieldInfo f = entry.Value;
                double now = Convert.ToDouble(f.GetValue(entry.Key));
                Dictionary<string, double> seen = Originals.GetOrCreateValue(entry.Key);
                double vanilla;
                if (!seen.TryGetValue(field, out vanilla)) seen[field] = vanilla = now;
                double want = rule(vanilla);
                if (Math.Abs(now - want) < 1e-4) continue;
                Write(f, entry.Key, want);
                changed++;
                // 每个字段只在真的改动时记一行；总数封顶，防刷屏
                if (_logs++ < 120) Probe.Append(tag + ": " + entry.Key.GetType().Name + "." + field + " " + now.ToString("0.###") + " -> " + want.ToString("0.###") + "（道具 '" + root.name + "'）");
            }
            return changed;
        }

        internal static void Write(FieldInfo f, object target, double value)
        {
            // SetValue 不会把 double 转成 float/int，先按字段类型转好
            if (f.FieldType == typeof(float)) f.SetValue(target, (float)value);
            else if (f.FieldType == typeof(double)) f.SetValue(target, value);
            else f.SetValue(target, (int)Math.Round(value));
        }

        /// <summary>Swaps <paramref name="from"/> for <paramref name="to"/> in keyword1/keyword2; a change makes the owner's inventory recount synergy.</summary>
        internal static bool SwapKeyword(Item item, Inscription.Key from, Inscription.Key to, string tag)
        {
            bool changed = false;
            if (item.keyword1 == from) { item.keyword1 = to; changed = true; }
            if (item.keyword2 == from) { item.keyword2 = to; changed = true; }
            if (!changed) return false;
            Probe.Append(tag + ": 刻印 " + from + "(" + (int)from + ") -> " + to + "(" + (int)to + ")（道具 '" + item.name + "'）");
            Character owner = item.owner;
            Characters.Player.Inventory inv = owner != null && owner.playerComponents != null ? owner.playerComponents.inventory : null;
            if (inv != null) inv.UpdateSynergy();
            return true;
        }

        /// <summary>How many of this inscription the player holds; 0 when none or on any error.</summary>
        internal static int InscriptionCount(Character player, Inscription.Key key)
        {
            try
            {
                var synergy = player != null && player.playerComponents != null && player.playerComponents.inventory != null ? player.playerComponents.inventory.synergy : null;
                Inscription ins = synergy != null && synergy.inscriptions != null ? synergy.inscriptions[key] : null;
                return ins != null ? ins.count : 0;
            }
            catch { return 0; }
        }

        private static object Member(object target, string name)
        {
            FieldInfo f = target != null ? AccessTools.Field(target.GetType(), name) : null;
            if (f == null) return null;
            try { return f.GetValue(target); } catch { return null; }
        }
    }
}
