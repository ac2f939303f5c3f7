using System;
using System.Collections.Generic;
using BepInEx.Logging;
using BetterArmory;
using UnityEngine;

namespace MelvoDex.Weapons {
  /// <summary>
  /// Runtime-only look assets for the spray cloud and the blind veil. Everything
  /// here is a visual layer only.
  ///
  /// Look hierarchy, first match wins:
  ///   1. A clone of the vanilla steam valve particle system
  ///      (<c>SteamValveHazard.valveSteamParticle</c>), resolved at runtime.
  ///   2. A billboard particle material borrowed from already-loaded vanilla
  ///      particles (never our own generated assets), copied per look with its
  ///      own tint.
  ///   3. Plugin-owned generated materials: a procedural soft radial sprite
  ///      on an HDRP/Unlit additive surface, with a Particles/* and finally
  ///      Sprites/Default built-in chain kept for non-HDRP builds.
  ///
  /// Every emitting property of every cloned system is set to a concrete value
  /// so nothing of the source's own setup leaks into the look.
  /// </summary>
  internal static class ExtinguisherContentAssets {
    private const string CloudRootName = "Y4NGZ_ExtinguisherCloud";
    private const string VeilRootName = "Y4NGZ_ExtinguisherVeil";
    private const string VanillaCloneName = "Y4NGZ_ExtinguisherSteam";
    private const string FallbackName = "Y4NGZ_ExtinguisherSteamFallback";
    private const string OwnObjectPrefix = "Y4NGZ_";
    private const float SourceResolveIntervalSeconds = 2f;
    private const float FallbackScanRetrySeconds = 30f;
    private const float MuzzleRadiusMetres = 0.2f;
    private const float MinLifetimeSeconds = 0.7f;
    private const float MaxLifetimeSeconds = 0.95f;
    private const int SoftTextureSize = 64;

    /// <summary>
    /// Reads as null once the valve object is destroyed; ResolveSource then looks again.
    /// </summary>
    private static ParticleSystem _source;
    private static float _nextResolveAt;
    private static float _nextFallbackScanAt;
    private static bool _missingLogged;
    /// <summary>
    /// Each *Logged flag limits its message to once for the life of the process.
    /// </summary>
    private static bool _vanillaUsedLogged;
    private static bool _fallbackUsedLogged;
    private static bool _borrowedMaterialLogged;
    private static bool _generatedMaterialLogged;
    private static bool _noMaterialLogged;
    private static float _nextMaterialScanAt;
    private static Material _borrowedMaterial;
    private static Material _generatedMaterial;
    private static Texture2D _softTexture;
    private static bool _hdrpMaterialLogged;
    private static bool _instanceLogged;
    private static readonly Material[] _hdrpMaterials = new Material[2];
    /// <summary>
    /// Keyed by the vanilla material, holding one tinted copy per look.
    /// </summary>
    private static readonly Dictionary<Material, Material> CloudInstances =
      new Dictionary<Material, Material>();
    private static readonly Dictionary<Material, Material> VeilInstances =
      new Dictionary<Material, Material>();

    private enum LookKind {
      Cloud,
      Veil,
    }

    /// <summary>
    /// Matched as case-insensitive substrings anywhere in a name.
    /// </summary>
    private static readonly string[] SoftNameHints = {
      "steam", "smoke", "dust", "fog", "mist", "cloud",
    };
    /// <summary>
    /// Order matters: FindMainTexture returns the first set texture in this order.
    /// </summary>
    private static readonly string[] TextureProperties = { "_MainTex", "_BaseColorMap", "_UnlitColorMap", "_BaseMap" };

    /// <summary>
    /// Builds the spray-cloud look on its own object, ready for the host to
    /// attach. The cone follows the range and end radius resolved from the
    /// given values.
    /// </summary>
    internal static GameObject CreateCloudObject(Transform parent, float rangeMetres, float endRadiusMetres, float density) {
      float range = FlamethrowerStreamEnvelope.Bounded(rangeMetres, ExtinguisherRules.DefaultRangeMetres, 0.5f, 60f);
      float endRadius = FlamethrowerStreamEnvelope.Bounded(endRadiusMetres, ExtinguisherRules.EndRadius, MuzzleRadiusMetres, 20f);
      float visualEndRadius = ExtinguisherRules.CloudVisualEndRadius(endRadius);
      GameObject root = CreateInactiveRoot(CloudRootName, parent);
      if (TryBuildVanillaClone(
            root.transform,
            "spray cloud",
            clone => ReshapeClone(clone, range, visualEndRadius, density))) {
        return root;
      }

      BuildFallback(root.transform, range, visualEndRadius, density);
      return root;
    }

