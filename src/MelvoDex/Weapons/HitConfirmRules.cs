using System.Collections.Generic;

namespace MelvoDex.Weapons
{
    /// <summary>Everything the decision produces. A value, so tests can compare it directly.</summary>
    internal struct HitConfirmDecision
    {
        public HitConfirmRoute Route
        {
            get;
            internal set;
        }

        public ulong TargetClientId
        {
            get;
            internal set;
        }
    }

    /// <summary>Every fact the decision may look at, captured by the caller so it never touches a singleton.</summary>
    internal struct HitConfirmContext
    {
        public bool IsServer;
        public ulong LocalClientId;
        public bool AttackerKnown;
        public bool AttackerControlled;
        public bool AttackerDead;
        public bool AttackerIsLocalPlayer;
        public ulong AttackerClientId;
        public bool AttackerConnected;
        public int Force;

        /// <summary>
        /// True when the vanilla hook has already pulsed the local reticle for this hit, so a
        /// host-local attacker is not pulsed a second time.
        /// </summary>
        public bool LocalPulsedByVanillaHook;
    }

    /// <summary>
    /// The hit-confirm channel: the wire constants and the pure decision behind them. The server
    /// picks the attacker's client and sends a one-byte kind plus the force that connected; the
    /// client pulses its reticle on receipt.
    /// </summary>
    internal static class HitConfirmRules
    {
        /// <summary>
        /// Both sides must use the same name. A host and a client with different names never
        /// exchange confirms.
        /// </summary>
        internal const string Message = "Y4NGZ_HitConfirm_v1";

        /// <summary>kind byte + int32 force.</summary>
        internal const int PayloadBytes = 1 + 4;

        /// <summary>Minimum interval between two confirms for the same attacker.</summary>
        internal const float MinIntervalSeconds = 0.16f;

        /// <summary>
        /// Returned wherever nothing should happen. It is a struct, so each return hands out a
        /// copy.
        /// </summary>
        private static readonly HitConfirmDecision SkipDecision = new HitConfirmDecision
        {
            Route = HitConfirmRoute.Skip
        };

        /// <summary>
        /// Only kinds 1 through 4 are accepted. A kind of 0, or any value above 4, fails
        /// IsValidPayload.
        /// </summary>
        internal static bool IsKnownKind(byte kind)
        {
            return kind >= 1 && kind <= 4;
        }

        /// <summary>A confirm needs a known kind and a positive force.</summary>
        internal static bool IsValidPayload(byte kind, int force)
        {
            return IsKnownKind(kind) && force > 0;
        }

        /// <summary>
        /// Runs the debounce only after routing wants to pulse or send, so skipped hits never
        /// touch the debounce table.
        /// </summary>
        internal static HitConfirmDecision Decide(
            in HitConfirmContext c,
            HitConfirmDebounce debounce,
            float now)
        {
            // Routing comes first, so a skipped hit never uses up a debounce slot.
            HitConfirmDecision decision = Route(in c);
            if (decision.Route == HitConfirmRoute.Skip)
            {
                return decision;
            }

            // A null debounce turns throttling off. The key is the decision's target, which is the
            // host's own client id when the route is PulseLocal.
            if (debounce != null && !debounce.TryConsume(decision.TargetClientId, now))
            {
                return SkipDecision;
            }

            return decision;
        }

        /// <summary>
        /// Centralised so the rule stays testable without a message: only a valid confirm from the
        /// server, received on a non-server client with combat feedback on, pulses.
        /// </summary>
        internal static bool ShouldPulseOnReceive(
            bool senderIsServer,
            bool localIsServer,
            bool payloadValid,
            bool combatFeedbackEnabled)
        {
            return senderIsServer && !localIsServer && payloadValid && combatFeedbackEnabled;
        }

        /// <summary>
        /// The checks run in order: server, attributed attacker, force, local attacker, then a
        /// remote attacker who is still connected.
        /// </summary>
        private static HitConfirmDecision Route(in HitConfirmContext c)
        {
            if (!c.IsServer)
            {
                return SkipDecision;
            }

            // Unattributed: nobody to pulse.
            if (!c.AttackerKnown || !c.AttackerControlled || c.AttackerDead)
            {
                return SkipDecision;
            }

            // A non-positive force is skipped here, before the debounce is touched.
            if (c.Force <= 0)
            {
                return SkipDecision;
            }

            // Host-local attacker: pulse here unless the vanilla hook already did.
            if (c.AttackerIsLocalPlayer)
            {
                // The target id is recorded even for a local pulse, because the debounce is keyed
                // on it.
                return c.LocalPulsedByVanillaHook
                    ? SkipDecision
                    : new HitConfirmDecision
                    {
                        Route = HitConfirmRoute.PulseLocal,
                        TargetClientId = c.LocalClientId
                    };
            }

            // A confirm to the host's own id would have no receive path.
            if (c.AttackerClientId == c.LocalClientId || !c.AttackerConnected)
            {
                // A disconnected attacker also ends here, so Send is never given a client that is
                // missing from ConnectedClients.
                return SkipDecision;
            }

            return new HitConfirmDecision
            {
                Route = HitConfirmRoute.SendToAttacker,
                TargetClientId = c.AttackerClientId
            };
        }
    }

    /// <summary>
    /// Deduplicates confirms per attacker so that several confirms for one attacker within the
    /// minimum interval cost one pulse between them.
    /// </summary>
    internal sealed class HitConfirmDebounce
    {
        private readonly float _minIntervalSeconds;
        /// <summary>
        /// Entries are only removed by Clear, so the table grows with every distinct attacker id
        /// seen in a session.
        /// </summary>
        private readonly Dictionary<ulong, float> _lastConsumedAt = new Dictionary<ulong, float>();

        internal HitConfirmDebounce(float minIntervalSeconds)
        {
            _minIntervalSeconds = minIntervalSeconds;
        }

        /// <summary>Returns true when a confirm from <paramref name="attackerClientId"/> may go out at <paramref name="now"/>.</summary>
        internal bool TryConsume(ulong attackerClientId, float now)
        {
            // A clock that ran backwards lets the confirm through and starts over from now.
            if (_lastConsumedAt.TryGetValue(attackerClientId, out float last)
                && !float.IsNaN(last)
                && !float.IsInfinity(last)
                && !(now - last >= _minIntervalSeconds)
                && !(now < last))
            {
                // A confirm is blocked only when the stored time is finite, the clock has not gone
                // backwards, and less than the interval has passed. With 0.16 s and a last time of
                // 10.00, a call at 10.10 is blocked and one at 10.20 passes.
                return false;
            }

            // Only admitted confirms are recorded, so blocked ones do not extend the window. With
            // 0.16 s, confirms every 0.1 s are admitted at 0.0, 0.2, 0.4 and so on.
            _lastConsumedAt[attackerClientId] = now;
            return true;
        }

        internal void Clear()
        {
            _lastConsumedAt.Clear();
        }
    }
}
