using System.Collections.Generic;
using System.Globalization;
using BetterArmory;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelvoDex.HUD
{
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    internal static class AmmoCounterHudTickPatch
    {
        /// The post-player stage is the counter's sole clock: the HUD then reflects the fire,
        /// reload, or swap the player simulation just produced.
        [HarmonyPostfix]
        private static void PostPlayerUpdate(PlayerControllerB __instance)
        {
            // Only the local player's Update drives the counter, so it ticks once per frame
            // however many players exist.
            if (__instance == null
                || __instance != GameNetworkManager.Instance?.localPlayerController)
                return;
            AmmoCounterHud.Tick();
        }
    }

    /// Everything the terminal font decision needs.
    internal readonly struct TerminalFontCandidate
    {
        public TerminalFontCandidate(string name, string renderMode, bool hasAtlas,
            bool coversProbe)
        {
            Name = name;
            RenderMode = renderMode;
            HasAtlas = hasAtlas;
            CoversProbe = coversProbe;
        }

        public string Name { get; }
        public string RenderMode { get; }
        public bool HasAtlas { get; }
        public bool CoversProbe { get; }
    }

    /// The HUD font rules. Only distance-field fonts of the 3270 family with an atlas qualify.
    /// A scene with no qualifying font answers "no family" and the HUD falls back to clocks
    /// instead of substituting a guessed font.
    internal static class TerminalFontChoice
    {
        public const string FamilyToken = "3270";
        public const string ProbeText = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 $/%+-:()";

        public static bool IsFamily(string name)
        {
            // Ordinal substring match, so the token may appear anywhere in the name. A null name
            // never matches.
            return name != null && name.IndexOf(FamilyToken, System.StringComparison.Ordinal) >= 0;
        }

        public static bool IsDistanceField(string renderMode)
        {
            return renderMode == "SDF" || renderMode == "SDF8" || renderMode == "SDF16"
                || renderMode == "SDF32" || renderMode == "SDFAA" || renderMode == "SDFAA_HINTED";
        }

        /// <summary>
        /// Returns the first qualifying candidate that covers the probe text, else the first
        /// qualifying one, else -1 (also for null). For example, [3270 bitmap, 3270 SDF partial,
        /// 3270 SDF full] gives 2; without the last entry it gives 1.
        /// </summary>
        public static int Choose(IReadOnlyList<TerminalFontCandidate> candidates)
        {
            if (candidates == null)
                return -1;
            int fallback = -1;
            for (int index = 0; index < candidates.Count; index++)
            {
                TerminalFontCandidate candidate = candidates[index];
                if (!IsFamily(candidate.Name) || !IsDistanceField(candidate.RenderMode)
                    || !candidate.HasAtlas)
                    continue;
                if (candidate.CoversProbe)
                    return index;
                if (fallback < 0)
                    fallback = index;
            }
            return fallback;
        }

        /// The scale that keeps the clock font's shadow at its relative weight when the
        /// underlay is copied from the clock material onto the terminal material: both the
        /// gradient scale and the point size ratios are undone. 1 when any input is unusable.
        public static float ShadowScale(float sourceGradientScale, float sourcePointSize,
            float targetGradientScale, float targetPointSize)
        {
            if (!IsPositiveFinite(sourceGradientScale) || !IsPositiveFinite(sourcePointSize)
                || !IsPositiveFinite(targetGradientScale) || !IsPositiveFinite(targetPointSize))
                return 1f;
            // Example: a clock gradient of 5 at 40 pt onto a terminal gradient of 10 at 80 pt
            // gives 5 / 10 × 80 / 40 = 1.
            return sourceGradientScale / targetGradientScale * (targetPointSize / sourcePointSize);
        }

        private static bool IsPositiveFinite(float value)
        {
            // NaN also fails value > 0f, so it is rejected too.
            return value > 0f && !float.IsInfinity(value);
        }
    }

    /// Resolves the vanilla terminal font for the scene the HUD is actually in. The answer
    /// is cached per scene identity; a null answer is only cached on the scene it came
    /// from, so entering a facility re-runs the scan. The shadow material is cached per
    /// font and shadow material pair and rebuilt only when they change.
    internal static class TerminalFontLookup
    {
        private static bool _resolved;
        private static int _resolvedSceneHandle;
        private static bool _resolvedHasFont;
        private static TMP_FontAsset _resolvedFont;

        private static bool _hasLoggedFont;
        private static int _loggedFontId;
        private static bool _hasWarnedScene;
        private static int _warnedSceneHandle;

        private const string HudMaterialName = "ZENRIRIX HUD 3270 SDF";
        private static Material _hudMaterial;
        private static int _hudFontId;
        private static int _hudShadowId;
        /// Added to the copied underlay dilate.
        private const float SdfUnderlayDilate = 0.5f;

        /// The vanilla 3270 SDF atlas, or null when the scene does not load one.
        internal static TMP_FontAsset ResolveDistanceField()
        {
            Scene active = SceneManager.GetActiveScene();
            int handle = active.handle;
            // This is a cache hit only for the same scene handle, and only when either no font was
            // found or the cached asset is still alive. A destroyed font fails the Unity null
            // check and forces a rescan.
            if (_resolved && handle == _resolvedSceneHandle
                && (!_resolvedHasFont
                    || _resolvedFont != null))
            {
                return _resolvedHasFont ? _resolvedFont : null;
            }

            // A null result is cached too, but only for this scene.
            TMP_FontAsset candidate = Resolve(active);
            _resolved = true;
            _resolvedSceneHandle = handle;
            _resolvedFont = candidate;
            _resolvedHasFont = candidate != null;
            return candidate;
        }

        /// The Material to draw with: the font's own material, with the shadow underlay the
        /// stock clock font uses enabled on a per-instance copy. With no usable shadow
        /// material this is exactly the font's material.
        internal static Material HudMaterial(TMP_FontAsset font, TMP_FontAsset shadowFont)
        {
            // A null font yields null, and a font without a material yields that null material.
            if (font == null || font.material == null)
                return font == null ? null : font.material;
            Material plain = font.material;
            // When the shadow source is the same font, no copy is made.
            if (shadowFont == null || shadowFont == font)
                return plain;
            Material shadow = shadowFont.material;
            // The clock material must have its underlay enabled; otherwise the plain material is
            // drawn unchanged.
            if (shadow == null || !shadow.IsKeywordEnabled(ShaderUtilities.Keyword_Underlay))
                return plain;

            int fontId = font.GetInstanceID();
            int shadowId = shadow.GetInstanceID();
            // The copy is reused while the font and shadow material are the same instances.
            if (_hudMaterial != null && _hudFontId == fontId && _hudShadowId == shadowId)
                return _hudMaterial;

            // The previous copy is destroyed so only one HUD material instance is alive at a time.
            if (_hudMaterial != null)
                Object.Destroy(_hudMaterial);
            _hudMaterial = BuildHudMaterial(font, shadowFont, plain, shadow);
            _hudFontId = fontId;
            _hudShadowId = shadowId;
            return _hudMaterial;
        }

        private static Material BuildHudMaterial(TMP_FontAsset font, TMP_FontAsset shadowFont,
            Material plain, Material shadow)
        {
            // Fills ShaderUtilities' property IDs before any ID_ field is read.
            ShaderUtilities.GetShaderPropertyIDs();
            // This is a copy, so the font asset's own material never gets the underlay.
            var hud = new Material(plain) { name = HudMaterialName };

            // The copy keeps the plain terminal's shader; only a distinct shader instance
            // with the same name is taken over from the clock material.
            string shaderSource = "kept";
            if (shadow.shader != null && plain.shader != null
                && shadow.shader != plain.shader
                && string.Equals(shadow.shader.name, plain.shader.name,
                    System.StringComparison.Ordinal))
            {
                hud.shader = shadow.shader;
                shaderSource = "from clock";
            }

            hud.EnableKeyword(ShaderUtilities.Keyword_Underlay);
            if (shadow.HasProperty(ShaderUtilities.ID_UnderlayColor)
                && hud.HasProperty(ShaderUtilities.ID_UnderlayColor))
            {
                hud.SetColor(ShaderUtilities.ID_UnderlayColor,
                    shadow.GetColor(ShaderUtilities.ID_UnderlayColor));
            }

            // A missing gradient scale reads as 0, which makes ShadowScale return 1, so the
            // underlay is copied unscaled.
            float sourceGradientScale = shadow.HasProperty(ShaderUtilities.ID_GradientScale)
                ? shadow.GetFloat(ShaderUtilities.ID_GradientScale) : 0f;
            float targetGradientScale = hud.HasProperty(ShaderUtilities.ID_GradientScale)
                ? hud.GetFloat(ShaderUtilities.ID_GradientScale) : 0f;
            float shadowScale = TerminalFontChoice.ShadowScale(
                sourceGradientScale, shadowFont.faceInfo.pointSize,
                targetGradientScale, font.faceInfo.pointSize);

            float offsetX = CopyScaled(shadow, hud, ShaderUtilities.ID_UnderlayOffsetX, shadowScale, -1f, 1f);
            float offsetY = CopyScaled(shadow, hud, ShaderUtilities.ID_UnderlayOffsetY, shadowScale, -1f, 1f);
            float dilate = CopyScaled(shadow, hud, ShaderUtilities.ID_UnderlayDilate, shadowScale, -1f, 1f);
            // The fixed dilate is added after scaling and the sum is clamped: a copied 0.3 becomes
            // 0.8, and 0.7 becomes 1. With no dilate property the value is only logged.
            dilate = Mathf.Clamp(dilate + SdfUnderlayDilate, -1f, 1f);
            if (hud.HasProperty(ShaderUtilities.ID_UnderlayDilate))
                hud.SetFloat(ShaderUtilities.ID_UnderlayDilate, dilate);
            float softness = CopyScaled(shadow, hud, ShaderUtilities.ID_UnderlaySoftness, shadowScale, 0f, 1f);

            Plugin.Log?.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "[AmmoCounterHud] HUD material '{0}': underlay from '{1}' x {2:F3} y {3:F3} dilate {4:F3} softness {5:F3} (scale {6:F3}) shader {7}",
                HudMaterialName, shadowFont.name, offsetX, offsetY, dilate, softness, shadowScale, shaderSource));
            return hud;
        }

        private static float CopyScaled(Material from, Material to, int property, float scale, float min, float max)
        {
            // When either material lacks the property, nothing is written and 0 is returned, which
            // is the value that gets logged.
            if (!from.HasProperty(property) || !to.HasProperty(property))
                return 0f;
            float value = Mathf.Clamp(from.GetFloat(property) * scale, min, max);
            to.SetFloat(property, value);
            return value;
        }

        private static TMP_FontAsset Resolve(Scene scene)
        {
            // This also returns loaded assets outside the active scene, so every entry is filtered
            // by name, atlas and render mode.
            TMP_FontAsset[] loaded = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            var candidates = new List<TerminalFontCandidate>();
            var assets = new List<TMP_FontAsset>();
            for (int index = 0; index < loaded.Length; index++)
            {
                TMP_FontAsset asset = loaded[index];
                if (asset == null)
                    continue;
                try
                {
                    string name = asset.name;
                    if (!TerminalFontChoice.IsFamily(name))
                        continue;
                    // The enum name is compared against the strings in IsDistanceField.
                    string mode = asset.atlasRenderMode.ToString();
                    Texture2D[] atlases = asset.atlasTextures;
                    // An atlas counts only with a non-null first texture and at least one glyph.
                    bool hasAtlas = atlases != null && atlases.Length > 0
                        && atlases[0] != null && asset.glyphTable != null
                        && asset.glyphTable.Count > 0;
                    bool covers = false;
                    if (hasAtlas && TerminalFontChoice.IsDistanceField(mode))
                    {
                        // Only a non-static font with a source file may add missing probe glyphs
                        // during the check; static atlases are tested as they are.
                        bool dynamic = asset.atlasPopulationMode != AtlasPopulationMode.Static
                            && asset.sourceFontFile != null;
                        covers = true;
                        foreach (char probe in TerminalFontChoice.ProbeText)
                        {
                            if (!asset.HasCharacter(probe, false, dynamic))
                            {
                                covers = false;
                                break;
                            }
                        }
                    }
                    // Both lists grow together, so the index from Choose addresses the matching
                    // asset. An exception skips both adds.
                    candidates.Add(new TerminalFontCandidate(name, mode, hasAtlas, covers));
                    assets.Add(asset);
                }
                catch (System.Exception)
                {
                    // A leaked asset must not break the scan.
                }
            }

            int chosen = TerminalFontChoice.Choose(candidates);
            if (chosen < 0)
            {
                WarnMissing(scene);
                return null;
            }
            TMP_FontAsset result = assets[chosen];
            LogChoice(result, candidates[chosen].CoversProbe);
            return result;
        }

        private static void LogChoice(TMP_FontAsset font, bool coversProbe)
        {
            int fontId = font.GetInstanceID();
            // Each font is logged once; rescans that find the same font stay silent.
            if (_hasLoggedFont && _loggedFontId == fontId)
                return;
            _hasLoggedFont = true;
            _loggedFontId = fontId;
            Plugin.Log?.LogInfo(string.Format(
                "[AmmoCounterHud] Terminal font: '{0}' id {1}, render {2}, ", font.name, fontId, font.atlasRenderMode)
                + string.Format(
                    "population {0}, {1} glyphs, ", font.atlasPopulationMode, font.glyphTable.Count)
                + "probe " + (coversProbe ? "covered" : "partial"));
        }

        private static void WarnMissing(Scene scene)
        {
            // Warns once per scene handle, so repeated failing scans in one scene do not repeat
            // the warning.
            if (_hasWarnedScene && _warnedSceneHandle == scene.handle)
                return;
            _hasWarnedScene = true;
            _warnedSceneHandle = scene.handle;
            Plugin.Log?.LogWarning("[AmmoCounterHud] No vanilla 3270 distance-field font is loaded in scene '" + scene.name + "'; the ammo counter uses the clock font.");
        }
    }
}