    /// <summary>
    /// Builds the blind-veil look on its own object. Returns null when building
    /// it fails.
    /// </summary>
    internal static GameObject CreateVeilObject(Transform parent, float density) {
      GameObject root = null;
      try {
        root = CreateInactiveRoot(VeilRootName, parent);
        if (TryBuildVanillaClone(
              root.transform,
              "veil",
              clone => ReshapeVeilClone(clone, density)))
          return root;

        BuildVeilFallback(root.transform, density);
        return root;
      } catch (Exception e) {
        // The partly built root is removed so no hidden empty object stays under the parent.
        if (root != null)
          UnityEngine.Object.Destroy(root);

        Plugin.Log?.LogWarning("[Extinguisher] building the blind veil failed: " + e.Message);
        return null;
      }
    }

    private static GameObject CreateInactiveRoot(string name, Transform parent) {
      var root = new GameObject(name);
      // Off until the host activates it.
      root.SetActive(false);
      root.transform.SetParent(parent, false);
      root.transform.localPosition = Vector3.zero;
      root.transform.localRotation = Quaternion.identity;
      root.transform.localScale = Vector3.one;
      return root;
    }

    // The emitter spawns points on a disc of MuzzleRadiusMetres and sprays
    // along local Z, so atan(endRadius - muzzle, range) is the half angle
    // whose far edge passes through the target end radius.
    private static float ConeHalfAngleDegrees(float range, float endRadius) {
      // For example, range 8 and end radius 0.9 give atan2(0.7, 8), about 5.0 degrees. An end
      // radius at or under the muzzle radius gives 0, a straight tube of spray.
      return Mathf.Atan2(Mathf.Max(0f, endRadius - MuzzleRadiusMetres), range) * Mathf.Rad2Deg;
    }

    // Spray travels about 0.825 s end to end; the motion modules are disabled,
    // so each particle keeps its start speed.
    private static float AverageSpeed(float range) {
      // The divisor is the midpoint of MinLifetimeSeconds and MaxLifetimeSeconds: (0.7 + 0.95) / 2
      // = 0.825. A particle at average speed and average lifetime therefore stops at the range, so
      // change this with those constants. For an 8 m range this gives about 9.7 m/s, and start
      // speeds run from about 8.7 to 10.7 m/s.
      return range / 0.825f;
    }

    /// <summary>
    /// Vanilla steam valve particle system, resolved lazily and cached. The
    /// round's steam valves are tried first; otherwise a throttled scan of all
    /// loaded valves prefers one outside any scene, then a scene one.
    /// </summary>
    private static ParticleSystem ResolveSource() {
      if (_source != null)
        return _source;

      // The check above uses Unity's null test, so a destroyed valve particle reads as null while
      // the field still holds it. This drops the stale reference before a new lookup.
      _source = null;
      // At most one lookup every 2 s while the source is missing.
      if (Time.unscaledTime < _nextResolveAt)
        return null;

      _nextResolveAt = Time.unscaledTime + SourceResolveIntervalSeconds;
      var roundManager = RoundManager.Instance;
      var valves = roundManager != null ? roundManager.steamValves : null;
      if (valves != null) {
        for (int i = 0; i < valves.Length; i++) {
          if (valves[i] != null && valves[i].valveSteamParticle != null) {
            _source = valves[i].valveSteamParticle;
            return _source;
          }
        }
      }

      // The round's valves above are retried every 2 s, but this scan of every loaded object runs
      // at most once per 30 s.
      if (Time.unscaledTime < _nextFallbackScanAt)
        return null;

      _nextFallbackScanAt = Time.unscaledTime + FallbackScanRetrySeconds;
      ParticleSystem sceneFallback = null;
      // Scene-object query, only while the source is unresolved and at most
      // once per retry interval; never a per-frame query.
      foreach (var valve in Resources.FindObjectsOfTypeAll<SteamValveHazard>()) {
        if (valve == null || valve.valveSteamParticle == null)
          continue;

        // An object with no valid scene is a loaded asset such as a prefab, which a scene unload
        // leaves in place, so the cached source can outlive the round. A scene valve is only the
        // second choice.
        if (!valve.gameObject.scene.IsValid()) {
          _source = valve.valveSteamParticle;
          break;
        }

        if (sceneFallback == null)
          sceneFallback = valve.valveSteamParticle;
      }

      if (_source == null)
        _source = sceneFallback;

      return _source;
    }

