/*
 * Adds a hidden blade mark stack when a player's ambush damage lands. A postfix on
 * Health.TakeDamage(ref Damage, out double) checks three things: the damage key contains Ambush,
 * the attacker is a player, and the victim is a different, living character with a mark component.
 * HiddenBladeMark then searches the attacker's inventory for a Deicide item and returns the
 * MarkInfo held by its Deicide ability. One stack of that mark is added to the victim. SelfCheck
 * confirms that the patched overload and the mark field exist.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Items;
using Characters.Gear.Items;
using Characters.Marks;
using HarmonyLib;

namespace StrongerItems
{
    /// <summary>
    /// 弑神 (Deicide)：伏击命中敌人时，额外对敌人施加一次暗器印记。
    /// Health.TakeDamage(ref Damage, out double) 后置：攻击者是持有弑神的玩家、伤害 key 含 "Ambush" 时，
    /// 给受害者的 Mark 加 1 层道具上的暗器印记（Deicide._hiddenBladeMark）。
    /// </summary>
    internal static class DeicidePatch
    {
        internal const string ItemName = "Deicide";
        internal const string AmbushKey = "Ambush";
        private static int _marks;

        /// <summary>
        /// The ArgumentType array marks the first parameter as ref and the second as out, so
        /// Harmony picks the overload taking ref Damage and out double.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Health), "TakeDamage", new Type[] { typeof(Damage), typeof(double) }, new ArgumentType[] { ArgumentType.Ref, ArgumentType.Out })]
        private static void AfterTakeDamage(Health __instance, ref Damage damage)
        {
            try
            {
                // Case-insensitive substring match, so any key containing Ambush counts.
                if (damage.key == null || damage.key.IndexOf(AmbushKey, StringComparison.OrdinalIgnoreCase) < 0) return;
                Character attacker = damage.attacker.character;
                Character victim = __instance != null ? __instance.owner : null;
                // This runs after the damage is applied, so a hit that kills the victim adds no
                // mark.
                if (attacker == null || attacker.type != Character.Type.Player || victim == null || victim == attacker || victim.mark == null || __instance.dead) return;
                MarkInfo mark = HiddenBladeMark(attacker);
                if (mark == null) return;
                // Adds one stack per qualifying hit; a second ambush hit adds another.
                victim.mark.AddStack(mark, 1f);
                _marks++;
                Probe.Append("deicide: 伏击命中 '" + victim.name + "' ⇒ 暗器印记 +1（现 " + victim.mark.GetStack(mark).ToString("0") + " 层，第 " + _marks + " 次）");
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] deicide mark failed: " + e); }
        }

        // 持有的弑神道具上登记的暗器印记；没持有返回 null
        private static MarkInfo HiddenBladeMark(Character pl)
        {
            // A null anywhere along the inventory chain yields null, which the caller treats as
            // the item not being held.
            List<Item> items = pl.playerComponents != null && pl.playerComponents.inventory != null && pl.playerComponents.inventory.item != null ? pl.playerComponents.inventory.item.items : null;
            if (items == null) return null;
            foreach (Item it in items)
            {
                if (it == null || it.name == null || it.name.IndexOf(ItemName, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Returns the first Deicide ability that has a mark; later copies are not looked
                // at.
                foreach (AbilityComponent c in it.GetComponentsInChildren<AbilityComponent>(true))
                    if (c != null && c.ability is Deicide d && d._hiddenBladeMark != null) return d._hiddenBladeMark;
            }
            return null;
        }

        internal static void SelfCheck()
        {
            try
            {
                MethodInfo take = AccessTools.Method(typeof(Health), "TakeDamage", new Type[] { typeof(Damage).MakeByRefType(), typeof(double).MakeByRefType() });
                FieldInfo mark = AccessTools.Field(typeof(Deicide), "_hiddenBladeMark");
                bool ok = take != null && mark != null;
                Probe.Append("self-check deicide: Health.TakeDamage(ref Damage, out double)=" + (take != null ? "ok" : "MISSING") + ", Deicide._hiddenBladeMark=" + (mark != null ? "ok" : "MISSING")
                    + " -> " + (ok ? "PASS" : "FAIL") + "（伏击 key '" + AmbushKey + "' 命中 +1 暗器印记，已施加 " + _marks + " 次）");
            }
            catch (Exception e) { Probe.Append("self-check deicide failed: " + e.Message); }
        }
    }
}
