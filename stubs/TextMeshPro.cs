// Stand-in for TextMeshPro (the TMPro namespace): text components that keep what they were told to
// show, and a font asset with its own character set. Not the real package: nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 514 }
    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public sealed class TMP_FontAsset : Object
    {
        private readonly HashSet<char> _characters;

        public TMP_FontAsset(string name, IEnumerable<char> characters, float lineHeight)
        {
            this.name = name;
            _characters = new HashSet<char>(characters);
            this.lineHeight = lineHeight;
            material = new Material { name = name + " Material" };
        }

        /// <summary>Line height per point of font size.</summary>
        public float lineHeight { get; }
        public Material material { get; }

        public bool HasCharacter(char character, bool searchFallbacks, bool tryAddCharacter) => _characters.Contains(character);
    }

    public static class TMP_Settings
    {
        private static TMP_FontAsset _defaultFontAsset;

        /// <summary>The default font: printable ASCII and Latin-1, 1.2 points of line per point.</summary>
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                return _defaultFontAsset ?? (_defaultFontAsset = new TMP_FontAsset("Default SDF",
                    Enumerable.Range(32, 95).Concat(Enumerable.Range(160, 96)).Select(c => (char)c), 1.2f));
            }
            set { _defaultFontAsset = value; }
        }
    }

    public abstract class TMP_Text : MonoBehaviour
    {
        private Material _sharedMaterial;

        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;

        public Material fontSharedMaterial
        {
            get { return _sharedMaterial != null ? _sharedMaterial : font?.material; }
            set { _sharedMaterial = value; }
        }

        /// <summary>Canvas text is measured in pixels, one a point.</summary>
        internal virtual float UnitsPerPoint => 1f;

        /// <summary>Size of the laid-out text: half a point of width per character, and one font
        /// line of height per line.</summary>
        public Vector2 GetPreferredValues(string value)
        {
            string[] lines = value.Split('\n');
            float point = fontSize * UnitsPerPoint;
            return new Vector2(lines.Max(l => l.Length) * 0.5f * point, lines.Length * font.lineHeight * point);
        }
    }

    /// <summary>World-space text.</summary>
    public sealed class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }

        /// <summary>World text is measured in world units, a tenth of one a point.</summary>
        internal override float UnitsPerPoint => 0.1f;
    }

    /// <summary>Text on a canvas; fades through its CanvasRenderer.</summary>
    public sealed class TextMeshProUGUI : TMP_Text
    {
        public bool raycastTarget { get; set; } = true;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
    }
}