    private static bool TryBuildVanillaClone(
      Transform root,
      string what,
      Action<GameObject> reshape) {
      var source = ResolveSource();
      if (source == null) {
        if (!_missingLogged) {
          _missingLogged = true;
          Plugin.Log?.LogWarning(
            "[Extinguisher] vanilla SteamValveHazard.valveSteamParticle is not loaded; using the "
            + "procedural cloud and retrying on the next spray.");
        }

        return false;
      }

      GameObject clone = null;
      try {
        // The clone is parented under the still inactive root, so its systems and audio do not
        // wake before reshape turns off playOnAwake and the audio.
        clone = UnityEngine.Object.Instantiate(source.gameObject, root, false);
        clone.name = VanillaCloneName;
        reshape(clone);
      } catch (Exception e) {
        // Only the clone is removed; the root stays for the procedural fallback.
        if (clone != null)
          UnityEngine.Object.Destroy(clone);

        Plugin.Log?.LogWarning("[Extinguisher] cloning the vanilla steam particle failed (" + e.Message + "); using the procedural cloud.");
        return false;
      }

      if (!_vanillaUsedLogged) {
        _vanillaUsedLogged = true;
        Plugin.Log?.LogInfo("[Extinguisher] " + what + " uses the cloned vanilla steam-valve particle (systems=" + clone.GetComponentsInChildren<ParticleSystem>(true).Length + ").");
      }

      return true;
    }

    /// <summary>
    /// Cone-shaped spray look: every cloned system becomes a looping cone
    /// emitter with the cloud's size, colour and emission settings.
    /// </summary>
    private static void ReshapeClone(GameObject clone, float range, float visualEndRadius, float density) {
      clone.transform.localPosition = Vector3.zero;
      clone.transform.localRotation = Quaternion.identity;
      clone.transform.localScale = Vector3.one;
      DisableAudio(clone);
      float angle = ConeHalfAngleDegrees(range, visualEndRadius);
      float averageSpeed = AverageSpeed(range);
      var systems = clone.GetComponentsInChildren<ParticleSystem>(true);
      foreach (var system in systems) {
        ResetTransform(system.transform, Vector3.zero);
        var main = system.main;
        main.loop = true;
        // The host starts playback. With prewarm off, the look starts empty instead of as a full
        // cone on the first frame.
        main.playOnAwake = false;
        main.prewarm = false;
        main.startDelay = 0f;
        // World space leaves emitted spray on its path when the holder turns, so the cone trails
        // the muzzle.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Local scaling uses only each system's own transform scale, which is reset to one, so a
        // scaled parent does not resize the particles.
        main.scalingMode = ParticleSystemScalingMode.Local;
        main.gravityModifier = 0f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(MinLifetimeSeconds, MaxLifetimeSeconds);
        main.startSpeed = new ParticleSystem.MinMaxCurve(
          averageSpeed * 0.9f,
          averageSpeed * 1.1f);
        ApplyConeShape(system, angle);
        // Each system gets an equal share of the rule's rate, so the clone emits the same total
        // however many systems it has. For example, 3 systems and 90 per second give 30 each. The
        // cap is rounded up per system, so the summed cap can exceed the rule by up to one less
        // than the system count.
        ApplyCloudLook(system, visualEndRadius, density, systems.Length);
        // With these modules off, start speed alone moves each particle, which AverageSpeed relies
        // on.
        DisableMotionModules(system);
      }

      ApplyCloneMaterials(clone, LookKind.Cloud);
    }

    /// <summary>
    /// Blind-veil look: every cloned system becomes a slow, looping sphere
    /// emitter a little in front of the root.
    /// </summary>
    private static void ReshapeVeilClone(GameObject clone, float density) {
      clone.transform.localPosition = Vector3.zero;
      clone.transform.localRotation = Quaternion.identity;
      clone.transform.localScale = Vector3.one;
      DisableAudio(clone);
      var systems = clone.GetComponentsInChildren<ParticleSystem>(true);
      foreach (var system in systems) {
        // The veil sits 0.8 m ahead of the root along local Z, the same offset the veil fallback
        // uses.
        ResetTransform(system.transform, new Vector3(0f, 0f, ExtinguisherRules.VeilDistanceMetres));
        ApplyVeilShape(system, density, systems.Length);
        DisableMotionModules(system);
      }

      ApplyCloneMaterials(clone, LookKind.Veil);
    }

    private static void DisableAudio(GameObject clone) {
      // The clone brings no sound of its own.
      foreach (var audio in clone.GetComponentsInChildren<AudioSource>(true)) {
        audio.playOnAwake = false;
        audio.enabled = false;
      }
    }

