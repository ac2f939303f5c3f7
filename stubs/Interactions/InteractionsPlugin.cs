// Stand-in for the interactions plug-in (com.zenririx.interactions): the plug-in the armory hard-depends on.
using BepInEx;

namespace ZENRIRIXInteractions
{
    [BepInPlugin(Guid, "ZENRIRIXInteractions", "1.0.0")]
    public class InteractionsPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.zenririx.interactions";
    }
}
