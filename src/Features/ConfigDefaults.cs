namespace GalsaVia.QoLTweaks.Features
{
    /// <summary>
    /// The first-run values the QoL menu's Customize rows offer as their default. They equal the
    /// Config.Bind defaults in Plugin.BindConfig, so change them together.
    /// </summary>
    internal static class ConfigDefaults
    {
        public const int SweepIntervalMinutes = Core.SweepSettingsPolicy.DefaultIntervalMinutes;
        public const int RejoinHoldSeconds = Plugin.LockedReconnectLobbyGraceSeconds;
        public const int FlyPrecisionPercent = Core.FlyCameraPolicy.DefaultPrecisionPercent;
    }
}
