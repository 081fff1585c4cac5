// Example host: does the loader's part and no more. It makes the game folder (the current folder, or
// the one given) with BepInEx/ and BepInEx/config/, finds the [BepInPlugin] class in the plugin
// assembly, adds it to a new GameObject (Unity runs its Awake), runs some frames of the engine
// stand-in's loop, and prints the log.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

string root = Path.GetFullPath(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
Paths.GameRootPath = root;

Assembly plugin = Assembly.Load("StrongerItems");
Type pluginType = plugin.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
var meta = pluginType.GetCustomAttribute<BepInPlugin>();
Console.WriteLine($"host: loading {meta.Name} {meta.Version} ({meta.GUID}) from {root}");

var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent(pluginType);
EngineLoop.Run(120, 1f / 60f);

Console.WriteLine("host: probe log " + Path.Combine(root, "BepInEx", "strongeritems-probe.log"));
Console.WriteLine("host: config " + Path.Combine(Paths.ConfigPath, "StrongerItems.cfg"));
