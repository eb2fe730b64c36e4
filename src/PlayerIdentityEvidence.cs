/*
 * Mutable holder for one player's identifying details, with every string starting empty and the
 * role starting as "PLAYER" rather than null.
 */
using GalsaVia.QoLTweaks.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GalsaVia.QoLTweaks
{
    internal sealed class PlayerIdentityEvidence
    {
        internal ulong PurrNetId;
        internal int TransformInstanceId;
        internal string SteamId = string.Empty;
        internal string DisplayName = string.Empty;
        internal string DisplayNameRaw = string.Empty;
        internal string SteamPersona = string.Empty;
        internal string Role = "PLAYER";
        internal bool IsLocal;
        /// <summary>
        /// Defaults to -1 until a roster index is assigned.
        /// </summary>
        internal int RosterIndex = -1;
        internal string NetworkPlayerId = string.Empty;
    }
}