    private static void ResetTransform(Transform t, Vector3 localPosition) {
      t.localPosition = localPosition;
      t.localRotation = Quaternion.identity;
      t.localScale = Vector3.one;
    }

    private static void DisableMotionModules(ParticleSystem particle) {
      var velocity = particle.velocityOverLifetime;
      velocity.enabled = false;
      var force = particle.forceOverLifetime;
      force.enabled = false;
      var limit = particle.limitVelocityOverLifetime;
      limit.enabled = false;
      var inherit = particle.inheritVelocity;
      inherit.enabled = false;
    }

    private static void ApplyConeShape(ParticleSystem particle, float angleDegrees) {
      var shape = particle.shape;
      shape.enabled = true;
      shape.shapeType = ParticleSystemShapeType.Cone;
      shape.angle = angleDegrees;
      shape.radius = MuzzleRadiusMetres;
      // A thickness of 1 fills the whole muzzle disc instead of only its rim.
      shape.radiusThickness = 1f;
      shape.arc = 360f;
      shape.position = Vector3.zero;
      shape.rotation = Vector3.zero;
      shape.scale = Vector3.one;
      shape.alignToDirection = false;
      // With no random or spherical spread, every particle leaves inside the cone.
      shape.randomDirectionAmount = 0f;
      shape.sphericalDirectionAmount = 0f;
    }

    private static void ApplyVeilShape(ParticleSystem particle, float density, int systemCount) {
      var main = particle.main;
      main.loop = true;
      main.playOnAwake = false;
      main.prewarm = false;
      main.startDelay = 0f;
      // Local space keeps the veil in front of the root as the root moves.
      main.simulationSpace = ParticleSystemSimulationSpace.Local;
      main.scalingMode = ParticleSystemScalingMode.Local;
      main.gravityModifier = 0f;
      main.startLifetime = new ParticleSystem.MinMaxCurve(ExtinguisherRules.VeilLifetimeMin, ExtinguisherRules.VeilLifetimeMax);
      // Slow: a lingering volume, not a stream.
      main.startSpeed = new ParticleSystem.MinMaxCurve(ExtinguisherRules.VeilSpeedMin, ExtinguisherRules.VeilSpeedMax);
      var shape = particle.shape;
      shape.enabled = true;
      shape.shapeType = ParticleSystemShapeType.Sphere;
      shape.radius = ExtinguisherRules.VeilSphereRadius;
      shape.radiusThickness = 1f;
      shape.arc = 360f;
      shape.position = Vector3.zero;
      shape.rotation = Vector3.zero;
      shape.scale = Vector3.one;
      shape.alignToDirection = false;
      shape.randomDirectionAmount = 0f;
      shape.sphericalDirectionAmount = 0f;
      ApplyLook(particle,
        ExtinguisherRules.VeilStartSizeMin,
        ExtinguisherRules.VeilStartSizeMax,
        ExtinguisherRules.VeilStartColorA,
        ExtinguisherRules.VeilStartColorB,
        ExtinguisherRules.VeilAlphaOverLifetime,
        ExtinguisherRules.VeilSizeOverLifetime,
        ExtinguisherRules.VeilEmissionRate(density) / systemCount,
        (int)Math.Ceiling(
          (double)ExtinguisherRules.VeilMaxParticles(density) / systemCount));
    }

    private static void ApplyCloudLook(ParticleSystem particle, float visualEndRadius, float density, int systemCount) {
      ApplyLook(particle,
        ExtinguisherRules.CloudStartSizeMin,
        ExtinguisherRules.CloudStartSizeMax,
        ExtinguisherRules.CloudStartColorA,
        ExtinguisherRules.CloudStartColorB,
        ExtinguisherRules.CloudAlphaOverLifetime,
        ExtinguisherRules.CloudSizeOverLifetime(visualEndRadius),
        ExtinguisherRules.CloudEmissionRate(density) / systemCount,
        (int)Math.Ceiling(
          (double)ExtinguisherRules.CloudMaxParticles(density) / systemCount));
    }

