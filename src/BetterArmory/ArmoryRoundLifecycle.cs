/*
 * Turns six game methods into this plugin's round moments by patching postfixes onto them in
 * Install, which also subscribes the weapon subsystems' handlers. The opening-doors postfix starts
 * a round at most once until EndOfGame, SetShipReadyToLand or Disconnect clears the flag. Round
 * start calls the built-in weapon patches, then the external hooks, then the reticle. The other
 * moments raise events, each handler invoked on its own so a throw is logged and later handlers
 * still run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace BetterArmory
{
    /// <summary>
    /// ONE declaration of what a round, a round's end and the whole-run reset mean to
    /// this plugin. The game's own methods are hooked with postfixes and turned into
    /// events; each subscriber runs on its own, so one that throws is logged and the
    /// rest still run.
    ///
    /// Round start is dispatched once per round, in a fixed order, to the weapon
    /// subsystems and to every externally registered round-start hook.
    /// </summary>
    internal static class ArmoryRoundLifecycle
    {
        /// <summary>
        /// Example: doors open, so the round starts; doors open again, so it is ignored; EndOfGame
        /// clears the flag; the next doors open starts a new round. ShipLeave and ResetShip leave
        /// the flag as it is.
        /// </summary>
        private static bool _startedThisRound;

        /// <summary>The game has ended a round.</summary>
        internal static event Action EndOfGame;

        /// <summary>This player has left the session.</summary>
        internal static event Action Disconnected;

        /// <summary>The ship has left the moon.</summary>
        internal static event Action ShipLeft;

        /// <summary>The ship is ready to land again.</summary>
        internal static event Action ShipReadyToLand;

        /// <summary>The whole run has been reset.</summary>
        internal static event Action RunReset;

        private static void StartRound()
        {
            // Makes sure the persistent runner exists before any round-start handler runs.
            ArmoryPersistentRunner.Ensure();
            Dispatch(MelvoDex.Weapons.Patches.GrenadeThrowPatches.OnRoundStarted, "GrenadeThrowPatches");
            Dispatch(MelvoDex.Weapons.Patches.WeaponPatches.OnRoundStarted, "WeaponPatches");
            Dispatch(MelvoDex.Weapons.Patches.RocketPatches.OnRoundStarted, "RocketPatches");
            Dispatch(MelvoDex.Weapons.Patches.ChainsawPatches.OnRoundStarted, "ChainsawPatches");
            Dispatch(MelvoDex.Weapons.Patches.MeleeSwingPatches.OnRoundStarted, "MeleeSwingPatches");
            Dispatch(MelvoDex.Weapons.Patches.ExtinguisherPatches.OnRoundStarted, "ExtinguisherPatches");

            // The list is read at every round start, so hooks registered after an earlier start
            // still run next time. Each runs under its key as the log label, in list order, after
            // the built-in patches and before the reticle.
            IReadOnlyList<KeyValuePair<string, Action>> hooks = MelvoDex.Weapons.ExternalWeapons.RoundStartHooks;
            for (int index = 0; index < hooks.Count; index++)
            {
                KeyValuePair<string, Action> hook = hooks[index];
                Dispatch(hook.Value, hook.Key);
            }

            Dispatch(ArmoryCombatReticlePatch.OnRoundStarted, "ArmoryCombatReticlePatch");
        }

        private static void PostOpeningDoorsSequence()
        {
            if (_startedThisRound) return;
            _startedThisRound = true;
            StartRound();
        }

        private static void PostEndOfGame()
        {
            _startedThisRound = false;
            Raise(EndOfGame, "EndOfGame");
        }

        private static void PostSetShipReadyToLand()
        {
            _startedThisRound = false;
            Raise(ShipReadyToLand, "ShipReadyToLand");
        }

        private static void PostDisconnect()
        {
            _startedThisRound = false;
            Raise(Disconnected, "Disconnected");
        }

        private static void PostShipLeave() => Raise(ShipLeft, "ShipLeft");

        private static void PostResetShip() => Raise(RunReset, "RunReset");

        /// <summary>
        /// Used for round start, where each handler is a single named method. A throw is logged
        /// under the given label, and StartRound moves on to the next call.
        /// </summary>
        private static void Dispatch(Action handler, string label)
        {
            try
            {
                handler();
            }
            catch (Exception error)
            {
                Plugin.Log?.LogError($"[BetterArmory] RoundStarted subscriber {label} threw: {error}");
            }
        }

        private static void Raise(Action handlers, string moment)
        {
            if (handlers == null) return;
            // The multicast delegate is split into its parts because invoking it directly would
            // stop at the first exception. With three subscribers where the second throws, the
            // first and third still run here.
            Delegate[] subscribers = handlers.GetInvocationList();
            for (int index = 0; index < subscribers.Length; index++)
            {
                try
                {
                    ((Action)subscribers[index])();
                }
                catch (Exception error)
                {
                    // Events carry no label per subscriber, so the log names the declaring type
                    // and method instead.
                    MethodInfo method = subscribers[index].Method;
                    Plugin.Log?.LogError(
                        $"[BetterArmory] {moment} subscriber {method?.DeclaringType?.Name}.{method?.Name} threw: {error}");
                }
            }
        }

        internal static void Install(Harmony harmony)
        {
            // Handlers of each event run in the order they are added below.
            EndOfGame += MelvoDex.Weapons.WeaponFirstPersonAnimation.OnEndOfGame;
            EndOfGame += MelvoDex.Weapons.WeaponThirdPersonAnimation.OnEndOfGame;
            EndOfGame += MelvoDex.Weapons.Patches.ChainsawPatches.OnEndOfGame;
            EndOfGame += MelvoDex.Weapons.Patches.ExtinguisherPatches.OnEndOfGame;
            EndOfGame += MelvoDex.Weapons.Patches.GrenadeThrowPatches.OnEndOfGame;
            EndOfGame += MelvoDex.Weapons.Patches.MeleeSwingPatches.OnEndOfGame;
            EndOfGame += MelvoDex.Weapons.Patches.RocketPatches.OnEndOfGame;
            EndOfGame += MelvoDex.Weapons.Patches.WallMountPatches.OnEndOfGame;
            EndOfGame += MelvoDex.Weapons.Patches.WeaponPatches.OnEndOfGame;
            EndOfGame += ArmoryCombatReticlePatch.OnEndOfGame;

            Disconnected += MelvoDex.LogGate.ClearRound;
            Disconnected += MelvoDex.Weapons.WeaponFirstPersonAnimation.OnDisconnected;
            Disconnected += MelvoDex.Weapons.WeaponThirdPersonAnimation.OnDisconnected;
            Disconnected += MelvoDex.Weapons.Patches.AmmoPickupPatches.OnDisconnected;
            Disconnected += MelvoDex.Weapons.Patches.ChainsawPatches.OnDisconnected;
            Disconnected += MelvoDex.Weapons.Patches.ExtinguisherPatches.OnDisconnected;
            Disconnected += MelvoDex.Weapons.Patches.GrenadeThrowPatches.OnDisconnected;
            Disconnected += MelvoDex.Weapons.Patches.RocketPatches.OnDisconnected;
            Disconnected += MelvoDex.Weapons.Patches.WallMountPatches.OnDisconnected;
            Disconnected += MelvoDex.Weapons.Patches.WeaponHolderPatches.OnDisconnected;
            Disconnected += MelvoDex.Weapons.Patches.WeaponPatches.OnDisconnected;
            Disconnected += ArmoryHostSaveIdentityPatch.OnDisconnected;

            ShipLeft += MelvoDex.Weapons.Patches.ChainsawPatches.OnShipLeft;
            ShipLeft += MelvoDex.Weapons.Patches.ExtinguisherPatches.OnShipLeft;
            ShipLeft += MelvoDex.Weapons.Patches.MeleeSwingPatches.OnShipLeft;
            ShipLeft += MelvoDex.Weapons.Patches.RocketPatches.OnShipLeft;
            ShipLeft += MelvoDex.Weapons.Patches.WallMountPatches.OnShipLeft;
            ShipLeft += MelvoDex.Weapons.Patches.WeaponPatches.OnShipLeft;

            ShipReadyToLand += MelvoDex.LogGate.ClearRound;
            ShipReadyToLand += MelvoDex.Weapons.Patches.WeaponPatches.OnShipReadyToLand;

            RunReset += ArmoryHostSaveIdentityPatch.OnRunReset;

            // Patches are applied only after every subscription above is in place. The first
            // string is the moment used in a failure log.
            Hook(harmony, "RoundStarted", typeof(StartOfRound), "openingDoorsSequence", PostOpeningDoorsSequence);
            Hook(harmony, "EndOfGame", typeof(StartOfRound), "EndOfGame", PostEndOfGame);
            Hook(harmony, "ShipReadyToLand", typeof(StartOfRound), "SetShipReadyToLand", PostSetShipReadyToLand);
            Hook(harmony, "Disconnected", typeof(GameNetworkManager), "Disconnect", PostDisconnect);
            Hook(harmony, "ShipLeft", typeof(StartOfRound), "ShipLeave", PostShipLeave);
            Hook(harmony, "RunReset", typeof(StartOfRound), "ResetShip", PostResetShip);
        }

        // A hook that cannot be found is logged and skipped, so the other moments still run.
        private static void Hook(Harmony harmony, string moment, Type type, string methodName, Action postfix)
        {
            try
            {
                // AccessTools.Method also finds non-public methods. A null result is turned into
                // an exception so a missing method and a failed patch share one log path.
                MethodInfo target = AccessTools.Method(type, methodName)
                    ?? throw new MissingMethodException(type.Name, methodName);
                // Harmony is given the static method behind the delegate; every postfix passed
                // here is a parameterless static method of this class.
                harmony.Patch(target, postfix: new HarmonyMethod(postfix.Method));
            }
            catch (Exception error)
            {
                Plugin.Log?.LogError(
                    "[BetterArmory.RoundLifecycle] Could not hook " + moment + " on " + type.Name + "." + methodName + "; " +
                    $"no {moment} reaction runs this session; check that the game still has that method: {error}");
            }
        }
    }
}
