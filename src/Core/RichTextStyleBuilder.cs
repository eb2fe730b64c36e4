/*
 * Turns a style command argument string into rich text. The first word picks a mode. "color",
 * "bold", "italic" and "bolditalic" wrap the text in a single color tag plus optional <b>/<i>. The
 * gradient modes give each visible text element its own color tag, interpolated between two or
 * three colors. "status" colors the text wrapped in parentheses. Every mode normalizes its colors
 * with TryNormalizeHex, validates the user text with RichTextDraftPolicy.TryValidate, and passes
 * the output through EnforceLength, which rejects empty or over-long results. BuildColorTag,
 * ToPlainStyleEditorText and TryNormalizeHex are also exposed to other code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// RawLength is the generated length on success, the over-long length when EnforceLength
    /// rejects output, and 0 for the other failures.
    /// </summary>
    internal sealed class RichTextStyleResult
    {
        private RichTextStyleResult(bool success, string generatedText, string message, int rawLength)
        {
            Success = success;
            GeneratedText = generatedText ?? string.Empty;
            Message = message ?? string.Empty;
            RawLength = rawLength;
        }

        public bool Success { get; }
        public string GeneratedText { get; }
        public string Message { get; }
        public int RawLength { get; }

        public static RichTextStyleResult Ok(string generatedText)
        {
            return new RichTextStyleResult(true, generatedText, "Style copied.", generatedText?.Length ?? 0);
        }

        public static RichTextStyleResult Fail(string message, int rawLength = 0)
        {
            return new RichTextStyleResult(false, string.Empty, message, rawLength);
        }
    }

    internal static class RichTextStyleBuilder
    {
        public const int DefaultMaxGeneratedCharacters = 4000;
        /// <summary>
        /// Unlike the draft policy's token pattern, this one allows '&lt;' inside a tag, so
        /// "&lt;a&lt;b&gt;" is removed as a whole.
        /// </summary>
        private static readonly Regex RichTextTagPattern =
            new Regex("<[^>]+>", RegexOptions.Compiled);
        /// <summary>
        /// Matches leftovers of tags whose '&lt;' is already gone, such as "83E&gt;",
        /// "#8833EE&gt;", "color&gt;" or "/b&gt;".
        /// </summary>
        private static readonly Regex OrphanRichTextFragmentPattern =
            new Regex("(?:#?[0-9A-Fa-f]{3}(?:[0-9A-Fa-f]{3})?>|/?(?:color|b|i|u)>)", RegexOptions.Compiled);

        public static RichTextStyleResult TryBuild(
            string arguments,
            int maxGeneratedCharacters = DefaultMaxGeneratedCharacters)
        {
            string input = (arguments ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(input))
            {
                return RichTextStyleResult.Fail(Usage(), 0);
            }

            // The mode is the first space-separated word, lowercased, so "/style BOLD ..." works
            // the same as "bold".
            string[] tokens = input.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string mode = tokens[0].ToLowerInvariant();

            switch (mode)
            {
                case "color":
                    return BuildColorMode(input, maxGeneratedCharacters, false, false);
                case "bold":
                    return BuildColorMode(input, maxGeneratedCharacters, true, false);
                case "italic":
                    return BuildColorMode(input, maxGeneratedCharacters, false, true);
                case "bolditalic":
                case "bi":
                    return BuildColorMode(input, maxGeneratedCharacters, true, true);
                case "grad":
                case "gradient":
                    return BuildGradientMode(input, maxGeneratedCharacters, 2);
                case "grad3":
                case "gradient3":
                    return BuildGradientMode(input, maxGeneratedCharacters, 3);
                case "status":
                    return BuildStatusMode(input, maxGeneratedCharacters);
                default:
                    return RichTextStyleResult.Fail(Usage(), 0);
            }
        }

        private static RichTextStyleResult BuildColorMode(
            string input,
            int maxGeneratedCharacters,
            bool bold,
            bool italic)
        {
            // Splitting into at most three parts keeps the spaces inside the text: "color #83E
            // Hello world" gives "color", "#83E" and "Hello world".
            string[] tokens = input.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 3)
            {
                return RichTextStyleResult.Fail("Style Helper: use /style color #83E Your Text.", 0);
            }

            string colorHex;
            if (!TryNormalizeHex(tokens[1], out colorHex))
            {
                return RichTextStyleResult.Fail("Style Helper: expected a hex color like #83E or #8833EE.", 0);
            }

            string textValidationMessage;
            // The user text may contain its own tags, but only if they are balanced.
            if (!RichTextDraftPolicy.TryValidate(tokens[2], out textValidationMessage))
            {
                return RichTextStyleResult.Fail("Style Helper: " + textValidationMessage, 0);
            }

            // The color tag is innermost, then italic, then bold, for example
            // "<b><i><#8833EE>Hi</color></i></b>".
            string generated = WrapStyle(BuildColorTag(colorHex, tokens[2]), bold, italic);
            return EnforceLength(generated, maxGeneratedCharacters);
        }

        private static RichTextStyleResult BuildGradientMode(
            string input,
            int maxGeneratedCharacters,
            int colorCount)
        {
            // Splits into the mode, the two or three colors, and the rest as the text.
            string[] tokens = input.Split(new[] { ' ' }, colorCount + 2, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < colorCount + 2)
            {
                return RichTextStyleResult.Fail(
                    colorCount == 2
                        ? "Style Helper: use /style gradient #83E #A59 Your Text."
                        : "Style Helper: use /style gradient3 #83E #A59 #D85 Your Text.",
                    0);
            }

            string startHex;
            string middleHex;
            if (!TryNormalizeHex(tokens[1], out startHex) ||
                !TryNormalizeHex(tokens[2], out middleHex))
            {
                return RichTextStyleResult.Fail("Style Helper: expected hex colors like #83E or #8833EE.", 0);
            }

            // In two-color mode the second color is the gradient end. endHex is replaced only in
            // three-color mode.
            string endHex = middleHex;
            string text;
            if (colorCount == 3)
            {
                if (!TryNormalizeHex(tokens[3], out endHex))
                {
                    return RichTextStyleResult.Fail("Style Helper: expected hex colors like #83E or #8833EE.", 0);
                }

                text = tokens[4];
            }
            else
            {
                text = tokens[3];
            }

            string textValidationMessage;
            if (!RichTextDraftPolicy.TryValidate(text, out textValidationMessage))
            {
                return RichTextStyleResult.Fail("Style Helper: "+ textValidationMessage, 0);
            }

            // Parse cannot fail here because every hex string has already been normalized to six
            // hex digits.
            ColorRgb start = ColorRgb.Parse(startHex);
            ColorRgb middle = ColorRgb.Parse(middleHex);
            ColorRgb end = ColorRgb.Parse(endHex);
            string generated = colorCount == 2
                ? BuildGradient(text, start, end)
                : BuildGradient(text, start, middle, end);
            return EnforceLength(generated, maxGeneratedCharacters);
        }

        private static RichTextStyleResult BuildStatusMode(string input, int maxGeneratedCharacters)
        {
            string[] tokens = input.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 3)
            {
                return RichTextStyleResult.Fail("Style Helper: use /style status #FFD45D BRB.", 0);
            }

            string colorHex;
            if (!TryNormalizeHex(tokens[1], out colorHex))
            {
                return RichTextStyleResult.Fail("Style Helper: expected a hex color like #FFD45D.", 0);
            }

            string textValidationMessage;
            if (!RichTextDraftPolicy.TryValidate(tokens[2], out textValidationMessage))
            {
                return RichTextStyleResult.Fail("Style Helper: "+ textValidationMessage, 0);
            }

            // For example, "status #FFD45D BRB" produces "<#FFD45D>(BRB)</color>".
            string generated = BuildColorTag(colorHex, "(" + tokens[2] + ")");
            return EnforceLength(generated, maxGeneratedCharacters);
        }

        internal static string BuildColorTag(string hex, string text)
        {
            string normalized;
            // An invalid hex falls back to white. The output uses the shorthand opener closed by
            // </color>, which RichTextDraftPolicy accepts as a balanced color tag.
            normalized = TryNormalizeHex(hex, out normalized) ? normalized : "FFFFFF";
            return "<#" + normalized + ">" + (text ?? string.Empty) + "</color>";
        }

        internal static string ToPlainStyleEditorText(string value)
        {
            string plain = value ?? string.Empty;
            // Stripping repeats until the text stops changing, up to eight passes, since removing
            // one fragment can leave another behind.
            for (int pass = 0; pass < 8; pass++)
            {
                string next = RichTextTagPattern.Replace(plain, string.Empty);
                next = OrphanRichTextFragmentPattern.Replace(next, string.Empty);
                if (string.Equals(next, plain, StringComparison.Ordinal))
                {
                    break;
                }

                plain = next;
            }

            // Whitespace is trimmed first and then NUL characters.
            return plain.Trim().Trim('\0');
        }

        private static string WrapStyle(string value, bool bold, bool italic)
        {
            string result = value;
            if (italic)
            {
                result = "<i>" + result + "</i>";
            }
            if (bold)
            {
                result = "<b>" + result + "</b>";
            }

            return result;
        }

        /// <summary>
        /// The two-color form passes end twice. With useMiddle false, the middle argument is never
        /// read.
        /// </summary>
        private static string BuildGradient(string text, ColorRgb start, ColorRgb end)
        {
            return BuildGradient(text, start, end, end, false);
        }

        private static string BuildGradient(
            string text,
            ColorRgb start,
            ColorRgb middle,
            ColorRgb end)
        {
            return BuildGradient(text, start, middle, end, true);
        }

        private static string BuildGradient(
            string text,
            ColorRgb start,
            ColorRgb middle,
            ColorRgb end,
            bool useMiddle)
        {
            List<GradientTextElement> elements =
                TokenizeGradientText(text ?? string.Empty);
            // Tags and whitespace are copied through uncolored and do not advance the ratio, so
            // spaces do not shift the gradient.
            int visibleCount = elements.Count(element => !element.IsTag && !element.IsWhitespace);
            if (visibleCount == 0)
            {
                // Text with no visible elements yields an empty string, which EnforceLength turns
                // into the "add some text" failure.
                return string.Empty;
            }

            StringBuilder build = new StringBuilder();
            int visibleIndex = 0;
            foreach (GradientTextElement element in elements)
            {
                if (element.IsTag || element.IsWhitespace)
                {
                    build.Append(element.Value);
                    continue;
                }

                // With five visible elements the ratios are 0, 0.25, 0.5, 0.75 and 1. A single
                // element gets the start color.
                double ratio = visibleCount == 1
                    ? 0d
                    : visibleIndex / (double)(visibleCount - 1);
                ColorRgb color = useMiddle
                    ? LerpThreePoint(start, middle, end, ratio)
                    : ColorRgb.Lerp(start, end, ratio);
                // Each element gets its own 9-character opener and 8-character "</color>", so
                // "Hello" grows from 5 to 90 characters. That growth is why the length cap matters
                // most for gradients.
                build.Append(BuildColorTag(color.ToHex(), element.Value));
                visibleIndex++;
            }

            return build.ToString();
        }

        /// <summary>
        /// A '&lt;' with a later '&gt;' becomes one tag element. Other text is split into text
        /// elements through StringInfo, so surrogate pairs and combining marks stay together and
        /// share one color.
        /// </summary>
        private static List<GradientTextElement> TokenizeGradientText(string value)
        {
            List<GradientTextElement> elements = new List<GradientTextElement>();
            int index = 0;
            while (index < value.Length)
            {
                if (value[index] == '<')
                {
                    int closing = value.IndexOf('>', index + 1);
                    if (closing >= 0)
                    {
                        elements.Add(new GradientTextElement(value.Substring(index, closing - index + 1), true));
                        index = closing + 1;
                        continue;
                    }
                }

                int nextTag = value.IndexOf('<', index);
                int end = nextTag < 0 ? value.Length : nextTag;
                if (end == index)
                {
                    // When the current '<' has no closing '>', nextTag equals index. Advancing by
                    // one emits that '<' as text and keeps the loop moving.
                    end = index + 1;
                }

                TextElementEnumerator enumerator = StringInfo.GetTextElementEnumerator(value.Substring(index, end - index));
                while (enumerator.MoveNext())
                {
                    elements.Add(new GradientTextElement(enumerator.GetTextElement(), false));
                }

                index = end;
            }

            return elements;
        }

        private static ColorRgb LerpThreePoint(ColorRgb start, ColorRgb middle, ColorRgb end, double ratio)
        {
            // The first half of the ratio blends from start to middle and the second half from
            // middle to end. A ratio of 0.75, for example, becomes Lerp(middle, end, 0.5).
            if (ratio <= 0.5d)
            {
                return ColorRgb.Lerp(start, middle, ratio * 2d);
            }

            return ColorRgb.Lerp(middle, end, (ratio - 0.5d) * 2d);
        }

        private static RichTextStyleResult EnforceLength(string generated, int maxGeneratedCharacters)
        {
            int length = generated.Length;
            // Output above maxGeneratedCharacters fails and reports its length. The check uses the
            // full generated markup, not only the visible text.
            if (length == 0)
            {
                return RichTextStyleResult.Fail("Style Helper: add some text to style.", 0);
            }

            if (length > maxGeneratedCharacters)
            {
                return RichTextStyleResult.Fail(
                    string.Format("Style Helper: generated text is too long ({0}/{1}). Shorten the text or use fewer per-letter colors.", length, maxGeneratedCharacters),
                    length);
            }

            return RichTextStyleResult.Ok(generated);
        }

        private sealed class GradientTextElement
        {
            public GradientTextElement(string value, bool isTag)
            {
                Value = value ?? string.Empty;
                IsTag = isTag;
            }

            public string Value { get; }
            public bool IsTag { get; }
            public bool IsWhitespace
            {
                // True for text elements that are empty or whitespace, never for tags.
                get { return !IsTag && string.IsNullOrWhiteSpace(Value); }
            }
        }

        private sealed class ColorRgb
        {
            private ColorRgb(int red, int green, int blue)
            {
                Red = red;
                Green = green;
                Blue = blue;
            }

            private int Red { get; }
            private int Green { get; }
            private int Blue { get; }

            /// <summary>
            /// Expects exactly six hex digits, as produced by TryNormalizeHex.
            /// </summary>
            public static ColorRgb Parse(string hex)
            {
                return new ColorRgb(
                    Convert.ToInt32(hex.Substring(0, 2), 16),
                    Convert.ToInt32(hex.Substring(2, 2), 16),
                    Convert.ToInt32(hex.Substring(4, 2), 16));
            }

            public static ColorRgb Lerp(ColorRgb start, ColorRgb end, double ratio)
            {
                return new ColorRgb(
                    LerpChannel(start.Red, end.Red, ratio),
                    LerpChannel(start.Green, end.Green, ratio),
                    LerpChannel(start.Blue, end.Blue, ratio));
            }

            public string ToHex()
            {
                // Each channel is written as two uppercase hex digits, so 153 becomes "99".
                return Red.ToString("X2") + Green.ToString("X2") + Blue.ToString("X2");
            }

            private static int LerpChannel(int start, int end, double ratio)
            {
                // Rounds halves away from zero and clamps to 0..255. For example, start 136 to end
                // 170 at ratio 0.5 gives 153, and 0 to 1 at ratio 0.5 rounds 0.5 up to 1.
                int result = (int)Math.Round(start + ((end - start) * ratio), MidpointRounding.AwayFromZero);
                if (result < 0)
                {
                    return 0;
                }
                if (result > 255)
                {
                    return 255;
                }

                return result;
            }
        }

        internal static bool TryNormalizeHex(string value, out string hex)
        {
            hex = string.Empty;
            // Surrounding spaces and any leading '#' characters are removed, then three digits are
            // expanded by doubling, so "#83E" becomes "8833EE".
            string normalized = (value ?? string.Empty).Trim().TrimStart('#');
            if (normalized.Length == 3)
            {
                normalized = new string(new[] { normalized[0], normalized[0], normalized[1], normalized[1], normalized[2], normalized[2] });
            }

            // Only six-digit colors remain valid, so four- and eight-digit forms with alpha are
            // rejected here even though RichTextDraftPolicy accepts them as shorthand tags.
            if (normalized.Length != 6 || normalized.Any(character => !Uri.IsHexDigit(character)))
            {
                return false;
            }

            hex = normalized.ToUpperInvariant();
            return true;
        }

        private static string Usage()
        {
            return "Style Helper: /style color #83E Blue, /style bold #83E Blue, /style gradient #83E #A59 Blue, /style gradient3 #83E #A59 #D85 Blue, /style status #FFD45D BRB.";
        }
    }
}
