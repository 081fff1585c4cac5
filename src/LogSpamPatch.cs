/*
 * Installs one shared prefix, DropRepeat, on the single-object overloads of Debug.Log and
 * Debug.LogWarning. Both hooks share _last, so a Log message followed by an identical LogWarning
 * is also suppressed. Install runs once; SelfCheck reports how many of the two hooks took and how
 * many messages were dropped.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace StrongerItems
{
    /// <summary>
    /// Log spam: a Unity <c>Debug.Log</c>/<c>Debug.LogWarning</c> message that repeats the one just
    /// before it is dropped and counted. Errors and everything else pass untouched. The code states
    /// nothing more, so the class changes nothing in play.
    /// </summary>
    internal static class LogSpamPatch
    {
        private static readonly string[] Targets = { "Log", "LogWarning" };
        private static bool _installed;
        private static int _hooked;
        private static string _last;
        private static int _dropped;

        internal static void Install(Harmony harmony)
        {
            // A second Install call would patch the same methods again; the flag stops that.
            if (_installed) return;
            _installed = true;
            var prefix = new HarmonyMethod(AccessTools.Method(typeof(LogSpamPatch), nameof(DropRepeat)));
            foreach (string name in Targets)
            {
                // Only the overload taking exactly one object parameter is matched; overloads that
                // take a context object are left alone.
                MethodInfo m = AccessTools.Method(typeof(Debug), name, new[] { typeof(object) });
                if (m == null) { Probe.Append("log spam: Debug." + name + "(object) NOT FOUND - 不节流"); continue; }
                harmony.Patch(m, prefix: prefix);
                _hooked++;
            }
            Probe.Append("log spam: 已挂 Debug.Log/LogWarning " + _hooked + " 处（连续重复的同一条只输出一次）");
        }

        private static bool DropRepeat(object message)
        {
            try
            {
                string text = message != null ? message.ToString() : null;
                // Returning false makes Harmony skip the original call. A null text never counts
                // as a repeat.
                if (text != null && text == _last) { _dropped++; return false; }
                // A null message resets _last to null, so the next non-null message always passes.
                _last = text;
            }
            catch { }
            return true;
        }

        internal static void SelfCheck()
        {
            try
            {
                // PASS needs both overloads hooked.
                bool ok = _hooked == Targets.Length;
                Probe.Append("self-check log spam: Debug.Log/LogWarning hooked " + _hooked + "/" + Targets.Length
                    + ", dropped " + _dropped + " -> " + (ok ? "PASS" : (_installed ? "FAIL" : "not installed")));
            }
            catch (Exception e) { Probe.Append("self-check log spam failed: " + e.Message); }
        }
    }
}
