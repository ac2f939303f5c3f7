// Stand-in for the ZENRIRIXDebugTools plug-in: its debug GUI's third-person camera toggle.
using BepInEx;

namespace ZENRIRIXDebugTools
{
    [BepInPlugin("com.zenririx.debugtools", "ZENRIRIXDebugTools", "1.0.0")]
    public class DebugToolsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            DebugGUI.ThirdPersonCam = Config.Bind("Camera", "Third Person Cam", false, "Start in the debug third-person camera").Value;
        }
    }

    public static class DebugGUI
    {
        public static bool ThirdPersonCam;
    }
}
