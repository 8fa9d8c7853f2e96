/*
 * Declares the mod to MelonLoader and holds the version reported to Fusion.
 */
using DapUp;
using MelonLoader;

[assembly: MelonInfo(typeof(DapUpMod), "DapUp", ModInfo.Version, "DapUp")]

namespace DapUp
{
    internal static class ModInfo { public const string Version = "1.5.0"; }
}
