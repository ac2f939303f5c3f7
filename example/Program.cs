// The host's part of a run: the stand-in game loads its own items, the stand-in chainloader loads the plug-ins from
// this program's folder, the main menu runs for half a second, the game opens a session as host with one local
// player, frames run for a few seconds, then the application quits.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

string configFolder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "BetterArmory-" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(configFolder);
Paths.ConfigPath = configFolder;
Console.WriteLine("Config folder: " + configFolder);

VanillaItems.Load();
Chainloader.LoadPlugins(AppContext.BaseDirectory);
EngineHost.Run(0.5f);
GameSession.StartHost();
EngineHost.Run(5f);
EngineHost.Quit();
