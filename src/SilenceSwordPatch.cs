/*
 * Amplifies the player's outgoing damage after a stretch without dealing any, for as long as a
 * recognized item is in the inventory. An Item.SetOwner postfix records item names, minus
 * "(Clone)", for items that carry an ExtraDamageToBackComponent. A postfix on the player's Awake
 * stores the player, resets the idle clock and registers both the damage keep-alive and Tick.
 * OnGiveDamage stamps the time of every hit and, while active, scales damage.percentMultiplier.
 * Tick re-evaluates every 0.2 s and decides _active from Held() and the time since the last hit.
 * All of these share static state: _player, _active, _lastGiveDamageTime and _hitSinceActivation.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Characters;
using Characters.Abilities;
using Characters.Gear.Items;
using Characters.Player;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    // Silence Sword (NinjaMask): after the player has not *dealt* damage for a few seconds, ALL of
    // their outgoing damage is amplified; once they deal damage again, the amplification ends after
    // a fixed time without further hits.
    internal static class SilenceSwordPatch
    {
        // ---- tuning constants -------------------------------------------------------------------
        internal const float ArmDelay = 3f;          // 3 s without dealing damage turns the effect ON
        internal const float PersistAfterHit = 3f;   // amplification lasts this many seconds after a hit

        // Applied to EVERY outgoing damage (all targets) while the effect is active, once per copy held.
        internal const double DamageMultiplier = 1.2;
        // ------------------------------------------------------------------------------------------

        private static Character _player;
        /// <summary>
        /// Guards the onGiveDamage keep-alive so it is registered once per process, even if the
        /// player Awake runs again; it keeps the handler on the latest player (_player).
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Only Tick turns this on. AttachToPlayer clears it, and OnGiveDamage only reads it.
        /// </summary>
        private static bool _active;
        /// <summary>
        /// Countdown to the next Tick evaluation. It starts at 0, so the first Tick evaluates
        /// immediately.
        /// </summary>
        private static float _timer;

        private static int _activations;
        private static bool _hitSinceActivation;  // true after the player deals damage while active
        private static int _amplified;
        // Items are identified by their Abilities.ExtraDamageToBackComponent (the vanilla back-attack
        // bonus) when SetOwner runs (see DiscoverItem).
        private static readonly HashSet<string> KnownItemNames = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Overwritten with the current time in AttachToPlayer, so the arm delay counts from player
        /// spawn and not from process start.
        /// </summary>
        private static float _lastGiveDamageTime = -999f;

        private static readonly Badge ActiveBadge = new Badge("silence sword (active)",
            () => Badge.ItemIcon("NinjaMask"), Badge.Glyph.Flame, new Color(0.75f, 0.75f, 0.9f, 1f));

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Item), nameof(Item.SetOwner))]
        private static void DiscoverItem(Item __instance, Character character)
        {
            try
            {
                if (__instance == null || __instance.name == null)
                {
                    return;
                }

                // Passing true also finds the component on inactive children.
                if (__instance.GetComponentInChildren<ExtraDamageToBackComponent>(true) == null)
                {
                    return;
                }
                string name = __instance.name;
                // Strips the instance suffix so names compare equal; for example, "X(Clone)"
                // becomes "X". Held() applies the same rule.
                if (name.EndsWith("(Clone)", StringComparison.Ordinal))
                {
                    name = name.Substring(0, name.Length - "(Clone)".Length);
                }
                // HashSet.Add returns false for a known name, so the probe line and the item note
                // are added once per name per process.
                if (KnownItemNames.Add(name))
                {
                    Probe.Append(
                        "silence sword: 识别到道具 '" + name + "'（带 ExtraDamageToBackComponent = 原版背后攻击 +25%）"
                        + "-> " + ArmDelay.ToString("0.#") + "s 未造成伤害后全伤害 ×" + DamageMultiplier.ToString("0.##"));
                    ItemTextPatch.AppendNoteAtRuntime(name,
                        ArmDelay.ToString("0.#") + " 秒未造成伤害后，自己的所有伤害 ×" + DamageMultiplier.ToString("0.##")
                        + "（造成伤害后再持续 " + PersistAfterHit.ToString("0.#") + " 秒）");
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] silence sword discover failed: " + ex);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void AttachToPlayer(Character __instance)
        {
            try
            {
                // Every other character type passes through untouched.
                if (__instance == null || __instance.type != Character.Type.Player)
                {
                    return;
                }
                _player = __instance;
                _active = false;
                _lastGiveDamageTime = Time.unscaledTime;
                if (!_hooked)
                {
                    // The lambda reads the static _player each time it runs, so it targets
                    // whichever player attached last.
                    Ticker.Register(_ =>
                    {
                        SubscriptionKeeper.KeepAlivePriority(_player, "onGiveDamage", typeof(GiveDamageDelegate),
                            (RefFunc<ITarget, Damage, bool>)OnGiveDamage, 0, "silence sword");
                    });
                    _hooked = true;
                }
                Ticker.Register(Tick);
                // The inventory dump is diagnostic only. Its own empty catch keeps a failure here
                // from skipping the log line below.
                try
                {
                    Inventory inventory = __instance.playerComponents != null ? __instance.playerComponents.inventory : null;
                    List<Item> items = inventory != null ? inventory.item.items : null;
                    StringBuilder names = new StringBuilder();
                    if (items != null)
                    {
                        for (int i = 0; i < items.Count; i++)
                        {
                            Item item = items[i];
                            if (item == null) continue;
                            if (names.Length > 0) names.Append(" | ");
                            names.Append(item.name);
                        }
                    }
                    Probe.Append("silence sword: 背包道具名清单 -> " + (names.Length > 0 ? names.ToString() : "(空)"));
                }
                catch { }
                Probe.Append(
                    "silence sword: watching player '" + __instance.name + "' (no damage for " + ArmDelay.ToString("0.#")
                    + "s -> all damage x" + DamageMultiplier.ToString("0.##") + ", persists "
                    + PersistAfterHit.ToString("0.#") + "s after a hit)");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] silence sword attach failed: " + ex);
            }
        }

        private static bool OnGiveDamage(ITarget target, ref Damage damage)
        {
            try
            {
                // Stamped before the active check, so every hit resets the idle clock whether or
                // not the effect is on.
                _lastGiveDamageTime = Time.unscaledTime;
                if (!_active)
                {
                    return false;
                }
                _hitSinceActivation = true;
                double before = damage.percentMultiplier;
                // Compounds per copy: a count of 2 gives 1.2² = 1.44, so a percentMultiplier of
                // 1.0 becomes 1.44.
                damage.percentMultiplier = before * Math.Pow(DamageMultiplier, ItemCopies.CountAtLeastOne("NinjaMask"));
                _amplified++;
                Probe.Append(
                    "silence sword: 全伤害 ×" + DamageMultiplier.ToString("0.##") + " - percentMultiplier "
                    + before.ToString("0.###") + " -> " + damage.percentMultiplier.ToString("0.###")
                    + "（累计 " + _amplified + " 次）");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] silence sword damage hook failed: " + ex);
            }
            // Returns false on every path, active or not.
            return false;
        }

        private static bool Held()
        {
            try
            {
                // Until SetOwner has recognized some item, nothing counts as held.
                if (KnownItemNames.Count == 0)
                {
                    return false;
                }
                Inventory inventory = _player != null && _player.playerComponents != null ? _player.playerComponents.inventory : null;
                List<Item> items = inventory != null && inventory.item != null ? inventory.item.items : null;
                if (items == null)
                {
                    return false;
                }
                // Returns on the first inventory item whose stripped name is known.
                for (int i = 0; i < items.Count; i++)
                {
                    Item item = items[i];
                    if (item == null || item.name == null) continue;
                    string name = item.name;
                    if (name.EndsWith("(Clone)", StringComparison.Ordinal))
                    {
                        name = name.Substring(0, name.Length - "(Clone)".Length);
                    }
                    if (KnownItemNames.Contains(name))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                // Any exception during the scan counts as not held.
                return false;
            }
        }

        private static void Tick(float deltaTime)
        {
            try
            {
                // Stays idle until a player has attached and at least one item name is known.
                if (_player == null || KnownItemNames.Count == 0)
                {
                    return;
                }
                _timer -= deltaTime;
                if (_timer > 0f)
                {
                    return;
                }
                // Throttles evaluation to about every 0.2 s of accumulated deltaTime; at 0.016 s
                // per call, that is roughly every 13 calls.
                _timer = 0.2f;

                bool held = Held();
                float sinceLastHit = Time.unscaledTime - _lastGiveDamageTime;
                bool shouldBeActive;
                if (!held)
                {
                    shouldBeActive = false;
                }
                else if (!_active)
                {
                    // Arming example: last hit at t = 10 and an evaluation at t = 13.1 give 3.1 ≥
                    // 3, so the effect turns ON.
                    shouldBeActive = sinceLastHit >= ArmDelay;
                }
                else
                {
                    // Once active, the effect stays on with no hit at all. After a hit, it ends
                    // when 3 s pass without another. Example: activated at 13.1, hit at 14, and at
                    // 17.0 the 3 s gap turns it OFF. The 0.2 s throttle can delay either change by
                    // up to one interval.
                    shouldBeActive = !_hitSinceActivation || !(sinceLastHit >= PersistAfterHit);
                }

                if (shouldBeActive != _active)
                {
                    _active = shouldBeActive;
                    if (_active)
                    {
                        _activations++;
                        // Cleared on each activation so the hit that ended the previous window
                        // does not start the persist countdown at once.
                        _hitSinceActivation = false;
                    }
                    Probe.Append(
                        "silence sword: 效果 " + (shouldBeActive ? "ON" : "OFF") + "（距上次造成伤害 "
                        + sinceLastHit.ToString("0.##") + "s，第 " + _activations + " 次激活）");
                }

                if (_player != null && held)
                {
                    // Badge fill is 1 while active and unhit, then drains linearly after a hit;
                    // for example, 1.5 s after a hit gives 1 - 1.5/3 = 0.5. It is 0 when inactive.
                    float fill = _active ? (_hitSinceActivation ? Mathf.Clamp01(1f - sinceLastHit / PersistAfterHit) : 1f) : 0f;
                    ActiveBadge.Attach(_player);
                    ActiveBadge.Update(fill, 0);
                    ActiveBadge.SetActive(_active);
                }
                else
                {
                    // The badge is removed as soon as no recognized item is held.
                    ActiveBadge.Detach();
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] silence sword tick failed: " + ex);
            }
        }

        internal static void SelfCheck()
        {
            try
            {
                // PASS depends only on Character.Awake being found, not on whether any item was
                // recognized.
                bool found = AccessTools.Method(typeof(Character), "Awake", null, null) != null;
                Probe.Append(
                    "self-check silence sword: 按 ExtraDamageToBackComponent 识别道具（已识别 "
                    + KnownItemNames.Count + " 个：" + string.Join("/", KnownItemNames) + "）"
                    + " -> " + (found ? "PASS" : "FAIL")
                    + " (" + ArmDelay.ToString("0.#") + "s 无伤害 -> all damage x"
                    + DamageMultiplier.ToString("0.##") + ", persist " + PersistAfterHit.ToString("0.#")
                    + "s, activations=" + _activations + ", amplified=" + _amplified + ")");
            }
            catch (Exception ex)
            {
                Probe.Append("self-check silence sword failed: " + ex.Message);
            }
        }
    }
}
