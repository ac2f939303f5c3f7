/*
 * Spawns and runs pools of lingering fire, each built from a clone of the vanilla explosion
 * prefab's LingeringFire subtree. The static side finds that subtree lazily and parents each pool
 * under the round's map props container. Before every flamethrower spawn it prunes and caps a
 * tracked list; Molotov pools are not tracked. Each pool component scales and activates its cloned
 * visual, burns enemies on the server every sweep until it times out, then fades its particles and
 * lights and leaves the tracked list through Forget. Molotov pools also turn the authored particle
 * bursts into steady emission and play a looping sound and a die-out sound.
 */
using System.Collections.Generic;
using BetterArmory;
using BetterArmory.Effects;
using Unity.Netcode;
using UnityEngine;

namespace MelvoDex.Weapons
{
/// <summary>
/// Lingering ground fire left where the fuel cloud dwelled. The pool is cloned from the vanilla
/// explosion prefab's <c>LingeringFire</c> subtree, so it keeps that exact look.
/// </summary>
internal static class FlamethrowerGroundFire
{
    internal const float DefaultRadius = 1.6f;
    internal const float DefaultDurationSeconds = 5f;
    internal const float DefaultDwellSeconds = 1f;
    internal const int DefaultMaxPatches = 6;

    /// <summary>
    /// Minimum gap, in unscaled seconds, between two searches for the template, so a failed lookup
    /// does not rescan the prefab on every call.
    /// </summary>
    private const float SearchRetrySeconds = 2f;

    /// <summary>
    /// The LingeringFire subtree found on the explosion prefab; pools only clone it, and it stays
    /// null until a search succeeds.
    /// </summary>
    private static GameObject _template;
    /// <summary>
    /// Tracked flamethrower pools in spawn order, oldest at index 0; EnforceCap relies on that
    /// order.
    /// </summary>
    private static readonly List<FlamethrowerGroundFirePatch> Patches = new List<FlamethrowerGroundFirePatch>();
    private static float _nextSearchTime;
    /// <summary>
    /// Set after the first warning so repeated failed searches log only once.
    /// </summary>
    private static bool _missingLogged;

    /// <summary>
    /// Spawns a patch where the cloud dwelled, replacing the oldest pool at the cap.
    /// Returns null when ground fire is off or the vanilla subtree is not loaded yet.
    /// </summary>
    internal static FlamethrowerGroundFirePatch Spawn(
        Vector3 position, float radius, float duration, GameNetcodeStuff.PlayerControllerB sourcePlayer)
    {
        // A null setting counts as enabled; only an explicit false turns ground fire off.
        if (Plugin.GroundFireEnabled != null && !Plugin.GroundFireEnabled.Value)
        {
            return null;
        }

        // Tracked pools are only spawned once the round exposes its map props container.
        Transform container = ResolveContainer();
        if (container == null)
        {
            return null;
        }

        ResolveAssets();
        if (_template == null)
        {
            return null;
        }

        // Pruning first keeps destroyed entries from counting toward the cap; EnforceCap then
        // leaves room for one more, so the list stays at or below DefaultMaxPatches after the add.
        Prune();
        EnforceCap();

        FlamethrowerGroundFirePatch patch = Build(container, position, "ZENRIRIX_FlamethrowerGroundFire");
        // The patch is added before Initialize, so it is tracked even if cloning the visual fails
        // and Initialize returns early.
        Patches.Add(patch);
        patch.Initialize(_template, GroundFireVisual.FlamethrowerVanilla, radius, duration, sourcePlayer);
        return patch;
    }

    /// <summary>A standalone Molotov pool that is neither tracked nor capped.</summary>
    internal static FlamethrowerGroundFirePatch SpawnStandalone(
        Vector3 position, float radius, float duration, GameNetcodeStuff.PlayerControllerB sourcePlayer)
    {
        ResolveAssets();
        if (_template == null)
        {
            return null;
        }

        // Unlike Spawn, a missing container does not stop a Molotov pool; Build then leaves the
        // root unparented.
        FlamethrowerGroundFirePatch patch = Build(ResolveContainer(), position, "ZENRIRIX_MolotovFirePool");
        patch.Initialize(_template, GroundFireVisual.MolotovSustainedVanilla, radius, duration, sourcePlayer);
        return patch;
    }

