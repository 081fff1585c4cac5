/*
 * Writes a one-line text snapshot of the player's loadout whenever synergy is recomputed. Install
 * finds Inventory.UpdateSynergy by reflection and attaches AfterSynergy as a Harmony postfix. If
 * the method is absent, Install logs this and leaves _hooked false. Each postfix call builds the
 * text with Describe and compares it with _last, and only a changed line is appended, up to
 * MaxReports lines. SelfCheck repeats the lookup and reports the hook state and the number of
 * lines logged.
 */
using System;
using System.Reflection;
using System.Text;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Player;
using HarmonyLib;

namespace StrongerItems
{
    /// <summary>
    /// Diagnostic: after each Inventory.UpdateSynergy, writes the player's loadout (skulls, items
    /// with their inscriptions, essence, inscription counts) to Probe when it differs from the
    /// last one, so a bug report shows the build in use. Reads only.
    /// </summary>
    internal static class LoadoutDiagPatch
    {
        /// <summary>
        /// Once 200 lines are logged, AfterSynergy returns before calling Describe at all.
        /// </summary>
        private const int MaxReports = 200;
        private static bool _hooked;
        /// <summary>
        /// Describe never returns an empty string because each empty section prints "-", so the
        /// first call after install always logs.
        /// </summary>
        private static string _last = "";
        private static int _reports;

        internal static void Install(Harmony harmony)
        {
            MethodInfo update = AccessTools.Method(typeof(Inventory), "UpdateSynergy");
            if (update == null)
            {
                Probe.Append("loadout diag: Inventory.UpdateSynergy NOT FOUND（配装不记录，不影响其它功能）");
                return;
            }
            harmony.Patch(update, postfix: new HarmonyMethod(typeof(LoadoutDiagPatch), nameof(AfterSynergy)));
            _hooked = true;
            Probe.Append("loadout diag: 已挂 Inventory.UpdateSynergy（配装变化时记一行）");
        }

        private static void AfterSynergy(Inventory __instance)
        {
            try
            {
                if (__instance == null || _reports >= MaxReports) return;
                string line = Describe(__instance);
                // An unchanged loadout is not logged and does not use up the report budget.
                if (line == _last) return;
                _last = line;
                _reports++;
                Probe.Append("loadout: " + line);
            }
            catch (Exception e) { Plugin.Log?.LogError("[STRONGERITEMS] loadout diag failed: " + e); }
        }

        private static string Describe(Inventory inv)
        {
            StringBuilder sb = new StringBuilder("头骨 ");
            // Shows the current and the next weapon; a missing weapon object prints a single "-".
            sb.Append(inv.weapon != null ? Name(inv.weapon.current) + " / " + Name(inv.weapon.next) : "-");
            sb.Append("；道具 ");
            // n counts entries written so far. n++ > 0 puts ", " before every entry except the
            // first, giving for example "A[x+y], B[z+w]".
            int n = 0;
            if (inv.item != null)
                foreach (Item it in inv.item.items)
                    if (it != null) sb.Append(n++ > 0 ? ", " : "").Append(it.name).Append("[").Append(it.keyword1).Append("+").Append(it.keyword2).Append("]");
            if (n == 0) sb.Append("-");
            sb.Append("；精华 ");
            n = 0;
            if (inv.quintessence != null)
                foreach (var q in inv.quintessence.items)
                    if (q != null) sb.Append(n++ > 0 ? ", " : "").Append(q.name);
            if (n == 0) sb.Append("-");
            sb.Append("；刻印 ");
            n = 0;
            if (inv.synergy != null && inv.synergy.inscriptions != null)
                foreach (Inscription.Key key in Enum.GetValues(typeof(Inscription.Key)))
                {
                    // NONE is skipped rather than looked up; only keys with a positive count are
                    // printed, as key×count.
                    Inscription ins = key != Inscription.Key.NONE ? inv.synergy.inscriptions[key] : null;
                    if (ins != null && ins.count > 0) sb.Append(n++ > 0 ? ", " : "").Append(key).Append("×").Append(ins.count);
                }
            if (n == 0) sb.Append("-");
            return sb.ToString();
        }

        /// <summary>
        /// Uses Unity's overloaded null test, so a destroyed object also prints "-".
        /// </summary>
        private static string Name(UnityEngine.Object o) { return o != null ? o.name : "-"; }

        internal static void SelfCheck()
        {
            try
            {
                bool ok = AccessTools.Method(typeof(Inventory), "UpdateSynergy") != null;
                Probe.Append("self-check loadout diag: Inventory.UpdateSynergy=" + (ok ? "ok" : "MISSING") + ", hooked=" + _hooked + " -> " + (ok ? "PASS" : "FAIL") + "（已记录 " + _reports + " 次）");
            }
            catch (Exception e) { Probe.Append("self-check loadout diag failed: " + e.Message); }
        }
    }
}