    private static void ApplyLook(
      ParticleSystem particle,
      float sizeMin,
      float sizeMax,
      ExtinguisherRgba colorA,
      ExtinguisherRgba colorB,
      ExtinguisherCurveKey[] alphaKeys,
      ExtinguisherCurveKey[] sizeKeys,
      float ratePerSecond,
      int maxParticles) {
      var main = particle.main;
      main.startSize3D = false;
      main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
      main.startColor = new ParticleSystem.MinMaxGradient(ToColor(colorA), ToColor(colorB));
      // At least one, so a zero share still gives a usable cap.
      main.maxParticles = Math.Max(1, maxParticles);
      var emission = particle.emission;
      // Zeroed so moving the emitter adds no particles beyond the time rate.
      emission.rateOverDistance = new ParticleSystem.MinMaxCurve(0f);
      emission.rateOverTime = new ParticleSystem.MinMaxCurve(ratePerSecond);
      // Fade in/out only: white colour with the piecewise alpha, so the color
      // over lifetime can only lower each particle's own brightness.
      var gradient = new Gradient();
      var alphaGradientKeys = new GradientAlphaKey[alphaKeys.Length];
      for (int i = 0; i < alphaKeys.Length; i++)
        alphaGradientKeys[i] = new GradientAlphaKey(alphaKeys[i].Value, alphaKeys[i].Time);
      gradient.SetKeys(
        new[] {
          new GradientColorKey(Color.white, 0f),
          new GradientColorKey(Color.white, 1f),
        },
        alphaGradientKeys);
      var color = particle.colorOverLifetime;
      color.enabled = true;
      color.color = new ParticleSystem.MinMaxGradient(gradient);
      var size = particle.sizeOverLifetime;
      size.enabled = true;
      size.separateAxes = false;
      // An explicit curve for every system, so no source curve rides along.
      var sizeCurve = new AnimationCurve();
      for (int i = 0; i < sizeKeys.Length; i++)
        sizeCurve.AddKey(sizeKeys[i].Time, sizeKeys[i].Value);
      // Smooth every key, then flatten interior peaks and dips so the curve
      // cannot overshoot around them.
      for (int i = 0; i < sizeCurve.length; i++)
        sizeCurve.SmoothTangents(i, 0f);
      // Only interior keys are checked, and a key equal to a neighbour still counts as a peak or
      // dip. With sizes 0.5, 1.2, 1.0 the middle key is flattened, so the curve tops out at 1.2
      // instead of bulging above it.
      for (int i = 1; i < sizeCurve.length - 1; i++) {
        var key = sizeCurve[i];
        float before = sizeCurve[i - 1].value;
        float after = sizeCurve[i + 1].value;
        if ((key.value >= before && key.value >= after) ||
            (key.value <= before && key.value <= after)) {
          key.inTangent = 0f;
          key.outTangent = 0f;
          sizeCurve.MoveKey(i, key);
        }
      }

      // A multiplier of 1, so the curve values scale the start size directly.
      size.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);
    }

    private static Color ToColor(ExtinguisherRgba c) {
      return new Color(c.R, c.G, c.B, c.A);
    }

    private static void BuildFallback(Transform root, float range, float visualEndRadius, float density) {
      var particle = CreateFallbackSystem(root);
      float averageSpeed = AverageSpeed(range);
      var main = particle.main;
      main.loop = true;
      main.playOnAwake = false;
      main.prewarm = false;
      main.simulationSpace = ParticleSystemSimulationSpace.World;
      main.scalingMode = ParticleSystemScalingMode.Local;
      main.gravityModifier = 0f;
      main.startLifetime = new ParticleSystem.MinMaxCurve(MinLifetimeSeconds, MaxLifetimeSeconds);
      main.startSpeed = new ParticleSystem.MinMaxCurve(
        averageSpeed * 0.9f,
        averageSpeed * 1.1f);
      ApplyConeShape(particle, ConeHalfAngleDegrees(range, visualEndRadius));
      ApplyCloudLook(particle, visualEndRadius, density, 1);
      ApplySoftRenderer(particle, LookKind.Cloud);
      LogFallbackUsed();
    }

    private static void BuildVeilFallback(Transform root, float density) {
      var particle = CreateFallbackSystem(root);
      particle.transform.localPosition = new Vector3(0f, 0f, ExtinguisherRules.VeilDistanceMetres);
      ApplyVeilShape(particle, density, 1);
      ApplySoftRenderer(particle, LookKind.Veil);
      LogFallbackUsed();
    }

    private static ParticleSystem CreateFallbackSystem(Transform root) {
      var child = new GameObject(FallbackName);
      child.transform.SetParent(root, false);
      return child.AddComponent<ParticleSystem>();
    }

