using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// How the previous run ended, judged from the marker it left behind.
    /// </summary>
    internal enum SessionRunClassification
    {
        None,
        CleanClose,
        Unclean,
        StillRunning,
        Uncertain
    }

    internal sealed class SessionRunMarker
    {
        internal SessionRunMarker(string buildVersion, int processId, long startedUtcTicks,
            long heartbeatUtcTicks, bool cleanClose, string source)
        {
            BuildVersion = buildVersion ?? string.Empty;
            ProcessId = processId;
            StartedUtcTicks = startedUtcTicks;
            HeartbeatUtcTicks = heartbeatUtcTicks;
            CleanClose = cleanClose;
            Source = source ?? string.Empty;
        }

        internal string BuildVersion { get; }
        internal int ProcessId { get; }
        internal long StartedUtcTicks { get; }
        internal long HeartbeatUtcTicks { get; }
        internal bool CleanClose { get; }
        internal string Source { get; }
    }

    /// <summary>
    /// A running marker is rewritten every heartbeat and turned into a clean-close marker on
    /// exit, so a running marker found at the next start means the run did not close cleanly.
    /// The file holds one key=value pair per line.
    /// </summary>
    internal static class SessionRunMarkerPolicy
    {
        internal const int FormatVersion = 1;
        private const string Running = "running";
        private const string CleanClose = "clean-close";

        internal static SessionRunMarker CreateRunning(string buildVersion, int processId,
            long processStartUtcTicks, long nowUtcTicks, string source)
        {
            return new SessionRunMarker(buildVersion, processId, processStartUtcTicks, nowUtcTicks, false, source);
        }

        internal static SessionRunMarker WithHeartbeat(SessionRunMarker marker, long nowUtcTicks, string source)
        {
            return new SessionRunMarker(marker.BuildVersion, marker.ProcessId, marker.StartedUtcTicks,
                nowUtcTicks, marker.CleanClose, source);
        }

        internal static SessionRunMarker CreateCleanClose(SessionRunMarker marker, long nowUtcTicks)
        {
            return new SessionRunMarker(marker.BuildVersion, marker.ProcessId, marker.StartedUtcTicks,
                nowUtcTicks, true, marker.Source);
        }

        internal static string Serialize(SessionRunMarker marker)
        {
            return "version=" + FormatVersion.ToString(CultureInfo.InvariantCulture) + "\n" +
                "build=" + OneLine(marker.BuildVersion) + "\n" +
                "pid=" + marker.ProcessId.ToString(CultureInfo.InvariantCulture) + "\n" +
                "started=" + marker.StartedUtcTicks.ToString(CultureInfo.InvariantCulture) + "\n" +
                "heartbeat=" + marker.HeartbeatUtcTicks.ToString(CultureInfo.InvariantCulture) + "\n" +
                "state=" + (marker.CleanClose ? CleanClose : Running) + "\n" +
                "source=" + OneLine(marker.Source) + "\n";
        }

        /// <summary>
        /// False for any other version, a missing or unreadable number, or an unknown state.
        /// </summary>
        internal static bool TryParse(string text, out SessionRunMarker marker)
        {
            marker = null;
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in (text ?? string.Empty).Split('\n'))
            {
                int separator = line.IndexOf('=');
                if (separator > 0)
                {
                    values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).TrimEnd('\r');
                }
            }

            if (!values.TryGetValue("version", out string version) || version != FormatVersion.ToString(CultureInfo.InvariantCulture)
                || !TryGetLong(values, "pid", out long processId) || processId < 0 || processId > int.MaxValue
                || !TryGetLong(values, "started", out long started)
                || !TryGetLong(values, "heartbeat", out long heartbeat)
                || !values.TryGetValue("state", out string state) || (state != Running && state != CleanClose))
            {
                return false;
            }

            values.TryGetValue("build", out string build);
            values.TryGetValue("source", out string source);
            marker = new SessionRunMarker(build, (int)processId, started, heartbeat, state == CleanClose, source);
            return true;
        }

        /// <summary>
        /// A clean-close marker is CleanClose. A running marker whose process is still alive
        /// (same id and start time) is StillRunning, e.g. a second copy of the game. Times that
        /// cannot be right (a heartbeat before the start or after now) give Uncertain. Anything
        /// else is Unclean: the run stopped without closing.
        /// </summary>
        internal static SessionRunClassification ClassifyPrior(SessionRunMarker prior, long nowUtcTicks,
            bool processAlive, bool sameProcess)
        {
            if (prior == null)
            {
                return SessionRunClassification.None;
            }

            if (prior.CleanClose)
            {
                return SessionRunClassification.CleanClose;
            }

            if (processAlive && sameProcess)
            {
                return SessionRunClassification.StillRunning;
            }

            if (prior.HeartbeatUtcTicks < prior.StartedUtcTicks || prior.HeartbeatUtcTicks > nowUtcTicks)
            {
                return SessionRunClassification.Uncertain;
            }

            return SessionRunClassification.Unclean;
        }

        private static bool TryGetLong(Dictionary<string, string> values, string key, out long value)
        {
            value = 0;
            return values.TryGetValue(key, out string text)
                && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        private static string OneLine(string value)
        {
            return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        }
    }
}
