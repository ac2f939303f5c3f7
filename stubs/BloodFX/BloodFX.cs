// Stand-in for the ZENRIRIXBloodFX plug-in: creature blood (bleeds on hits, and its prewarm).
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace ZENRIRIXCompany.Experience.BloodFX
{
    [BepInPlugin("com.zenririx.bloodfx", "ZENRIRIXBloodFX", "1.0.0")]
    public class BloodFXPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            BloodFXCreatureBlood.Enabled = Config.Bind("08 - Blood FX", "Enabled", true, "Draw creature blood").Value;
        }
    }

    // Each bleed is recorded with where it leaves, which way, in which tint and how large.
    public static class BloodFXCreatureBlood
    {
        public struct Bleed
        {
            public int Victim;
            public Vector3 Point;
            public Vector3 Travel;
            public Color Tint;
            public int Contacts;
            public float Scale;
        }

        internal static bool Enabled;
        internal static bool Warm;
        public static readonly List<Bleed> Bleeds = new List<Bleed>();

        public static bool IsAvailable => Enabled;

        public static bool PlayCreatureBleed(int victimInstanceId, Vector3 point, Vector3 travel, Color tint, int contacts, float scale)
        {
            if (!Enabled || contacts <= 0)
            {
                return false;
            }
            Bleeds.Add(new Bleed { Victim = victimInstanceId, Point = point, Travel = travel, Tint = tint, Contacts = contacts, Scale = scale });
            BloodFXPlugin.Log?.LogInfo("Creature " + victimInstanceId + " bleeds " + contacts + "x at scale " + scale);
            return true;
        }

        public static bool PrewarmCreatureBlood()
        {
            Warm = Enabled;
            return Warm;
        }

        public static bool IsCreatureBloodPrewarmed() => Warm;
    }
}
