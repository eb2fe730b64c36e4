/*
 * ModSuitePaths holds the process-wide layout. Until InitializeAtStartup runs, Current lazily
 * builds the legacy layout. InitializeAtStartup runs migration and switches to the new layout only
 * when migration reports it ready. RunRetentionInBackground tidies the suite folders on the thread
 * pool, and only in the new layout.
 */
using System;
using System.Threading;
using BepInEx;

namespace GalsaVia.QoLTweaks
{
    internal static class ModSuitePaths
    {
        private static ModSuiteLayout _current;

        internal static ModSuiteLayout Current
        {
            get
            {
                return _current ?? (_current = ModSuiteLayout.For(
                    BepInEx.Paths.BepInExRootPath,
                    BepInEx.Paths.ConfigPath,
                    true));
            }
        }

        internal static ModSuiteMigrationResult InitializeAtStartup(Action<string> warn)
        {
            ModSuiteMigrationResult result = ModSuiteMigration.Run(
                BepInEx.Paths.BepInExRootPath,
                BepInEx.Paths.ConfigPath,
                DateTime.Now,
                warn);
            // A migration that is not ready keeps the legacy paths in use.
            _current = ModSuiteLayout.For(
                BepInEx.Paths.BepInExRootPath,
                BepInEx.Paths.ConfigPath,
                !result.LayoutReady);
            return result;
        }

        internal static void RunRetentionInBackground(string currentSessionDirectory)
        {
            // Captured before queuing, so the background work uses the layout in effect at the
            // call.
            ModSuiteLayout layout = Current;
            if (layout.LegacyMode) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Retention gets UTC ticks and the folder size ceiling; any exception is
                    // logged at debug level and never reaches the caller's thread.
                    string summary = ModSuiteRetention.Run(
                        layout, currentSessionDirectory, DateTime.UtcNow.Ticks, Core.ModSuiteLayoutPolicy.FolderCeilingBytes);
                    Plugin.Log?.LogInfo("[GalsaViaFiles] tidy-up: " + summary + ".");
                }
                catch (Exception exception)
                {
                    Plugin.Log?.LogDebug("[GalsaViaFiles] tidy-up skipped safely: " +
                                         exception.GetType().Name + ": " + exception.Message);
                }
            });
        }
    }
}
