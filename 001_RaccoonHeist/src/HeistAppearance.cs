using System.Text;
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>Bounded, sanitized player-appearance values.</summary>
    public static class HeistAppearance
    {
        public static readonly string[] Names = { "Original", "Ice", "Coral", "Mint", "Honey", "Lilac", "Rose", "Slate" };

        public static readonly Color[] Colors =
        {
                Color.white,
                new Color(0.58f, 0.79f, 1f),
                new Color(1f, 0.48f, 0.36f),
                new Color(0.48f, 1f, 0.72f),
                new Color(1f, 0.8f, 0.35f),
                new Color(0.77f, 0.59f, 1f),
                new Color(1f, 0.56f, 0.79f),
                new Color(0.58f, 0.65f, 0.75f)
            };

        /// <summary>The default coat/mask colors that custom colors are measured against.</summary>
        public static readonly Color DefaultPrimary = new Color(0.22f, 0.22f, 0.22f).gamma;
        public static readonly Color DefaultSecondary = new Color(0.6f, 0.6f, 0.58f).gamma;

        public static Color Tint(int index) => Colors[Mathf.Clamp(index, 0, Colors.Length - 1)];
        /// <summary>
        /// Packed colors are offset by one, so 0 means unset and 0x01000000 is white.
        /// </summary>
        public static int ValidateColor(int value) => value > 0 && value <= 0x01000000 ? value : 0;

        public static int Pack(Color value)
        {
            Color32 rgb = value; // Alpha is unused and deliberately stripped.
            // Example: pure red packs to 0xFF0000 + 1 = 16711681.
            return ((rgb.r << 16) | (rgb.g << 8) | rgb.b) + 1;
        }

        private static Color Unpack(int value)
        {
            int rgb = value - 1;
            return new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        }

        // An unset primary shows the default coat under its palette tint, as PrimaryTint shades it.
        public static Color Primary(int value, int legacy) =>
            ValidateColor(value) != 0 ? Unpack(value) : (DefaultPrimary.linear * Tint(legacy).linear).gamma;

        public static Color Secondary(int value) => ValidateColor(value) != 0 ? Unpack(value) : DefaultSecondary;

        // Unset colors fall back to the palette tint; custom colors become ratios against the default coat colors.
        public static Vector4 PrimaryTint(int value, int legacy) =>
            ValidateColor(value) == 0 ? (Vector4)Tint(legacy).linear : Ratio(Unpack(value), DefaultPrimary);

        public static Vector4 SecondaryTint(int value) =>
            ValidateColor(value) == 0 ? Vector4.one : Ratio(Unpack(value), DefaultSecondary);

        private static Vector4 Ratio(Color value, Color original)
        {
            value = value.linear;
            original = original.linear;
            // Per-channel multipliers relative to the default coat. The default channels are
            // nonzero, so no divide by zero.
            return new Vector4(value.r / original.r, value.g / original.g, value.b / original.b, 1f);
        }

        public static string SafeName(string value)
        {
            // A null name becomes empty and falls back to "Raccoon".
            value = (value ?? string.Empty).Trim();
            var sanitized = new StringBuilder(24);
            foreach (char c in value)
            {
                // Names may contain spaces, but no control characters or rich-text tag markers.
                if (!char.IsControl(c) && c != '<' && c != '>' && sanitized.Length < 24) sanitized.Append(c);
            }
            return sanitized.Length == 0 ? "Raccoon" : sanitized.ToString();
        }
    }
}
