/*
 * Clamps the player's movement multipliers and converts a saved position to and from text.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace GalsaVia.QoLTweaks.Core
{
    internal static class SelfMovementPolicy
    {
        internal static float ClampSpeed(float multiplier)
        {
            // Speed and jump share the range 0.25 to 5; for example, 7 becomes 5 and 0.1 becomes
            // 0.25.
            return Math.Max(0.25f, Math.Min(5f, multiplier));
        }

        internal static float ClampJump(float multiplier)
        {
            return Math.Max(0.25f, Math.Min(5f, multiplier));
        }

        internal static float ClampGravity(float multiplier)
        {
            // Gravity may go lower than the others, down to 0.1.
            return Math.Max(0.1f, Math.Min(5f, multiplier));
        }

        /// <summary>
        /// The saved-position format "x,y,z" in the invariant culture, e.g. "12.5,3,-40.125".
        /// </summary>
        internal static string FormatPosition(Vector3 position)
        {
            // Each axis keeps up to three decimals with trailing zeros dropped, so 1.23456 is
            // saved as "1.235". The invariant culture keeps ',' free to act as the field
            // separator.
            return string.Join(",",
                position.x.ToString("0.###", CultureInfo.InvariantCulture),
                position.y.ToString("0.###", CultureInfo.InvariantCulture),
                position.z.ToString("0.###", CultureInfo.InvariantCulture));
        }

        internal static bool TryParsePosition(string text, out Vector3 position)
        {
            position = default(Vector3);
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Exactly three comma-separated parts are required; spaces around each part are
            // allowed.
            string[] parts = text.Split(',');
            if (parts.Length != 3)
            {
                return false;
            }

            var values = new float[3];
            for (int i = 0; i < 3; i++)
            {
                // "NaN" and "Infinity" parse in the invariant culture, and overflowing text such
                // as "1e40" either fails to parse or becomes infinity, so all of these are refused
                // here.
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])
                    || float.IsNaN(values[i]) || float.IsInfinity(values[i]))
                {
                    return false;
                }
            }

            position = new Vector3(values[0], values[1], values[2]);
            return true;
        }
    }
}
