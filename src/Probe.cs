using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx;

namespace StrongerItems
{
    // Verification log, written to strongeritems-probe.log in the BepInEx
    // folder. Lines that look like failures are also logged as BepInEx warnings.
    // Recording is throttled: the first FirstTimes hits of a message (numbers
    // normalized) are written, then only every ThenEvery-th. In addition, at
    // most CoarseCap lines are written per message prefix.
    internal static class Probe
    {
        /// <summary>
        /// With 3 and 30, hits 1, 2, 3, 33, 63, 93 and so on of a message are written.
        /// </summary>
        private const int FirstTimes = 3;
        private const int ThenEvery = 30;
        private const int CoarseCap = 12;
        private static readonly string ProbePath = System.IO.Path.Combine(Paths.GameRootPath, "BepInEx", "strongeritems-probe.log");
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>(256);
        private static readonly Dictionary<string, int> Coarse = new Dictionary<string, int>(256);
        /// <summary>
        /// Any integer or decimal becomes #, so "stack 3 -&gt; 5" and "stack 4 -&gt; 5" share one
        /// counter.
        /// </summary>
        private static readonly Regex Digits = new Regex(@"\d+(?:\.\d+)?", RegexOptions.Compiled);

        // Clears the counters and starts a fresh log file with a timestamped header.
        internal static void Reset()
        {
            try
            {
                // Both counter maps are cleared and the file is truncated, so throttling starts
                // over with each reset.
                lock (Counts) Counts.Clear();
                lock (Coarse) Coarse.Clear();
                System.IO.File.WriteAllText(ProbePath, string.Format("=== StrongerItems probe {0:yyyy-MM-dd HH:mm:ss} ==={1}", DateTime.Now, Environment.NewLine));
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError(string.Format("[STRONGERITEMS] probe reset failed: {0}", ex));
            }
        }

        internal static void Append(string line)
        {
            if (line == null) return;
            // Raw throttle: the first FirstTimes hits of each (number-normalized)
            // message go to the file, then every ThenEvery-th.
            string name;
            int raw;
            try
            {
                name = Digits.Replace(line, "#");
                lock (Counts)
                {
                    Counts.TryGetValue(name, out raw);
                    raw++;
                    // Past 4000 distinct messages, the whole map is dropped and every count
                    // restarts at 1.
                    if (Counts.Count > 4000) Counts.Clear();
                    Counts[name] = raw;
                }
                // A failure anywhere in this throttle is swallowed, and the line falls through to
                // be written.
                if (raw > FirstTimes && (raw - FirstTimes) % ThenEvery != 0) return;
            }
            catch
            {
            }

            // Coarse cap: at most CoarseCap lines per normalized message, cut at
            // the first apostrophe.
            try
            {
                string coarse = Digits.Replace(line, "#");
                int apos = coarse.IndexOf('\'');
                // An apostrophe at index 0 is ignored, so such a line is keyed on its whole text.
                if (apos > 0) coarse = coarse.Substring(0, apos);
                lock (Coarse)
                {
                    int n;
                    Coarse.TryGetValue(coarse, out n);
                    // Once a key reaches 12 written lines, it is not written again until Reset or
                    // a map clear.
                    if (n >= CoarseCap) return;
                    if (Coarse.Count > 4000) Coarse.Clear();
                    Coarse[coarse] = n + 1;
                }
            }
            catch
            {
            }

            try
            {
                System.IO.File.AppendAllText(ProbePath, string.Format("{0:HH:mm:ss.fff} {1}{2}", DateTime.Now, line, Environment.NewLine));
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError(string.Format("[STRONGERITEMS] probe write failed: {0}", ex));
            }
            // A warning is raised only for lines that passed both throttles, even when the file
            // write failed.
            if (Plugin.Log != null && IsWarning(line)) Plugin.Log.LogWarning("[STRONGERITEMS] " + line);
        }

        // Lines that report a failure or a missing target.
        private static bool IsWarning(string line)
        {
            return line.IndexOf('✗') >= 0 || line.IndexOf("FAIL", StringComparison.OrdinalIgnoreCase) >= 0 || line.IndexOf("MISSING", StringComparison.OrdinalIgnoreCase) >= 0 || line.IndexOf("PATCH FAILED", StringComparison.OrdinalIgnoreCase) >= 0 || line.IndexOf("失败", StringComparison.Ordinal) >= 0;
        }

        internal static void AppendOnce(ref string last, string line)
        {
            // Compares the exact text before number normalization. Only a repeat of the
            // immediately previous line is skipped.
            if (line == last) return;
            last = line;
            Append(line);
        }
    }
}
