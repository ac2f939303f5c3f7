using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using ShaderUtilities = TMPro.ShaderUtilities;

namespace MelvoDex.Gui;

/// <summary>One loaded TextMesh Pro font, as the terminal selector sees it.</summary>
internal readonly struct TerminalFontCandidate
{
    public TerminalFontCandidate(string name, string renderMode, bool hasAtlas, bool coversProbe)
    {
        Name = name;
        RenderMode = renderMode;
        HasAtlas = hasAtlas;
        CoversProbe = coversProbe;
    }

    public string Name { get; }
    public string RenderMode { get; }
    public bool HasAtlas { get; }

    /// <summary>Every probe character (uppercase, digits, and " $/%+-:()") is present.</summary>
    public bool CoversProbe { get; }
}

/// <summary>
/// Pure policy for choosing the clock's font, kept engine-free so it is tested;
/// TerminalFontLookup does the engine I/O.
/// </summary>
internal static class TerminalFontChoice
{
    /// <summary>
    /// Matched anywhere in the name and case-sensitive.
    /// </summary>
    public const string FamilyToken = "3270";

    /// <summary>
    /// The characters a font must contain to count as covering the probe.
    /// </summary>
    public const string ProbeText = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 $/%+-:()";

    /// <summary>Whether the name contains the family token (ordinal comparison).</summary>
    public static bool IsFamily(string name) => name is not null && name.IndexOf(FamilyToken, StringComparison.Ordinal) >= 0;

    /// <summary>Whether the atlas mode is signed distance field (not bitmap).</summary>
    public static bool IsDistanceField(string renderMode)
    {
        // These are enum names produced by ToString, so case must match. Bitmap modes and any
        // other text give false.
        return renderMode is "SDF" or "SDF8" or "SDF16" or "SDF32" or "SDFAA" or "SDFAA_HINTED";
    }

    /// <summary>
    /// Index of the font to use: the first distance-field 3270 face with an atlas that covers
    /// the probe, failing that the first distance-field 3270 face with an atlas, failing that -1.
    /// A null list gives -1.
    /// </summary>
    public static int Choose(IReadOnlyList<TerminalFontCandidate> candidates)
    {
        if (candidates == null)
        {
            return -1;
        }

        // Holds the earliest qualifying face that lacks full coverage, so a later covering face
        // still wins. With a partial face at 2 and a covering face at 5, the result is 5.
        int first = -1;
        for (int index = 0; index < candidates.Count; index++)
        {
            TerminalFontCandidate candidate = candidates[index];
            if (!IsFamily(candidate.Name) || !IsDistanceField(candidate.RenderMode) || !candidate.HasAtlas)
            {
                continue;
            }

            if (candidate.CoversProbe)
            {
                return index;
            }

            if (first < 0)
            {
                first = index;
            }
        }

        return first;
    }

    /// <summary>
    /// Factor that rescales a source face's underlay values to the target face: the ratio of
    /// gradient scales times the ratio of point sizes. Any non-positive or infinite input gives 1.
    /// </summary>
    public static float ShadowScale(float sourceGradientScale, float sourcePointSize, float targetGradientScale, float targetPointSize)
    {
        if (!IsPositiveFinite(sourceGradientScale) || !IsPositiveFinite(sourcePointSize) || !IsPositiveFinite(targetGradientScale) || !IsPositiveFinite(targetPointSize))
        {
            return 1f;
        }

        // Example: source gradient 5 at size 90 and target gradient 10 at size 45 give 5/10 ×
        // 45/90 = 0.25.
        return sourceGradientScale / targetGradientScale * (targetPointSize / sourcePointSize);
    }

    private static bool IsPositiveFinite(float value)
    {
        // NaN fails value > 0f, so NaN inputs also give 1.
        return value > 0f && !float.IsInfinity(value);
    }
}

/// <summary>
/// Resolves the clock's terminal typeface from the loaded distance-field 3270 fonts
/// and builds the clock's drawing material from it.
/// </summary>
internal static class TerminalFontLookup
{
    private static bool _resolved;
    /// <summary>
    /// The cache is keyed by scene handle. _resolvedHasFont tells "scanned, found nothing" apart
    /// from "the cached font was destroyed".
    /// </summary>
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

    // Log sinks; null when not set.
    internal static Action<string> Info;
    internal static Action<string> Warn;

    /// <summary>Text appended to the missing-font warning.</summary>
    internal static string MissingFontFallback;

    /// <summary>
    /// Added to the copied underlay dilate before clamping.
    /// </summary>
    private const float SdfUnderlayDilate = 0.5f;

