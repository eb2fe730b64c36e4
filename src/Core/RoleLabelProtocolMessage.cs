/*
 * Immutable value holding a role-label action with its issue time, nonce and label. The
 * constructor replaces a null nonce or label with an empty string.
 */
using System;

namespace GalsaVia.QoLTweaks.Core
{
    internal readonly struct RoleLabelProtocolMessage
    {
        internal RoleLabelProtocolMessage(
            RoleLabelProtocolAction action,
            long issuedUnixSeconds,
            string nonce,
            string label)
        {
            Action = action;
            IssuedUnixSeconds = issuedUnixSeconds;
            // A default instance still has null Nonce and Label, because only this constructor
            // substitutes empty strings.
            Nonce = nonce ?? string.Empty;
            Label = label ?? string.Empty;
        }

        internal RoleLabelProtocolAction Action { get; }
        internal long IssuedUnixSeconds { get; }
        internal string Nonce { get; }
        internal string Label { get; }
    }
}
