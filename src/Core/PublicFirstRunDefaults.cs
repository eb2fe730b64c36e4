namespace GalsaVia.QoLTweaks.Core
{
    /// <summary>
    /// First-run values for the public build. BindConfig seeds entries with them only when the
    /// key is not yet in the config file, so a changed value never overrides a saved choice.
    /// </summary>
    internal sealed class PublicFirstRunDefaultValues
    {
        public bool AutomaticCleanup { get; init; }
        public bool ManualCleanupWithOverlappingSweepMod { get; init; }
        public int MenuScalePercent { get; init; }
        public int ChatTextLimit { get; init; }
        public int ProfileTextLimit { get; init; }
        public int RoomNameLimit { get; init; }
        public bool CommunitySafetyList { get; init; }
        public bool PlayerRenderSaver { get; init; }
        public bool PerformanceOverlay { get; init; }
        public float PerformanceOverlayOffsetX { get; init; }
        public float PerformanceOverlayOffsetY { get; init; }
        public string Theme { get; init; }
    }

    internal static class PublicFirstRunDefaults
    {
        /// <summary>
        /// Each value matches the "Default ..." wording of its Config.Bind description. The
        /// overlay offsets are the fallbacks PerformanceOverlaySettingsPolicy.Normalize uses.
        /// </summary>
        public static PublicFirstRunDefaultValues Current { get; } = new PublicFirstRunDefaultValues
        {
            AutomaticCleanup = true,
            ManualCleanupWithOverlappingSweepMod = false,
            MenuScalePercent = MenuDisplayScalePolicy.AutoScalePercent,
            ChatTextLimit = InputFieldLimitPolicy.DefaultMaxChatCharacters,
            ProfileTextLimit = InputFieldLimitPolicy.DefaultMaxProfileCharacters,
            RoomNameLimit = InputFieldLimitPolicy.DefaultMaxSessionNameCharacters,
            CommunitySafetyList = true,
            // Retired feature: off, and it has no effect either way.
            PlayerRenderSaver = false,
            PerformanceOverlay = true,
            PerformanceOverlayOffsetX = 12f,
            PerformanceOverlayOffsetY = 174f,
            Theme = "Midnight Dock"
        };
    }
}