    private static void ApplySoftRenderer(ParticleSystem ps, LookKind kind) {
      var renderer = ps.GetComponent<ParticleSystemRenderer>();
      if (renderer == null)
        return;
      renderer.renderMode = ParticleSystemRenderMode.Billboard;
      var material = GetSoftMaterial(kind);
      if (material != null)
        renderer.sharedMaterial = material;
      // Caps each veil billboard at one viewport size, so a particle right at the camera cannot
      // grow past the screen.
      if (kind == LookKind.Veil)
        renderer.maxParticleSize = ExtinguisherRules.VeilMaxParticleSize;
    }

    private static void LogFallbackUsed() {
      if (_fallbackUsedLogged)
        return;
      _fallbackUsedLogged = true;
      Plugin.Log?.LogInfo("[Extinguisher] the procedural soft puff is in use (no vanilla steam particle).");
    }

    private static Material GetSoftMaterial(LookKind kind) {
      // Scans at most once per 30 s until a material is found. After that the borrowed one is
      // reused with no further scan while it exists.
      if (_borrowedMaterial == null && Time.unscaledTime >= _nextMaterialScanAt) {
        _nextMaterialScanAt = Time.unscaledTime + FallbackScanRetrySeconds;
        _borrowedMaterial = FindVanillaSoftMaterial();
      }

      if (_borrowedMaterial != null) {
        if (!_borrowedMaterialLogged) {
          _borrowedMaterialLogged = true;
          Plugin.Log?.LogInfo("[Extinguisher] soft puff material: borrowed vanilla particle material '" + _borrowedMaterial.name + "'.");
        }

        return TintedInstance(_borrowedMaterial, kind);
      }

      // With nothing borrowed, this look's HDRP material comes next, then the built-in chain.
      var hdrp = GetHdrpMaterial(kind);
      if (hdrp != null)
        return hdrp;

      return GetBuiltinMaterial();
    }

    private static Material FindVanillaSoftMaterial() {
      // Scene-object query, retried at the fallback scan interval while no
      // vanilla soft material has been found.
      foreach (var renderer in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>()) {
        if (renderer == null || renderer.renderMode != ParticleSystemRenderMode.Billboard)
          continue;
        // Our own roots and clones carry the Y4NGZ_ prefix. Without this check the fallback
        // renderer could borrow its own material.
        if (IsOwnObject(renderer.transform))
          continue;
        var material = renderer.sharedMaterial;
        var particle = renderer.GetComponent<ParticleSystem>();
        // Flipbook systems use atlas textures; a single tile of such a sheet
        // is no whole soft puff, so they are skipped.
        if (particle != null && particle.textureSheetAnimation.enabled)
          continue;
        // Per-look copies and generated materials carry the prefix too.
        if (material == null || material.name.StartsWith(OwnObjectPrefix, StringComparison.Ordinal))
          continue;
        var texture = FindMainTexture(material);
        if (texture == null)
          continue;

        // Material and texture names are the only available hint for a soft
        // puff sprite.
        if (NameHasSoftHint(material.name) || NameHasSoftHint(texture.name))
          return material;
      }

      return null;
    }

    private static bool IsOwnObject(Transform t) {
      while (t != null) {
        if (t.name.StartsWith(OwnObjectPrefix, StringComparison.Ordinal))
          return true;
        t = t.parent;
      }

      return false;
    }

    private static Texture FindMainTexture(Material material) {
      foreach (var property in TextureProperties) {
        if (material.HasProperty(property)) {
          var texture = material.GetTexture(property);
          if (texture != null)
            return texture;
        }
      }

      return null;
    }

    private static bool NameHasSoftHint(string name) {
      if (string.IsNullOrEmpty(name))
        return false;
      foreach (var hint in SoftNameHints) {
        if (name.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0)
          return true;
      }

      return false;
    }