    /// <summary>Whether a tracked pool already covers the point.</summary>
    internal static bool HasPatchNear(Vector3 position, float radius)
    {
        Prune();
        for (int i = 0; i < Patches.Count; i++)
        {
            FlamethrowerGroundFirePatch patch = Patches[i];
            if (patch == null)
            {
                continue;
            }

            // The larger of the two radii is the test distance: with radius 1.6 against a pool of
            // radius 2.5, a point 2 units away counts as covered.
            float reach = Mathf.Max(radius, patch.Radius);
            if ((patch.Position - position).sqrMagnitude <= reach * reach)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Called by a pool when it starts fading or is destroyed; removing a Molotov pool or one
    /// already removed leaves the list unchanged.
    /// </summary>
    internal static void Forget(FlamethrowerGroundFirePatch patch)
    {
        if (patch == null)
        {
            return;
        }

        Patches.Remove(patch);
    }

    /// <summary>
    /// Creates an empty root with the pool component and no visual yet; the caller must call
    /// Initialize on the returned component.
    /// </summary>
    private static FlamethrowerGroundFirePatch Build(Transform container, Vector3 position, string name)
    {
        GameObject go = new GameObject(name);
        if (container != null)
        {
            go.transform.SetParent(container, false);
        }

        // The world position is set after parenting, so the root lands on the requested point
        // whatever the container's transform.
        go.transform.position = position;
        go.transform.rotation = Quaternion.identity;
        return go.AddComponent<FlamethrowerGroundFirePatch>();
    }

    /// <summary>
    /// Extinguishes pools from the front until there is room for one more; with the cap of 6 and
    /// six tracked pools, the oldest starts fading and the count drops to 5.
    /// </summary>
    private static void EnforceCap()
    {
        while (Patches.Count >= DefaultMaxPatches)
        {
            FlamethrowerGroundFirePatch oldest = Patches[0];
            if (oldest == null)
            {
                Patches.RemoveAt(0);
                continue;
            }

            oldest.Extinguish();
            // Extinguish usually removes the pool through BeginFade and Forget; this removes it
            // directly only if it is still at the front, so each pass shrinks the list.
            if (Patches.Count > 0 && Patches[0] == oldest)
            {
                Patches.RemoveAt(0);
            }
        }
    }

    private static void Prune()
    {
        // Walks backward so RemoveAt does not skip entries; Unity's null check also drops pools
        // whose objects were destroyed.
        for (int i = Patches.Count - 1; i >= 0; i--)
        {
            if (Patches[i] == null)
            {
                Patches.RemoveAt(i);
            }
        }
    }

    private static Transform ResolveContainer()
    {
        GameObject props = RoundManager.Instance != null ? RoundManager.Instance.mapPropsContainer : null;
        return props != null ? props.transform : null;
    }

    /// <summary>
    /// The vanilla explosion prefab carries the pool as its <c>LingeringFire</c> child; the search
    /// retries every few seconds until it is found.
    /// </summary>
    private static void ResolveAssets()
    {
        if (_template != null)
        {
            return;
        }

        // Searches are spaced by unscaled time, so time scale changes do not affect the retry
        // interval.
        if (Time.unscaledTime < _nextSearchTime)
        {
            return;
        }

        // The next search time is set before looking, so both failure paths below wait the full
        // interval.
        _nextSearchTime = Time.unscaledTime + SearchRetrySeconds;

        GameObject explosion = StartOfRound.Instance != null ? StartOfRound.Instance.explosionPrefab : null;
        if (explosion == null)
        {
            WarnMissingOnce("StartOfRound has no explosionPrefab yet");
            return;
        }

        Transform lingering = FindDescendant(explosion.transform, "LingeringFire");
        if (lingering == null)
        {
            WarnMissingOnce("the vanilla explosion prefab carries no LingeringFire child");
            return;
        }

        // Once set, later calls return at the first check and no further search runs.
        _template = lingering.gameObject;
        Plugin.Log?.LogInfo($"[GroundFire] resolved the vanilla LingeringFire subtree " +
            $"(particles={_template.GetComponentsInChildren<ParticleSystem>(true).Length}, " +
            $"lights={_template.GetComponentsInChildren<Light>(true).Length}).");
    }

    /// <summary>
    /// Returns the first descendant, inactive ones included, whose name contains the text in any
    /// letter case; the root itself never matches.
    /// </summary>
    private static Transform FindDescendant(Transform root, string name)
    {
        Transform[] all = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            Transform t = all[i];
            if (t != null && t != root && t.name.IndexOf(name, System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return t;
            }
        }

        return null;
    }

    private static void WarnMissingOnce(string reason)
    {
        if (_missingLogged)
        {
            return;
        }

        _missingLogged = true;
        Plugin.Log?.LogWarning($"[GroundFire] {reason}; lingering fire stays off and the search retries.");
    }
}

/// <summary>
/// One vanilla-styled ground fire pool. On the server it burns enemies standing in it until it
/// times out or is extinguished at the cap.
/// </summary>
internal sealed class FlamethrowerGroundFirePatch : MonoBehaviour
{
    /// <summary>
    /// Radius the vanilla visual is treated as covering at scale 1; flamethrower pools scale by
    /// their radius over this value.
    /// </summary>
    private const float AuthoredRadius = 2.5f;
    /// <summary>
    /// Seconds between server burn sweeps, four per second; also added to the die-out clip's end
    /// time.
    /// </summary>
    private const float SweepInterval = 0.25f;
    private const float FlamethrowerFadeSeconds = 1f;
    /// <summary>
    /// Largest height difference between an enemy and the pool origin that still lets the enemy
    /// burn.
    /// </summary>
    private const float VerticalReach = 2.5f;
    /// <summary>
    /// Bounds of the flamethrower visual's scale.
    /// </summary>
    private const float MinScale = 0.15f;
    private const float MaxScale = 2f;

    private GameObject _visual;
    /// <summary>
    /// Lights with their range and intensity at full strength, which the fade multiplies down.
    /// </summary>
    private RigLight[] _lights;
    private float _radius;
    private float _endTime;
    private float _nextBurnTime;
    private bool _extinguishing;
    private float _fadeEndTime;
    /// <summary>
    /// Index into allPlayerScripts for damage credit, or -1 when no player lit the pool.
    /// </summary>
    private int _sourcePlayerId = -1;

    private bool _molotov;
    private ParticleSystem[] _particles;
    /// <summary>
    /// Steady emission rate of each Molotov particle system, in the same order as _particles, used
    /// as the fade's full values.
    /// </summary>
    private float[] _emissionRates;
    private AudioSource _poolAudio;
    private bool _poolLoopStarted;
    private bool _poolAudioSuppressed;
    /// <summary>
    /// Unscaled time the die-out clip finishes; 0 when no clip is pending, which lets a faded
    /// Molotov pool be destroyed at once.
    /// </summary>
    private float _poolAudioEndTime;

    private float FadeSeconds => _molotov ? MolotovRules.PoolFadeSeconds : FlamethrowerFadeSeconds;

    internal Vector3 Position => transform.position;

    internal float Radius => _radius;

    internal void Initialize(
        GameObject template, GroundFireVisual visual, float radius, float duration,
        GameNetcodeStuff.PlayerControllerB sourcePlayer)
    {
        // Radius is floored at 0.2 and duration at 0.5 seconds, so zero or negative inputs still
        // give a small, brief pool.
        _radius = Mathf.Max(0.2f, radius);
        _endTime = Time.time + Mathf.Max(0.5f, duration);
        _nextBurnTime = Time.time + SweepInterval;
        // The player is stored by client id and looked up again at each sweep rather than kept as
        // a reference.
        _sourcePlayerId = sourcePlayer != null ? (int)sourcePlayer.playerClientId : -1;
        _molotov = visual == GroundFireVisual.MolotovSustainedVanilla;

        _visual = VanillaCloneStaging.CloneInactive(
            template, transform, "ZENRIRIX_LingeringFire");
        // Without a visual the pool has no particles or lights, yet Update still burns enemies on
        // the server and times it out.
        if (_visual == null)
        {
            return;
        }

        // Flamethrower visuals scale with radius, 1.6 / 2.5 giving 0.64 within the 0.15 to 2
        // bounds; Molotov visuals stay at 1 because their particle shape radius is set directly
        // instead.
        float scale = _molotov ? 1f : Mathf.Clamp(_radius / AuthoredRadius, MinScale, MaxScale);
        _visual.transform.localScale = Vector3.one * scale;

        _particles = _visual.GetComponentsInChildren<ParticleSystem>(true);
        if (_molotov)
        {
            _emissionRates = new float[_particles.Length];
        }

        for (int i = 0; i < _particles.Length; i++)
        {
            if (_particles[i] == null)
            {
                continue;
            }

            ParticleSystem.MainModule main = _particles[i].main;
            // Hierarchy scaling makes each particle system follow the scale set on the cloned
            // root.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            if (_molotov)
            {
                _emissionRates[i] = ApplySustainedProfile(_particles[i], _radius);
            }
        }

        // Runs before SetActive so the clone's own audio sources are disabled before activation
        // could start them.
        if (_molotov)
        {
            CreatePoolAudio();
        }

        // Lights are cached once the scale is known and before the visual is activated.
        CacheLights(scale);
        _visual.SetActive(true);
        if (_molotov)
        {
            TryStartPoolLoop();
        }
    }

    /// <summary>
    /// The pool emits continuously: the authored bursts are turned into an equivalent steady
    /// emission rate over a looping one-second cycle, spread over a flat disc of the pool's radius.
    /// </summary>
    private static float ApplySustainedProfile(ParticleSystem system, float radius)
    {
        // Clears anything already emitted so the sustained settings start from an empty system.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = system.main;
        main.loop = true;
        main.duration = MolotovRules.SustainedFire.LoopSeconds;
        // Prewarm makes the looping system appear already full when it is activated.
        main.prewarm = true;
        main.startDelay = 0f;
        main.stopAction = ParticleSystemStopAction.None;
        main.startLifetime = MolotovRules.SustainedFire.StartLifetimeSeconds;
        main.startSpeed = new ParticleSystem.MinMaxCurve(MolotovRules.SustainedFire.StartSpeed);
        main.gravityModifier = new ParticleSystem.MinMaxCurve(MolotovRules.SustainedFire.GravityModifier);

        ParticleSystem.EmissionModule emission = system.emission;
        // Sums each authored burst's constant count, scaled to the pool radius, into the number of
        // particles to emit per loop.
        int authored = 0;
        for (int i = 0; i < emission.burstCount; i++)
        {
            authored += MolotovRules.SustainedFire.ScaleBurstCount((int)emission.GetBurst(i).count.constant, radius);
        }

        // Bursts are removed so only the steady rate emits.
        emission.SetBursts(System.Array.Empty<ParticleSystem.Burst>());
        // The preset's cap is sized for its burst totals; raise it so rate x lifetime fits.
        main.maxParticles = Mathf.Max(main.maxParticles, authored * 2);

        // The per-loop total spread over the loop length gives the steady rate; for example, 60
        // particles over a 2-second loop would give 30 per second.
        float emissionRate = authored / MolotovRules.SustainedFire.LoopSeconds;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(emissionRate);

        ParticleSystem.ShapeModule shape = system.shape;
        shape.radius = radius;
        shape.randomPositionAmount = 0f;
        shape.rotation = new Vector3(MolotovRules.SustainedFire.ShapeRotationX, 0f, 0f);
        return emissionRate;
    }

    /// <summary>
    /// Used at the cap: audio is suppressed first, so the pool fades without a die-out sound.
    /// </summary>
    internal void Extinguish()
    {
        _poolAudioSuppressed = true;
        StopPoolAudio();
        BeginFade();
    }

    /// <summary>Removes the pool at once, without the die-out sound.</summary>
    internal void DestroySilently()
    {
        _poolAudioSuppressed = true;
        StopPoolAudio();
        // OnDestroy then releases the lights and removes the pool from the tracked list.
        Destroy(gameObject);
    }

    /// <summary>
    /// Starts the fade once; repeat calls return at the guard. Flamethrower particles stop emitting
    /// and burn out, while Molotov particles keep emitting at a rate AdvanceFade lowers each frame.
    /// </summary>
    private void BeginFade()
    {
        if (_extinguishing)
        {
            return;
        }

        _extinguishing = true;
        _fadeEndTime = Time.time + FadeSeconds;

        if (!_molotov && _particles != null)
        {
            for (int i = 0; i < _particles.Length; i++)
            {
                if (_particles[i] != null)
                {
                    _particles[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        // Lights leave the fire-light budget as soon as the fade begins, and the pool leaves the
        // tracked list, so it no longer counts toward the cap or HasPatchNear.
        ReleaseLights();
        FlamethrowerGroundFire.Forget(this);

        // Applies the fade values on the frame the fade begins instead of waiting for the next
        // Update.
        AdvanceFade();
        // A Molotov root carries the pool AudioSource, so only its visual is destroyed on the
        // timer and Update destroys the root after the die-out clip ends; a flamethrower root is
        // destroyed whole.
        if (_molotov)
        {
            if (_visual != null)
            {
                Destroy(_visual, FadeSeconds);
            }
        }
        else
        {
            Destroy(gameObject, FadeSeconds);
        }
    }

    private void CreatePoolAudio()
    {
        // Cloned sources are stopped and disabled so only the added pool source plays.
        AudioSource[] clones = _visual.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < clones.Length; i++)
        {
            clones[i].Stop();
            clones[i].playOnAwake = false;
            clones[i].enabled = false;
        }

        // The pool source sits on the root, not on the visual, so it outlives the visual during a
        // Molotov fade.
        _poolAudio = gameObject.AddComponent<AudioSource>();
        _poolAudio.playOnAwake = false;
        _poolAudio.loop = true;
        _poolAudio.spatialBlend = 1f;
        _poolAudio.minDistance = 1f;
        _poolAudio.maxDistance = 25f;
        _poolAudio.rolloffMode = AudioRolloffMode.Linear;
        WeaponSoundRegistry.ApplyFoleyBusGroup(_poolAudio);
    }

    private void TryStartPoolLoop()
    {
        // Returns when there is no source, the loop already plays, or audio was suppressed by
        // Extinguish, DestroySilently or OnDisable; a clip not loaded yet is retried on each
        // Update.
        if (_poolAudio == null || _poolLoopStarted || _poolAudioSuppressed)
        {
            return;
        }

        AudioClip clip = FireAudioAssets.Get("fire_pool_loop");
        if (clip == null)
        {
            return;
        }

        _poolAudio.clip = clip;
        _poolAudio.loop = true;
        _poolAudio.Play();
        _poolLoopStarted = true;
    }

    /// <summary>The once-per-pool die-out beat; torn-down pools stay silent.</summary>
    private void PlayPoolDieout()
    {
        // Stops the loop first; the die-out then plays on the same source, and its end time keeps
        // the root alive until the clip and one sweep interval have passed.
        StopPoolAudio();
        if (_poolAudio == null || _poolAudioSuppressed)
        {
            return;
        }

        AudioClip clip = FireAudioAssets.Get("fire_pool_dieout");
        if (clip == null)
        {
            return;
        }

        _poolAudio.clip = clip;
        _poolAudio.loop = false;
        _poolAudio.Play();
        _poolAudioEndTime = Time.unscaledTime + clip.length + SweepInterval;
    }

    private void StopPoolAudio()
    {
        // Clearing the end time and loop flag lets a stopped pool be destroyed without waiting for
        // audio.
        _poolAudioEndTime = 0f;
        _poolLoopStarted = false;
        if (_poolAudio == null)
        {
            return;
        }

        _poolAudio.Stop();
        _poolAudio.clip = null;
    }

    private void CacheLights(float scale)
    {
        // Uses the clone's own lights, or adds one orange point light 0.4 above the pool when it
        // has none.
        List<Light> authored = new List<Light>(_visual.GetComponentsInChildren<Light>(true));
        if (authored.Count == 0)
        {
            GameObject go = new GameObject("ZENRIRIX_GroundFire_Light");
            go.transform.SetParent(_visual.transform, false);
            go.transform.localPosition = Vector3.up * 0.4f;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.42f, 0.12f);
            // Range grows with radius, floored at 3: radius 1.6 gives 6.4, which the loop below
            // multiplies by scale, 6.4 x 0.64 giving about 4.1.
            light.range = Mathf.Max(3f, _radius * 4f);
            light.intensity = 4.5f;
            light.bounceIntensity = 0.28f;
            authored.Add(light);
        }

        _lights = new RigLight[authored.Count];
        for (int i = 0; i < authored.Count; i++)
        {
            Light light = authored[i];
            if (light == null)
            {
                continue;
            }

            light.shadows = LightShadows.None;
            // Each light's range follows the visual's scale, floored at 3, and that value becomes
            // the fade's full range.
            light.range = Mathf.Max(3f, light.range * scale);
            _lights[i].Light = light;
            _lights[i].BaseRange = light.range;
            _lights[i].BaseIntensity = light.intensity;
            // Each cached light is registered with the fire-light budget here and unregistered in
            // ReleaseLights.
            UpgradesBridge.RegisterFireLight(light);
        }
    }

    private void Update()
    {
        // The fire-light budget is ticked every frame, even while the pool fades.
        UpgradesBridge.TickFireLightBudget();

        if (_extinguishing)
        {
            AdvanceFade();
            // A Molotov root is destroyed only after both the fade time and any die-out clip have
            // passed; a flamethrower root is already on a timed Destroy.
            if (_molotov && Time.time >= _fadeEndTime && Time.unscaledTime >= _poolAudioEndTime)
            {
                Destroy(gameObject);
            }
            return;
        }

        // At timeout a Molotov pool starts its die-out sound before fading; Extinguish skips this,
        // so pools removed at the cap stay quiet.
        if (Time.time >= _endTime)
        {
            if (_molotov)
            {
                PlayPoolDieout();
            }

            BeginFade();
            return;
        }

        if (_molotov)
        {
            // Retried every frame so the loop starts as soon as the clip becomes available.
            TryStartPoolLoop();
        }

        // Only the server burns enemies; on clients the pool only shows the fire.
        if (IsServer() && Time.time >= _nextBurnTime)
        {
            _nextBurnTime = Time.time + SweepInterval;
            BurnEnemiesInside();
        }
    }

    /// <summary>
    /// Burns every live enemy inside the pool's horizontal radius and within its vertical reach.
    /// </summary>
    private void BurnEnemiesInside()
    {
        List<EnemyAI> enemies = RoundManager.Instance != null ? RoundManager.Instance.SpawnedEnemies : null;
        if (enemies == null)
        {
            return;
        }

        GameNetcodeStuff.PlayerControllerB source = ResolveSourcePlayer();
        Vector3 origin = transform.position;
        float discRadiusSqr = _radius * _radius;
        for (int i = 0; i < enemies.Count; i++)
        {
            EnemyAI enemy = enemies[i];
            if (enemy == null || enemy.isEnemyDead)
            {
                continue;
            }

            Vector3 target = enemy.transform.position;
            float dx = target.x - origin.x;
            float dz = target.z - origin.z;
            // The disc test ignores height: with radius 1.6, an enemy 1 unit off on both x and z
            // is at squared distance 2 against 2.56 and is inside.
            if (dx * dx + dz * dz > discRadiusSqr)
            {
                continue;
            }

            // Height is checked separately, so an enemy inside the disc but more than 2.5 above or
            // below the origin is skipped.
            if (Mathf.Abs(target.y - origin.y) > VerticalReach)
            {
                continue;
            }

            FlamethrowerStreamDriver.TouchEnemy(enemy, source, "ground fire");
        }
    }

    private GameNetcodeStuff.PlayerControllerB ResolveSourcePlayer()
    {
        // Returns null when no player was stored or the id is not a valid index into the current
        // player array.
        if (_sourcePlayerId < 0 ||
            StartOfRound.Instance == null ||
            StartOfRound.Instance.allPlayerScripts == null ||
            _sourcePlayerId >= StartOfRound.Instance.allPlayerScripts.Length)
        {
            return null;
        }

        return StartOfRound.Instance.allPlayerScripts[_sourcePlayerId];
    }

    private void AdvanceFade()
    {
        // Remaining fraction of the fade: 1 when it starts, 0.5 halfway through a 1-second
        // flamethrower fade, 0 at the end.
        float amount = Mathf.Clamp01((_fadeEndTime - Time.time) / FadeSeconds);
        if (_molotov && _particles != null)
        {
            // Molotov pools replace that linear fraction with the sustained-fire rule's fade of
            // elapsed seconds, and also shorten particle lifetimes as it runs.
            float elapsed = Time.time - (_fadeEndTime - FadeSeconds);
            amount = MolotovRules.SustainedFire.Fade(elapsed);
            for (int i = 0; i < _particles.Length; i++)
            {
                ParticleSystem system = _particles[i];
                if (system == null)
                {
                    continue;
                }

                ParticleSystem.MainModule main = system.main;
                main.startLifetime = MolotovRules.SustainedFire.TailLifetime(elapsed);
                ParticleSystem.EmissionModule emission = system.emission;
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(_emissionRates[i] * amount);
            }
        }

        if (_lights == null)
        {
            return;
        }

        for (int i = 0; i < _lights.Length; i++)
        {
            Light light = _lights[i].Light;
            if (light == null)
            {
                continue;
            }

            // Lights scale from their cached full values, so repeated calls do not compound.
            light.range = _lights[i].BaseRange * amount;
            light.intensity = _lights[i].BaseIntensity * amount;
            if (amount <= 0f)
            {
                light.enabled = false;
            }
        }
    }

    private void ReleaseLights()
    {
        if (_lights == null)
        {
            return;
        }

        for (int i = 0; i < _lights.Length; i++)
        {
            UpgradesBridge.UnregisterFireLight(_lights[i].Light);
        }
    }

    private void OnDisable()
    {
        // After a disable the loop never restarts, because TryStartPoolLoop refuses once audio is
        // suppressed.
        _poolAudioSuppressed = true;
        StopPoolAudio();
    }

    /// <summary>
    /// Covers destruction that skipped BeginFade, such as DestroySilently, so the lights leave the
    /// budget and the pool leaves the tracked list.
    /// </summary>
    private void OnDestroy()
    {
        StopPoolAudio();
        ReleaseLights();
        FlamethrowerGroundFire.Forget(this);
    }

    private static bool IsServer()
    {
        return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    }

    /// <summary>
    /// A light with its full-strength range and intensity; kept in an array so its fields are
    /// written in place.
    /// </summary>
    private struct RigLight
    {
        internal Light Light;
        internal float BaseRange;
        internal float BaseIntensity;
    }
}
}
