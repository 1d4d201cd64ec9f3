// Stand-in for Unity's UI and TextMeshPro text: graphics with a colour on a canvas, TMP texts and
// font assets. A font asset covers the characters its source font covers.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;

        // The nearest canvas among this object and its parents.
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas found = t.GetComponent<Canvas>();
                    if (found != null)
                    {
                        return found;
                    }
                }
                return null;
            }
        }
    }

    public class Image : Graphic
    {
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Left,
        Center,
        Right
    }

    public enum TextOverflowModes
    {
        Overflow
    }

    public static class ShaderUtilities
    {
        /// <summary>
        /// Fixed small numbers here; TextMeshPro gets these ids from Shader.PropertyToID.
        /// </summary>
        public static readonly int ID_MainTex = 1;
        public static readonly int ID_OutlineColor = 2;
        public static readonly int ID_OutlineWidth = 3;
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public sealed class TMP_FontAsset : Object
    {
        public Font sourceFontFile;

        public Material material { get; set; }

        public Texture2D atlasTexture { get; private set; }

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            return new TMP_FontAsset
            {
                name = font.name + " SDF",
                sourceFontFile = font,
                material = new Material(Shader.Find("TextMeshPro/Distance Field")),
                atlasTexture = new Texture2D(64, 64)
            };
        }

        /// <summary>
        /// Both flags are ignored and the answer comes only from the source font. TextMeshPro can
        /// search the fallback fonts and add a missing glyph to a dynamic atlas.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks, bool tryAddCharacter)
        {
            return sourceFontFile != null && sourceFontFile.HasCharacter(character);
        }

        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures)
        {
            missingCharacters = new string(characters.Where(c => !HasCharacter(c, false, true)).ToArray());
            return missingCharacters.Length == 0;
        }
    }

    public abstract class TMP_Text : Graphic
    {
        private Material _fontMaterial;

        public string text { get; set; }

        public TMP_FontAsset font { get; set; }

        public float fontSize { get; set; } = 36f;

        public TextAlignmentOptions alignment { get; set; }

        public bool richText { get; set; } = true;

        public TextOverflowModes overflowMode { get; set; }

        public bool enableWordWrapping { get; set; } = true;

        // This text's own copy of its font's material, made on first use.
        public Material fontMaterial => _fontMaterial ?? (_fontMaterial = new Material(font?.material?.shader));

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            return TextMeasure.Measure(text, fontSize, richText, enableWordWrapping ? width : 0f);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
