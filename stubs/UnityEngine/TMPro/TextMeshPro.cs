// Stand-in for the TextMesh Pro package: text components and font assets (holders of what is set; nothing is drawn).
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public float pointSize;
    }

    public class Glyph
    {
        public uint index;
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED = 4121, SMOOTH = 4117, RASTER_HINTED = 4105, RASTER = 4101, SDF = 4134, SDF8 = 8230, SDF16 = 16422, SDF32 = 32806, SDFAA_HINTED = 4169, SDFAA = 4165 }
}

namespace UnityEngine
{
    public partial class Font : Object
    {
    }
}

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum AtlasPopulationMode { Static, Dynamic, DynamicOS }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028
    }

    public class TMP_Character
    {
        public uint unicode;
    }

    public partial class TMP_FontAsset : Object
    {
        public Material material { get; set; }
        public FaceInfo faceInfo { get; set; }
        public GlyphRenderMode atlasRenderMode { get; set; } = GlyphRenderMode.SDFAA;
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public Texture2D[] atlasTextures { get; set; } = new Texture2D[0];
        public List<Glyph> glyphTable { get; set; } = new List<Glyph>();
        public List<TMP_Character> characterTable { get; set; } = new List<TMP_Character>();
        public Font sourceFontFile { get; set; }

        // A dynamic font with a source file adds a missing character when asked to.
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            // searchFallbacks is ignored and only this asset's own table is searched, whereas the
            // package also looks through the fallback font assets when it is true.
            for (int i = 0; i < characterTable.Count; i++)
            {
                if (characterTable[i] != null && characterTable[i].unicode == character)
                {
                    return true;
                }
            }
            if (tryAddCharacter && atlasPopulationMode != AtlasPopulationMode.Static && sourceFontFile != null)
            {
                // Any character is accepted, and its glyph index is the glyph count before the
                // add, whereas the package adds a character only when the source font has a glyph
                // for it and renders that glyph into the atlas.
                characterTable.Add(new TMP_Character { unicode = character });
                glyphTable.Add(new Glyph { index = (uint)glyphTable.Count });
                return true;
            }
            return false;
        }
    }

    public static class ShaderUtilities
    {
        public const string Keyword_Underlay = "UNDERLAY_ON";
        public static int ID_GradientScale;
        public static int ID_UnderlayColor;
        public static int ID_UnderlayOffsetX;
        public static int ID_UnderlayOffsetY;
        public static int ID_UnderlayDilate;
        public static int ID_UnderlaySoftness;

        // The ids stay 0 until this is called, as on the package.
        public static void GetShaderPropertyIDs()
        {
            ID_GradientScale = Shader.PropertyToID("_GradientScale");
            ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
            ID_UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX");
            ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
            ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
            ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
        }
    }

    public partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("<[^<>]*>");
        private TMP_FontAsset _font;
        private Material _sharedMaterial;

        public string text { get; set; } = string.Empty;
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;

        // Assigning a font also takes its material, as the package does.
        public TMP_FontAsset font
        {
            get => _font;
            set
            {
                _font = value;
                _sharedMaterial = value != null ? value.material : null;
            }
        }

        public Material fontSharedMaterial
        {
            get => _sharedMaterial;
            set => _sharedMaterial = value;
        }

        public void SetText(string sourceText, float arg0)
        {
            // .NET composite formatting under the invariant culture is used here, whereas the
            // package parses its own placeholders, in which {0:2} means the value shown with two
            // decimal places.
            text = string.Format(CultureInfo.InvariantCulture, sourceText, arg0);
        }

        public void SetText(string sourceText, float arg0, float arg1)
        {
            text = string.Format(CultureInfo.InvariantCulture, sourceText, arg0, arg1);
        }

        // Estimate (no font metrics here): each visible character is half the font size wide plus the character
        // spacing (in em/100), each line 1.2 font sizes high plus the line spacing (in em/100).
        public Vector2 GetPreferredValues()
        {
            string visible = richText ? Tags.Replace(text ?? string.Empty, string.Empty) : text ?? string.Empty;
            string[] lines = visible.Split('\n');
            int longest = 0;
            foreach (string line in lines)
            {
                longest = System.Math.Max(longest, line.Length);
            }
            float size = enableAutoSizing ? fontSizeMax : fontSize;
            float width = longest * size * (0.5f + characterSpacing / 100f);
            float height = lines.Length * size * (1.2f + lineSpacing / 100f);
            return new Vector2(width, height);
        }
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }
}
