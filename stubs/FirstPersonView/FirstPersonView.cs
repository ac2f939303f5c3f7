// Stand-in for the First-Person View plug-in: the local body drawn in first person, with or without the vanilla arms.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;

namespace FirstPersonView
{
    [BepInPlugin("com.firstpersonview", "FirstPersonView", "1.0.0")]
    public class FirstPersonViewPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        private readonly FirstPersonBody.BodyState _state = new FirstPersonBody.BodyState();

        private void Awake()
        {
            Log = Logger;
            LocalBodyViewController.LocalBodyShown = Config.Bind("View", "Show Local Body", true, "Draw your own body in first person").Value;
        }

        // Each frame the body is drawn as set, and the head is hidden with the arms kept.
        private void LateUpdate()
        {
            FirstPersonBody.ApplyBodyRendering(_state, LocalBodyViewController.LocalBodyShown, true);
            FirstPersonBody.HideHead(_state, false);
        }
    }

    public static class LocalBodyViewController
    {
        public static bool LocalBodyShown;
    }

    public static class FirstPersonBody
    {
        public sealed class BodyState
        {
            public bool BodyShown;
            public bool VanillaArms;
            public bool ArmsHidden;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyBodyRendering(BodyState state, bool showBody, bool useVanillaArms)
        {
            if (state.BodyShown != showBody || state.VanillaArms != useVanillaArms)
            {
                FirstPersonViewPlugin.Log?.LogInfo("Body " + (showBody ? "shown" : "hidden") + ", vanilla arms " + (useVanillaArms ? "on" : "off"));
            }
            state.BodyShown = showBody;
            state.VanillaArms = useVanillaArms;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HideHead(BodyState state, bool hideArms)
        {
            state.ArmsHidden = hideArms;
        }
    }
}
