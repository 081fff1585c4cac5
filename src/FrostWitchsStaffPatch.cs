/*
 * Strengthens the item named FrostWitchsStaff in two ways. When any item gets an owner, the
 * SetOwner postfix matches the name with any "(Clone)" suffix removed, rewrites the cooldown of
 * each on-apply-status trigger under it, and caches the first stack-bonus ability it finds in a
 * static field. The Awake postfix records the player Character and registers Tick. Every 0.2
 * seconds Tick checks whether the staff is in the player's inventory and whether the cached
 * ability's stack has reached maxStack. Apply attaches or detaches the magic-attack value only
 * when that answer changes, which _bonusApplied tracks.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Characters;
using Characters.Abilities;
using Characters.Abilities.CharacterStat;
using Characters.Abilities.Triggers;
using Characters.Gear.Items;
using Characters.Player;
using Singletons;

namespace StrongerItems
{
    // FrostWitchsStaff (Characters.Abilities.CharacterStat.StackableStatBonus).
    // Effect: the on-attack trigger's cooldown is lowered to InternalCooldown, and at max stacks
    // the player gets a Percent(MagicAttackDamage) bonus:
    //   1) Item.SetOwner postfix — lower the trigger's _cooldownTime on each sibling
    //      OnApplyStatusComponent (_trigger), with _remainCooldownTime 0 so the change takes
    //      effect immediately; the probability is untouched. Also bind the source ability
    //      (StackableStatBonusComponent._ability) to read its stack counts.
    //   2) runtime while the staff is held and its stacks are at maxStack: attach
    //      Percent(MagicAttackDamage) = +10% on the player; remove it otherwise.
    internal static class FrostWitchsStaffPatch
    {
        internal const string ItemName = "FrostWitchsStaff";
        /// <summary>
        /// This is both the trigger's new cooldown in seconds and the interval between Tick checks.
        /// </summary>
        internal const float InternalCooldown = 0.2f;
        internal const double MagicPercentOnMaxStack = 0.10;

        static Character _player;      // player Character (set by Awake)
        static StackableStatBonus _ability;  // cached source ability, rebound in SetOwner
        static Stat.Values _values;           // Percent(MagicAttackDamage) attached to _player during the max-stack window
        /// <summary>
        /// This mirrors whether Apply last attached the value; Tick compares it with the wanted
        /// state so the stat is rebuilt only on a change.
        /// </summary>
        static bool _bonusApplied;
        /// <summary>
        /// This is the time left until Tick next runs its check, counted down by deltaTime.
        /// </summary>
        static float _timer;
        static string _lastReport;

        static readonly Badge BuffBadge = new Badge("frost witch staff (max stacks)", () => Badge.ItemIcon("FrostWitchsStaff"), Badge.Glyph.Flame, new UnityEngine.Color(0.6f, 0.85f, 1f));

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Item), "SetOwner")]
        static void PatchCooldownAndCaptureStacks(Item __instance, Character character)
        {
            try
            {
                if (__instance == null || __instance.name == null) return;

                string baseName = __instance.name;
                // Instantiated copies carry a "(Clone)" suffix; removing it lets
                // "FrostWitchsStaff(Clone)" match ItemName, while every other item returns here.
                if (baseName.EndsWith("(Clone)", StringComparison.Ordinal)) baseName = baseName.Substring(0, baseName.Length - "(Clone)".Length);
                if (baseName != ItemName) return;

                // Passing true includes inactive children, so components on disabled objects are
                // patched too.
                foreach (var component in __instance.GetComponentsInChildren<OnApplyStatusComponent>(true))
                {
                    var trigger = GetField(component, "_trigger");
                    if (trigger == null) continue;

                    // A missing or non-float field reads as NaN, which the log line prints as "?";
                    // SetField does nothing when the field is absent.
                    float old = GetField(trigger, "_cooldownTime") is float f ? f : float.NaN;
                    SetField(trigger, "_cooldownTime", InternalCooldown);
                    SetField(trigger, "_remainCooldownTime", 0f); // clear any still-ticking cooldown so the new value applies immediately
                    Probe.Append($"frost witch staff: trigger _cooldownTime {(float.IsNaN(old) ? "?" : old.ToString("0.###"))} -> {InternalCooldown:0.###} (item '{__instance.name}', possibility untouched)");
                }

                // Only the first component whose _ability is a StackableStatBonus is bound, and
                // because _ability is static, each later SetOwner for a staff replaces the
                // binding.
                foreach (var component in __instance.GetComponentsInChildren<StackableStatBonusComponent>(true))
                {
                    if (GetField(component, "_ability") is StackableStatBonus stack)
                    {
                        _ability = stack;
                        Probe.Append($"frost witch staff: stacks source bound (maxStack={stack.maxStack}, stack={stack.stack})");
                        break;
                    }
                }
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] frost witch staff patch failed: " + e); }
        }

        // Player Character.Awake — rebind the player, forget any attached bonus and register a
        // ticker that follows the stacks.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        static void AttachToPlayer(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.type != Character.Type.Player) return;
                _player = __instance;
                // Dropping _values without detaching forgets any value tied to a previous player,
                // so the next Apply starts fresh on this one; with _bonusApplied false, Tick
                // attaches again on its first check if stacks are full.
                _bonusApplied = false;
                _values = null;
                Ticker.Register(Tick);
                Probe.Append($"frost witch staff: watching player '{__instance.name}' (max stacks -> magic attack x{1.0 + MagicPercentOnMaxStack:0.##}, multiplicative)");
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] frost witch staff attach failed: " + e); }
        }

        // maintain the max-stack magic bonus while the staff is held (stack==maxStack -> +10%).
        static void Tick(float deltaTime)
        {
            try
            {
                if (_player == null) return;
                // While _timer is still positive the call returns early; once it runs out it is
                // reset to InternalCooldown, so the stack check runs about every 0.2 seconds.
                _timer -= deltaTime;
                if (_timer > 0f) return;
                _timer = InternalCooldown;

                var abilityNow = _ability;
                bool held = abilityNow != null && Held();
                // Both counts fall to 0 when the staff is not held, and a maxStack of 0 keeps want
                // false. Example: maxStack 5 with stack 5 gives want true, while stack 4 gives
                // false, so the bonus is detached on that check.
                int maxNow = held && abilityNow.maxStack > 0 ? abilityNow.maxStack : 0;
                int stackNow = held ? abilityNow.stack : 0;
                bool want = held && maxNow > 0 && stackNow >= maxNow;
                if (want != _bonusApplied) Apply(want);
                // Badge fill is the stack over the maximum; for example, 3 of 5 gives 0.6.
                if (held) { BuffBadge.Attach(_player); BuffBadge.Update(maxNow > 0 ? (float)stackNow / maxNow : 0f, stackNow); }
                else BuffBadge.Detach();
                if (held) Probe.AppendOnce(ref _lastReport, $"frost witch staff: stacks {stackNow}/{maxNow} -> magic bonus {(want ? MagicPercentOnMaxStack : 0) * 100:0.#}%");
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] frost witch staff tick failed: " + e); }
        }

        static void Apply(bool apply)
        {
            var stat = _player != null ? _player.stat : null;
            if (stat == null) return;

            // Any earlier value is detached first, so at most one value from this class sits on
            // the stat, even when apply is true twice in a row.
            if (_values != null) { stat.DetachValues(_values); _values = null; }
            if (apply)
            {
                // With a copy count of 1 the value is 1 + 0.10 * 1 = 1.1.
                _values = new Stat.Values(new Stat.Value(Stat.Category.Percent, Stat.Kind.MagicAttackDamage, 1 + MagicPercentOnMaxStack * ItemCopies.CountAtLeastOne(ItemName)));
                stat.AttachValues(_values);
            }
            // Update runs in both branches, so a removal takes effect just like an attachment.
            stat.Update();
            _bonusApplied = apply;
            Probe.Append($"frost witch staff: max-stack magic bonus {(apply ? "ON" : "OFF")} (Percent(MagicAttackDamage) = {(apply ? 1 + MagicPercentOnMaxStack : 1d):0.###}, multiplicative)");
        }

        // staff currently equipped on the player (item name match, "(Clone)"-stripped).
        static bool Held()
        {
            try
            {
                // Any null along the path to the item list means the staff counts as not held, and
                // any exception is caught below and also treated as not held.
                if (_player == null || _player.playerComponents == null || _player.playerComponents.inventory == null) return false;
                var inv = _player.playerComponents.inventory;
                var items = inv.item != null ? inv.item.items : null;
                if (items == null) return false;

                // The first item whose suffix-stripped name equals ItemName ends the search.
                for (int i = 0; i < items.Count; i++)
                {
                    Item it = items[i];
                    if (it == null || it.name == null) continue;
                    string n = it.name;
                    if (n.EndsWith("(Clone)", StringComparison.Ordinal)) n = n.Substring(0, n.Length - "(Clone)".Length);
                    if (n == ItemName) return true;
                }
                return false;
            }
            catch { return false; }
        }

        // field helpers — handle public and private fields, base class walk included.
        static FieldInfo FindField(Type type, string name)
        {
            // The loop walks from the runtime type up through each base class with DeclaredOnly,
            // because private fields declared on a base class are not returned by GetField on a
            // derived type.
            for (var t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }
        static object GetField(object target, string name)
        {
            if (target == null) return null;
            var f = FindField(target.GetType(), name);
            return f != null ? f.GetValue(target) : null;
        }
        /// <summary>
        /// A missing field is ignored; a value whose type does not fit the field makes SetValue
        /// throw, which the caller's catch block logs.
        /// </summary>
        static void SetField(object target, string name, object value)
        {
            if (target == null) return;
            FindField(target.GetType(), name)?.SetValue(target, value);
        }

        // Startup reflection contract — fail loudly if the game's types change shape.
        internal static void SelfCheck()
        {
            try
            {
                var trigField = FindField(typeof(OnApplyStatusComponent), "_trigger");
                // _cooldownTime is looked up only when _trigger exists, using that field's
                // declared type and its base classes.
                var cdField = trigField == null ? null : FindField(trigField.FieldType, "_cooldownTime");
                var abField = FindField(typeof(StackableStatBonusComponent), "_ability");
                bool ok = trigField != null && cdField != null && abField != null;
                var line = "self-check frost witch staff: OnApplyStatusComponent._trigger=" + (trigField != null ? "ok" : "MISSING") +
                    ", _cooldownTime=" + (cdField != null ? "ok" : "MISSING") +
                    ", StackableStatBonusComponent._ability=" + (abField != null ? "ok" : "MISSING") +
                    " " + $"-> {(ok ? "PASS" : "FAIL")} (cd -> {InternalCooldown:0.###}s, max stacks -> magic x{1.0 + MagicPercentOnMaxStack:0.##} MULTIPLICATIVE)";
                Probe.Append(line);
                // A failing check is also written to the BepInEx log as an error, while a passing
                // one goes only to Probe.
                if (!ok && Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] " + line);
            }
            catch (Exception e) { Probe.Append("self-check frost witch staff failed: " + e.Message); }
        }
    }
}
