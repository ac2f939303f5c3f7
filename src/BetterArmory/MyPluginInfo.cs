/*
 * Holds the plugin's identity constants and the three display modes for the game's own cursor
 * icon.
 */
namespace BetterArmory;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "BetterArmory";
    public const string PLUGIN_NAME = "BetterArmory";
    public const string PLUGIN_VERSION = "1.1.2";
}

public enum VanillaCursorIconMode
{
    Hide,

    Fade,

    Show
}
