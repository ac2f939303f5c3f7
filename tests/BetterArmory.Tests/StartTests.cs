/*
 * Starts the plug-in host and checks what start-up leaves behind: a config file with the
 * Acquisition and Keybinds sections, methods patched through Harmony, and log lines with the
 * registration counts and the load message, but no missing-bundle warning.
 */
using System.IO;
using Xunit;

namespace BetterArmory.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsBindsItsConfigAndRegistersTheContent()
        {
            ArmoryHost.EnsureStarted();

            string cfg = File.ReadAllText(Path.Combine(ArmoryHost.ConfigFolder, "com.zenririx.betterarmory.cfg"));
            Assert.Contains("[Acquisition]", cfg);
            Assert.Contains("[Keybinds]", cfg);
            Assert.NotEmpty(Plugin.HarmonyInstance.GetPatchedMethods());
            Assert.Contains("registration pass: native=11 ammo=7 clones=1", ArmoryHost.Log);
            Assert.DoesNotContain("hidden: world bundle missing", ArmoryHost.Log);
            Assert.Contains("BetterArmory 1.1.2 loaded", ArmoryHost.Log);
        }
    }
}
