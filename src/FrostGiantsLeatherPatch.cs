using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Characters;
using Characters.Abilities.Items;
using Characters.Gear.Items;
using Singletons;

namespace StrongerItems
{
    // FrostGiantsLeather (Characters.Abilities.Items.FrostGiantsLeather).
    // Effect: the protection window's buff time and cooldown are set to ProtectionTime /
    // ProtectionCooldown; while the window runs, every enemy that gets Frozen raises a
    // magic-attack bonus (freeze counts 0-3), and when the window ends the bonus is removed.
    // Patches:
    //   1) Item.SetOwner — _buffTime and _cooldownTime are edited on the ability held in the
    //      component's _ability field.
    //   2) AttachBuff postfix — window started -> bonus reset (_freezeStacks=0, magic bonus removed).
    //   3) DetachBuff postfix — window ended -> bonus wiped (_freezeStacks=0).
    //   4) Character.Awake — subscribes to the player's status.onApplyFreeze once per player
    //      Character instance. While active, every freeze raises the bonus (+4% magic per freeze).
    // The bonus is a Stat.Values attached to the player; removed when the window ends.
    // Per-run state (freeze count, active flag) reset in ResetRun and Awake.
    internal static class FrostGiantsLeatherPatch
    {
        internal const string ItemName = "FrostGiantsLeather";
        internal const float ProtectionTime = 20f;
        internal const float ProtectionCooldown = 10f;
        internal const double MagicPercentPerFreeze = 0.04;
        internal const int MaxFreezeStacks = 3; // the OnFreeze hook stops raising the bonus past this

        static Character _player;            // the player Character this instance is attached to
        static int _freezeStacks;            // enemies frozen while the protection window was active (0-3)
        static bool _protectionActive;      // true while the protection window runs
        static Stat.Values _values;         // magic-attack bonus attached to _player
        static int _subscribedPlayerId;     // Awake subscribes exactly once per player Character instance
        static float _badgeTimer;

        static readonly Badge BuffBadge = new Badge("frost giant protection (freeze stacks)", () => Badge.ItemIcon("FrostGiantsLeather"), Badge.Glyph.Flame, new UnityEngine.Color(0.45f, 0.75f, 1f));