    /// <summary>
    /// HDRP/Unlit with surface type transparent, additive blend (SrcBlend One,
    /// DstBlend One), no depth write, two-sided, fog on transparent, over the
    /// generated soft radial sprite. Built once per look, because the cloud and
    /// the veil get different tint alphas.
    /// </summary>
    private static Material GetHdrpMaterial(LookKind kind) {
      // Cloud is 0 and Veil is 1. _hdrpMaterials has one slot per LookKind value and must grow
      // with the enum.
      int index = (int)kind;
      if (_hdrpMaterials[index] != null)
        return _hdrpMaterials[index];

      var shader = Shader.Find("HDRP/Unlit");
      if (shader == null)
        return null;

      // HideAndDontSave keeps the material out of the hierarchy, scene saves and unused-asset
      // unloads. It lives until destroyed by hand, which the per-look cache relies on.
      var material = new Material(shader) {
        name = "Y4NGZ_Extinguisher" + kind + "Material_HdrpUnlit",
        hideFlags = HideFlags.HideAndDontSave,
      };
      SetFloatIfPresent(material, "_SurfaceType", 1f);
      SetFloatIfPresent(material, "_BlendMode", 1f);
      SetFloatIfPresent(material, "_SrcBlend", 1f);
      SetFloatIfPresent(material, "_DstBlend", 1f);
      SetFloatIfPresent(material, "_AlphaSrcBlend", 1f);
      SetFloatIfPresent(material, "_AlphaDstBlend", 1f);
      SetFloatIfPresent(material, "_ZWrite", 0f);
      SetFloatIfPresent(material, "_TransparentZWrite", 0f);
      SetFloatIfPresent(material, "_CullMode", 0f);
      SetFloatIfPresent(material, "_EnableFogOnTransparent", 1f);
      // Setting the floats alone does not select the matching shader variant, so the keywords are
      // enabled as well.
      material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
      material.EnableKeyword("_BLENDMODE_ADD");
      material.EnableKeyword("_ENABLE_FOG_ON_TRANSPARENT");
      // 3000 is the start of the transparent queue, so the puff draws after opaque geometry.
      material.renderQueue = 3000;

      var texture = GetSoftTexture();
      if (material.HasProperty("_UnlitColorMap"))
        material.SetTexture("_UnlitColorMap", texture);

      if (material.HasProperty("_MainTex"))
        material.SetTexture("_MainTex", texture);

      if (material.HasProperty("_UnlitColor"))
        material.SetColor("_UnlitColor", MaterialColor(kind));

      _hdrpMaterials[index] = material;
      if (!_hdrpMaterialLogged) {
        _hdrpMaterialLogged = true;
        Plugin.Log?.LogInfo("[Extinguisher] soft puff material: HDRP/Unlit additive with the generated "
          + SoftTextureSize + "x" + SoftTextureSize + " soft radial sprite.");
      }

      return material;
    }

    private static void SetFloatIfPresent(Material material, string property, float value) {
      if (material.HasProperty(property))
        material.SetFloat(property, value);
    }

    /// <summary>
    /// The cloud's start tint with a per-look alpha: 0.16 for the cloud, 0.05
    /// for the lighter veil.
    /// </summary>
    private static Color MaterialColor(LookKind kind) {
      var tint = ExtinguisherRules.CloudStartColorA;
      float alpha = kind == LookKind.Veil ? ExtinguisherRules.VeilMaterialAlpha : ExtinguisherRules.CloudMaterialAlpha;
      return new Color(tint.R, tint.G, tint.B, alpha);
    }

    /// <summary>
    /// Borrowed vanilla particle material, copied once per look and cached.
    /// Only the copy gets the look's _UnlitColor; the vanilla material, which
    /// may be shared by other effects, is never modified.
    /// </summary>
    private static Material TintedInstance(Material vanilla, LookKind kind) {
      if (vanilla == null)
        return null;

      var cache = kind == LookKind.Veil ? VeilInstances : CloudInstances;
      Material instance;
      // A cached copy that was destroyed reads as null and is rebuilt.
      if (cache.TryGetValue(vanilla, out instance) && instance != null)
        return instance;

      // Drops entries whose vanilla material or copy has been destroyed, so dead keys do not pile
      // up.
      PruneInstances(cache);
      instance = new Material(vanilla) {
        name = "Y4NGZ_Extinguisher" + kind + "Material_" + vanilla.name,
        hideFlags = HideFlags.HideAndDontSave,
      };
      if (instance.HasProperty("_UnlitColor"))
        instance.SetColor("_UnlitColor", MaterialColor(kind));

      cache[vanilla] = instance;
      if (!_instanceLogged) {
        _instanceLogged = true;
        Plugin.Log?.LogInfo("[Extinguisher] vanilla material '" + vanilla.name
          + "' is copied per look with its own _UnlitColor; the vanilla material is not modified.");
      }

      return instance;
    }

    private static void PruneInstances(Dictionary<Material, Material> cache) {
      List<Material> destroyedKeys = null;
      foreach (var pair in cache) {
        if (pair.Key == null || pair.Value == null) {
          if (destroyedKeys == null)
            destroyedKeys = new List<Material>();
          destroyedKeys.Add(pair.Key);
        }
      }

      if (destroyedKeys == null)
        return;

      foreach (var key in destroyedKeys)
        cache.Remove(key);
    }

