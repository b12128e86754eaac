/*
 * Mod version, kept as a compile-time constant.
 */
namespace SwarmKit;

/// <summary>
/// Version du mod.
/// </summary>
internal static class BuildStamp
{
    public const string Version = "1.0.0";
}
