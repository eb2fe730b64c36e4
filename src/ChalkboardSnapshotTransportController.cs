/*
 * Keeps a process-wide rollback flag and prepares a QuadPainterGPU board for a full snapshot.
 * MarkRollbackUnresolved sets the flag and a short reason, and both stay in place until
 * ResetForBoardSetChange clears them. PrepareForFullSnapshot reaches the board's private pixel
 * queue and render texture through reflected fields and empties both. It returns false when
 * persistence is unavailable, a field can't be read, or clearing throws. The flag and the snapshot
 * preparation share no state.
 */
using System.Reflection;
using GalsaVia.QoLTweaks.Patches;
using HarmonyLib;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    /// <summary>
    /// Prepares a Chalkboards board for a full snapshot. It also tracks an unresolved
    /// rollback, which blocks destructive actions until the board set changes.
    /// </summary>
    internal static class ChalkboardSnapshotTransportController
    {
        /// <summary>
        /// Both field handles are looked up by name once per process. If a lookup returns null, the
        /// ?. in PrepareForFullSnapshot yields null and the method returns false instead of
        /// throwing.
        /// </summary>
        private static readonly FieldInfo RenderTextureField = AccessTools.Field(typeof(QuadPainterGPU), "_rt");
        private static readonly FieldInfo PendingPixelsField = AccessTools.Field(typeof(QuadPainterGPU), "_pixelsToUpdate");
        private static bool _destructiveActionsBlocked;
        private static string _rollbackFailure = string.Empty;

        internal static bool DestructiveActionsBlocked => _destructiveActionsBlocked;

        /// <summary>
        /// This is display text. A reason of "write failed" shows as "unresolved (write failed)",
        /// and a cleared flag shows "ready".
        /// </summary>
        internal static string RollbackState => _destructiveActionsBlocked
            ? "unresolved (" + _rollbackFailure + ")"
            : "ready";

        internal static void MarkRollbackUnresolved(string reason)
        {
            _destructiveActionsBlocked = true;
            // Each call replaces the stored reason rather than adding to it, and the reason passes
            // through Bound first.
            _rollbackFailure = Bound(reason);
        }

        internal static void ResetForBoardSetChange()
        {
            _destructiveActionsBlocked = false;
            _rollbackFailure = string.Empty;
        }

        /// <summary>
        /// Clears the board's pending-pixel queue and its render target before a full
        /// snapshot. Queued incremental pixels then cannot later patch over the snapshot.
        /// </summary>
        internal static bool PrepareForFullSnapshot(QuadPainterGPU board)
        {
            if (!ChalkboardPersistenceController.Available || board == null)
            {
                return false;
            }

            try
            {
                RenderTexture render = RenderTextureField?.GetValue(board) as RenderTexture;
                var pending = PendingPixelsField?.GetValue(board)
                    as System.Collections.Generic.Dictionary<Vector2Int, Color>;
                if (render == null || pending == null)
                {
                    return false;
                }

                // The queue is emptied before the texture, and the method returns false without
                // touching either when the texture or the queue is missing.
                pending.Clear();
                // The global active render target is saved so that GL.Clear hits only the board's
                // texture. The finally block restores it even if the clear throws.
                RenderTexture previous = RenderTexture.active;
                try
                {
                    RenderTexture.active = render;
                    // Clears both depth and colour, and the colour becomes fully transparent.
                    GL.Clear(true, true, Color.clear);
                }
                finally
                {
                    RenderTexture.active = previous;
                }

                return true;
            }
            catch (System.Exception exception)
            {
                Plugin.Log?.LogDebug(
                    "Chalkboard full-snapshot render clear skipped safely: " +
                    exception.GetType().Name + ": " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// A null reason becomes "unknown". CR and LF become spaces so the reason stays on one
        /// line, and the result is trimmed and cut to its first 96 characters, so a 150-character
        /// reason keeps 96.
        /// </summary>
        private static string Bound(string value)
        {
            string cleaned = (value ?? "unknown")
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();
            return cleaned.Length > 96 ? cleaned.Substring(0, 96) : cleaned;
        }
    }
}
