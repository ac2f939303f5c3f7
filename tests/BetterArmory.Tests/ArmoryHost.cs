using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace BetterArmory.Tests
{
    // The host's part for the tests, as in example/: the chainloader loads the plug-ins from the test output folder,
    // the main menu runs, the stand-in game opens a session as host with one local player, and frames run. Once per test process:
    // the plug-in's state is static.
    internal static class ArmoryHost
    {
        private static readonly StringBuilder LogText = new StringBuilder();

        internal static string ConfigFolder { get; private set; }

        internal static string Log
        {
            get { lock (LogText) return LogText.ToString(); }
        }

        // `configs`: plug-in config files (file name, text) put in the config folder before the plug-ins load.
        internal static void EnsureStarted(IDictionary<string, string> configs = null)
        {
            if (ConfigFolder != null) return;
            ConfigFolder = Path.Combine(Path.GetTempPath(), "BetterArmory-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigFolder);
            foreach (KeyValuePair<string, string> config in configs ?? new Dictionary<string, string>())
                File.WriteAllText(Path.Combine(ConfigFolder, config.Key), config.Value);
            Paths.ConfigPath = ConfigFolder;
            ES3.SaveFolder = Path.Combine(ConfigFolder, "Saves");       // a new game's saves: none from an earlier run
            Console.SetOut(new TeeWriter(Console.Out));
            VanillaItems.Load();
            Chainloader.LoadPlugins(AppContext.BaseDirectory);
            HostSession();
        }

        // The host quits to the main menu and hosts its save again, as a player does for a second start on a save.
        internal static void HostAgain()
        {
            GameNetworkManager.Instance.Disconnect();
            HostSession();
        }

        private static void HostSession()
        {
            EngineHost.Run(0.5f);
            GameSession.StartHost();
            EngineHost.Run(1f);
        }

        // A start of the example program in `programFolder` (the plug-ins beside it) on a prepared config folder, as a
        // child process, for a job that needs another start than this process's; gives its console output.
        internal static string RunExample(string programFolder, string configFolder, IDictionary<string, string> environment = null)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = programFolder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add("exec");
            start.ArgumentList.Add(Path.Combine(programFolder, "example.dll"));
            start.ArgumentList.Add(configFolder);
            if (environment != null)
            {
                foreach (KeyValuePair<string, string> variable in environment) start.Environment[variable.Key] = variable.Value;
            }
            using Process process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(120000), "the example did not quit");
            Assert.True(process.ExitCode == 0, output + error.Result);
            return output + error.Result;
        }

        private sealed class TeeWriter : StringWriter
        {
            private readonly TextWriter _console;

            internal TeeWriter(TextWriter console) => _console = console;

            public override void Write(char value)
            {
                lock (LogText) LogText.Append(value);
                _console.Write(value);
            }

            public override void Write(string value)
            {
                lock (LogText) LogText.Append(value);
                _console.Write(value);
            }

            public override void WriteLine(string value) => Write(value + Environment.NewLine);
        }
    }
}