    /// <summary>
    /// The chosen distance-field 3270 font for the active scene, or null when the scene holds none.
    /// The result is cached per scene.
    /// </summary>
    internal static TMP_FontAsset ResolveDistanceField()
    {
        Scene scene = SceneManager.GetActiveScene();
        int handle = scene.handle;
        if (_resolved && handle == _resolvedSceneHandle)
        {
            // A destroyed cached font falls through to a new scan.
            if (!_resolvedHasFont)
            {
                // A scene already scanned without a match returns null at once, so a font loaded
                // later in the same scene is found only after the active scene changes.
                return null;
            }

            // Unity's equality makes a destroyed font compare equal to null.
            if (_resolvedFont != null)
            {
                return _resolvedFont;
            }
        }

        TMP_FontAsset resolved = Resolve(scene);
        _resolved = true;
        _resolvedSceneHandle = handle;
        _resolvedFont = resolved;
        _resolvedHasFont = resolved != null;
        return resolved;
    }

    /// <summary>
    /// The clock's drawing material. Without a distinct shadow font whose material has the
    /// underlay enabled, the font's own material is returned; otherwise a copy carrying the
    /// shadow's underlay is built once per font and shadow material pair.
    /// </summary>
    internal static Material HudMaterial(TMP_FontAsset font, TMP_FontAsset shadowFont)
    {
        if (font == null || font.material == null)
        {
            // Both cases give null.
            return font == null ? null : font.material;
        }

        Material plain = font.material;
        if (shadowFont == null || shadowFont == font)
        {
            return plain;
        }

        Material shadow = shadowFont.material;

        if (shadow == null || !shadow.IsKeywordEnabled(ShaderUtilities.Keyword_Underlay))
        {
            return plain;
        }

        // The key is the shadow's material rather than the shadow font, so swapping that font's
        // material causes a rebuild.
        int fontId = font.GetInstanceID();
        int shadowId = shadow.GetInstanceID();
        if (_hudMaterial != null && _hudFontId == fontId && _hudShadowId == shadowId)
        {
            return _hudMaterial;
        }

        if (_hudMaterial != null)
        {
            // Only one built material is kept. The previous one is destroyed, so a caller still
            // holding it loses it.
            UnityEngine.Object.Destroy(_hudMaterial);
        }

        _hudMaterial = BuildHudMaterial(font, shadowFont, plain, shadow);
        _hudFontId = fontId;
        _hudShadowId = shadowId;
        return _hudMaterial;
    }

    private static Material BuildHudMaterial(TMP_FontAsset font, TMP_FontAsset shadowFont, Material plain, Material shadow)
    {
        // Fills the ShaderUtilities property IDs; they must be set before any ID_ field is read
        // below.
        ShaderUtilities.GetShaderPropertyIDs();
        // This is a copy of the font's material, which keeps its atlas and face settings and
        // leaves the original unchanged.
        Material material = new(plain)
        {
            name = HudMaterialName
        };

        string shaderSource = "kept";
        // The shader is taken only when it is a separate object with the same name.
        if (shadow.shader != null && plain.shader != null && shadow.shader != plain.shader &&
            shadow.shader.name == plain.shader.name)
        {
            // A different copy of the same shader: use the shadow's.
            material.shader = shadow.shader;
            shaderSource = "from clock";
        }

        // Set even when the underlay properties turn out to be missing.
        material.EnableKeyword(ShaderUtilities.Keyword_Underlay);
        if (shadow.HasProperty(ShaderUtilities.ID_UnderlayColor) && material.HasProperty(ShaderUtilities.ID_UnderlayColor))
        {
            material.SetColor(ShaderUtilities.ID_UnderlayColor, shadow.GetColor(ShaderUtilities.ID_UnderlayColor));
        }

        // The scale applies to offset, dilate, and softness alike.
        float shadowScale = shadow.HasProperty(ShaderUtilities.ID_GradientScale) ? shadow.GetFloat(ShaderUtilities.ID_GradientScale) : 0f;
        float targetScale = material.HasProperty(ShaderUtilities.ID_GradientScale) ? material.GetFloat(ShaderUtilities.ID_GradientScale) : 0f;
        float scale = TerminalFontChoice.ShadowScale(shadowScale, shadowFont.faceInfo.pointSize, targetScale, font.faceInfo.pointSize);

        // Offsets are clamped to -1..1 after scaling, e.g. 0.8 × 2 gives 1.
        float offsetX = CopyScaled(shadow, material, ShaderUtilities.ID_UnderlayOffsetX, scale, -1f, 1f);
        float offsetY = CopyScaled(shadow, material, ShaderUtilities.ID_UnderlayOffsetY, scale, -1f, 1f);

        float dilate = CopyScaled(shadow, material, ShaderUtilities.ID_UnderlayDilate, scale, -1f, 1f);
        // The 0.5 is added after the first clamp, then clamped again: a copied 0.7 becomes 1.2,
        // then 1. With no dilate property, the log shows 0.5 but nothing is set.
        dilate = Mathf.Clamp(dilate + SdfUnderlayDilate, -1f, 1f);
        if (material.HasProperty(ShaderUtilities.ID_UnderlayDilate))
        {
            material.SetFloat(ShaderUtilities.ID_UnderlayDilate, dilate);
        }

        float softness = CopyScaled(shadow, material, ShaderUtilities.ID_UnderlaySoftness, scale, 0f, 1f);

        Info?.Invoke(string.Format(CultureInfo.InvariantCulture,
            "HUD material '{0}': underlay from '{1}' x {2:F3} y {3:F3} dilate {4:F3} softness {5:F3} (scale {6:F3}) shader {7}",
            HudMaterialName, shadowFont.name, offsetX, offsetY, dilate, softness, scale, shaderSource));
        return material;
    }

