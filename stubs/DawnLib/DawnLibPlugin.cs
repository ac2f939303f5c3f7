// Stand-in for the DawnLib plug-in (com.github.teamxiaolan.dawnlib): the plug-in the armory hard-depends on.
using BepInEx;

namespace Dawn
{
    [BepInPlugin(Guid, "DawnLib", "1.0.0")]
    public class DawnLibPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.github.teamxiaolan.dawnlib";

        private void Awake()
        {
            DawnLib.EnsureHooks();
        }
    }
}
