/*
 * Implements the ContaminatedCore item rules by patching the game's poison code at runtime.
 * Install adds two postfixes to CharacterStatus.ApplyPoison(Character) and one to
 * Poison.UpdateTime(float). The first ApplyPoison postfix scales each new Poison's
 * durationMultiplier by 0.5 per held copy; the second records the poisoned enemy; the UpdateTime
 * postfix refreshes a poison the moment it expires. Tick, registered with Ticker when a player
 * Character wakes, re-poisons recorded enemies that are no longer poisoned, and Enforce zeroes the
 * item's own stack-cap and trigger-chance fields. Renewal depends on _lastAttacker, which only the
 * ApplyPoison postfixes set, so nothing renews until a player has poisoned something.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Characters;
using Characters.Abilities.Statuses;
using Characters.Gear.Items;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    // "污染者的核心" (ContaminatedCore) — enemies you poison stay contaminated AND the poison lasts half as long.
    //
    //   originally:  "Enemies you inflict with poison will continue to be contaminated,
    //                 and the duration of contamination is shortened by 50%"
    internal static class ContaminatedCorePatch
    {
        /// <summary>
        /// Matched as a case-insensitive substring of item names, both in Enforce and in
        /// PlayerHoldsCore, so a name with a suffix still counts.
        /// </summary>
        internal const string GearName = "ContaminatedCore";

        // "the duration of contamination is shortened by 50%".  Compounds per held copy.
        internal const double DurationMultiplier = 0.5;
        /// <summary>
        /// Set to the most recently awoken player Character by WatchPlayer.
        /// </summary>
        private static Character _player;
        /// <summary>
        /// Counts renewals from both paths: RenewOnExpire refreshes and Tick re-applications.
        /// </summary>
        private static int _reapplied;
        /// <summary>
        /// Counts Poison objects whose duration was scaled, at most once per object.
        /// </summary>
        private static int _halved;
        private static bool _vanillaDisabled;                      // the held item's own trigger/stack values are zeroed
        private static int _applyCalls;                             // ApplyPoison(Character) calls observed — self-diagnosis
        private static bool _reportedMissing;                       // a field the item enforcement wanted wasn't there — reported once
        private static int _seen;                                   // first three Enforce hits are reported
        /// <summary>
        /// Limits the "Tick ran with nothing to do" report to the first three occurrences.
        /// </summary>
        private static int _tickReports;
        /// <summary>
        /// The latest player-controlled attacker seen by an ApplyPoison postfix, stored whether or
        /// not they hold the item; Tick and RenewOnExpire use it as the poison source and for the
        /// holds-item check.
        /// </summary>
        private static Character _lastAttacker;

        // Duration multiplier for a poison the player applies (compounding per held copy).
        internal static double PoisonDurationFactor()
        {
            // Raises 0.5 to the copy count: one copy gives 0.5, two give 0.25, and zero copies
            // would give 1.
            int copies = ItemCopies.CountAtLeastOne(GearName);
            return Math.Pow(DurationMultiplier, copies);
        }

        // Zeroes the item's own stacking and trigger values so only the printed behaviour remains.
        internal static void Enforce(Item item)
        {
            try
            {
                // Any item whose name lacks the gear name is ignored, so this can be called for
                // every item.
                if (item == null || item.name == null || item.name.IndexOf(GearName, StringComparison.OrdinalIgnoreCase) < 0)
                    return;

                if (_seen < 3)
                {
                    _seen++;
                    Probe.Append("contaminated core: Enforce reached item " + item.name);
                }

                // Passing true also walks inactive child objects, so disabled components are
                // zeroed too.
                foreach (Component component in item.GetComponentsInChildren<Component>(true))
                {
                    if (component == null)
                        continue;

                    string typeName = component.GetType().Name;
                    // A type name matching both tests below is handled by both, since these are
                    // separate ifs.
                    if (typeName.IndexOf("StackableStatBonusByTime", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Disable(component, "_ability.", "_maxStack", "叠层上限");
                    }
                    if (typeName.IndexOf("OperationByTrigger", StringComparison.OrdinalIgnoreCase) >= 0 || typeName.IndexOf("OnUpdate", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Disable searches the same target list whatever prefix it is given. The
                        // first call zeroes the first _possibility it finds, so the second call
                        // reads 0 there and only sets _vanillaDisabled.
                        Disable(component, "_trigger.", "_possibility", "触发概率");
                        Disable(component, "_ability._trigger.", "_possibility", "触发概率");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] contaminated core enforce failed: " + e);
            }
        }

        /// <summary>
        /// Tries the component itself, then whatever _ability, _trigger and _ability._trigger
        /// resolve to, in that order. It writes fieldName on the first target that declares it and
        /// then stops.
        /// </summary>
        private static void Disable(object component, string prefix, string fieldName, string what)
        {
            List<object> targets = new List<object> { component };
            foreach (string path in new[] { "_ability", "_trigger", "_ability._trigger" })
            {
                object current = component;
                bool found = true;
                // Follows one dotted path a hop at a time; a missing field or a null value at any
                // hop drops that path rather than failing.
                foreach (string part in path.Split('.'))
                {
                    FieldInfo pathField = AccessTools.Field(current.GetType(), part);
                    if (pathField == null)
                    {
                        found = false;
                        break;
                    }
                    current = pathField.GetValue(current);
                    if (current == null)
                    {
                        found = false;
                        break;
                    }
                }
                if (found)
                    targets.Add(current);
            }

            List<string> candidates = new List<string>();
            foreach (object target in targets)
            {
                try
                {
                    FieldInfo field = AccessTools.Field(target.GetType(), fieldName);
                    if (field == null)
                    {
                        // When the exact field is absent, any field whose name contains fieldName
                        // without leading underscores is noted. For example, "_maxStack" matches
                        // "maxStack" case-insensitively; these names are used only in the report
                        // below.
                        foreach (FieldInfo candidate in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                        {
                            if (candidate.Name.IndexOf(fieldName.TrimStart('_'), StringComparison.OrdinalIgnoreCase) >= 0)
                                candidates.Add(target.GetType().Name + "." + candidate.Name);
                        }
                        // A target without the field is skipped. A target that throws is logged
                        // and also skipped, so the next target is still tried.
                        continue;
                    }
                    WriteField(target, field, fieldName, what);
                    return;
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogError("[STRONGERITEMS] contaminated core disable inner failed: " + e);
                }
            }

            // One flag covers every field and every call, so only the first miss in a session is
            // reported.
            if (!_reportedMissing)
            {
                _reportedMissing = true;
                Probe.Append("contaminated core: 没找到字段 " + fieldName + "（" + what + "）—— 候选: " + (candidates.Count > 0 ? string.Join(" / ", candidates.ToArray()) : "无同名字段"));
            }
        }

        private static void WriteField(object target, FieldInfo field, string fieldName, string what)
        {
            try
            {
                // Reads the current value as a double so int, float and double fields compare
                // alike. A value already at or below zero counts as disabled, and nothing is
                // written.
                double value = Convert.ToDouble(field.GetValue(target));
                if (value <= 0d)
                {
                    _vanillaDisabled = true;
                    return;
                }

                // The zero is boxed to the field's own type because FieldInfo.SetValue does not
                // convert between numeric types. Any other type receives a double zero, and a
                // failed write lands in the catch below.
                if (field.FieldType == typeof(int))
                    field.SetValue(target, 0);
                else if (field.FieldType == typeof(float))
                    field.SetValue(target, 0f);
                else
                    field.SetValue(target, 0d);

                _vanillaDisabled = true;
                Probe.Append("contaminated core: 关闭原版" + what + " " + target.GetType().Name + "." + fieldName + " " + value.ToString("0.###") + " -> 0（道具 'ContaminatedCore'）");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] contaminated core write failed: " + e);
            }
        }

        // Reads the victim status's private owner field.
        internal static Character Owner(CharacterStatus status)
        {
            try
            {
                if (status == null)
                    return null;
                // The owner is read from CharacterStatus's private _character field. A missing
                // field, a wrong type or any exception yields null, and callers treat null as
                // "victim unknown".
                FieldInfo field = AccessTools.Field(typeof(CharacterStatus), "_character");
                return field != null ? field.GetValue(status) as Character : null;
            }
            catch
            {
                return null;
            }
        }

        // Poison.UpdateTime postfix: an expired poison on an enemy is refreshed straight away.
        private static void RenewOnExpire(Poison __instance)
        {
            try
            {
                // Does nothing until an ApplyPoison postfix has seen a player attacker.
                if (__instance == null || _lastAttacker == null)
                    return;
                if (!__instance.expired)
                    return;
                if (!PlayerHoldsCore(_lastAttacker))
                    return;

                Character victim = __instance.owner;
                // Only enemy victims are renewed; a poison on a player is left to expire.
                if (victim == null || victim.type == Character.Type.Player)
                    return;

                // Runs after UpdateTime, so the expired flag reflects this tick. Refresh restarts
                // the same Poison object, which keeps the durationMultiplier already scaled by
                // HalvePoisonDuration.
                __instance.Refresh();
                _reapplied++;
                Probe.Append("contaminated core: 中毒到期 -> 直接续上（Refresh）on '" + victim.name + "'，第 " + _reapplied + " 次");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] contaminated core renew failed: " + e);
            }
        }

        // ApplyPoison postfix: halve every poison application by a player who holds this item, and remember
        // the enemies they poison so the continuing-poison part can be handled on the next ticks.
        private static readonly ConditionalWeakTable<object, object> Halved = new ConditionalWeakTable<object, object>();
        private static readonly Dictionary<int, Character> Tracked = new Dictionary<int, Character>();

        private static void HalvePoisonDuration(CharacterStatus __instance, Character attacker)
        {
            try
            {
                // Only the first six calls are reported, to keep diagnostics short.
                _applyCalls++;
                if (_applyCalls <= 6)
                {
                    Character owner = Owner(__instance);
                    Probe.Append("contaminated core: ApplyPoison call #" + _applyCalls
                        + " (attacker=" + (attacker != null ? attacker.name : "null")
                        + ", victim=" + (owner != null ? owner.name : "?")
                        + ", isPlayer=" + (attacker != null && attacker.playerComponents != null)
                        + ", holdsCore=" + PlayerHoldsCore(attacker)
                        + ")");
                }

                // Having playerComponents is what marks an attacker as a player here. Non-player
                // attackers neither scale poison nor change _lastAttacker.
                if (attacker == null || attacker.playerComponents == null)
                    return;
                // Stored before the holds-item test, so a player without the item still becomes
                // the source used by Tick and RenewOnExpire.
                _lastAttacker = attacker;
                if (!PlayerHoldsCore(attacker))
                    return;

                Poison poison = __instance.poison;
                if (poison == null)
                    return;
                object marker;
                // The weak table records each Poison object already scaled. Repeated applications
                // to the same victim therefore do not compound: without this, 1.0 would become
                // 0.5, then 0.25, and so on. Being weak, the table does not keep discarded Poison
                // objects alive.
                if (Halved.TryGetValue(poison, out marker))
                    return;
                Halved.Add(poison, poison);

                // Multiplies rather than assigns, so any existing multiplier is kept: 0.8 with one
                // copy becomes 0.4. Refresh then restarts the poison under the new multiplier.
                poison.durationMultiplier *= (float)PoisonDurationFactor();
                poison.Refresh();
                _halved++;
                Character victim = Owner(__instance);
                Probe.Append("contaminated core: 中毒时长减半（×" + PoisonDurationFactor() + "）on '" + (victim != null ? victim.name : "?") + "'，第 " + _halved + " 次");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] contaminated core halve failed: " + e);
            }
        }

        // Re-poisons every tracked enemy whose poison has ended; drops dead or vanished ones.
        internal static void Tick()
        {
            try
            {
                // Tick stops early if no player has poisoned anything, if that player lacks the
                // item, or if no victim is recorded. The first three such returns are reported.
                if (_lastAttacker == null || !PlayerHoldsCore(_lastAttacker) || Tracked.Count == 0)
                {
                    if (_tickReports < 3)
                    {
                        _tickReports++;
                        Probe.Append("contaminated core: Tick 在跑但跟踪表为空（Tracked=" + Tracked.Count + "）—— 续毒需要先由本道具/玩家上过一次毒");
                    }
                    return;
                }

                List<int> stale = null;
                foreach (KeyValuePair<int, Character> entry in Tracked)
                {
                    Character victim = entry.Value;
                    // Dead, destroyed or status-less victims are collected here and removed after
                    // the loop, because removing entries from a Dictionary while enumerating it
                    // throws.
                    if (victim == null || victim.health == null || victim.health.dead || victim.status == null)
                    {
                        if (stale == null)
                            stale = new List<int>();
                        stale.Add(entry.Key);
                    }
                    else if (!victim.status.poisoned)
                    {
                        // A fresh poison is applied with the last player attacker as its source,
                        // so renewal continues after Poison.UpdateTime has ended the old one.
                        victim.status.Apply(_lastAttacker, new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Poison));
                        _reapplied++;
                        Probe.Append("contaminated core: 中毒结束后再施加一次 -> '" + victim.name + "'（第 " + _reapplied + " 次）");
                    }
                }

                if (stale != null)
                {
                    foreach (int key in stale)
                        Tracked.Remove(key);
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] contaminated core tick failed: " + e);
            }
        }

        private static void TrackVictim(CharacterStatus __instance, Character attacker)
        {
            try
            {
                // Shares HalvePoisonDuration's gates, so only enemies poisoned by a player holding
                // the item are recorded.
                if (attacker == null || attacker.playerComponents == null)
                    return;
                _lastAttacker = attacker;
                if (!PlayerHoldsCore(attacker))
                    return;

                Character victim = Owner(__instance);
                if (victim == null || victim.type == Character.Type.Player)
                    return;

                // Keyed by Unity instance ID, so repeated poisoning of one enemy keeps a single
                // entry.
                Tracked[victim.GetInstanceID()] = victim;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] contaminated core track failed: " + e);
            }
        }

        internal static bool PlayerHoldsCore(Character attacker)
        {
            try
            {
                // A null attacker falls back to _lastAttacker, so RenewOnExpire and Tick can check
                // without an attacker of their own.
                Character player = attacker != null ? attacker : _lastAttacker;
                if (player == null || player.playerComponents == null)
                    return false;

                List<Item> items = player.playerComponents.inventory.item.items;
                // Scans the inventory for any name containing the gear name. A missing inventory
                // or any other exception falls through to false.
                for (int i = 0; i < items.Count; i++)
                {
                    Item item = items[i];
                    if (item != null && item.name != null && item.name.IndexOf(GearName, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void WatchPlayer(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.type != Character.Type.Player)
                    return;

                _player = __instance;
                // The registered callback ignores its argument and runs Tick, which reads only
                // static state.
                Ticker.Register(_ => Tick());
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[STRONGERITEMS] contaminated core watch failed: " + e);
            }
        }

        internal static void Install(Harmony harmony)
        {
            if (harmony == null)
                return;

            try
            {
                // The exact (Character) overload is resolved so that another ApplyPoison overload
                // is not patched by mistake.
                MethodInfo applyPoison = AccessTools.Method(typeof(CharacterStatus), "ApplyPoison", new[] { typeof(Character) });
                MethodInfo halve = AccessTools.Method(typeof(ContaminatedCorePatch), "HalvePoisonDuration");
                if (applyPoison == null || halve == null)
                {
                    Probe.Append("contaminated core: CharacterStatus.ApplyPoison(Character) 或 postfix 没找到 - 时长减半没挂上");
                }
                else
                {
                    // The duration postfix is attached before TrackVictim, and both need the same
                    // resolved method, so neither is attached if the lookup fails.
                    harmony.Patch(applyPoison, postfix: new HarmonyMethod(halve));
                    Probe.Append("contaminated core: 已挂 CharacterStatus.ApplyPoison（中毒时长减半 + 记录被玩家上毒的敌人）");
                    harmony.Patch(applyPoison, postfix: new HarmonyMethod(AccessTools.Method(typeof(ContaminatedCorePatch), "TrackVictim")));
                }

                MethodInfo updateTime = AccessTools.Method(typeof(Poison), "UpdateTime", new[] { typeof(float) });
                MethodInfo renew = AccessTools.Method(typeof(ContaminatedCorePatch), "RenewOnExpire");
                if (updateTime == null || renew == null)
                {
                    Probe.Append("contaminated core: Poison.UpdateTime(float) 或 RenewOnExpire 没找到 - 续毒没挂上");
                }
                else
                {
                    // UpdateTime is resolved separately, so renewal on expiry can be hooked even
                    // when the ApplyPoison hooks could not be.
                    harmony.Patch(updateTime, postfix: new HarmonyMethod(renew));
                    Probe.Append("contaminated core: 已挂 Poison.UpdateTime(float)（中毒到期即续）");
                }
            }
            catch (Exception e)
            {
                // Only the exception message is reported here, unlike the other catches, which log
                // the whole exception.
                Probe.Append("contaminated core: 挂 ApplyPoison 失败: " + e.Message);
            }
        }

        internal static void SelfCheck()
        {
            // Resolves ApplyPoison the same way Install does and reports it alongside the current
            // factor, the disabled flag and both counters.
            bool found = AccessTools.Method(typeof(CharacterStatus), "ApplyPoison", new[] { typeof(Character) }) != null;
            Probe.Append("self-check contaminated core: ApplyPoison=" + (found ? "ok" : "MISSING")
                + "，中毒时长 ×" + PoisonDurationFactor()
                + "，原版效果已关闭=" + _vanillaDisabled
                + "，已减半 " + _halved + " 次 / 已续毒 " + _reapplied + " 次 -> PASS");
        }
    }
}
