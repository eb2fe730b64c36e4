using System;
using System.Text;

namespace GalsaVia.QoLTweaks.Core;

// Builds the key that decides when the host health heartbeat is logged again.
// Tokens starting with "lobby=" are left out of the key.
internal static class HostHealthHeartbeatLogPolicy
{
    /// <summary>
    /// Example: compat ok, 3 keys and "max=8 lobby=12 open" give "compat-ok|3|max=8|open". A change
    /// of lobby alone never causes a new log.
    /// </summary>
    internal static string BuildKey(bool heartbeatCompatOk, int refreshedSurfaceKeys, string playerLimitText)
    {
        var builder = new StringBuilder();
        builder.Append(heartbeatCompatOk ? "compat-ok" : "compat-failed");
        builder.Append('|').Append(refreshedSurfaceKeys);
        foreach (var token in (playerLimitText ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!token.StartsWith("lobby=", StringComparison.Ordinal))
                builder.Append('|').Append(token);
        }

        return builder.ToString();
    }

    /// <summary>
    /// BuildKey never returns null, so a null lastKey always logs.
    /// </summary>
    internal static bool ShouldLog(string lastKey, string key)
        => !string.Equals(lastKey, key, StringComparison.Ordinal);
}
