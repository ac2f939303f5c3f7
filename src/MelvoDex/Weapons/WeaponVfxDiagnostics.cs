/*
 * Builds diagnostic text about weapon particle effects and writes it to the plugin log. It covers
 * a spawned instance's transform, camera framing and particle renderer setup; the bore's alignment
 * with the view camera; the camera's HD render state; live particle counts over time; and whether
 * hitscan impacts land on the crosshair. The describe methods return strings, and the sampling
 * methods emit log lines themselves. SampleShotAim adds each local hit to one of three range
 * buckets, emits a summary when a bucket reaches the required count, and composes one verdict once
 * all three are ready. Once() keys, the buckets and one shared StringBuilder are static state that
 * Reset partly clears.
 */
using System.Collections.Generic;
using System.Text;
using BetterArmory;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace MelvoDex.Weapons
{
    // Diagnostic instrumentation for the mod's weapon-VFX chain. Every entry point here only logs;
    // no gameplay state or persisted config is modified.
    //   [CyviMexVfx] instance / framing / renderer descriptions
    //   [CyviMexVfx] ALIVE …                        (live-particle counts at 0.08 s and 0.5 s)
    //   [CyviMexVfx] AIM …                          (crosshair/shot-ray agreement per range bucket)
    internal static class WeaponVfxDiagnostics
    {
        /// <summary>
        /// Emit puts this prefix and a space in front of every message, so all lines from this
        /// class can be filtered together.
        /// </summary>
        internal const string LogPrefix = "[CyviMexVfx]";

        // Gate for every one-shot report; Once() returns false while this is off.
        internal static bool Enabled;

        // Selects the zero-spread leg of the crosshair verdict and lowers the samples needed per bucket.
        internal static bool AimProbeZeroSpread;

        // Worst-axis viewport offset a pass may carry: |dx| and |dy| both within this of centre.
        private const float ViewportTolerance = 0.002f;

        // Near-to-far angular ratio a pass may carry.
        private const float NearFarRatioLimit = 1.5f;

        /// <summary>
        /// Near means strictly below this range, so an impact at exactly 4 m falls in the mid
        /// bucket.
        /// </summary>
        private const float NearMaxMeters = 4f;

        /// <summary>
        /// Mid includes this bound: an impact at 20.0 m is mid, and one at 20.01 m is far.
        /// </summary>
        private const float MidMaxMeters = 20f;

        /// <summary>
        /// This returns true only the first time a key is seen while Enabled is on. When Enabled is
        /// off, the &amp;&amp; short-circuits and the key is not recorded, so it can still report
        /// after diagnostics are switched on.
        /// </summary>
        internal static bool Once(string key) => Enabled && _reported.Add(key);

        internal static void Emit(string message)
        {
            // If the plugin's logger has not been set, the null-conditional call drops the message
            // without error.
            BetterArmory.Plugin.Log?.LogMessage(LogPrefix + " " + message);
        }

        // Clears the one-shot memory and the sample buckets so a fresh run re-reports.
        internal static void Reset()
        {
            // Only the one-shot keys and the buckets are cleared. Enabled and AimProbeZeroSpread
            // keep their values.
            _reported.Clear();
            for (int i = 0; i < _aimBuckets.Length; i++)
            {
                // The default value zeroes every sum and maximum. Because the maxima restart at 0,
                // any non-negative sample raises them.
                _aimBuckets[i] = default(AimBucket);
            }
        }

        // Describes a spawned particle prefab: identity, state, the frame it landed in and its
        // renderer layout.
        internal static string DescribeInstance(GameObject instance, Vector3 requestedOrigin)
        {
            // Unity's overloaded == also treats a destroyed object as null, so a destroyed
            // instance gets this placeholder too.
            if (instance == null)
            {
                return "instance=<null>";
            }

            // The builder is shared with ComposeAimVerdict and DescribeCameraRenderState. Setting
            // its length to 0 discards earlier text and keeps the capacity, so those builds must
            // not interleave.
            Builder.Length = 0;
            Builder.Append("instance='").Append(instance.name).Append('\'')
                .Append(" activeInHierarchy=").Append(instance.activeInHierarchy)
                .Append(" layer=").Append(instance.layer)
                .Append(" requestedOrigin=").Append(requestedOrigin.ToString("F3"))
                .Append(" actualPos=").Append(instance.transform.position.ToString("F3"))
                .Append(" lossyScale=").Append(instance.transform.lossyScale.ToString("F3"));

            Transform parent = instance.transform.parent;
            Builder.Append(" parent=").Append(parent != null ? parent.name : "<none>");

            // Framing and renderer details are appended to the same builder after the identity
            // fields, so this order sets the order of the fields in the line.
            AppendFraming(instance);
            AppendRenderers(instance);
            return Builder.ToString();
        }

        private static void AppendFraming(GameObject instance)
        {
            Camera camera = ResolveViewCamera();
            if (camera == null)
            {
                Builder.Append(" camera=<none>");
                return;
            }

            Vector3 world = instance.transform.position;
            Vector3 viewport = camera.WorldToViewportPoint(world);
            // This only requires the point to be in front of the camera and inside the 0..1
            // viewport square. The near clip plane is reported separately below, and far clip is
            // not checked.
            bool inFrustum = viewport.z > 0f
                && viewport.x >= 0f && viewport.x <= 1f
                && viewport.y >= 0f && viewport.y <= 1f;

            Builder.Append(" camera='").Append(camera.name).Append('\'')
                .Append(" viewport=").Append(viewport.ToString("F3"))
                .Append(" inFrustum=").Append(inFrustum)
                .Append(" distance=").Append(Vector3.Distance(camera.transform.position, world).ToString("F3"))
                .Append(" nearClip=").Append(camera.nearClipPlane.ToString("F3"))
                .Append(" behindNearClip=").Append(viewport.z < camera.nearClipPlane);

            // This turns the layer index into a single bit. For example, layer 5 becomes 32, and
            // the camera draws the object only if its culling mask has that bit set.
            int layerMask = 1 << instance.layer;
            Builder.Append(" cameraDrawsLayer=").Append((camera.cullingMask & layerMask) != 0);
        }

        private static void AppendRenderers(GameObject instance)
        {
            // Passing true includes components on inactive children, so the counts also cover
            // parts that are switched off.
            ParticleSystem[] systems = instance.GetComponentsInChildren<ParticleSystem>(true);
            ParticleSystemRenderer[] renderers = instance.GetComponentsInChildren<ParticleSystemRenderer>(true);
            Builder.Append(" particleSystems=").Append(systems.Length)
                .Append(" renderers=").Append(renderers.Length);

            int meshModeNullMesh = 0;
            int nullMaterial = 0;
            int unsupportedShader = 0;

            for (int i = 0; i < renderers.Length; i++)
            {
                ParticleSystemRenderer renderer = renderers[i];
                // Null entries are skipped but keep their index, so the printed [i] values can
                // have gaps.
                if (renderer == null)
                {
                    continue;
                }

                Material material = renderer.sharedMaterial;
                Shader shader = material != null ? material.shader : null;
                bool meshMode = renderer.renderMode == ParticleSystemRenderMode.Mesh;
                // A mesh is only read in Mesh render mode. In other modes it prints "n/a" and
                // never counts as a missing mesh.
                Mesh mesh = meshMode ? renderer.mesh : null;
                // A null shader counts as unsupported, so a renderer with no material is counted
                // both in nullMaterial and in unsupportedOrNullShader.
                bool shaderSupported = shader != null && shader.isSupported;

                if (meshMode && mesh == null) meshModeNullMesh++;
                if (material == null) nullMaterial++;
                if (!shaderSupported) unsupportedShader++;

                // Each renderer gets its own indented line. When the material is missing,
                // renderQueue prints -1.
                Builder.Append("\n    [").Append(i).Append("] '").Append(renderer.name).Append('\'')
                    .Append(" enabled=").Append(renderer.enabled)
                    .Append(" mode=").Append(renderer.renderMode)
                    .Append(" mesh=").Append(meshMode ? (mesh != null ? mesh.name : "<NULL>") : "n/a")
                    .Append(" material=").Append(material != null ? material.name : "<NULL>")
                    .Append(" shader=").Append(shader != null ? shader.name : "<NULL>")
                    .Append(" shaderSupported=").Append(shaderSupported)
                    .Append(" renderQueue=").Append(material != null ? material.renderQueue : -1)
                    .Append(" vertexStreams=").Append(renderer.activeVertexStreamsCount);
            }

            // The summary totals let a reader spot a broken renderer without scanning every line
            // above.
            Builder.Append("\n    SUMMARY meshModeWithNullMesh=").Append(meshModeNullMesh)
                .Append(" nullMaterial=").Append(nullMaterial)
                .Append(" unsupportedOrNullShader=").Append(unsupportedShader);
        }

        // Measures the angle between the bore and the camera's forward axis, and the bore expressed
        // in camera space. An empty return means there is no camera or host to measure against.
        internal static string DescribeBoreAlignment(Transform host, Vector3 boreWorldDirection)
        {
            Camera camera = ResolveViewCamera();
            // A missing camera or host returns an empty string rather than a placeholder, so the
            // caller can append the result unconditionally.
            if (camera == null || host == null)
            {
                return string.Empty;
            }

            Transform cameraTransform = camera.transform;
            // Normalising makes the dot products below true direction cosines. A bore pointing
            // exactly along camera forward gives (right 0, up 0, fwd 1) and 0 degrees.
            Vector3 bore = boreWorldDirection.normalized;
            float angleToForward = Vector3.Angle(bore, cameraTransform.forward);

            Transform parent = host.parent;
            // Without a parent, the identity rotation is used, so world axes and parent-space axes
            // coincide.
            Quaternion inverseParent = Quaternion.Inverse(
                parent != null ? parent.rotation : Quaternion.identity);

            // Each dot product projects the bore onto one camera axis. These are the bore's
            // components in camera space, with negative fwd meaning it points backwards.
            float boreInCameraRight = Vector3.Dot(bore, cameraTransform.right);
            float boreInCameraUp = Vector3.Dot(bore, cameraTransform.up);
            float boreInCameraForward = Vector3.Dot(bore, cameraTransform.forward);

            // A local rotation that would align the host with the camera axes. Reported, not applied.
            Quaternion suggested = Quaternion.LookRotation(
                inverseParent * cameraTransform.forward,
                inverseParent * cameraTransform.up);

            // The result starts with a space because it is meant to be appended after other text
            // on the same log line.
            return $" boreVsAim={angleToForward:F1}deg"
                + $" boreInCameraSpace=(right {boreInCameraRight:F3},"
                + $" up {boreInCameraUp:F3},"
                + $" fwd {boreInCameraForward:F3})"
                + $" suggestedVisualLocalEuler=({suggested.eulerAngles.x:F1},"
                + $"{suggested.eulerAngles.y:F1},{suggested.eulerAngles.z:F1})";
        }

        // ---- Crosshair/shot-ray agreement -------------------------------------------------------
        //
        // Impacts are sorted into near, mid and far range buckets. Agreement is measured both as the
        // viewport offset from centre and as the angle between the camera forward axis and the
        // direction to the impact.
        private static int RequiredSamplesPerBucket => AimProbeZeroSpread ? 3 : 8;

        // Call once per local hitscan pellet with the SAME origin/direction/hit the trace used.
        internal static void SampleShotAim(
            Vector3 origin, Vector3 direction, bool hitSomething, Vector3 impactPoint,
            float traceDistance, Collider impactCollider, string weaponId,
            float spreadDegrees, PlayerControllerB firedBy)
        {
            // This returns before any camera work, so disabled diagnostics cost one field read per
            // pellet.
            if (!Enabled)
            {
                return;
            }

            // The local player comes from GameNetworkManager here, not from StartOfRound as in
            // ResolveViewCamera. Shots from other players are ignored, so only what the local
            // camera shows is measured.
            PlayerControllerB localPlayer = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            if (localPlayer == null || firedBy == null || firedBy != localPlayer)
            {
                return;
            }

            Camera camera = localPlayer.gameplayCamera;
            if (camera == null)
            {
                return;
            }

            Transform cameraTransform = camera.transform;
            Vector3 cameraPosition = cameraTransform.position;

            // A miss is reported once and contributes no sample.
            if (!hitSomething)
            {
                // A miss is keyed once for the whole run, whichever weapon fires.
                if (Once("aim.miss"))
                {
                    Emit("AIM no impact — pellet 0 of weapon '" + weaponId
                        + "' hit nothing within range. Fire at a wall to take a sample. Logged once.");
                }
                return;
            }

            Vector3 toImpact = impactPoint - cameraPosition;
            float range = toImpact.magnitude;
            // An impact at the camera position has no direction, so the angle and bucket would be
            // meaningless.
            if (range < 0.0001f)
            {
                return;
            }

            Vector3 viewport = camera.WorldToViewportPoint(impactPoint);
            if (viewport.z <= 0f)
            {
                return; // Behind the camera; no finite offset to measure off.
            }

            // This is the angular error as seen by the player, independent of screen size.
            float angleFromCrosshair = Vector3.Angle(cameraTransform.forward, toImpact);
            // Subtracting 0.5 moves the origin to screen centre. For example, viewport (0.503,
            // 0.499) gives dx 0.003, dy -0.001, radial about 0.00316 and axisOffset 0.003.
            float dx = viewport.x - 0.5f;
            float dy = viewport.y - 0.5f;
            float radial = Mathf.Sqrt(dx * dx + dy * dy);
            float axisOffset = Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy));

            // The bucket index must match the order of _aimBucketNames: 0 near, 1 mid, 2 far.
            int bucket = range < NearMaxMeters ? 0 : (range <= MidMaxMeters ? 1 : 2);
            string bucketName = _aimBucketNames[bucket];

            // Samples keep accumulating after a bucket reaches its required count, so later
            // summaries and the verdict use every sample since the last Reset.
            _aimBuckets[bucket].Samples++;
            _aimBuckets[bucket].SumRange += range;
            _aimBuckets[bucket].SumAngle += angleFromCrosshair;
            _aimBuckets[bucket].SumRadial += radial;
            _aimBuckets[bucket].SumDx += dx;
            _aimBuckets[bucket].SumDy += dy;
            if (angleFromCrosshair > _aimBuckets[bucket].MaxAngle) _aimBuckets[bucket].MaxAngle = angleFromCrosshair;
            if (axisOffset > _aimBuckets[bucket].MaxAxisOffset) _aimBuckets[bucket].MaxAxisOffset = axisOffset;

            // The shot origin relative to the camera, and its part perpendicular to the view axis.
            Vector3 originRelative = origin - cameraPosition;
            // This removes the forward component and leaves the muzzle's sideways and vertical
            // offset from the view axis. A constant offset like this produces error that grows as
            // range shrinks.
            Vector3 perpendicular = originRelative - cameraTransform.forward * Vector3.Dot(originRelative, cameraTransform.forward);

            // Only the first sample in each bucket is logged in full.
            if (Once("aim." + bucketName))
            {
                Emit("AIM sample bucket=" + bucketName
                    + " weapon='" + weaponId + "' "
                    + $"spread={spreadDegrees:F2}deg zeroSpreadProbe={AimProbeZeroSpread} "
                    + $"range={range:F2}m traceDistance={traceDistance:F2}m "
                    + $"angleOffAxis={angleFromCrosshair:F3}deg rayVsCamera={Vector3.Angle(cameraTransform.forward, direction):F3}deg "
                    + $"viewport=({viewport.x:F4},{viewport.y:F4}) "
                    + $"dViewport=({dx:F4},{dy:F4}) px@1080p=({(dx * 1920f):F1},{(dy * 1080f):F1}) "
                    + $"originOffsetFromCamera={originRelative.ToString("F3")} "
                    + $"perpendicular={perpendicular.magnitude:F3}m "
                    + $"fov={camera.fieldOfView:F1} hit='{(impactCollider != null ? impactCollider.name : "<none>")}'");
            }

            int required = RequiredSamplesPerBucket;
            // Equality fires the summary on exactly the sample that completes the bucket, and Once
            // guards against repeats.
            if (_aimBuckets[bucket].Samples == required && Once("aim.summary." + bucketName))
            {
                Emit(SummariseAimBucket(bucket) + PendingBucketNote(required));
            }

            // The verdict waits until all three buckets have reached the required count.
            if (!AimVerdictReady(required))
            {
                return;
            }

            // The verdict is emitted once per run. Later samples are still summed but not reported
            // until Reset.
            if (Once("aim.verdict"))
            {
                Emit(ComposeAimVerdict(camera, spreadDegrees, required));
            }
        }

        private static string SummariseAimBucket(int index)
        {
            // AimBucket is a struct, so this is a copy and reading it cannot change the stored
            // sums.
            AimBucket bucket = _aimBuckets[index];
            // The zero-sample branch avoids dividing by zero in the means.
            if (bucket.Samples <= 0)
            {
                return "AIM SUMMARY bucket=" + _aimBucketNames[index] + " samples=0";
            }
            // This uses string concatenation, not Builder, because ComposeAimVerdict calls it
            // while its own text is still in Builder.
            return "AIM SUMMARY bucket=" + _aimBucketNames[index]
                + $" samples={bucket.Samples} "
                + $"meanRange={(bucket.SumRange / bucket.Samples):F2}m "
                + $"meanAngleOffAxis={(bucket.SumAngle / bucket.Samples):F3}deg maxAngle={bucket.MaxAngle:F3}deg "
                + $"meanRadialViewport={(bucket.SumRadial / bucket.Samples):F5} "
                + $"worstAxisOffset={bucket.MaxAxisOffset:F5} "
                // A signed mean exposes a constant offset that the radial magnitude hides.
                + $"meanDx={(bucket.SumDx / bucket.Samples):+0.00000;-0.00000} "
                + $"meanDy={(bucket.SumDy / bucket.Samples):+0.00000;-0.00000}";
        }

        private static string PendingBucketNote(int required)
        {
            // This lists every bucket below the required count. For example, with 8 required and
            // near 8, mid 3, far 0, it yields "mid 3/8, far 0/8".
            string pending = string.Empty;
            for (int i = 0; i < _aimBuckets.Length; i++)
            {
                if (_aimBuckets[i].Samples < required)
                {
                    pending += (pending.Length > 0 ? ", " : string.Empty)
                        + $"{_aimBucketNames[i]} {_aimBuckets[i].Samples}/{required}";
                }
            }

            return pending.Length > 0
                ? $" — verdict pending: {pending}. (near <{NearMaxMeters:F0}m, mid {NearMaxMeters:F0}-{MidMaxMeters:F0}m, far >{MidMaxMeters:F0}m)"
                : " — all buckets ready, verdict follows.";
        }

        private static bool AimVerdictReady(int required)
        {
            // All three buckets must reach the count. A single short bucket holds back the
            // verdict.
            for (int i = 0; i < _aimBuckets.Length; i++)
            {
                if (_aimBuckets[i].Samples < required)
                {
                    return false;
                }
            }
            return true;
        }

        private static string ComposeAimVerdict(Camera camera, float spreadDegrees, int required)
        {
            // The mode is read once so the bounds and the printed leg labels agree within one
            // verdict.
            bool zeroSpread = AimProbeZeroSpread;

            // Cone half-tangent in viewport units: tan(spread) / (2 * tan(halfFov)).
            float halfFovTan = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // The guard avoids dividing by zero for a zero field of view. A negative spread is
            // clamped to 0. Example: fov 60 gives halfFovTan 0.5774, and spread 2 deg gives tan
            // 0.03492 / 1.1547 = 0.03024.
            float coneHalfTan = halfFovTan > 0.000001f
                ? Mathf.Tan(Mathf.Max(0f, spreadDegrees) * Mathf.Deg2Rad) / (2f * halfFovTan)
                : 0f;

            Builder.Length = 0;
            Builder.Append("AIM VERDICT")
                .Append(" mode=").Append(zeroSpread ? "ZERO-SPREAD" : "SPREAD-ON")
                .Append(" spread=").Append(spreadDegrees.ToString("F2")).Append("deg")
                .Append(" fov=").Append(camera.fieldOfView.ToString("F1"))
                .Append(" samplesPerBucket>=").Append(required);

            for (int i = 0; i < _aimBuckets.Length; i++)
            {
                Builder.Append("\n    ").Append(SummariseAimBucket(i));
            }

            // These are the means of the per-sample angles in the near and far buckets.
            double nearMeanAngle = MeanAngle(0);
            double farMeanAngle = MeanAngle(2);
            // If the far angle is effectively zero, the ratio becomes infinity and leg B fails.
            // Example: near 0.9 deg over far 0.3 deg gives 3.0, which fails against 1.5.
            double ratio = farMeanAngle > 0.000001 ? nearMeanAngle / farMeanAngle : double.PositiveInfinity;

            float worstAxisOffset = 0f;
            // The worst trackers start at zero and bucket 0, so if every offset is zero the report
            // names near.
            int worstAxisBucket = 0;
            double worstMeanRadial = 0d;
            int worstRadialBucket = 0;
            double worstMeanAxisError = 0d;
            int worstAxisErrorBucket = 0;
            string worstAxis = "x";
            bool legCPass = true;
            for (int i = 0; i < _aimBuckets.Length; i++)
            {
                // Max(1, …) only guards against division by zero. At verdict time every bucket
                // already holds at least the required count.
                int n = Mathf.Max(1, _aimBuckets[i].Samples);
                if (_aimBuckets[i].MaxAxisOffset > worstAxisOffset) { worstAxisOffset = _aimBuckets[i].MaxAxisOffset; worstAxisBucket = i; }
                double meanRadial = _aimBuckets[i].SumRadial / n;
                if (meanRadial > worstMeanRadial) { worstMeanRadial = meanRadial; worstRadialBucket = i; }

                // Each axis is a mean over the bucket, so with spread on its bar widens by the cone
                // term divided by sqrt(n); zero spread keeps the bare tolerance.
                double toleranceBound = ViewportTolerance + (zeroSpread ? 0d : coneHalfTan / Mathf.Sqrt(n));
                double meanDx = _aimBuckets[i].SumDx / n;
                double meanDy = _aimBuckets[i].SumDy / n;
                // Leg C fails if any bucket's mean offset on either axis exceeds its bound.
                if (System.Math.Abs(meanDx) > toleranceBound || System.Math.Abs(meanDy) > toleranceBound)
                {
                    legCPass = false;
                }
                // The y check runs after x with a strict greater-than, so a tie between axes
                // reports x.
                if (System.Math.Abs(meanDx) > worstMeanAxisError) { worstMeanAxisError = System.Math.Abs(meanDx); worstAxisErrorBucket = i; worstAxis = "x"; }
                if (System.Math.Abs(meanDy) > worstMeanAxisError) { worstMeanAxisError = System.Math.Abs(meanDy); worstAxisErrorBucket = i; worstAxis = "y"; }
            }

            bool legBPass = ratio <= NearFarRatioLimit;
            bool legAPass;
            if (zeroSpread)
            {
                // Leg A with zero spread uses the single worst per-sample axis offset over all
                // buckets. For example, 0.002 is about 2.2 px at 1080.
                legAPass = worstAxisOffset <= ViewportTolerance;
                Builder.Append("\n    (A) impact on the crosshair, worst |dViewport| axis <= ").Append(ViewportTolerance.ToString("F4")).Append(" : ")
                    .Append(legAPass ? "PASS" : "FAIL")
                    .Append("  worst=").Append(worstAxisOffset.ToString("F5")).Append(" (").Append(_aimBucketNames[worstAxisBucket])
                    .Append(", ").Append((worstAxisOffset * 1080f).ToString("F1")).Append(" px @1080p)");
            }
            else
            {
                // With spread on, single samples scatter by design, so leg A compares the worst
                // bucket's mean radial offset with three quarters of the cone half-tangent. For
                // example, a cone of 0.03024 gives a bar of 0.02268.
                float rayConeBar = 0.75f * coneHalfTan;
                legAPass = worstMeanRadial <= rayConeBar;
                Builder.Append("\n    (A') spread-on, worst mean radial <= 0.75 x cone (").Append(rayConeBar.ToString("F5"))
                    .Append(") : ").Append(legAPass ? "PASS" : "FAIL")
                    .Append("  worst=").Append(worstMeanRadial.ToString("F5")).Append(" (").Append(_aimBucketNames[worstRadialBucket]).Append(')');
            }
            Builder.Append("\n    (B) near angle <= ").Append(NearFarRatioLimit.ToString("F2")).Append("x far angle : ")
                .Append(legBPass ? "PASS" : "FAIL")
                .Append("  near=").Append(nearMeanAngle.ToString("F3")).Append("deg far=").Append(farMeanAngle.ToString("F3"))
                .Append("deg ratio=").Append(double.IsInfinity(ratio) ? "inf" : ratio.ToString("F2")).Append('x');
            Builder.Append("\n    (C) pattern centred on the crosshair, |mean d| per axis : ")
                .Append(legCPass ? "PASS" : "FAIL")
                .Append("  worst=").Append(worstMeanAxisError.ToString("F5")).Append(" on ").Append(worstAxis)
                .Append(" (").Append(_aimBucketNames[worstAxisErrorBucket]).Append(')');

            // The verdict passes only if all three legs pass.
            bool pass = legAPass & legBPass & legCPass;
            Builder.Append("\n    RESULT: ").Append(pass ? "PASS" : "FAIL")
                .Append(" — ")
                .Append(pass
                    ? "the shot ray converges on the crosshair at every range."
                    : legBPass
                        ? "impacts are displaced from the crosshair; the error does NOT grow as range closes."
                        : "parallel-offset ray: the impact is displaced by a fixed world-space offset, so the angular error grows as range closes.");

            return Builder.ToString();
        }

        private static double MeanAngle(int index)
        {
            // An empty bucket yields 0 rather than dividing by zero.
            return _aimBuckets[index].Samples > 0 ? _aimBuckets[index].SumAngle / _aimBuckets[index].Samples : 0d;
        }

        // Samples the live particle count of the instance at 0.08 s and 0.5 s after spawning.
        internal static void SampleAliveOverTime(GameObject instance, string key)
        {
            if (instance == null)
            {
                return;
            }

            // Unity runs Awake during AddComponent, so the sampler's clock starts at this call.
            // Because it lives on the instance, destroying the instance early also stops the
            // remaining samples.
            AliveSampler sampler = instance.AddComponent<AliveSampler>();
            sampler.Key = key;
        }

        // ---- Camera render-state snapshot -------------------------------------------------------
        //
        // Reports the view camera's culling mask, its HD transparent frame settings, and every custom
        // pass volume and volume in the scene with presence and enablement only.
        internal static string DescribeCameraRenderState()
        {
            Camera camera = ResolveViewCamera();
            if (camera == null)
            {
                return "RENDERSTATE camera=<none>";
            }

            Builder.Length = 0;
            Builder.Append("RENDERSTATE").Append(" camera='").Append(camera.name).Append('\'')
                .Append(" enabled=").Append(camera.enabled)
                .Append(" cullingMask=0x").Append(camera.cullingMask.ToString("X"));

            HDAdditionalCameraData data = camera.GetComponent<HDAdditionalCameraData>();
            if (data == null)
            {
                Builder.Append(" hdData=<none>");
            }
            else
            {
                Builder.Append(" customFrameSettings=").Append(data.customRenderingSettings);
                // The transparency fields are only read when the camera uses custom frame
                // settings. Otherwise no per-camera value is reported.
                if (data.customRenderingSettings)
                {
                    FrameSettings frame = data.renderingPathCustomFrameSettings;
                    Builder.Append(" transparentObjects=")
                        .Append(frame.IsEnabled(FrameSettingsField.TransparentObjects))
                        .Append(" transparentPrepass=")
                        .Append(frame.IsEnabled(FrameSettingsField.TransparentPrepass))
                        .Append(" transparentPostpass=")
                        .Append(frame.IsEnabled(FrameSettingsField.TransparentPostpass));
                }
            }

            // Every custom pass in the scene, with presence and enablement only.
            CustomPassVolume[] passes = Object.FindObjectsOfType<CustomPassVolume>();
            // The printed count is the raw array length, including entries that the null check
            // below skips.
            Builder.Append(" customPassVolumes=").Append(passes.Length);
            for (int i = 0; i < passes.Length; i++)
            {
                CustomPassVolume volume = passes[i];
                if (volume == null) continue;
                // Enabled combines the component flag with its GameObject being active in the
                // hierarchy.
                Builder.Append("\n    customPass '").Append(volume.name).Append('\'')
                    .Append(" enabled=").Append(volume.enabled && volume.gameObject.activeInHierarchy)
                    .Append(" global=").Append(volume.isGlobal)
                    .Append(" injectionPoint=").Append(volume.injectionPoint)
                    .Append(" passes=[");
                for (int j = 0; j < volume.customPasses.Count; j++)
                {
                    if (j > 0) Builder.Append(", ");
                    CustomPass pass = volume.customPasses[j];
                    // Each pass is listed in order, with its name and on/off state, and null slots
                    // appear as <null>.
                    Builder.Append(pass != null ? (pass.name + "(" + (pass.enabled ? "on" : "off") + ")") : "<null>");
                }
                Builder.Append(']');
            }

            // Every volume with a profile, and its active components.
            Volume[] volumes = Object.FindObjectsOfType<Volume>();
            // As with passes, the count includes volumes that the next check skips for lacking a
            // profile, so it can exceed the number of lines that follow.
            Builder.Append("\n    volumes=").Append(volumes.Length);
            for (int i = 0; i < volumes.Length; i++)
            {
                Volume volume = volumes[i];
                if (volume == null || volume.profile == null) continue;
                Builder.Append("\n    volume '").Append(volume.name).Append('\'')
                    .Append(" enabled=").Append(volume.enabled && volume.gameObject.activeInHierarchy)
                    .Append(" global=").Append(volume.isGlobal)
                    .Append(" weight=").Append(volume.weight.ToString("F2"))
                    .Append(" priority=").Append(volume.priority.ToString("F1"))
                    .Append(" components=[");
                bool first = true;
                foreach (VolumeComponent component in volume.profile.components)
                {
                    // Only components marked active are listed, by class name. Inactive overrides
                    // on the profile are omitted.
                    if (component == null || !component.active) continue;
                    if (!first) Builder.Append(", ");
                    first = false;
                    Builder.Append(component.GetType().Name);
                }
                Builder.Append(']');
            }

            return Builder.ToString();
        }

        // The local player's gameplay camera, falling back to the main camera.
        internal static Camera ResolveViewCamera()
        {
            // This returns null when StartOfRound has no local player with a camera and
            // Camera.main is also null, so every caller checks for null.
            PlayerControllerB player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            if (player != null && player.gameplayCamera != null)
            {
                return player.gameplayCamera;
            }

            return Camera.main;
        }

        // Keys already reported by Once().
        private static readonly HashSet<string> _reported = new HashSet<string>();

        // Shared string builder — main thread only.
        private static readonly StringBuilder Builder = new StringBuilder(1024);

        // Range buckets: near (< 4 m), mid (4-20 m), far (> 20 m).
        private static readonly string[] _aimBucketNames = { "near", "mid", "far" };

        /// <summary>
        /// The three slots line up with _aimBucketNames and the bucket choice in SampleShotAim.
        /// </summary>
        private static readonly AimBucket[] _aimBuckets = new AimBucket[3];

        /// <summary>
        /// The sums are divided by Samples to produce means. The two maxima hold the worst single
        /// sample in the bucket.
        /// </summary>
        private struct AimBucket
        {
            public int Samples;
            public double SumRange;
            public double SumAngle;
            public double SumRadial;
            public double SumDx;
            public double SumDy;
            public float MaxAngle;
            public float MaxAxisOffset;
        }

        /// <summary>
        /// This component sits on the spawned effect, logs one ALIVE line per entry in SampleTimes,
        /// then removes itself.
        /// </summary>
        private sealed class AliveSampler : MonoBehaviour
        {
            // Key shown in the ALIVE lines below.
            internal string Key;

            /// <summary>
            /// The times must be ascending, because _next only moves forward through them.
            /// </summary>
            private static readonly float[] SampleTimes = { 0.08f, 0.5f };

            private float _spawnedAt;
            private int _next;

            private void Awake()
            {
                _spawnedAt = Time.time;
            }

            /// <summary>
            /// At most one sample is taken per frame. If one frame jumps past both times, for
            /// example to an age of 0.6 s, the 0.08 s slot logs then, and the 0.5 s slot logs on
            /// the next frame.
            /// </summary>
            private void Update()
            {
                float age = Time.time - _spawnedAt;
                if (age < SampleTimes[_next])
                {
                    return;
                }

                // Particle systems are looked up afresh at each sample, including inactive ones,
                // so children added or removed in between are reflected.
                ParticleSystem[] systems = GetComponentsInChildren<ParticleSystem>(true);
                int alive = 0;
                var perSystem = new StringBuilder();
                for (int i = 0; i < systems.Length; i++)
                {
                    if (systems[i] == null) continue;
                    int count = systems[i].particleCount;
                    alive += count;
                    // Only systems with live particles are listed by name, which keeps the line
                    // short for large prefabs.
                    if (count > 0)
                    {
                        perSystem.Append(perSystem.Length > 0 ? ", " : "").Append(systems[i].name)
                            .Append('=').Append(count);
                    }
                }

                // The dead-emission note applies only to the first, early sample with nothing
                // alive. A zero count at 0.5 s just prints the total.
                string verdict = _next == 0 && alive == 0
                    ? " — ZERO live particles this early means the emission is dead, not the rendering."
                    : string.Empty;
                Emit($"ALIVE key='{Key}' age={age:F2}s total={alive}"
                     + (perSystem.Length > 0 ? $" [{perSystem}]" : verdict));

                // Destroying this component leaves the particle instance untouched. Only the
                // sampler is removed after its last sample.
                _next++;
                if (_next >= SampleTimes.Length)
                {
                    Destroy(this);
                }
            }
        }
    }
}
