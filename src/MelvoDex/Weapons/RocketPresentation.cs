using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BetterArmory;
using BetterArmory.Effects;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace MelvoDex.Weapons
{
    // Presentation for the rocket: its flight loop and blast are clips loaded from the weapon asset folder, and its
    // engine is the vanilla "Explosion" prefab's two emitters transplanted at the airframe's rear: the LingeringFire
    // flame and the smoke trail. Flame and trail are client-local.
    internal static class RocketPresentation
    {
        private const string LogPrefix = "[ZENRIRIXRocket]";
        private const string FlightLoopFileName = "rpg7_rocket_flight_loop.ogg";
        private const string BlastFileName = "rpg7_rocket_blast.ogg";

        private const string FxObjectName = "ZENRIRIX_RocketFx";
        private const string BlastAudioObjectPrefix = "ZENRIRIX_RocketBlastAudio_";
        private const string ExhaustFlameName = "ZENRIRIX_RocketExhaustFlame";
        private const string ExhaustSmokeName = "ZENRIRIX_RocketExhaustSmoke";
        private const string EffectName = "ZENRIRIX_RocketExplosionEffect";
        private const string DetachedEffectHolderName = "ZENRIRIX_RocketExplosion";
        private const string FlamePath = "Particles/LingeringFire";
        private const string SmokePath = "Particles/Smoke";

        // How far behind the airframe's origin the exhaust sits, along its -Z axis, before the visual scale.
        private const float RocketTailMeters = 0.862f;
        // Radius of the exhaust cone's base, before the visual scale.
        private const float ExhaustRadiusMeters = 0.035f;
        // The nozzle's half-angle from its own +Z.
        private const float ExhaustConeDegrees = 8f;

        // Vanilla LingeringFire: 60 particles/s over 0.08-0.14 s, 0.3-0.5 m (before the FX scale), 0-1 m/s.
        private const float FlameLifetimeMinSeconds = 0.08f;
        private const float FlameLifetimeMaxSeconds = 0.14f;
        private const float FlameSizeMinMeters = 0.3f;
        private const float FlameSizeMaxMeters = 0.5f;
        private const float FlameSpeedMaxMetersPerSecond = 1f;
        private const float FlameRatePerSecond = 60f;
        private const int FlameMaxParticles = 64;

        // Vanilla Smoke: over-distance emission of 3 particles per travelled meter, world simulation space so the plume
        // is left where the rocket was, 1-1.6 s lifetime, 0.5-0.8 m, ~0-0.4 m/s drift.
        private const float SmokeLifetimeMinSeconds = 1f;
        private const float SmokeLifetimeMaxSeconds = 1.6f;
        private const float SmokeSizeMinMeters = 0.5f;
        private const float SmokeSizeMaxMeters = 0.8f;
        private const float SmokeSpeedMaxMetersPerSecond = 0.4f;
        private const float SmokePerMeter = 3f;
        private const int SmokeMaxParticles = 300;
        // Extra time a detached trail is granted past the smoke's longest lifetime before it is destroyed.
        private const float SmokeLingerMarginSeconds = 0.2f;

        private const float LoopVolume = 0.7f;
        private const float LoopMinDistance = 2f;
        private const float LoopMaxDistance = 50f;
        private const int BlastPoolSize = 4;
        private const int BlastPriority = 32;
        private const float BlastPitchMin = 0.94f;
        private const float BlastPitchMax = 1.06f;
        private const float DetachedEffectLifetimeSeconds = 10f;

        private static readonly List<GameObject> Lingering = new List<GameObject>();

        /// <summary>
        /// Set before the load starts and never reset, so a failed or partial load is not retried
        /// and the missing clips stay null.
        /// </summary>
        private static bool _loadStarted;

        // The rocket's flame, smoke trail and flight loop.
        internal sealed class FlightFx
        {
            private readonly ParticleSystem _flame;
            private ParticleSystem _smoke;
            private readonly AudioSource _loop;
            private bool _suspended;

            internal FlightFx(ParticleSystem flame, ParticleSystem smoke, AudioSource loop)
            {
                _flame = flame;
                _smoke = smoke;
                _loop = loop;
            }

            internal bool Ignited
            {
                get;
                private set;
            }

            // Starts the flight loop. Separate from Ignite() so the loop can sound without the particles.
            internal void StartLoop()
            {
                if (_loop == null || _suspended)
                {
                    return;
                }
                // A source built before the clip finished loading starts out empty and takes the
                // clip here once it has loaded.
                if (_loop.clip == null)
                {
                    _loop.clip = FlightLoopClip;
                }
                // A source on an inactive object cannot play, so the call waits until the airframe
                // is active.
                if (_loop.clip != null && !_loop.isPlaying && _loop.isActiveAndEnabled)
                {
                    _loop.Play();
                }
            }

            internal void Ignite()
            {
                if (Ignited)
                {
                    return;
                }
                // Set even while suspended, so a later Resume lights the engine.
                Ignited = true;
                if (_suspended)
                {
                    return;
                }
                if (_flame != null)
                {
                    _flame.Play(true);
                }
                if (_smoke != null)
                {
                    _smoke.Play(true);
                }
            }

            // Holds the engine silent and dark: the flame is cleared, the smoke stops emitting and the loop stops.
            internal void Suspend()
            {
                _suspended = true;
                if (_flame != null)
                {
                    // The local-space flame is wiped at once. The world-space smoke only stops
                    // emitting, so its existing plume fades on its own.
                    _flame.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                if (_smoke != null)
                {
                    _smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                if (_loop != null)
                {
                    _loop.Stop();
                }
            }

            // Lifts a suspension: an ignited engine lights again and the loop sounds again.
            internal void Resume()
            {
                _suspended = false;
                if (Ignited)
                {
                    if (_flame != null)
                    {
                        _flame.Play(true);
                    }
                    if (_smoke != null)
                    {
                        _smoke.Play(true);
                    }
                }
                // The loop restarts even on an engine never ignited, since it does not depend on
                // the particles.
                StartLoop();
            }

            // Re-lights the engine while it is already burning, so its plume starts over.
            internal void RestartParticles()
            {
                if (!Ignited)
                {
                    return;
                }
                // After DetachForLinger the smoke reference is null, so only the flame restarts.
                Restart(_flame);
                Restart(_smoke);
            }

            private void Restart(ParticleSystem system)
            {
                if (system == null)
                {
                    return;
                }
                // Cleared, then replayed unless the engine is suspended.
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                if (!_suspended)
                {
                    system.Play(true);
                }
            }

            // Leaves the airframe's trail hanging where it was fired. The smoke system is moved out of the rocket so
            // it outlives the rocket's own teardown; it stops emitting and is destroyed once its particles have had
            // their full lifetime (1.6 s + 0.2 s margin).
            internal void DetachForLinger()
            {
                // Cleared before any check, so after this call Ignite, Resume and RestartParticles
                // never reach the trail again. That holds whether the trail was detached, left on
                // an unignited rocket to go with it, or lost to an exception. A second call finds
                // null and does nothing.
                ParticleSystem smoke = _smoke;
                _smoke = null;
                if (smoke == null || !Ignited)
                {
                    return;
                }
                try
                {
                    GameObject holder = smoke.gameObject;
                    Scene rocketScene = holder.scene;
                    // worldPositionStays keeps the plume exactly where it hung in world space.
                    holder.transform.SetParent(null, true);
                    if (rocketScene.IsValid() && holder.scene != rocketScene)
                    {
                        // Unparenting can move the object to another scene; it is kept in the rocket's.
                        SceneManager.MoveGameObjectToScene(holder, rocketScene);
                    }
                    smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    TrackLingering(holder);
                    UnityEngine.Object.Destroy(holder, SmokeLifetimeMaxSeconds + SmokeLingerMarginSeconds);
                }
                catch (Exception exception)
                {
                    WarnOnce("linger", "[ZENRIRIXRocket] A rocket's smoke trail could not be left behind: " + exception.Message);
                    if (smoke != null)
                    {
                        UnityEngine.Object.Destroy(smoke.gameObject);
                    }
                }
            }
        }

        internal static AudioClip FlightLoopClip
        {
            get;
            private set;
        }

        internal static AudioClip BlastClip
        {
            get;
            private set;
        }

        // Destroys every lingering trail. Every trail expires within 1.8 s of detaching anyway, so this only hastens
        // what Unity was already about to do.
        internal static void DestroyLingering()
        {
            for (int index = 0; index < Lingering.Count; index++)
            {
                // A trail whose timed Destroy has already run compares equal to null and is
                // skipped.
                if (Lingering[index] != null)
                {
                    UnityEngine.Object.Destroy(Lingering[index]);
                }
            }
            Lingering.Clear();
        }

        // Prunes the trails that are already gone, then records this one.
        private static void TrackLingering(GameObject trail)
        {
            // Walked backwards so RemoveAt does not skip the next entry. Entries whose timed
            // Destroy has already run compare equal to null.
            for (int index = Lingering.Count - 1; index >= 0; index--)
            {
                if (Lingering[index] == null)
                {
                    Lingering.RemoveAt(index);
                }
            }
            Lingering.Add(trail);
        }

        private static readonly HashSet<string> Warned = new HashSet<string>();

        private static void WarnOnce(string key, string message)
        {
            // One warning per key for the process. The load paths key by file name, so only the
            // first failure for each file is logged.
            if (Warned.Add(key))
            {
                Plugin.Log?.LogWarning(message);
            }
        }

        internal static void BeginLoad()
        {
            if (_loadStarted)
            {
                return;
            }
            _loadStarted = true;
            try
            {
                string directory = WeaponAssetLoader.AssetDirectory();
                if (string.IsNullOrEmpty(directory))
                {
                    WarnOnce("directory", LogPrefix + " WeaponAssets folder unresolved; the rocket flies silent and its blast keeps vanilla's sound.");
                    return;
                }
                // Runs on the persistent runner, which survives scene loads.
                if (ArmoryPersistentRunner.Run(LoadClips(directory)) == null)
                {
                    WarnOnce("runner", LogPrefix + " Could not start the rocket audio load; the rocket flies silent and its blast keeps vanilla's sound.");
                }
            }
            catch (Exception exception)
            {
                WarnOnce("load", LogPrefix + " Rocket audio load could not start; the rocket flies silent and its blast keeps vanilla's sound: " + exception.Message);
            }
        }

        private static IEnumerator LoadClips(string directory)
        {
            // The clips load one after another. A failure in one only ends its own LoadClip, so
            // the other still loads.
            yield return LoadClip(directory, FlightLoopFileName, "the rocket flies without its loop", clip => FlightLoopClip = clip);
            yield return LoadClip(directory, BlastFileName, "the blast keeps vanilla's sound", clip => BlastClip = clip);
            Plugin.Log?.LogInfo(string.Format("{0} audio: flightLoop={1}, blast={2}.", LogPrefix, FlightLoopClip != null ? 1 : 0, BlastClip != null ? 1 : 0));
        }

        private static IEnumerator LoadClip(string directory, string fileName, string consequence, Action<AudioClip> assign)
        {
            string path;
            try
            {
                path = Path.GetFullPath(Path.Combine(directory, fileName));
            }
            catch (Exception exception)
            {
                WarnOnce(fileName, LogPrefix + " '" + fileName + "' path is invalid; " + consequence + ": " + exception.Message);
                yield break;
            }
            if (!File.Exists(path))
            {
                WarnOnce(fileName, LogPrefix + " '" + fileName + "' is missing (" + path + "); " + consequence + ".");
                yield break;
            }

            UnityWebRequest request = null;
            UnityWebRequestAsyncOperation operation = null;
            try
            {
                // GetFullPath made the path absolute, which the Uri constructor needs. AbsoluteUri
                // turns it into an escaped file URI for the request.
                request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS);
                operation = request.SendWebRequest();
            }
            catch (Exception exception)
            {
                // The request may exist even if sending it threw.
                request?.Dispose();
                WarnOnce(fileName, LogPrefix + " '" + fileName + "' request failed to start; " + consequence + ": " + exception.Message);
                yield break;
            }

            // The wait sits outside the try blocks because C# forbids yield return inside a try
            // that has a catch clause. The request already exists, so the dispose at the end
            // covers the paths that follow.
            yield return operation;

            try
            {
                if (request.result != UnityWebRequest.Result.Success)
                {
                    WarnOnce(fileName, LogPrefix + " '" + fileName + "' failed to load; " + consequence + ": " + request.error);
                    yield break;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                if (clip == null)
                {
                    WarnOnce(fileName, LogPrefix + " '" + fileName + "' decoded as null; " + consequence + ".");
                    yield break;
                }
                clip.name = "ZENRIRIX_" + Path.GetFileNameWithoutExtension(fileName);
                // HideAndDontSave includes DontUnloadUnusedAsset, so the clip stays loaded across
                // scene changes and unused-asset sweeps.
                clip.hideFlags = HideFlags.HideAndDontSave;
                // Only a decoded clip is stored, so on any failure the property stays null.
                assign(clip);
            }
            catch (Exception exception)
            {
                WarnOnce(fileName, LogPrefix + " '" + fileName + "' processing failed; " + consequence + ": " + exception.Message);
            }
            finally
            {
                request?.Dispose();
            }
        }

        // Builds the flight loop and both exhaust emitters under the rocket's own transform, scaled with it. Returns
        // null when there is no rocket.
        internal static FlightFx AttachFlightFx(Transform rocketRoot, float visualScale)
        {
            if (rocketRoot == null)
            {
                return null;
            }
            // One clamped factor sizes the whole engine.
            float scale = RocketRules.ClampVisualScale(visualScale);

            GameObject fx = new GameObject(FxObjectName);
            // Built inactive, so neither the audio source nor the emitters can start before they
            // are configured. The emitter clones are activated in BuildExhaust but only show once
            // this parent is activated.
            fx.SetActive(false);
            // With worldPositionStays false, fx sits at the rocket's origin with its orientation,
            // so the tail offset is in the airframe's local space.
            fx.transform.SetParent(rocketRoot, false);

            ParticleSystem flame = null;
            ParticleSystem smoke = null;
            GameObject explosionPrefab = StartOfRound.Instance != null ? StartOfRound.Instance.explosionPrefab : null;
            if (explosionPrefab == null)
            {
                WarnOnce("exhaustprefab", LogPrefix + " StartOfRound has no explosion prefab; the rocket flies without its exhaust.");
            }
            else
            {
                // The tail offset scales too: at scale 2 the exhaust sits 1.724 m behind the
                // origin.
                Vector3 tail = new Vector3(0f, 0f, -RocketTailMeters * scale);
                flame = BuildExhaust(explosionPrefab, FlamePath, ExhaustFlameName, fx.transform, tail, scale, false);
                smoke = BuildExhaust(explosionPrefab, SmokePath, ExhaustSmokeName, fx.transform, tail, scale, true);
            }

            AudioSource loop = fx.AddComponent<AudioSource>();
            // Null when the load has not finished yet. StartLoop assigns the clip once it exists.
            loop.clip = FlightLoopClip;
            loop.loop = true;
            loop.playOnAwake = false;
            // Emitted from the airframe, so the rocket carries its sound downrange: 3D blend, linear falloff,
            // Doppler off.
            loop.spatialBlend = 1f;
            loop.rolloffMode = AudioRolloffMode.Linear;
            loop.minDistance = LoopMinDistance;
            loop.maxDistance = LoopMaxDistance;
            loop.dopplerLevel = 0f;
            loop.volume = LoopVolume;
            WeaponSoundRegistry.ApplyFoleyBusGroup(loop);

            fx.SetActive(true);
            return new FlightFx(flame, smoke, loop);
        }

        // Copies one vanilla explosion emitter under the host, strips its children, physics, networking, audio and
        // lights, and points it down the airframe's tail.
        private static ParticleSystem BuildExhaust(GameObject prefab, string path, string name, Transform host, Vector3 tail, float scale, bool smoke)
        {
            Transform source = prefab.transform.Find(path);
            if (source == null || source.GetComponent<ParticleSystem>() == null)
            {
                WarnOnce("exhaust:" + path, LogPrefix + " The vanilla explosion has no " + path + " particle system; the rocket flies without it.");
                return null;
            }

            GameObject clone = null;
            try
            {
                // Staged inactive under the rocket's own transform, so nothing on the clone runs before it is configured.
                clone = VanillaCloneStaging.CloneInactive(source.gameObject, host, name);
                if (clone == null)
                {
                    return null;
                }
                Transform cloneTransform = clone.transform;
                // Walked from the last child down, and with DestroyImmediate rather than the
                // deferred Destroy. Indices stay valid as children vanish, and none is still
                // present when the clone activates.
                for (int index = cloneTransform.childCount - 1; index >= 0; index--)
                {
                    // The emitter's children are not part of the exhaust.
                    UnityEngine.Object.DestroyImmediate(cloneTransform.GetChild(index).gameObject);
                }
                RocketProjectile.StripPhysicsAndNetwork(clone);
                foreach (AudioSource source2 in clone.GetComponents<AudioSource>())
                {
                    source2.playOnAwake = false;
                    source2.enabled = false;
                }
                foreach (Light light in clone.GetComponents<Light>())
                {
                    light.enabled = false;
                }

                cloneTransform.localPosition = tail;
                // A half turn about Y aims the cone's +Z down the airframe's -Z, so the exhaust
                // blows out of the tail.
                cloneTransform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                // Resets whatever scale the vanilla emitter carried, so its size comes only from
                // the start size and radius set below.
                cloneTransform.localScale = Vector3.one;
                ParticleSystem system = clone.GetComponent<ParticleSystem>();
                if (smoke)
                {
                    ConfigureSmoke(system, scale);
                }
                else
                {
                    ConfigureFlame(system, scale);
                }
                clone.SetActive(true);
                return system;
            }
            catch (Exception exception)
            {
                WarnOnce("exhaustfail:" + path, LogPrefix + " The rocket's " + path + " exhaust could not be built; it flies without it: " + exception.Message);
                if (clone != null)
                {
                    UnityEngine.Object.DestroyImmediate(clone);
                }
                return null;
            }
        }

        private static void ConfigureFlame(ParticleSystem system, float scale)
        {
            ConfigureExhaust(system, ParticleSystemSimulationSpace.Local, scale, FlameLifetimeMinSeconds, FlameLifetimeMaxSeconds,
                FlameSizeMinMeters, FlameSizeMaxMeters, FlameSpeedMaxMetersPerSecond, FlameMaxParticles);
            ParticleSystem.EmissionModule emission = system.emission;
            // The flame is spawned by time, so it burns even when still. At 60 per second, each
            // living at most 0.14 s, about 8 are alive at once, well under the 64 cap.
            emission.rateOverTime = FlameRatePerSecond;
            emission.rateOverDistance = 0f;
        }

        private static void ConfigureSmoke(ParticleSystem system, float scale)
        {
            ConfigureExhaust(system, ParticleSystemSimulationSpace.World, scale, SmokeLifetimeMinSeconds, SmokeLifetimeMaxSeconds,
                SmokeSizeMinMeters, SmokeSizeMaxMeters, SmokeSpeedMaxMetersPerSecond, SmokeMaxParticles);
            // The trail keeps simulating even while it is not rendered.
            ParticleSystem.MainModule main = system.main;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = 0f;
            // Smoke is spawned per distance travelled, so a rocket that is not moving leaves none.
            // At 3 per meter and up to 1.6 s each, the 300-particle cap is reached at about 300 /
            // (3 × 1.6) = 62.5 m/s. Beyond that, new puffs are dropped until old ones expire.
            emission.rateOverDistance = SmokePerMeter;
        }

        // Shared by both emitters: looping, no bursts, the airframe's tail cone, and no lights, collision,
        // sub-emitters, trails or velocity modules.
        private static void ConfigureExhaust(ParticleSystem system, ParticleSystemSimulationSpace space, float scale,
            float lifetimeMin, float lifetimeMax, float sizeMin, float sizeMax, float speedMax, int maxParticles)
        {
            ParticleSystem.MainModule main = system.main;
            main.simulationSpace = space;
            main.loop = true;
            main.playOnAwake = false;
            // No prewarm, so an ignited engine starts with an empty plume instead of a full-length
            // one.
            main.prewarm = false;
            main.startDelay = 0f;
            // With no stop action, stopping never disables or destroys the emitter, so Restart and
            // Resume can play it again.
            main.stopAction = ParticleSystemStopAction.None;
            main.gravityModifier = 0f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetimeMin, lifetimeMax);
            // A single start size serves all axes, so each particle is sized uniformly.
            main.startSize3D = false;
            // The plume's size rides the airframe scale as the engine's one visual size factor.
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin * scale, sizeMax * scale);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, speedMax);
            main.maxParticles = maxParticles;

            ParticleSystem.EmissionModule burst = system.emission;
            burst.enabled = true;
            // Clears any bursts carried over from the vanilla explosion, so only the rates set by
            // the caller emit.
            burst.SetBursts(Array.Empty<ParticleSystem.Burst>());

            // A Cone emits out of its own +Z at `angle`.
            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = ExhaustConeDegrees;
            // The base radius follows the same factor: 0.035 m at scale 1, 0.07 m at scale 2.
            shape.radius = ExhaustRadiusMeters * scale;
            // A thickness of 1 emits from the whole base disc, not just its rim.
            shape.radiusThickness = 1f;
            shape.arc = 360f;
            shape.position = Vector3.zero;
            // With the shape unrotated, the clone's transform alone sets where the cone points.
            shape.rotation = Vector3.zero;
            shape.scale = Vector3.one;
            shape.randomPositionAmount = 0f;
            shape.randomDirectionAmount = 0f;
            shape.sphericalDirectionAmount = 0f;

            ParticleSystem.LightsModule lights = system.lights;
            lights.enabled = false;
            ParticleSystem.CollisionModule collision = system.collision;
            collision.enabled = false;
            ParticleSystem.SubEmittersModule subEmitters = system.subEmitters;
            subEmitters.enabled = false;
            ParticleSystem.TrailModule trails = system.trails;
            trails.enabled = false;
            ParticleSystem.ExternalForcesModule external = system.externalForces;
            external.enabled = false;
            ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
            velocity.enabled = false;
            ParticleSystem.ForceOverLifetimeModule force = system.forceOverLifetime;
            force.enabled = false;
            ParticleSystem.LimitVelocityOverLifetimeModule limit = system.limitVelocityOverLifetime;
            limit.enabled = false;
            ParticleSystem.InheritVelocityModule inherit = system.inheritVelocity;
            inherit.enabled = false;
        }

        // The blast: one 3D one-shot at the detonation point, on its own pooled source so a salvo's blasts overlap
        // instead of cutting each other off.
        internal static void PlayBlast(Vector3 position, RocketTuning tuning)
        {
            AudioClip clip = BlastClip;
            if (clip == null || tuning == null)
            {
                return;
            }
            int slot = PickBlastSlot();
            AudioSource source = BlastSources[slot];
            if (source == null)
            {
                // A null slot also catches a holder Unity has already destroyed, such as with its
                // scene, so the source is rebuilt.
                GameObject holder = new GameObject(BlastAudioObjectPrefix + slot.ToString());
                source = holder.AddComponent<AudioSource>();
                BlastSources[slot] = source;
            }
            // Every setting is reapplied on each play because the slot may be taken from a blast
            // that is still sounding, which this cuts off.
            source.Stop();
            source.clip = clip;
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.spread = 0f;
            source.priority = BlastPriority;
            source.volume = 1f;
            source.rolloffMode = AudioRolloffMode.Custom;
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, BlastRolloff());
            source.minDistance = 1f;
            source.maxDistance = RocketRules.ClampBlastAudibleRange(tuning.BlastAudibleRangeMeters);
            WeaponSoundRegistry.ApplyFoleyBusGroup(source);
            // Pitch varies by up to 6% either way, so back-to-back blasts do not sound identical.
            source.pitch = UnityEngine.Random.Range(BlastPitchMin, BlastPitchMax);
            source.transform.position = position;
            source.Play();
            // The start time decides which slot is taken when all four are busy.
            BlastStartedAt[slot] = Time.time;
        }

        // Cancels every blast still sounding.
        internal static void StopAllBlasts()
        {
            for (int slot = 0; slot < BlastSources.Length; slot++)
            {
                if (BlastSources[slot] != null)
                {
                    BlastSources[slot].Stop();
                }
            }
        }

        // A free source if any exists, otherwise the one that started earliest.
        private static int PickBlastSlot()
        {
            // With start times of 1.0, 1.2, 0.9 and 1.5 s in a full pool, slot 2 is picked.
            int oldest = 0;
            for (int slot = 0; slot < BlastSources.Length; slot++)
            {
                AudioSource source = BlastSources[slot];
                if (source == null || !source.isPlaying)
                {
                    return slot;
                }
                if (BlastStartedAt[slot] < BlastStartedAt[oldest])
                {
                    oldest = slot;
                }
            }
            return oldest;
        }

        private static readonly AudioSource[] BlastSources = new AudioSource[BlastPoolSize];
        private static readonly float[] BlastStartedAt = new float[BlastPoolSize];

        private static AnimationCurve _blastRolloff;

        // The rolloff table as a curve whose key tangents follow the slopes to the adjacent samples, so the gain
        // between samples is interpolated rather than held flat; built once and reused.
        private static AnimationCurve BlastRolloff()
        {
            if (_blastRolloff != null)
            {
                return _blastRolloff;
            }
            float[] times = RocketRules.BlastRolloffTimes;
            float[] gains = RocketRules.BlastRolloffGains;
            // If the tables differ in length, only the shorter length is used.
            int count = Math.Min(times.Length, gains.Length);
            Keyframe[] keys = new Keyframe[count];
            for (int index = 0; index < count; index++)
            {
                // Each key's tangents are the slopes to its neighbours, and the end keys get a
                // flat tangent on their open side. Times 0 and 0.5 with gains 1 and 0.4 give a
                // slope of -1.2 between them.
                float shapeIn = index > 0 ? (gains[index] - gains[index - 1]) / (times[index] - times[index - 1]) : 0f;
                float shapeOut = index < count - 1 ? (gains[index + 1] - gains[index]) / (times[index + 1] - times[index]) : 0f;
                keys[index] = new Keyframe(times[index], gains[index], shapeIn, shapeOut);
            }
            // Cached in a static, so every pooled source is given the same curve.
            _blastRolloff = new AnimationCurve(keys);
            return _blastRolloff;
        }

        // The vanilla explosion effect burst at the detonation point. Its own audio can be silenced when the custom
        // blast sound covers it.
        internal static void SpawnExplosionEffect(Vector3 position, float effectScale, bool silenceVanilla)
        {
            GameObject explosionPrefab = StartOfRound.Instance != null ? StartOfRound.Instance.explosionPrefab : null;
            if (explosionPrefab == null)
            {
                WarnOnce("effectprefab", LogPrefix + " StartOfRound has no explosion prefab; the blast shows no effect.");
                return;
            }

            GameObject effect = null;
            GameObject detachedHolder = null;
            try
            {
                GameObject mapProps = RoundManager.Instance != null ? RoundManager.Instance.mapPropsContainer : null;
                Transform cloneParent;
                if (mapProps != null)
                {
                    cloneParent = mapProps.transform;
                }
                else
                {
                    // Without a map props container the clone goes under a detached holder that is destroyed later.
                    detachedHolder = new GameObject(DetachedEffectHolderName);
                    cloneParent = detachedHolder.transform;
                }
                // Staged inactive so nothing on the clone runs before it is placed and scaled.
                effect = VanillaCloneStaging.CloneInactive(explosionPrefab, cloneParent, EffectName);
                if (effect == null)
                {
                    if (detachedHolder != null)
                    {
                        UnityEngine.Object.Destroy(detachedHolder);
                    }
                    return;
                }
                Transform effectTransform = effect.transform;
                effectTransform.SetPositionAndRotation(position, Quaternion.Euler(-90f, 0f, 0f));
                float clampedEffectScale = RocketRules.ClampEffectScale(effectScale);
                // Multiplies the prefab's own scale, so a prefab at scale 1 with a clamped factor
                // of 2 ends at scale 2.
                effectTransform.localScale = effectTransform.localScale * clampedEffectScale;

                // Scale each emitter with the effect: one not in Hierarchy mode also grows its own transform, and a
                // world-space one also grows its start speed.
                ParticleSystem[] systems = effect.GetComponentsInChildren<ParticleSystem>(true);
                for (int index = 0; index < systems.Length; index++)
                {
                    ParticleSystem.MainModule main = systems[index].main;
                    // The root's transform was already scaled above and is skipped so it is not
                    // scaled twice. An emitter in Hierarchy mode picks up the parent's scale on
                    // its own.
                    if (main.scalingMode != ParticleSystemScalingMode.Hierarchy && systems[index].transform != effectTransform)
                    {
                        systems[index].transform.localScale = systems[index].transform.localScale * clampedEffectScale;
                    }
                    if (main.simulationSpace == ParticleSystemSimulationSpace.World)
                    {
                        // World-space speeds do not follow transform scale, so the multiplier
                        // keeps the burst's spread in step with its size. A clamped factor of 2
                        // doubles each such emitter's start speed.
                        main.startSpeedMultiplier *= clampedEffectScale;
                    }
                }

                if (silenceVanilla)
                {
                    AudioSource[] sources = effect.GetComponentsInChildren<AudioSource>(true);
                    for (int index = 0; index < sources.Length; index++)
                    {
                        sources[index].playOnAwake = false;
                        sources[index].enabled = false;
                    }
                }

                if (detachedHolder != null)
                {
                    // Only the holder made here is timed out, after 10 s. A clone under the map
                    // props container is left to that container.
                    UnityEngine.Object.Destroy(detachedHolder, DetachedEffectLifetimeSeconds);
                }
                // Activated last, so anything that plays on enable starts at the final position
                // and scale, with the vanilla audio already silenced.
                effect.SetActive(true);
            }
            catch (Exception exception)
            {
                WarnOnce("effect", LogPrefix + " Explosion effect could not be placed: " + exception.Message);
                if (effect != null)
                {
                    UnityEngine.Object.Destroy(effect);
                }
                if (detachedHolder != null)
                {
                    UnityEngine.Object.Destroy(detachedHolder);
                }
            }
        }
    }
}
