/*
 * Provides the mod's IMGUI look: a fixed table of named colour palettes, case-insensitive lookup
 * and cycling by name, and builders that copy a source GUIStyle and give each of its eight states
 * a background texture and text colour. Every style builder goes through ApplyState, which takes
 * textures from GetPanelTexture, so styles share one cached 3x3 texture per fill/border pair
 * instead of allocating one per call. The caches hold Unity objects that can be destroyed under
 * them. Lookups drop destroyed entries and ReleaseRuntimeTextures destroys them all, and both bump
 * RuntimeTextureGeneration. Text contrast uses sRGB relative luminance to choose between dark and
 * white text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    internal static class GalsaViaUiTheme
    {
        /// <summary>
        /// Must equal the Key of an entry in Palettes: Normalize returns it for blank or unknown
        /// input, and GetDefaultPalette looks it up, falling back to the first entry if it were
        /// absent.
        /// </summary>
        public const string DefaultThemeKey = "GalsaVia Harbor";

        /// <summary>
        /// Reads the configured preset on every access. A null config entry yields null, which
        /// Normalize turns into the default, so this always returns a palette from the table.
        /// </summary>
        public static GalsaViaUiThemePalette Current => Get(Plugin.UiThemePreset?.Value);

        /// <summary>
        /// Builds a new array on each access, in table order, which is also the order Next cycles
        /// through.
        /// </summary>
        public static string[] Names => Array.ConvertAll(Palettes, palette => palette.DisplayName);

        /// <summary>
        /// Matches after normalizing, so surrounding spaces and letter case are ignored, and an
        /// unmatched name yields the default palette rather than null.
        /// </summary>
        public static GalsaViaUiThemePalette Get(string requested)
        {
            string normalized = Normalize(requested);
            foreach (GalsaViaUiThemePalette palette in Palettes)
            {
                if (string.Equals(palette.Key, normalized, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(palette.DisplayName, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return palette;
                }
            }

            return GetDefaultPalette();
        }

        /// <summary>
        /// Maps any input to a palette Key. Null, empty or whitespace gives DefaultThemeKey, and so
        /// does anything that matches no entry. A case-insensitive match on Key or DisplayName
        /// gives that palette's canonical Key, so "  midnight dock " becomes "Midnight Dock".
        /// </summary>
        public static string Normalize(string requested)
        {
            string value = (requested ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return DefaultThemeKey;
            }

            foreach (GalsaViaUiThemePalette palette in Palettes)
            {
                if (string.Equals(palette.Key, value, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(palette.DisplayName, value, StringComparison.OrdinalIgnoreCase))
                {
                    return palette.Key;
                }
            }

            return DefaultThemeKey;
        }

        /// <summary>
        /// Returns the Key after the requested one and wraps at the end: with four entries,
        /// "Midnight Dock" (index 3) gives (3 + 1) % 4 = 0, which is "GalsaVia Harbor". Unknown
        /// input first normalizes to the default at index 0, so it yields "OG".
        /// </summary>
        public static string Next(string requested)
        {
            string current = Normalize(requested);
            for (int i = 0; i < Palettes.Length; i++)
            {
                if (string.Equals(Palettes[i].Key, current, StringComparison.OrdinalIgnoreCase))
                {
                    return Palettes[(i + 1) % Palettes.Length].Key;
                }
            }

            return GetDefaultPalette().Key;
        }

        private static GalsaViaUiThemePalette GetDefaultPalette()
        {
            foreach (GalsaViaUiThemePalette palette in Palettes)
            {
                if (string.Equals(palette.Key, DefaultThemeKey, StringComparison.OrdinalIgnoreCase))
                {
                    return palette;
                }
            }

            return Palettes[0];
        }

        /// <summary>
        /// Copies source so the caller's style is untouched, and turns off rich text so typed
        /// markup shows literally. The 1-pixel border keeps the panel texture's outer pixels as the
        /// frame and stretches only its centre.
        /// </summary>
        public static GUIStyle CreateTextInputStyle(
            GUIStyle source,
            GalsaViaUiThemePalette palette,
            int fontSize,
            bool wordWrap)
        {
            GUIStyle style = new GUIStyle(source)
            {
                richText = false,
                fontSize = fontSize,
                wordWrap = wordWrap,
                border = new RectOffset(1, 1, 1, 1),
                padding = new RectOffset(8, 8, 5, 5)
            };

            // Normal and hover keep the resting border, while active and focused use the focused
            // colours. The on* states mirror the plain ones, so a toggled style looks the same.
            ApplyState(style.normal, palette.FieldBackground, palette.FieldBorder, palette.FieldText);
            ApplyState(style.hover, palette.FieldHoverBackground, palette.FieldBorder, palette.FieldText);
            ApplyState(style.active, palette.FieldFocusedBackground, palette.FieldFocusedBorder, palette.FieldText);
            ApplyState(style.focused, palette.FieldFocusedBackground, palette.FieldFocusedBorder, palette.FieldText);
            ApplyState(style.onNormal, palette.FieldBackground, palette.FieldBorder, palette.FieldText);
            ApplyState(style.onHover, palette.FieldHoverBackground, palette.FieldBorder, palette.FieldText);
            ApplyState(style.onActive, palette.FieldFocusedBackground, palette.FieldFocusedBorder, palette.FieldText);
            ApplyState(style.onFocused, palette.FieldFocusedBackground, palette.FieldFocusedBorder, palette.FieldText);
            return style;
        }

        public static GUIStyle CreateStateButtonStyle(
            GUIStyle source, Color fill, Color border, Color text, int fontSize)
        {
            GUIStyle style = new GUIStyle(source)
            {
                fontSize = fontSize,
                fontStyle = FontStyle.Bold,
                border = new RectOffset(1, 1, 1, 1)
            };

            // The text colour sets the tint direction: light text (luminance at least 0.5) darkens
            // the fill toward black, and dark text lightens it toward white. With fill grey 0.5
            // and black text, hover is 0.5 + 0.11 × 0.5 = 0.555 per channel and active is 0.5 +
            // 0.20 × 0.5 = 0.6.
            bool lightText = RelativeLuminance(text) >= 0.5f;
            Color hover = Color.Lerp(fill, lightText ? Color.black : Color.white, lightText ? 0.08f : 0.11f);
            Color active = Color.Lerp(fill, lightText ? Color.black : Color.white, lightText ? 0.18f : 0.20f);
            ApplyState(style.normal, fill, border, text);
            ApplyState(style.hover, hover, Color.Lerp(border, Color.white, 0.16f), text);
            ApplyState(style.active, active, border, text);
            ApplyState(style.focused, hover, Color.Lerp(border, Color.white, 0.16f), text);
            ApplyState(style.onNormal, fill, border, text);
            ApplyState(style.onHover, hover, Color.Lerp(border, Color.white, 0.16f), text);
            ApplyState(style.onActive, active, border, text);
            ApplyState(style.onFocused, hover, Color.Lerp(border, Color.white, 0.16f), text);
            return style;
        }

        /// <summary>
        /// Builds a state button whose fill and text come from the palette's neutral-button colours
        /// and whose border is the field border.
        /// </summary>
        public static GUIStyle CreateNeutralButtonStyle(GUIStyle source, GalsaViaUiThemePalette palette, int fontSize)
        {
            return CreateStateButtonStyle(
                source, palette.NeutralButtonAccent, palette.FieldBorder, palette.NeutralButtonText, fontSize);
        }

        /// <summary>
        /// Ignores any palette and uses fixed colours: a white fill, light and darker grey for
        /// hover and active, a black border and white text in every state.
        /// </summary>
        public static GUIStyle CreateSwatchButtonStyle(GUIStyle source, int fontSize)
        {
            GUIStyle style = new GUIStyle(source)
            {
                fontSize = fontSize,
                fontStyle = FontStyle.Bold,
                border = new RectOffset(1, 1, 1, 1)
            };

            Color fill = new Color(1f, 1f, 1f, 1f);
            Color hover = new Color(0.92f, 0.92f, 0.92f, 1f);
            Color active = new Color(0.82f, 0.82f, 0.82f, 1f);
            ApplyState(style.normal, fill, Color.black, Color.white);
            ApplyState(style.hover, hover, Color.black, Color.white);
            ApplyState(style.active, active, Color.black, Color.white);
            ApplyState(style.focused, hover, Color.black, Color.white);
            ApplyState(style.onNormal, fill, Color.black, Color.white);
            ApplyState(style.onHover, hover, Color.black, Color.white);
            ApplyState(style.onActive, active, Color.black, Color.white);
            ApplyState(style.onFocused, hover, Color.black, Color.white);
            return style;
        }

        /// <summary>
        /// Chooses whichever of the palette's dark text colour and white contrasts more with the
        /// background, and dark wins ties. A null palette uses black as the dark colour. For a
        /// background of grey 0.5 the luminance is about 0.214, so white scores 1.05 / 0.264 ≈ 4.0
        /// and black scores 0.264 / 0.05 ≈ 5.3, and black is chosen.
        /// </summary>
        public static Color BestTextColor(Color background, GalsaViaUiThemePalette palette)
        {
            Color dark = palette?.DarkStateText ?? Color.black;
            float darkRatio = ContrastRatio(dark, background);
            float lightRatio = ContrastRatio(Color.white, background);
            return darkRatio >= lightRatio ? dark : Color.white;
        }

        /// <summary>
        /// Divides the lighter luminance plus 0.05 by the darker plus 0.05, so argument order does
        /// not matter. The result runs from 1 for equal colours to 21 for white against black (1.05
        /// / 0.05).
        /// </summary>
        private static float ContrastRatio(Color first, Color second)
        {
            float firstLuminance = RelativeLuminance(first);
            float secondLuminance = RelativeLuminance(second);
            float lighter = Math.Max(firstLuminance, secondLuminance);
            float darker = Math.Min(firstLuminance, secondLuminance);
            return (lighter + 0.05f) / (darker + 0.05f);
        }

        private static float RelativeLuminance(Color color)
        {
            return 0.2126f * Linearize(color.r) +
                0.7152f * Linearize(color.g) +
                0.0722f * Linearize(color.b);
        }

        /// <summary>
        /// Undoes sRGB gamma: values up to 0.03928 scale linearly and larger ones follow the power
        /// curve, so 0.5 becomes about 0.214.
        /// </summary>
        private static float Linearize(float channel)
        {
            return channel <= 0.03928f
                ? channel / 12.92f
                : (float)Math.Pow((channel + 0.055f) / 1.055f, 2.4f);
        }

        /// <summary>
        /// Returns one shared 1x1 texture per colour key. A cached entry that Unity reports as null
        /// has been destroyed, so it is dropped, the generation counter is bumped, and a new
        /// texture is made.
        /// </summary>
        public static Texture2D GetSolidTexture(Color color)
        {
            string key = ColorKey(color);
            if (SolidTextures.TryGetValue(key, out Texture2D cached))
            {
                if (cached != null)
                {
                    return cached;
                }

                SolidTextures.Remove(key);
                RuntimeTextureGeneration++;
            }

            Texture2D texture = new Texture2D(1, 1)
            {
                name = "GalsaViaUi-Solid-" + key,
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Point
            };
            texture.SetPixel(0, 0, color);
            texture.Apply();
            SolidTextures[key] = texture;
            return texture;
        }

        /// <summary>
        /// Works like GetSolidTexture but is keyed on both colours, e.g. "FF0000FF-000000FF" for an
        /// opaque red fill with an opaque black border. The result is a 3x3 texture whose eight
        /// outer pixels are the border and whose single centre pixel is the fill.
        /// </summary>
        public static Texture2D GetPanelTexture(Color fill, Color border)
        {
            string key = ColorKey(fill) + "-" + ColorKey(border);
            if (PanelTextures.TryGetValue(key, out Texture2D cached))
            {
                if (cached != null)
                {
                    return cached;
                }

                PanelTextures.Remove(key);
                RuntimeTextureGeneration++;
            }

            Texture2D texture = new Texture2D(3, 3)
            {
                name = "GalsaViaUi-Panel-" + key,
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Point
            };

            for (int y = 0; y < 3; y++)
            {
                for (int x = 0; x < 3; x++)
                {
                    bool edge = x == 0 || y == 0 || x == 2 || y == 2;
                    texture.SetPixel(x, y, edge ? border : fill);
                }
            }
            texture.Apply();
            PanelTextures[key] = texture;
            return texture;
        }

        /// <summary>
        /// Returns true when every cached texture is still alive, which includes the case where
        /// both caches are empty. One destroyed entry in either cache makes it false.
        /// </summary>
        public static bool AreRuntimeTexturesAlive()
        {
            foreach (Texture2D texture in SolidTextures.Values)
            {
                if (texture == null)
                {
                    return false;
                }
            }
            foreach (Texture2D texture in PanelTextures.Values)
            {
                if (texture == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Destroys every live cached texture, empties both caches and bumps the generation. Styles
        /// built earlier still point at these textures, so they must be rebuilt. Object.Destroy is
        /// deferred rather than immediate.
        /// </summary>
        public static void ReleaseRuntimeTextures()
        {
            foreach (Texture2D texture in SolidTextures.Values)
            {
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }
            foreach (Texture2D texture in PanelTextures.Values)
            {
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }
            SolidTextures.Clear();
            PanelTextures.Clear();
            RuntimeTextureGeneration++;
        }

        /// <summary>
        /// Converts through Color32, which clamps each channel and scales it to a byte, then writes
        /// RRGGBBAA hex, so opaque red gives "FF0000FF". Colours that round to the same bytes share
        /// a cache entry.
        /// </summary>
        private static string ColorKey(Color color)
        {
            Color32 value = color;
            return value.r.ToString("X2") + value.g.ToString("X2") + value.b.ToString("X2") + value.a.ToString("X2");
        }

        private static void ApplyState(GUIStyleState state, Color fill, Color border, Color text)
        {
            state.background = GetPanelTexture(fill, border);
            state.textColor = text;
        }

        private static readonly Dictionary<string, Texture2D> SolidTextures =
            new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Texture2D> PanelTextures =
            new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        /// <summary>
        /// Starts at 1 and only increases: once per destroyed entry dropped and once per release.
        /// Comparing a saved value against it tells whether the cached textures were replaced since
        /// then.
        /// </summary>
        public static int RuntimeTextureGeneration { get; private set; } = 1;

        /// <summary>
        /// Table order sets the order of Names and of Next, and the first entry is the default. In
        /// each entry Key and DisplayName are identical, so matching by either finds the same
        /// palette.
        /// </summary>
        private static readonly GalsaViaUiThemePalette[] Palettes = new[]
        {
            new GalsaViaUiThemePalette(
                "GalsaVia Harbor",
                "GalsaVia Harbor",
                new Color(0.930f, 0.875f, 0.790f, 0.995f),
                new Color(0.985f, 0.950f, 0.880f, 0.995f),
                new Color(0.055f, 0.075f, 0.115f, 1f),
                new Color(0.840f, 0.950f, 0.980f, 1f),
                new Color(0.200f, 0.160f, 0.150f, 1f),
                new Color(0.350f, 0.290f, 0.270f, 1f),
                new Color(0.220f, 0.180f, 0.170f, 1f),
                new Color(1f, 0.960f, 0.880f, 1f),
                new Color(0.120f, 0.100f, 0.100f, 1f),
                new Color(0.985f, 0.950f, 0.880f, 0.980f)),

            new GalsaViaUiThemePalette(
                "OG",
                "OG",
                new Color(0.930f, 0.900f, 0.830f, 0.990f),
                new Color(0.840f, 0.800f, 0.720f, 0.980f),
                new Color(0.550f, 0.520f, 0.470f, 1f),
                new Color(0.120f, 0.090f, 0.100f, 1f),
                new Color(0.220f, 0.140f, 0.170f, 1f),
                new Color(0.340f, 0.260f, 0.290f, 1f),
                new Color(0.240f, 0.170f, 0.200f, 1f),
                Color.white,
                new Color(0.140f, 0.110f, 0.120f, 1f),
                new Color(0.280f, 0.270f, 0.250f, 0.96f)),

            new GalsaViaUiThemePalette(
                "Vanilla Cream OT",
                "Vanilla Cream OT",
                new Color(0.980f, 0.930f, 0.840f, 0.990f),
                new Color(0.910f, 0.820f, 0.690f, 0.980f),
                new Color(0.910f, 0.490f, 0.420f, 1f),
                new Color(0.230f, 0.140f, 0.16f, 1f),
                new Color(0.320f, 0.220f, 0.25f, 1f),
                new Color(0.430f, 0.310f, 0.330f, 1f),
                new Color(0.310f, 0.220f, 0.250f, 1f),
                Color.white,
                new Color(0.150f, 0.110f, 0.120f, 1f),
                new Color(0.3900f, 0.3100f, 0.2700f, 0.96f)),

            new GalsaViaUiThemePalette(
                "Midnight Dock",
                "Midnight Dock",
                new Color(0.080f, 0.100f, 0.160f, 0.990f),
                new Color(0.130f, 0.160f, 0.240f, 0.980f),
                new Color(0.080f, 0.360f, 0.420f, 1f),
                new Color(0.880f, 0.980f, 1f, 1f),
                new Color(0.910f, 0.960f, 1f, 1f),
                new Color(0.720f, 0.820f, 0.900f, 1f),
                new Color(0.890f, 0.940f, 1f, 1f),
                new Color(1f, 0.910f, 0.420f, 1f),
                new Color(0.960f, 0.980f, 1f, 1f),
                new Color(0.040f, 0.05f, 0.080f, 0.97f))
        };
    }
}
