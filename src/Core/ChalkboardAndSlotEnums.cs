/*
 * Declares result and action enums for chalkboard clearing, chat clicks, native writes and legacy
 * config handling; members carry no explicit values, so they number from zero.
 */
namespace GalsaVia.QoLTweaks.Core
{
    internal enum ChalkboardClearResult
    {
        Complete,
        Partial,
        Rejected
    }

    internal enum ChatClickAction
    {
        Ignore,
        CopyMessage,
        GuardedSafeLink,
        OpenNativeIdCard,
        CopyScopedIdentityEvidence,
        Denied
    }

    internal enum NativeWriteAction
    {
        Allow,
        Block,
        Redirect
    }

    internal enum LegacyConfigAction
    {
        Keep,
        RecordHash,
        Reimport
    }
}
