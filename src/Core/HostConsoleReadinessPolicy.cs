/*
 * Reduces host health flags to a snapshot that holds an overall state, a label for each check and
 * one reason line. A player who is not the host gets Unavailable. Otherwise the first failing
 * required check supplies the reason and makes the state Degraded, and if none fails the state is
 * Ready. The relay flags only shape their own label and never change the overall state or the
 * reason.
 */
namespace GalsaVia.QoLTweaks.Core;

/// <summary>
/// The immutable result of HostConsoleReadinessPolicy.Resolve. It keeps the raw flags next to their
/// display labels.
/// </summary>
internal sealed class HostConsoleSnapshot
{
    internal HostConsoleSnapshot(HostConsoleOverallState overallState, bool isHost, bool rosterConverged, bool cleanupHealthy, bool reconnectHealthy, bool playerLimitHealthy, bool providerRequired, bool providerHealthy, bool relayRequired, bool relayHealthy, string hostState, string rosterState, string cleanupState, string reconnectState, string playerLimitState, string providerState, string relayState, string reason)
    {
        OverallState = overallState;
        IsHost = isHost;
        RosterConverged = rosterConverged;
        CleanupHealthy = cleanupHealthy;
        ReconnectHealthy = reconnectHealthy;
        PlayerLimitHealthy = playerLimitHealthy;
        ProviderRequired = providerRequired;
        ProviderHealthy = providerHealthy;
        RelayRequired = relayRequired;
        RelayHealthy = relayHealthy;
        HostState = hostState;
        RosterState = rosterState;
        CleanupState = cleanupState;
        ReconnectState = reconnectState;
        PlayerLimitState = playerLimitState;
        ProviderState = providerState;
        RelayState = relayState;
        Reason = reason;
    }

    internal HostConsoleOverallState OverallState { get; }
    internal bool IsHost { get; }
    internal bool RosterConverged { get; }
    internal bool CleanupHealthy { get; }
    internal bool ReconnectHealthy { get; }
    internal bool PlayerLimitHealthy { get; }
    internal bool ProviderRequired { get; }
    internal bool ProviderHealthy { get; }
    internal bool RelayRequired { get; }
    internal bool RelayHealthy { get; }
    internal string HostState { get; }
    internal string RosterState { get; }
    internal string CleanupState { get; }
    internal string ReconnectState { get; }
    internal string PlayerLimitState { get; }
    internal string ProviderState { get; }
    internal string RelayState { get; }
    internal string Reason { get; }
}

internal static class HostConsoleReadinessPolicy
{
    internal static HostConsoleSnapshot Resolve(bool isHost, bool rosterConverged, bool cleanupHealthy, bool reconnectHealthy, bool playerLimitHealthy, bool providerRequired, bool providerHealthy, bool relayRequired, bool relayHealthy)
    {
        // Optional-check labels are built first, so the Unavailable path and the normal path
        // format them the same way.
        var providerState = OptionalState(providerRequired, providerHealthy);
        var relayState = OptionalState(relayRequired, relayHealthy);
        // A non-host returns here, but the per-check labels still reflect the flags passed in.
        if (!isHost)
            return Snapshot(HostConsoleOverallState.Unavailable, isHost, rosterConverged, cleanupHealthy, reconnectHealthy, playerLimitHealthy, providerRequired, providerHealthy, relayRequired, relayHealthy, providerState, relayState, "You're not the host of this lobby.");
        // An empty result means every required check passed. Provider health counts only when the
        // provider is required.
        var failure = FirstRequiredFailure(rosterConverged, cleanupHealthy, reconnectHealthy, playerLimitHealthy, providerRequired, providerHealthy);
        return Snapshot(string.IsNullOrEmpty(failure) ? HostConsoleOverallState.Ready : HostConsoleOverallState.Degraded, isHost, rosterConverged, cleanupHealthy, reconnectHealthy, playerLimitHealthy, providerRequired, providerHealthy, relayRequired, relayHealthy, providerState, relayState, string.IsNullOrEmpty(failure) ? "All host checks are ready." : failure);
    }

    /// <summary>
    /// Host, roster, cleanup, reconnect and player-limit labels are plain Ready or Degraded. The
    /// provider and relay labels arrive already formatted.
    /// </summary>
    private static HostConsoleSnapshot Snapshot(HostConsoleOverallState state, bool host, bool roster, bool cleanup, bool reconnect, bool playerLimit, bool providerRequired, bool providerHealthy, bool relayRequired, bool relayHealthy, string provider, string relay, string reason) => new(state, host, roster, cleanup, reconnect, playerLimit, providerRequired, providerHealthy, relayRequired, relayHealthy, ReadyOrDegraded(host), ReadyOrDegraded(roster), ReadyOrDegraded(cleanup), ReadyOrDegraded(reconnect), ReadyOrDegraded(playerLimit), provider, relay, reason);

    /// <summary>
    /// Checks run in a fixed priority order and stop at the first failure. An unconverged roster
    /// therefore hides every later problem.
    /// </summary>
    private static string FirstRequiredFailure(bool roster, bool cleanup, bool reconnect, bool playerLimit, bool providerRequired, bool providerHealthy)
    {
        if (!roster) return "Still matching players.";
        if (!cleanup) return "Automatic cleanup needs attention.";
        if (!reconnect) return "Reconnect protection needs attention.";
        if (!playerLimit) return "Large-lobby support needs attention.";
        if (providerRequired && !providerHealthy) return "A required host add-on needs attention.";
        return string.Empty;
    }

    /// <summary>
    /// There are four outcomes. Required and healthy gives Ready, and required and unhealthy gives
    /// Degraded. Optional and healthy gives "Ready (optional)", and optional and unhealthy gives
    /// "Optional / off".
    /// </summary>
    private static string OptionalState(bool required, bool healthy) => required ? healthy ? "Ready" : "Degraded" : healthy ? "Ready (optional)" : "Optional / off";
    private static string ReadyOrDegraded(bool value) => value ? "Ready" : "Degraded";
}
