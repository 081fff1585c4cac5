using System;
using System.IO;
using System.Linq;
using BepInEx;
using StrongerItems;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StrongerItems.Tests
{
    /// <summary>Starts the plugin once per test run, the way the host example does: a game folder
    /// with BepInEx/config, then the [BepInPlugin] component on a new GameObject (Awake runs).</summary>
    public static class Started
    {
        public static readonly string Root;
        public static readonly string ProbeText;

        static Started()
        {
            Root = Path.Combine(Path.GetTempPath(), "strongeritems-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
            Paths.GameRootPath = Root;
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            ProbeText = File.ReadAllText(ProbePath);
        }

        /// <summary>Touching this class starts the plugin once.</summary>
        public static void Ensure() { }

        public static string ProbePath => Path.Combine(Root, "BepInEx", "strongeritems-probe.log");

        public static string ConfigPath => Path.Combine(Root, "BepInEx", "config", "StrongerItems.cfg");

        /// <summary>Probe lines written since the plugin started (the whole file).</summary>
        public static string[] ProbeLines() => File.ReadAllLines(ProbePath);

        /// <summary>Advances the engine stand-in's frame loop by the given seconds.</summary>
        public static void Pump(float seconds, float step = 0.1f)
        {
            for (float t = 0; t < seconds; t += step) EngineLoop.Step(step);
        }

        public static bool Logged(string fragment) => ProbeLines().Any(l => l.Contains(fragment));
    }
}
