/*
 * Groups compile-time string constants for a build name, version and DLL file name.
 */
namespace ValheimThreeCompatibility;

internal static class BuildTarget
{
    public const string Name = "CLLCCompatibility";
    public const string Version = "1.0.3";
    public const string TargetFile = "CreatureLevelControl.dll";
}
