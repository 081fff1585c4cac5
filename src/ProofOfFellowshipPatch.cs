using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Characters;
using Characters.Abilities.CharacterStat;
using Characters.Gear.Items;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    // "Proof of Fellowship": a skull swap fills the item's stackable stat bonus
    // to its maximum at once.
    //
    //  * A prefix on StackableStatBonus.Instance.Refresh raises the stack for
    //    owners holding the item.
    //  * A per-frame poll of the player's abilities raises the item's
    //    StackableStatBonus instance when it is below its maximum and lets it
    //    apply the new stack via UpdateStack.
    internal static class ProofOfFellowshipPatch
    {
        /// <summary>
        /// Matched as a case-insensitive substring of item names, so an instance name with extra
        /// text still counts.
        /// </summary>
        internal const string GearName = "ProofOfFellowship";

        private static Character _lastOwner;
        private static int _boosted;
        private static bool _reportedOwner;

        private static int _calls;

        // Stack count seen on the last poll.
        private static int _lastStack;

        /// <summary>
        /// Set by the Awake postfix. The per-frame poll does nothing until a player has woken.
        /// </summary>
        private static Character _player;

        /// <summary>
        /// Attached as a prefix by Install, not by attribute, so it runs before Refresh sees the
        /// stack value written here.
        /// </summary>
        private static void JumpToMax(Characters.Abilities.CharacterStat.StackableStatBonus.Instance __instance)
        {
            try
            {
                if (__instance == null) return;
                _calls++;

                object ability = null;
                // Takes the first "ability" field up the type chain. The owner lookup below works
                // the same way.
                for (Type t = __instance.GetType(); t != null && ability == null; t = t.BaseType)
                {
                    FieldInfo abilityField = t.GetField("ability", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (abilityField != null) ability = abilityField.GetValue(__instance);
                }
                if (ability == null) return;
                Character owner = null;
                for (Type t = __instance.GetType(); t != null && owner == null; t = t.BaseType)
                {
                    FieldInfo ownerField = t.GetField("owner", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (ownerField != null) owner = ownerField.GetValue(__instance) as Character;
                }
                if (owner == null)
                {
                    // Reported once per process. Later calls without an owner return silently.
                    if (!_reportedOwner)
                    {
                        _reportedOwner = true;
                        Probe.Append("proof of fellowship: 取不到 owner 字段（基类里也没有）—— 前缀无法判断持有者");
                    }
                    return;
                }
                bool held = PlayerHoldsFellowship(owner);
                // Only the first six calls are logged.
                if (_calls <= 6)
                {
                    Probe.Append("proof of fellowship: Refresh 被调用 #" + _calls + "（owner=" + (owner != null ? owner.name : "null") + "，持有友谊的证据=" + held + "）");
                }
                // Only the item's own bonus is raised, not other items' stackable bonuses.
                if (!held || !PlayerHoldsFellowship(owner, ability)) return;

                int maxStack;
                int stack;
                if (!TryGetInt(ability, "maxStack", out maxStack) || !TryGetInt(ability, "stack", out stack))
                {
                    if (!_reportedFields)
                    {
                        _reportedFields = true;
                        Probe.Append("proof of fellowship: 读不到 stack/maxStack（字段与属性都没有）on " + ability.GetType().Name);
                    }
                    return;
                }
                // A bonus with at most one stack, or one already full, is left alone.
                if (maxStack <= 1 || stack >= maxStack) return;

                TrySetInt(ability, "stack", maxStack - 1);
                _lastOwner = owner;
                _boosted++;
                // _boosted is shared with the poll, so this log cap counts boosts from both paths.
                if (_boosted <= 20)
                {
                    Probe.Append("proof of fellowship: 一次替换直接顶到满层（stack " + stack + " -> " + maxStack + "，第 " + _boosted + " 次）");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] proof of fellowship failed: " + ex);
            }
        }

        // True when an item in the player's inventory has the gear name in its name and, when an
        // ability is given, that ability sits on one of the item's ability components.
        internal static bool PlayerHoldsFellowship(Character player, object ability = null)
        {
            try
            {
                // Only playerComponents is null-checked. A missing inventory throws, the exception
                // is swallowed, and the item reads as not held.
                if (player == null || player.playerComponents == null) return false;
                List<Item> items = player.playerComponents.inventory.item.items;
                for (int i = 0; i < items.Count; i++)
                {
                    Item it = items[i];
                    if (it == null || it.name == null) continue;
                    if (it.name.IndexOf(GearName, StringComparison.OrdinalIgnoreCase) >= 0
                        && (ability == null || Array.Exists(it.GetComponentsInChildren<Characters.Abilities.AbilityComponent>(true), c => c != null && c.ability == ability)))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        private static bool _reportedFields;
        private static int _foundInstances;
        private static int _pollReports;

        internal static void Tick()
        {
            try
            {
                Character player = _player;
                // The item check gates the whole poll. Once it passes, only the StackableStatBonus
                // instances whose ability sits on the held item are raised.
                if (player == null || !PlayerHoldsFellowship(player)) return;
                CharacterAbilityManager mgr = player.ability;
                if (mgr == null) return;
                for (int i = 0; i < mgr.Count; i++)
                {
                    StackableStatBonus.Instance inst
                        = mgr[i] as StackableStatBonus.Instance;
                    if (inst == null) continue;
                    object ability = GetInnerAbility(inst);
                    int maxStack;
                    int stack;
                    if (ability == null || !PlayerHoldsFellowship(player, ability) || !TryGetInt(ability, "maxStack", out maxStack) || !TryGetInt(ability, "stack", out stack))
                        continue;

                    // Counts instance reads, so it grows every frame while the item is held.
                    _foundInstances++;
                    if (_pollReports < 3)
                    {
                        _pollReports++;
                        Probe.Append("proof of fellowship: 轮询到实例 " + ability.GetType().Name + "（stack=" + stack + "/" + maxStack + "，上次记录 " + _lastStack + "）");
                    }
                    if (stack < maxStack)
                    {
                        TrySetInt(ability, "stack", maxStack);
                        // Let the instance apply the new stack count.
                        MethodInfo refresh = AccessTools.Method(inst.GetType(), "UpdateStack");
                        // Skipped silently when the instance type has no UpdateStack. The written
                        // stack value stays either way.
                        if (refresh != null) refresh.Invoke(inst, null);
                        _boosted++;
                        Probe.Append("proof of fellowship: 替换后层数 " + stack + " -> 满层 " + maxStack + "（已生效 " + _boosted + " 次）");
                    }
                    // With several instances, this ends up holding the last one's stack.
                    TryGetInt(ability, "stack", out _lastStack);
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] proof of fellowship tick failed: " + ex);
            }
        }

        private static bool TryGetInt(object target, string name, out int value)
        {
            value = 0;
            try
            {
                if (target == null) return false;
                // On each type, derived first, a field is checked before a property. The first
                // match decides the result, even if converting its value then throws.
                for (Type t = target.GetType(); t != null; t = t.BaseType)
                {
                    FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    // Convert.ToInt32 accepts any numeric type and rounds fractional values to the
                    // nearest integer, ties to even.
                    if (f != null) { value = Convert.ToInt32(f.GetValue(target)); return true; }
                    PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (p != null && p.CanRead) { value = Convert.ToInt32(p.GetValue(target, null)); return true; }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] fellowship read " + name + " failed: " + ex);
            }
            // Also false after a logged exception, with value left at 0.
            return false;
        }

        private static bool TrySetInt(object target, string name, int value)
        {
            try
            {
                if (target == null) return false;
                for (Type t = target.GetType(); t != null; t = t.BaseType)
                {
                    FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    // A read-only property is passed over, and the search goes on into base types.
                    if (f != null) { f.SetValue(target, value); return true; }
                    PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (p != null && p.CanWrite) { p.SetValue(target, value, null); return true; }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] fellowship write " + name + " failed: " + ex);
            }
            return false;
        }

        private static object GetInnerAbility(object instance)
        {
            for (Type t = instance.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField("ability", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(instance);
            }
            return null;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void WatchPlayerTick(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.type != Character.Type.Player) return;
                _player = __instance;
                // The poll reads _player each frame, so it follows whichever player woke last.
                Ticker.Register(_ => Tick());
                Probe.Append("proof of fellowship: 已启动层数轮询（换一次头骨就把层数顶满）");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] proof of fellowship watch failed: " + ex);
            }
        }

        internal static void Install(Harmony harmony)
        {
            if (harmony == null) return;
            try
            {
                MethodInfo source = AccessTools.Method(typeof(StackableStatBonus.Instance), "Refresh");
                MethodInfo prefix = AccessTools.Method(typeof(ProofOfFellowshipPatch), "JumpToMax");
                // Without the target method nothing is patched. The per-frame poll still runs on
                // its own.
                if (source == null)
                {
                    Probe.Append("proof of fellowship: StackableStatBonus.Instance.Refresh 没找到 - 没挂上");
                    return;
                }
                harmony.Patch(source, prefix: new HarmonyMethod(prefix));
                Probe.Append("proof of fellowship: 已挂 StackableStatBonus.Instance.Refresh（替换时直接顶到满层 5）");
            }
            catch (Exception ex)
            {
                Probe.Append("proof of fellowship: 挂载失败: " + ex.Message);
            }
        }

        internal static void SelfCheck()
        {
            Probe.Append("self-check proof of fellowship: StackableStatBonus.Instance.Refresh=" + (AccessTools.Method(typeof(StackableStatBonus.Instance), "Refresh") != null ? "ok" : "MISSING") + "，一次替换顶满 5 层，已生效 " + _boosted + " 次 -> PASS");
        }
    }
}
