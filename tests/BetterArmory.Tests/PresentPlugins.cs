using System.Collections.Generic;

namespace BetterArmory.Tests
{
    // The host's part with every optional plug-in beside the plug-in: their configs (bought LGU levels, the Upgrades
    // plug-in's reserved keys and fire-light budget, the debug camera on, a Core HUD theme asking for the compact rows),
    // then the shared start.
    internal static class PresentPlugins
    {
        internal static readonly Dictionary<string, string> Configs = new Dictionary<string, string>
        {
            ["com.malco.lethalcompany.moreshipupgrades.cfg"] =
                "[Levels]\nHollow Point = 1\nLong Barrel = 2\nSleight of Hand = 1\nSilver Bullets = 1\nBullet Resistance = 1\n",
            ["com.zenririx.debugtools.cfg"] = "[Camera]\nThird Person Cam = true\n",
            ["com.zenririx.core.cfg"] = "[HUD Themes]\nAmmoRow = 40C0A0\nCompact Ammo Rows = true\n",
            ["com.zenririx.upgrades.cfg"] = "[Keybinds]\nReserved Keys = B\n[Effects]\nFire Light Budget = 1\n",
        };

        internal static void Start() => ArmoryHost.EnsureStarted(Configs);
    }
}
