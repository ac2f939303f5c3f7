// Stand-in for the LethalCompanyInputUtils plug-in (com.rune580.LethalCompanyInputUtils): the plug-in the armory hard-depends on.
using BepInEx;

namespace LethalCompanyInputUtils
{
    [BepInPlugin(Guid, "LethalCompanyInputUtils", "1.0.0")]
    public class InputUtilsPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.rune580.LethalCompanyInputUtils";
    }
}
