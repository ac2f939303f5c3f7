using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelvoDex.Weapons
{
    // Behaviour of the chainsaw's cut effect. Each surface family has its own
    // effect, and the one that is playing turns off a beat after the saw stops
    // cutting.
    //
    //   - Transform and emission rate go through SetPositionAndRotation and the
    //     rate module. Main.simulationSpeed is raised on a stopped effect so its
    //     tail burns down quickly.
    //   - A warm clone takes the emitter's place without rebuilding it.
    //   - The rule that changes between cuts is pure code in
    //     ChainsawContactVfxRules.
    internal sealed class ChainsawContactVfx
    {
        /// <summary>
        /// One emitter per surface slot. It stays null until the slot is first rented and is
        /// cleared again when its object is destroyed.
        /// </summary>
        private readonly Emitter[] _emitters = new Emitter[ChainsawContactVfxRules.SlotCount];
        private ChainsawContactVfxState _state = ChainsawContactVfxState.Idle;

        // Warm effects live under this DontDestroyOnLoad, HideAndDontSave root.
        private const string WarmParkingName = "ZENRIRIXSawContactWarmParking";

        // Far below the level, so a warm clone that plays there is not seen.
        private static readonly Vector3 WarmParkingPosition = new Vector3(0f, -10000f, 0f);

        // One miss per prefab per process, so a missing bundle entry logs
        // once and the saw keeps working without contact effects.
        private static readonly bool[] PrefabMissing = new bool[ChainsawContactVfxRules.SlotCount];

        // One pre-activation clone per slot: parked where it cannot be seen,
        // played once so its first visible use has no load cost. Adopted by its
        // emitter at rent.
        private static readonly GameObject[] WarmBank = new GameObject[ChainsawContactVfxRules.SlotCount];
        /// <summary>
        /// The clone currently playing under the parking root for each slot. RetireWarm stops it
        /// and moves it into WarmBank.
        /// </summary>
        private static readonly GameObject[] WarmActive = new GameObject[ChainsawContactVfxRules.SlotCount];
        private static Transform _warmParking;

        /// <summary>
        /// Set by Start, then cleared once RampWeight reaches 1, or on release and teardown.
        /// </summary>
        private bool _ramping;

        // set while the effect's position is easing.
        private bool _moving;
        /// <summary>
        /// Ease endpoints. The start pose is the emitter's pose when the contact arrives, so a
        /// contact that lands mid-ease continues from wherever the effect is.
        /// </summary>
        private float _movedAt;
        private Vector3 _fromPosition;
        private Quaternion _fromRotation;
        private Vector3 _toPosition;
        private Quaternion _toRotation;

        // One contact of the saw with the world.
        internal void OnWorldContact(float now, WeaponWorldImpactFamily family, Vector3 point, Vector3 normal, Vector3 strike)
        {
            // SlotFor sends 1 to metal, 2 to wood and every other value, 0 included, to concrete.
            int slot = ChainsawContactVfxRules.SlotFor((byte)family);
            ChainsawContactVfxCommand command =
                ChainsawContactVfxRules.OnEvent(ref _state, now, slot, out int stoppedSlot);
            // Both the Move branch and the start path use this pose, so it is worked out before
            // branching.
            Pose(point, normal, strike, out Vector3 position, out Quaternion rotation);

            if (command == ChainsawContactVfxCommand.Move)
            {
                // Live rebuilds an emitter whose object was destroyed. The rebuilt one is not
                // emitting, so it takes the restart branch below.
                Emitter live = Live(slot);
                if (live == null)
                {
                    return;
                }

                if (!live.Emitting)
                {
                    // Continuing a stopped effect would sweep it to somewhere it
                    // was never emitted. Restart it at the new contact instead.
                    Start(slot, live, position, rotation);
                    return;
                }

                // Tick carries the effect to the new pose over MoveSeconds (0.1 s) instead of
                // snapping there.
                _fromPosition = live.Transform.position;
                _fromRotation = live.Transform.rotation;
                _toPosition = position;
                _toRotation = rotation;
                _movedAt = now;
                _moving = true;
                return;
            }

            // Start and Swap both fall through to renting and starting the slot's emitter.
            if (command == ChainsawContactVfxCommand.Swap)
            {
                // Cutting from one surface to another stops the old effect.
                StopEmitting(stoppedSlot);
            }

            Emitter emitter = Rent(slot);
            if (emitter != null)
            {
                Start(slot, emitter, position, rotation);
            }
        }

        // The live effect stops emitting; its particles play out.
        internal void Release(float now)
        {
            // Returns -1 when nothing is live, and in that case the ramp and ease flags are left
            // as they are.
            int released = ChainsawContactVfxRules.Release(ref _state);
            if (released < 0)
            {
                return;
            }

            // StopEmitting marks the slot rushed, so its tail plays out faster.
            StopEmitting(released);
            _ramping = false;
            _moving = false;
        }

        // Per-frame poll: tears down when the saw is put away, stops an idle
        // effect, ramps and eases the live one and retires finished ones.
        internal void Tick(float now, bool equipped, bool revving, float cutIntervalSeconds)
        {
            // Only runs while something is still live, or while pooled effects exist with no
            // release pending. After one Teardown has set ReleasePending or cleared the pool, this
            // does not run again every frame.
            if (!equipped && (_state.LiveSlot >= 0 || (_state.PooledMask != 0 && !_state.ReleasePending)))
            {
                Teardown(ChainsawContactVfxLifecycle.Unequipped);
            }

            // Stopped means revving ended after it had been seen. Expired means no contact arrived
            // within the hold. Both end the same way.
            if (ChainsawContactVfxRules.ResolveStop(ref _state, now,
                    ChainsawContactVfxRules.HoldSeconds(cutIntervalSeconds), revving)
                != ChainsawContactVfxStop.None)
            {
                // Must come before Expire, because Expire sets LiveSlot to -1 and the slot would
                // be lost.
                StopEmitting(_state.LiveSlot);
                ChainsawContactVfxRules.Expire(ref _state);
            }

            if (_state.LiveSlot >= 0)
            {
                Emitter emitter = Live(_state.LiveSlot);
                if (emitter != null && emitter.Emitting)
                {
                    if (_ramping)
                    {
                        // StartedAt is reset only on Start and Swap, so a Move does not restart
                        // the ramp.
                        float ramp = ChainsawContactVfxRules.RampWeight(now, _state.StartedAt);
                        SetRate(emitter, ramp);
                        _ramping = ramp < 1f;
                    }

                    if (_moving)
                    {
                        // At 0.05 s after the contact the weight is 0.5, so the effect sits
                        // halfway between the two poses.
                        float moved = ChainsawContactVfxRules.MoveWeight(now, _movedAt);
                        emitter.Transform.SetPositionAndRotation(
                            Vector3.Lerp(_fromPosition, _toPosition, moved),
                            Quaternion.Slerp(_fromRotation, _toRotation, moved));
                        _moving = moved < 1f;
                    }
                }
            }

            // PooledMask is cleared by Released or by an immediate teardown, which stops these
            // retire passes.
            if (_state.PooledMask != 0)
            {
                RetireDead();
            }
        }

        // Ends every slot's effect: destroyed at once, or stopped and released
        // once its particles have played out.
        internal void Teardown(ChainsawContactVfxLifecycle lifecycle)
        {
            // Unequipped and Scrapped stop each effect and let it play out. Every other lifecycle
            // destroys the effects at once.
            ChainsawContactVfxTeardown action =
                ChainsawContactVfxRules.Teardown(ref _state, lifecycle);
            _ramping = false;
            _moving = false;
            for (int slot = 0; slot < _emitters.Length; slot++)
            {
                if (action == ChainsawContactVfxTeardown.ReleaseNow)
                {
                    Destroy(slot);
                }
                else
                {
                    // RetireDead destroys these once their particles are gone, because Teardown
                    // has set ReleasePending.
                    StopEmitting(slot);
                }
            }
        }

        // The pooled emitter for a family, rebuilt if its object was destroyed.
        private Emitter Live(int slot)
        {
            Emitter emitter = _emitters[slot];
            if (emitter == null)
            {
                return null;
            }

            // A destroyed Unity object compares equal to null, so this catches emitters whose
            // object was destroyed elsewhere, for example by a scene unload.
            if (emitter.Root == null)
            {
                _emitters[slot] = null;
                return Rent(slot);
            }

            return emitter;
        }

        private Emitter Rent(int slot)
        {
            Emitter emitter = _emitters[slot];
            if (emitter != null && emitter.Root != null)
            {
                return emitter;
            }

            _emitters[slot] = null;
            // Stays set for the rest of the process, so a missing prefab is looked up and logged
            // only once.
            if (PrefabMissing[slot])
            {
                return null;
            }

            string prefabName = ChainsawContactVfxRules.PrefabName(slot);
            // A banked warm clone is used first, and the prefab is instantiated only when no clone
            // is banked.
            GameObject root = AdoptWarm(slot);
            if (root == null)
            {
                GameObject prefab = WeaponVfxRuntimeAssets.TryLoadPrefabQuiet(prefabName);
                if (prefab == null)
                {
                    PrefabMissing[slot] = true;
                    BetterArmory.Plugin.Log?.LogWarning(
                        "[CyviMexVfx] Chainsaw contact effect '" + prefabName + "' is not in "
                        + "zenririx-upgrades-weaponvfx.armorybundle; the saw draws no contact effect "
                        + "on that surface family this session. Logged once.");
                    return null;
                }

                root = UnityEngine.Object.Instantiate(prefab);
            }

            // Kept inactive until Start, so a rented but unused effect draws nothing.
            root.SetActive(false);
            // The includeInactive flag is needed because the root was just deactivated.
            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            float[] rates = new float[systems.Length];
            float tail = 0f;
            for (int i = 0; i < systems.Length; i++)
            {
                // SetRate scales these captured rates. For example, a base rate of 40 at ramp
                // weight 0.5 emits 20 per second.
                rates[i] = systems[i].emission.rateOverTimeMultiplier;
                // The longest start lifetime across all systems. RushSpeed uses it as the length
                // of the tail.
                tail = Mathf.Max(tail, MaxStartLifetime(systems[i]));
            }

            emitter = new Emitter
            {
                Root = root,
                Transform = root.transform,
                System = root.GetComponent<ParticleSystem>(),
                Systems = systems,
                BaseRates = rates,
                TailSeconds = tail,
            };
            // Start and StopEmitting drive the root system, so a prefab without one is treated the
            // same as a missing prefab.
            if (emitter.System == null)
            {
                UnityEngine.Object.Destroy(root);
                PrefabMissing[slot] = true;
                BetterArmory.Plugin.Log?.LogWarning(
                    "[CyviMexVfx] Chainsaw contact effect '" + prefabName + "' has no ParticleSystem "
                    + "on its root; not drawn this session. Logged once.");
                return null;
            }

            _emitters[slot] = emitter;
            return emitter;
        }

        // One contact effect, warmed: instantiated under the parking root and
        // played once, so its first visible use is already loaded.
        internal static bool PrewarmSlot(int slot)
        {
            // Out-of-range slots are rejected, and so are slots that are already banked, already
            // playing or known missing.
            if (slot < 0 || slot >= ChainsawContactVfxRules.SlotCount || !NeedsWarm(slot))
            {
                return false;
            }

            GameObject prefab =
                WeaponVfxRuntimeAssets.TryLoadPrefabQuiet(ChainsawContactVfxRules.PrefabName(slot));
            // This is the same root ParticleSystem requirement Rent enforces. Failing it here does
            // not set PrefabMissing.
            if (prefab == null || prefab.GetComponent<ParticleSystem>() == null)
            {
                return false;
            }

            // Parented under the parking root, 10000 m below the origin and kept across scene
            // loads.
            GameObject instance = UnityEngine.Object.Instantiate(prefab, EnsureWarmParking());
            // Recorded before it plays, so RetireWarm and DiscardWarm can find it.
            WarmActive[slot] = instance;
            instance.SetActive(true);
            instance.GetComponent<ParticleSystem>().Play(true);
            return true;
        }

        // One bit per surface family still to warm.
        internal static int WarmNeedMask()
        {
            int mask = 0;
            for (int slot = 0; slot < ChainsawContactVfxRules.SlotCount; slot++)
            {
                if (NeedsWarm(slot))
                {
                    // For example, if only wood (slot 2) still needs warming, the mask is 1 << 2 =
                    // 4.
                    mask |= 1 << slot;
                }
            }

            return mask;
        }

        // Stop every warm play and bank its clone.
        internal static void RetireWarm()
        {
            for (int slot = 0; slot < WarmActive.Length; slot++)
            {
                GameObject instance = WarmActive[slot];
                WarmActive[slot] = null;
                if (instance == null)
                {
                    continue;
                }

                ParticleSystem system = instance.GetComponent<ParticleSystem>();
                if (system != null)
                {
                    // The clip is cleared as well as stopped, so a banked clone holds no particles
                    // when it is adopted.
                    system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }

                instance.SetActive(false);
                // At most one clone is banked per slot. Any extra is destroyed.
                if (WarmBank[slot] == null)
                {
                    WarmBank[slot] = instance;
                }
                else
                {
                    UnityEngine.Object.Destroy(instance);
                }
            }
        }

        // Drop one slot's playing warm clone.
        internal static void DiscardWarm(int slot)
        {
            if (slot < 0 || slot >= WarmActive.Length)
            {
                return;
            }

            GameObject instance = WarmActive[slot];
            WarmActive[slot] = null;
            if (instance != null)
            {
                UnityEngine.Object.Destroy(instance);
            }
        }

        // A bank or play slot whose object is gone reads as empty.
        private static bool NeedsWarm(int slot)
        {
            // Unity's == reports a destroyed object as null. The assignment drops the dead
            // reference itself.
            if (WarmBank[slot] == null)
            {
                WarmBank[slot] = null;
            }

            if (WarmActive[slot] == null)
            {
                WarmActive[slot] = null;
            }

            return WeaponVfxPrewarmPlan.SawSlotNeedsWarm(
                PrefabMissing[slot], WarmBank[slot] != null, WarmActive[slot] != null);
        }

        // Takes the banked clone out of the parking root and into the active
        // scene, as a fresh clone of the prefab would be.
        private static GameObject AdoptWarm(int slot)
        {
            GameObject clone = WarmBank[slot];
            // Taken out of the bank before the attempt, so a failed adoption never leaves a clone
            // banked.
            WarmBank[slot] = null;
            if (clone == null)
            {
                return null;
            }

            try
            {
                // Unparenting alone leaves the clone in the scene of its former parent. The move
                // below puts it into the level, where an instantiated prefab would be.
                clone.transform.SetParent(null, true);
                Scene activeScene = SceneManager.GetActiveScene();
                // MoveGameObjectToScene needs a valid, loaded scene. Otherwise the clone stays
                // where it is.
                if (activeScene.IsValid() && activeScene.isLoaded)
                {
                    SceneManager.MoveGameObjectToScene(clone, activeScene);
                }

                return clone;
            }
            catch (Exception ex)
            {
                // Returning null makes Rent instantiate the prefab instead.
                UnityEngine.Object.Destroy(clone);
                BetterArmory.Plugin.Log?.LogWarning(
                    "[CyviMexVfx] Chainsaw contact warm clone adoption threw safely: " + ex.Message);
                return null;
            }
        }

        private static Transform EnsureWarmParking()
        {
            if (_warmParking != null)
            {
                return _warmParking;
            }

            GameObject parking = new GameObject(WarmParkingName)
            {
                transform = { position = WarmParkingPosition },
            };
            // DontDestroyOnLoad keeps the warm bank across level loads. HideAndDontSave keeps it
            // out of the hierarchy and out of saved scenes.
            UnityEngine.Object.DontDestroyOnLoad(parking);
            parking.hideFlags = HideFlags.HideAndDontSave;
            _warmParking = parking.transform;
            return _warmParking;
        }

        private void Start(int slot, Emitter emitter, Vector3 position, Quaternion rotation)
        {
            // The pose is set before Play, so the first particles spawn at the contact point.
            emitter.Transform.SetPositionAndRotation(position, rotation);

            // The effect starts at zero and ramps, rather than snapping on.
            SetRate(emitter, 0f);

            // OnEvent has just cleared this slot's rushed bit, so this returns 1 and undoes any
            // earlier rushed tail.
            SetSimulationSpeed(
                emitter, ChainsawContactVfxRules.SimulationSpeed(_state, slot, emitter.TailSeconds));

            if (!emitter.Root.activeSelf)
            {
                emitter.Root.SetActive(true);
            }

            emitter.System.Play(true);
            emitter.Emitting = true;
            // Tick raises the rate from 0 to the base rate over RampSeconds.
            _ramping = true;
            _moving = false;
        }

        // `true` stops emission and lets the particles already alive play out,
        // which is what a wind-down should look like.
        private void StopEmitting(int slot)
        {
            // Accepts -1 and does nothing, which is the "no slot" value.
            if (slot < 0 || slot >= _emitters.Length)
            {
                return;
            }

            Emitter emitter = _emitters[slot];
            // Returns early if the effect is already stopped, so only a real stop marks the slot
            // rushed.
            if (emitter == null || emitter.Root == null || !emitter.Emitting)
            {
                return;
            }

            emitter.System.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            emitter.Emitting = false;
            // Must come before SimulationSpeed, which reads the rushed bit.
            ChainsawContactVfxRules.MarkRushed(ref _state, slot);

            // The stopped effect's tail plays out faster.
            SetSimulationSpeed(
                emitter, ChainsawContactVfxRules.SimulationSpeed(_state, slot, emitter.TailSeconds));
        }

        // Deactivates pooled effects whose particles are gone, or destroys them
        // when a release is pending.
        private void RetireDead()
        {
            bool anyAlive = false;
            for (int slot = 0; slot < _emitters.Length; slot++)
            {
                Emitter emitter = _emitters[slot];
                if (emitter == null)
                {
                    continue;
                }

                if (emitter.Root == null)
                {
                    _emitters[slot] = null;
                    continue;
                }

                // An effect still counts as alive while it is emitting, or while it is active and
                // still has live particles.
                if (emitter.Emitting || (emitter.Root.activeSelf && emitter.System.IsAlive(true)))
                {
                    anyAlive = true;
                }
                else if (_state.ReleasePending)
                {
                    // It was released while this one was still playing.
                    Destroy(slot);
                }
                else if (emitter.Root.activeSelf)
                {
                    // Kept in the pool, deactivated, so it can be reused.
                    emitter.Root.SetActive(false);
                }
            }

            // Released clears PooledMask only once every pooled effect is gone.
            if (_state.ReleasePending && !anyAlive)
            {
                ChainsawContactVfxRules.Released(ref _state);
            }
        }

        private void Destroy(int slot)
        {
            Emitter emitter = _emitters[slot];
            _emitters[slot] = null;
            if (emitter != null && emitter.Root != null)
            {
                UnityEngine.Object.Destroy(emitter.Root);
            }
        }

        private static void SetRate(Emitter emitter, float weight)
        {
            for (int i = 0; i < emitter.Systems.Length; i++)
            {
                ParticleSystem.EmissionModule emission = emitter.Systems[i].emission;
                emission.rateOverTimeMultiplier = emitter.BaseRates[i] * weight;
            }
        }

        private static void SetSimulationSpeed(Emitter emitter, float speed)
        {
            for (int i = 0; i < emitter.Systems.Length; i++)
            {
                ParticleSystem.MainModule main = emitter.Systems[i].main;
                main.simulationSpeed = speed;
            }
        }

        private static float MaxStartLifetime(ParticleSystem system)
        {
            ParticleSystem.MinMaxCurve lifetime = system.main.startLifetime;
            switch (lifetime.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return lifetime.constant;
                case ParticleSystemCurveMode.TwoConstants:
                    return lifetime.constantMax;
                default:
                    // For curve modes, the curve multiplier stands in for the longest lifetime.
                    return lifetime.curveMultiplier;
            }
        }

        private static void Pose(
            Vector3 point,
            Vector3 normal,
            Vector3 strike,
            out Vector3 position,
            out Quaternion rotation)
        {
            ChainsawContactVfxRules.EmitDirection(
                strike.x,
                strike.y,
                strike.z,
                normal.x,
                normal.y,
                normal.z,
                out float emitX,
                out float emitY,
                out float emitZ);
            Vector3 emit = new Vector3(emitX, emitY, emitZ);
            // LookRotation has no defined roll when up runs parallel to the look direction. Within
            // about 11° of vertical (|y| > 0.98), forward is used as up instead.
            Vector3 up = Mathf.Abs(emit.y) > 0.98f ? Vector3.forward : Vector3.up;

            float n = normal.magnitude;
            // 1 cm out along the unit normal. For example, a normal of (0, 2, 0) gives (0, 0.01,
            // 0). A zero normal gives no offset.
            Vector3 offset = n > 1e-6f ? normal * (ChainsawContactVfxRules.NormalOffsetMetres / n) : Vector3.zero;
            position = point + offset;
            rotation = Quaternion.LookRotation(emit, up);
        }

        private sealed class Emitter
        {
            public GameObject Root;
            public Transform Transform;
            public ParticleSystem System;
            public ParticleSystem[] Systems;
            public float[] BaseRates;
            public float TailSeconds;
            /// <summary>
            /// Tracks this code's own Play and Stop calls, not whether particles are still alive.
            /// </summary>
            public bool Emitting;
        }
    }

    // The effect's footprint over time. Pure data; no Unity type.
    internal struct ChainsawContactVfxState
    {
        /// <summary>
        /// -1 means no effect is live.
        /// </summary>
        public int LiveSlot;
        /// <summary>
        /// Time of the last contact. NegativeInfinity when idle, which ShouldStop treats as a stop
        /// if a slot is live.
        /// </summary>
        public float LastEventAt;
        public float StartedAt;

        // One bit per ChainsawContactVfxRules slot, set when a cut effect rents it.
        public int PooledMask;

        // Teardown ran while pooled effects were still playing: they are
        // released once their particles are gone.
        public bool ReleasePending;

        // The saw has been seen revving since the effect started.
        public bool RevSeen;

        // Slots whose stopped effect plays its tail out faster.
        public int RushedMask;

        internal static ChainsawContactVfxState Idle => new ChainsawContactVfxState
        {
            LiveSlot = -1,
            LastEventAt = float.NegativeInfinity,
            StartedAt = float.NegativeInfinity,
        };
    }
}
