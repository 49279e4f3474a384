/*
 * Defines seven status values; Success is first, so it is the enum's default zero value.
 */
using System.Runtime.CompilerServices;

namespace ValdeRo.Generator
{
    public enum GeneratorStatus
    {
        Success,
        Error,
        ErrorCleanupFailed,
        TimedOut,
        Outdated,
        AlreadyGenerating,
        SubprocessFailed,
    }
}