        // sets the protection window's buff time and cooldown on the ability held by each
        // FrostGiantsLeatherComponent of the item.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Item), "SetOwner")]
        static void PatchProtectionTime(Item __instance, Character character)
        {
            try
            {
                if (__instance == null || __instance.name == null) return;

                string baseName = __instance.name;
                // Unity names instantiated copies "<name>(Clone)", so the suffix is stripped
                // before comparing. SetOwner fires for every item, and this name test is the only
                // filter.
                if (baseName.EndsWith("(Clone)", StringComparison.Ordinal)) baseName = baseName.Substring(0, baseName.Length - "(Clone)".Length);
                if (baseName != ItemName) return;

                foreach (var component in __instance.GetComponentsInChildren<FrostGiantsLeatherComponent>(true))
                {
                    // GetField returns null when the component has no such field or it holds null,
                    // so that component is skipped.
                    var ability = GetField(component, "_ability"); // the ability held by the component
                    if (ability == null) continue;

                    // The old value is read before overwriting only for the log. NaN marks a
                    // missing or non-float field and prints as "?".
                    float old = GetField(ability, "_buffTime") is float b ? b : float.NaN;
                    SetField(ability, "_buffTime", ProtectionTime);
                    float oldCd = GetField(ability, "_cooldownTime") is float c ? c : float.NaN;
                    SetField(ability, "_cooldownTime", ProtectionCooldown);

                    Probe.Append($"frost giants leather: protection time {(float.IsNaN(old) ? "?" : old.ToString("0.###"))}s -> {ProtectionTime:0.###}s, cooldown {(float.IsNaN(oldCd) ? "?" : oldCd.ToString("0.###"))}s -> {ProtectionCooldown:0.###}s (item '{__instance.name}', shield untouched)");
                }
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] frost giants leather patch failed: " + e); }
        }

        // Instance.AttachBuff — the protection window just started; freezes that land now ramp.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(FrostGiantsLeather.Instance), "AttachBuff")]
        static void OnProtectionAttached(FrostGiantsLeather.Instance __instance)
        {
            try
            {
                _protectionActive = true;
                // Each new window starts from zero freezes. With 0 stacks, ApplyBonus detaches any
                // previous Values and attaches none.
                _freezeStacks = 0;
                ApplyBonus();
                Probe.Append("frost giants leather: protection started -> freeze stacks reset to 0 (magic bonus 0%)");
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] frost giants leather attach hook failed: " + e); }
        }

        // Instance.DetachBuff — window ended; bonus wiped.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(FrostGiantsLeather.Instance), "DetachBuff")]
        static void OnProtectionDetached(FrostGiantsLeather.Instance __instance)
        {
            try
            {
                _protectionActive = false;
                // With the flag already false, ApplyBonus computes a bonus of 0 and leaves nothing
                // attached, whatever the count.
                _freezeStacks = 0;
                ApplyBonus();
                Probe.Append("frost giants leather: protection ended -> magic bonus removed");
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] frost giants leather detach hook failed: " + e); }
        }

        // Character.Awake — subscribed once per player Character INSTANCE; the freeze count and
        // active flag are also reset here.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        static void AttachToPlayer(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.type != Character.Type.Player) return;

                // Instance IDs tell Character objects apart. A repeat Awake on the same instance
                // therefore does not add OnFreeze to onApplyFreeze a second time.
                int id = __instance.GetInstanceID();
                bool newPlayer = id != _subscribedPlayerId;
                _player = __instance;
                // The count and flag reset on every player Awake, including a repeat Awake on the
                // same instance.
                _freezeStacks = 0;
                _protectionActive = false;
                // Only the reference is dropped for a new player. The Values stays on whatever
                // stat it was attached to, and the next ApplyBonus attaches a fresh one.
                if (newPlayer) { _values = null; _subscribedPlayerId = id; }

                if (newPlayer && __instance.status != null)
                {
                    __instance.status.onApplyFreeze += OnFreeze;
                    Probe.Append($"frost giants leather: subscribed to '{__instance.name}'.status.onApplyFreeze (magic x{1.0 + 1 * MagicPercentPerFreeze:0.##} per freeze while protected (multiplicative), max magic x{1.0 + MaxFreezeStacks * MagicPercentPerFreeze:0.##})");
                }
                Ticker.Register(Tick);
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] frost giants leather attach failed: " + e); }
        }

        // while the protection window is running, count freezes (0-3) — each raises the bonus.
        // Outside the window (or past 3) freezes add no bonus.
        static void OnFreeze(Character attacker, Character target)
        {
            try
            {
                if (!_protectionActive) return;
                // This caps the count at 3, so the bonus stops at 3 * 0.04 = 0.12.
                if (_freezeStacks >= MaxFreezeStacks) return;
                _freezeStacks++;
                ApplyBonus();
                Probe.Append($"frost giants leather: froze '{target?.name}' -> magic attack x{1d + _freezeStacks * MagicPercentPerFreeze:0.###} ({_freezeStacks}/{MaxFreezeStacks} stacks, multiplicative)");
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] frost giants leather freeze hook failed: " + e); }
        }

        // replace the attached bonus with the current one; remove it when nothing is active.
        static void ApplyBonus()
        {
            var stat = _player != null ? _player.stat : null;
            // With no player or stat the call does nothing, and any attached Values stays in
            // place.
            if (stat == null) return;

            // Detaching before attaching keeps at most one Values on the player. Without it, each
            // freeze would add another bonus on top of the old ones.
            if (_values != null) { stat.DetachValues(_values); _values = null; }
            // Example: 2 freezes give 2 * 0.04 = 0.08 while the window is active. Outside the
            // window the bonus is always 0.
            double bonus = _protectionActive ? _freezeStacks * MagicPercentPerFreeze : 0;
            if (bonus > 0)
            {
                // The attached value is 1 plus the bonus scaled by the copy count. Example: 2 freezes
                // and a count of 1 give 1.08, and a count of 2 gives 1.16.
                _values = new Stat.Values(new Stat.Value(Stat.Category.Percent, Stat.Kind.MagicAttackDamage, 1d + bonus * ItemCopies.CountAtLeastOne(ItemName)));
                stat.AttachValues(_values);
            }
            stat.Update();
        }