    private static void ApplyCloneMaterials(GameObject clone, LookKind kind) {
      var renderers = clone.GetComponentsInChildren<ParticleSystemRenderer>(true);
      foreach (var renderer in renderers) {
        // A renderer with no material gets null back and keeps its empty slot. Renderers sharing
        // one vanilla material get the same copy.
        var material = TintedInstance(renderer.sharedMaterial, kind);
        if (material != null && material != renderer.sharedMaterial)
          renderer.sharedMaterial = material;

        if (kind == LookKind.Veil)
          renderer.maxParticleSize = ExtinguisherRules.VeilMaxParticleSize;
      }
    }

    /// <summary>
    /// Last-resort fallback: a built-in Unity particle shader given the
    /// generated 64x64 radial soft sprite. Particles&#47;Standard Unlit first,
    /// then the legacy Particles&#47;Alpha Blended, then plain
    /// Sprites&#47;Default. A null return leaves the particle renderer's own
    /// default particle material in place.
    /// </summary>
    private static Material GetBuiltinMaterial() {
      if (_generatedMaterial != null)
        return _generatedMaterial;

      var shader = Shader.Find("Particles/Standard Unlit")
        ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
        ?? Shader.Find("Sprites/Default");
      if (shader == null) {
        if (!_noMaterialLogged) {
          _noMaterialLogged = true;
          Plugin.Log?.LogWarning("[Extinguisher] no particle shader resolves and no vanilla soft material is loaded; the puff keeps the default particle material.");
        }

        return null;
      }

      var texture = GetSoftTexture();
      _generatedMaterial = new Material(shader) {
        name = "Y4NGZ_ExtinguisherCloudMaterial_Fallback",
        hideFlags = HideFlags.HideAndDontSave,
      };
      // White so the tint of each particle reads undistorted.
      if (_generatedMaterial.HasProperty("_Color"))
        _generatedMaterial.SetColor("_Color", Color.white);
      if (_generatedMaterial.HasProperty("_TintColor"))
        _generatedMaterial.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
      foreach (var property in TextureProperties) {
        if (_generatedMaterial.HasProperty(property))
          _generatedMaterial.SetTexture(property, texture);
      }

      // Only the Standard particle shaders expose _Mode; the other shaders in the chain keep their
      // own blending.
      if (_generatedMaterial.HasProperty("_Mode")) {
        _generatedMaterial.SetFloat("_Mode", 2f); // Fade
        _generatedMaterial.SetInt("_SrcBlend", 5); // SrcAlpha
        _generatedMaterial.SetInt("_DstBlend", 10); // OneMinusSrcAlpha
        _generatedMaterial.SetInt("_ZWrite", 0);
        _generatedMaterial.EnableKeyword("_ALPHABLEND_ON");
        _generatedMaterial.renderQueue = 3000;
      }

      if (!_generatedMaterialLogged) {
        _generatedMaterialLogged = true;
        Plugin.Log?.LogInfo("[Extinguisher] soft puff material (built-in chain): shader '" + shader.name + "' with the generated "
          + SoftTextureSize + "x" + SoftTextureSize + " soft radial sprite.");
      }

      return _generatedMaterial;
    }

    // Plugin-owned soft radial gradient (smoothstep falloff to the edge),
    // generated in code instead of loaded.
    private static Texture2D GetSoftTexture() {
      if (_softTexture != null)
        return _softTexture;

      const int size = SoftTextureSize;
      var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) {
        name = "Y4NGZ_ExtinguisherSoftPuff",
        hideFlags = HideFlags.HideAndDontSave,
      };
      // Clamp keeps the transparent border from blending with the opposite edge under bilinear
      // filtering.
      texture.wrapMode = TextureWrapMode.Clamp;
      texture.filterMode = FilterMode.Bilinear;

      var pixels = new Color32[size * size];
      // For 64 pixels the centre is 31.5, so distance reaches 1 at the middle of each edge and the
      // corners clamp to full transparency.
      float center = (size - 1) / 2f;
      for (int y = 0; y < size; y++) {
        for (int x = 0; x < size; x++) {
          float dx = x - center;
          float dy = y - center;
          float distance = Mathf.Sqrt(dx * dx + dy * dy) / center;
          float density = Mathf.Clamp01(1f - distance);
          // Smoothstep: a density of 0.5 gives alpha 0.5 (byte 128), and the centre pixels round
          // to 255.
          float alpha = density * density * (3f - 2f * density);
          pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
        }
      }

      texture.SetPixels32(pixels);
      // No mipmaps, and the CPU copy is released, so the pixels cannot be read or changed
      // afterwards.
      texture.Apply(false, true);
      _softTexture = texture;
      return _softTexture;
    }
  }
}
