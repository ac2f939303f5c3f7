/*
 * Declares where an asset bundle came from when it was loaded, and the Round or Session scope that
 * LogGate.Once uses for log messages reported only once.
 */
using System.Reflection.Emit;
using System.Security.Cryptography;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using GameNetcodeStuff;
using LethalCompanyInputUtils.Api;

namespace MelvoDex;

internal enum BundleSource
{
    AlreadyLoaded,

    LoadedFromFile,

    NoFile,

    OpenFailed
}

internal enum LogScope
{
    Round,

    Session
}
