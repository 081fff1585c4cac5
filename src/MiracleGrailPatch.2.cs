/*
 * Repeats wound statuses that the player inflicts. A Harmony postfix on Character.Awake remembers
 * the latest player character. A postfix on CharacterStatus.Apply then calls Apply again once per
 * held MiracleGrail when the status kind reads 3. A static flag stops those nested calls from
 * repeating further.
 */
using System;
using System.Reflection;

using Characters;
using Characters.Player;
using Characters.Gear;
using Characters.Gear.Items;
using UnityEngine;
using BepInEx.Logging;
using HarmonyLib;

namespace StrongerItems
{
    internal static class MiracleGrailPatch
    {
        internal const string ItemName = "MiracleGrail"; // item name without "(Clone)"

        /// <summary>
        /// Last Character whose Awake ran with type Player; each new player Awake replaces it.
        /// </summary>
        private static Character _player;
        /// <summary>
        /// True while the extra Apply calls run; the postfix on those nested calls sees it and
        /// returns at once.
        /// </summary>
        private static bool _reentrant;
        /// <summary>
        /// Running total of extra Apply attempts, used only in log lines.
        /// </summary>
        private static int _extraApplies;
        private static FieldInfo _kindField;
        /// <summary>
        /// Cached kind field and a flag shared with IsWound; the "not found" message in ApplyTwice
        /// appears at most once because either method can set the flag.
        /// </summary>
        private static bool _kindProbed;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void AttachToPlayer(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.type != Character.Type.Player) return;
                _player = __instance;
                Probe.Append("miracle grail: watching player '" + __instance.name + "' (wound applications are applied twice)");
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] miracle grail attach failed: " + ex);
            }
        }

        // When a wound from the player lands, apply it once more per held copy.
        // Reentrancy-guarded: the extra application runs CharacterStatus.Apply again.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterStatus), "Apply", new Type[] { typeof(Character), typeof(CharacterStatus.ApplyInfo) })]
        private static void ApplyTwice(CharacterStatus __instance, Character attacker, CharacterStatus.ApplyInfo applyInfo, bool __result)
        {
            try
            {
                if (!__result) return;             // wound did not land
                if (_reentrant) return;            // the second application itself
                if (__instance == null || _player == null || attacker != _player) return;
                int copies = Copies();
                if (copies <= 0) return;           // item not held

                if (!IsWound(applyInfo))
                {
                    if (!_kindProbed)
                    {
                        _kindProbed = true;
                        Probe.Append("miracle grail: ApplyInfo 的 kind 字段没找到（" + (applyInfo != null ? applyInfo.GetType().Name : null) + "）- 无法确认是不是创伤，未重复施加");
                    }
                    return;
                }

                // The flag is set before the loop, cleared in finally even if Apply throws, and
                // cleared again in the outer catch.
                _reentrant = true;
                try
                {
                    bool second = false;
                    // Example: 2 copies call Apply twice more, 3 applications in all. second is
                    // true if any extra call landed.
                    for (int i = 0; i < copies; i++) second |= __instance.Apply(attacker, applyInfo);
                    // Adds attempts, not successful applications.
                    _extraApplies += copies;
                    Probe.Append(string.Format("miracle grail: 创伤额外施加 {0} 次 -> {1}（共 {2} 件，目标 '{3}'，累计 {4} 次）",
                        copies, second, copies, __instance.name, _extraApplies));
                }
                finally
                {
                    _reentrant = false;
                }
            }
            catch (Exception ex)
            {
                _reentrant = false;
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[STRONGERITEMS] miracle grail apply failed: " + ex);
            }
        }

        // Kind.Wound = 3 on CharacterStatus.ApplyInfo.
        private static bool IsWound(CharacterStatus.ApplyInfo applyInfo)
        {
            try
            {
                if (applyInfo == null) return false;
                // The lookup runs until the field is found; a failed lookup is retried on later
                // calls.
                if (!_kindProbed || _kindField == null)
                {
                    _kindProbed = true;
                    _kindField = AccessTools.Field(typeof(CharacterStatus.ApplyInfo), "kind");
                    if (_kindField == null) return false;
                }
                object v = _kindField.GetValue(applyInfo);
                // Convert.ToInt32 turns the boxed enum value into an int for the comparison.
                return v != null && Convert.ToInt32(v) == 3;
            }
            catch { return false; }
        }

        /// <summary>
        /// Counts inventory items whose name, with one trailing "(Clone)" (7 chars) removed, equals
        /// ItemName exactly; "MiracleGrail(Clone)" counts. Any failure gives 0, which turns the
        /// effect off.
        /// </summary>
        private static int Copies()
        {
            try
            {
                var inv = _player != null && _player.playerComponents != null ? _player.playerComponents.inventory : null;
                var list = inv != null && inv.item != null ? inv.item.items : null;
                if (list == null) return 0;
                int n = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    var it = list[i];
                    if (it == null || it.name == null) continue;
                    string nm = it.name;
                    if (nm.EndsWith("(Clone)", StringComparison.Ordinal)) nm = nm.Substring(0, nm.Length - 7);
                    if (nm == ItemName) n++;
                }
                return n;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Checks that the patched Apply overload and the kind field resolve; a FAIL is also sent
        /// to the error log.
        /// </summary>
        internal static void SelfCheck()
        {
            try
            {
                var methodOk = AccessTools.Method(typeof(CharacterStatus), "Apply", new Type[] { typeof(Character), typeof(CharacterStatus.ApplyInfo) }) != null;
                var kindOk = AccessTools.Field(typeof(CharacterStatus.ApplyInfo), "kind") != null;
                bool ok = methodOk && kindOk;
                string line = "self-check miracle grail: CharacterStatus.Apply=" + (methodOk ? "ok" : "MISSING")
                    + ", ApplyInfo.kind=" + (kindOk ? "ok" : "MISSING") + " "
                    + string.Format("=> {0} (wound applied twice, Kind.Wound={1}, extraApplies={2})", ok ? "PASS" : "FAIL", 3, _extraApplies);
                Probe.Append(line);
                if (!ok && Plugin.Log != null) Plugin.Log.LogError("[STRONGERITEMS] " + line);
            }
            catch (Exception ex)
            {
                Probe.Append("self-check miracle grail failed: " + ex.Message);
            }
        }
    }
}