        /// <summary>
        /// Only the count and flag are reset here. The attached Values and the onApplyFreeze
        /// subscription are left as they are.
        /// </summary>
        internal static void ResetRun()
        {
            _freezeStacks = 0;
            _protectionActive = false;
        }

        static void Tick(float deltaTime)
        {
            try
            {
                _badgeTimer -= deltaTime;
                // This throttles badge refreshes to one every 0.2 s. The timer starts at 0, so the
                // first tick refreshes at once.
                if (_badgeTimer > 0f) return;
                _badgeTimer = 0.2f;
                if (_player == null || !_protectionActive) { BuffBadge.Detach(); return; }
                BuffBadge.Attach(_player);
                // The float cast avoids integer division. Example: 2 stacks give a fill of 2 / 3 ≈
                // 0.667 instead of 0.
                BuffBadge.Update(_freezeStacks / (float)MaxFreezeStacks, _freezeStacks);
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] frost giants leather badge failed: " + e); }
        }

        // field helpers — handle public and private fields, base class walk included.
        static FieldInfo FindField(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                // Searching with DeclaredOnly at each level of the BaseType walk finds private
                // fields declared on base classes, which a single GetField on the derived type
                // does not return.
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
        static void SetField(object target, string name, object value)
        {
            if (target == null) return;
            // A missing field is silently ignored.
            FindField(target.GetType(), name)?.SetValue(target, value);
        }

        // Startup reflection contract — all of these must exist in the current game build.
        internal static void SelfCheck()
        {
            try
            {
                var compField = FindField(typeof(FrostGiantsLeatherComponent), "_ability");
                // These fields are looked up on FrostGiantsLeather itself, while the patch looks
                // them up on the runtime type of the component's _ability.
                var buffField = FindField(typeof(FrostGiantsLeather), "_buffTime");
                var cooldownField = FindField(typeof(FrostGiantsLeather), "_cooldownTime");
                var attach = AccessTools.Method(typeof(FrostGiantsLeather.Instance), "AttachBuff");
                var detach = AccessTools.Method(typeof(FrostGiantsLeather.Instance), "DetachBuff");
                var freezeField = AccessTools.Field(typeof(Characters.CharacterStatus), "onApplyFreeze");
                bool ok = compField != null && buffField != null && cooldownField != null && attach != null && detach != null && freezeField != null;
                var line = "self-check frost giants leather: _ability=" + (compField != null ? "ok" : "MISSING") +
                    ", _buffTime=" + (buffField != null ? "ok" : "MISSING") +
                    ", AttachBuff=" + (attach != null ? "ok" : "MISSING") +
                    ", DetachBuff=" + (detach != null ? "ok" : "MISSING") +
                    ", CharacterStatus.onApplyFreeze=" + (freezeField != null ? "ok" : "MISSING") + " -> " + (ok ? "PASS" : "FAIL") +
                    " " + $"(protection -> {ProtectionTime:0}s, cooldown -> {ProtectionCooldown:0}s, +{MagicPercentPerFreeze * 100:0.#}% magic per freeze, max {MaxFreezeStacks * MagicPercentPerFreeze * 100:0.#}%)";
                Probe.Append(line);
                // The line always goes to Probe, and an error is logged only when a field or
                // method is missing.
                if (!ok && Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] " + line);
            }
            catch (Exception e) { Probe.Append("self-check frost giants leather failed: " + e.Message); }
        }
    }
}