    /// <summary>Copy a float from donor to recipient, scaled, clamped, and set only when both have it.</summary>
    private static float CopyScaled(Material from, Material to, int property, float scale, float min, float max)
    {
        // The return of 0 is only for logging; the recipient keeps the value it copied from the
        // font's material.
        if (!from.HasProperty(property) || !to.HasProperty(property))
        {
            return 0f;
        }

        float value = Mathf.Clamp(from.GetFloat(property) * scale, min, max);
        to.SetFloat(property, value);
        return value;
    }

    private static TMP_FontAsset Resolve(Scene scene)
    {
        // This covers every loaded font asset, not only those in the scene; the scene is used only
        // for the warning.
        TMP_FontAsset[] found = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
        List<TerminalFontCandidate> candidates = new();
        // Kept index for index with candidates, so the index from Choose maps back to its asset.
        // Both are added together after every read that can throw.
        List<TMP_FontAsset> accepted = new();
        for (int index = 0; index < found.Length; index++)
        {
            TMP_FontAsset asset = found[index];
            if (asset == null)
            {
                continue;
            }

            try
            {
                string name = asset.name;
                if (!TerminalFontChoice.IsFamily(name))
                {
                    continue;
                }

                string renderMode = asset.atlasRenderMode.ToString();
                Texture2D[] atlases = asset.atlasTextures;
                bool hasAtlas = atlases != null && atlases.Length > 0 && atlases[0] != null &&
                                asset.glyphTable != null && asset.glyphTable.Count > 0;
                bool covers = false;
                if (hasAtlas && TerminalFontChoice.IsDistanceField(renderMode))
                {
                    // Passed as tryAddCharacter, so checking a dynamic font with a source file may
                    // add probe glyphs to its atlas.
                    bool tryAddCharacter = asset.atlasPopulationMode != AtlasPopulationMode.Static &&
                                            asset.sourceFontFile != null;
                    covers = true;
                    string probe = TerminalFontChoice.ProbeText;
                    for (int characterIndex = 0; characterIndex < probe.Length; characterIndex++)
                    {
                        if (!asset.HasCharacter(probe[characterIndex], false, tryAddCharacter))
                        {
                            covers = false;
                            break;
                        }
                    }
                }

                // Faces of the family that are not distance-field are still listed; Choose filters
                // them out.
                candidates.Add(new TerminalFontCandidate(name, renderMode, hasAtlas, covers));
                accepted.Add(asset);
            }
            catch (Exception)
            {
                // A failing entry must not abort the scan.
            }
        }

        int chosen = TerminalFontChoice.Choose(candidates);
        if (chosen < 0)
        {
            WarnMissing(scene);
            return null;
        }

        TMP_FontAsset result = accepted[chosen];
        LogChoice(result, candidates[chosen].CoversProbe);

        return result;
    }

    private static void LogChoice(TMP_FontAsset font, bool coversProbe)
    {
        // Logs once per font id, so repeated scans that pick the same font stay quiet.
        int id = font.GetInstanceID();
        if (_hasLoggedFont && _loggedFontId == id)
        {
            return;
        }

        _hasLoggedFont = true;
        _loggedFontId = id;
        Info?.Invoke($"Terminal font: '{font.name}' id {id}, render {font.atlasRenderMode}, " +
            $"population {font.atlasPopulationMode}, {font.glyphTable.Count} glyphs, " +
            $"probe {(coversProbe ? "covered" : "partial")}");
    }

    private static void WarnMissing(Scene scene)
    {
        // Warns once per scene handle; a different scene warns again.
        if (_hasWarnedScene && _warnedSceneHandle == scene.handle)
        {
            return;
        }

        _hasWarnedScene = true;
        _warnedSceneHandle = scene.handle;
        Warn?.Invoke($"No vanilla 3270 distance-field font is loaded in scene '{scene.name}'; " +
            MissingFontFallback);
    }
}
