/*
 * Routes combat reticle calls either to an external host renderer or to the local
 * CombatReticleHud. The host renderer is found by reflection from ProviderTypeName and
 * RendererTypeName. Initialize binds the methods once and registers
 * ArmoryCombatReticleProvider.Instance, and only a registration that returns true sets
 * HostedByY4NGZUI. Every later call branches on that flag. ReportBinding logs, once per session,
 * either that the host plugin is absent or which members failed to bind. Shutdown resets
 * presentation, unregisters and clears all bound state so that Initialize can run again.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;
using MelvoDex;
using MelvoDex.Interactive.Feedback;

namespace BetterArmory
{
    internal static class CombatReticleHostBridge
    {
        internal static bool HostedByY4NGZUI { get; private set; }

        private const string ProviderTypeName = "Y4NGZUI.CombatReticleProvider, Y4NGZUI";
        private const string RendererTypeName = "Y4NGZUI.CombatReticleHud, Y4NGZUI";
        private const string ZenririxUiGuid = "com.zenririx.ui";
        private static Type _providerType;
        private static Type _rendererType;
        private static MethodInfo _registerProvider;
        private static MethodInfo _unregisterProvider;
        private static MethodInfo _pulseHit;
        private static MethodInfo _setPresentationVisible;
        private static MethodInfo _destroyInstance;
        private static bool _initialized;

        internal static void Initialize()
        {
            // Repeat calls do nothing until Shutdown clears _initialized, and because the flag is
            // set before binding, a failed bind is not retried.
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            _providerType = Type.GetType(ProviderTypeName, throwOnError: false);
            _rendererType = Type.GetType(RendererTypeName, throwOnError: false);
            _registerProvider = _providerType?.GetMethod(
                "RegisterProvider", BindingFlags.Public | BindingFlags.Static);
            _unregisterProvider = _providerType?.GetMethod(
                "UnregisterProvider", BindingFlags.Public | BindingFlags.Static);
            // Renderer members are looked up by the local CombatReticleHud method names, so both
            // types must use the same names.
            _pulseHit = _rendererType?.GetMethod(nameof(CombatReticleHud.PulseHit), BindingFlags.Public | BindingFlags.Static);
            _setPresentationVisible = _rendererType?.GetMethod(
                nameof(CombatReticleHud.SetPresentationVisible), BindingFlags.Public | BindingFlags.Static);
            _destroyInstance = _rendererType?.GetMethod(
                nameof(CombatReticleHud.DestroyInstance), BindingFlags.Public | BindingFlags.Static);
            // Registration is tried only when the renderer type also resolved. A non-bool or false
            // result, or an exception, keeps the standalone renderer.
            if (_registerProvider != null && _rendererType != null)
            {
                try
                {
                    HostedByY4NGZUI =
                        _registerProvider.Invoke(null, new object[] { ArmoryCombatReticleProvider.Instance }) is bool success
                        && success;
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"[BetterArmory] Y4NGZUI reticle registration failed; using standalone renderer: {ex.Message}");
                    HostedByY4NGZUI = false;
                }
            }

            ReportBinding();
        }

        private static void ReportBinding()
        {
            // Absence is judged by the plugin GUID in the BepInEx chainloader, not by whether the
            // types resolved.
            if (Chainloader.PluginInfos == null || !Chainloader.PluginInfos.ContainsKey(ZenririxUiGuid))
            {
                if (LogGate.Once("BetterArmory.CombatReticle.absent", LogScope.Session))
                {
                    Plugin.Log?.LogInfo("[BetterArmory.CombatReticle] Y4NGZUI is not installed; the standalone reticle renderer is used.");
                }

                return;
            }

            // Collects the unresolved members as a comma-separated list. Member checks run only
            // when their declaring type resolved, so a missing type is reported once rather than
            // along with each of its members.
            string missing = null;
            if (_providerType == null)
            {
                missing = Append(missing, "CombatReticleProvider");
            }
            else
            {
                if (_registerProvider == null)
                {
                    missing = Append(missing, "CombatReticleProvider.RegisterProvider");
                }

                if (_unregisterProvider == null)
                {
                    missing = Append(missing, "CombatReticleProvider.UnregisterProvider");
                }
            }

            if (_rendererType == null)
            {
                missing = Append(missing, "CombatReticleHud");
            }
            else
            {
                if (_pulseHit == null)
                {
                    missing = Append(missing, "CombatReticleHud.PulseHit");
                }

                if (_setPresentationVisible == null)
                {
                    missing = Append(missing, "CombatReticleHud.SetPresentationVisible");
                }

                if (_destroyInstance == null)
                {
                    missing = Append(missing, "CombatReticleHud.DestroyInstance");
                }
            }

            if (missing != null && LogGate.Once("BetterArmory.CombatReticle.binding", LogScope.Session))
            {
                // When hosted, a missing renderer method makes Invoke return without effect; when
                // not hosted, the local renderer handles every call.
                Plugin.Log?.LogWarning(
                    $"[BetterArmory.CombatReticle] Y4NGZUI is loaded but {missing} could not be resolved; " +
                    $"{(HostedByY4NGZUI ? "those reticle calls do nothing" : "the standalone reticle renderer is used")}" +
                    "; check that Y4NGZUI and Better Armory are compatible releases.");
            }
        }

        private static string Append(string list, string name)
        {
            // Example: Append(null, "A") gives "A", and then Append("A", "B") gives "A, B".
            return list == null ? name : list + ", " + name;
        }

        internal static void CaptureInteractionState(PlayerControllerB player)
        {
            // Interaction and weapon state go only to the local renderer; when hosted, these calls
            // do nothing.
            if (!HostedByY4NGZUI)
            {
                CombatReticleHud.CaptureInteractionState(player);
            }
        }

        internal static void UpdateWeaponState(PlayerControllerB player)
        {
            if (!HostedByY4NGZUI)
            {
                CombatReticleHud.UpdateWeaponState(player);
            }
        }

        internal static void PulseHit()
        {
            if (HostedByY4NGZUI)
            {
                Invoke(_pulseHit);
            }
            else
            {
                CombatReticleHud.PulseHit();
            }
        }

        internal static void SetPresentationVisible(bool visible)
        {
            if (HostedByY4NGZUI)
            {
                Invoke(_setPresentationVisible, visible);
            }
            else
            {
                CombatReticleHud.SetPresentationVisible(visible);
            }
        }

        internal static void ResetPresentation()
        {
            // The provider's cached weapon shape and config are cleared in both modes.
            ArmoryCombatReticleProvider.Instance.Reset();
            if (HostedByY4NGZUI)
            {
                Invoke(_destroyInstance);
            }
            else
            {
                CombatReticleHud.DestroyInstance();
            }
        }

        internal static void Shutdown()
        {
            // Presentation is torn down before unregistering, and the flag is read before it is
            // cleared, so a hosted instance is both destroyed and unregistered.
            ResetPresentation();
            if (HostedByY4NGZUI)
            {
                Invoke(_unregisterProvider, ArmoryCombatReticleProvider.Instance);
            }

            HostedByY4NGZUI = false;
            _providerType = null;
            _rendererType = null;
            _registerProvider = _unregisterProvider = _pulseHit = _setPresentationVisible = _destroyInstance = null;
            _initialized = false;
        }

        // Never throws into the caller.
        internal static void Invoke(MethodInfo method, params object[] arguments)
        {
            // A null method, such as one that failed to bind, is skipped;
            // HotbarAmmoHostBridge.Shutdown relies on this for its unregister call.
            if (method == null)
            {
                return;
            }

            try
            {
                // Only static methods are invoked: the target is null and the arguments are passed
                // as given.
                method.Invoke(null, arguments);
            }
            catch (Exception ex)
            {
                // Each method name logs its failure at most once per round through LogGate, with
                // the full exception logged at debug level.
                if (LogGate.Once("BetterArmory.CombatReticle.call:" + method.Name, LogScope.Round))
                {
                    Plugin.Log?.LogWarning(
                        $"[BetterArmory] Y4NGZUI {method.DeclaringType?.Name}.{method.Name} call failed safely: {ex.GetBaseException().Message}");
                    Plugin.Log?.LogDebug(ex.ToString());
                }
            }
        }
    }
}
