/*
 * Holds the plugin identity constants used for BepInEx registration and the Harmony instance id.
 */
namespace ExtendedTechQueue
{
    internal static class ModInfo
    {
        internal const string Guid = "com.quavavex.extendedtechqueue";
        internal const string Name = "Extended Tech Queue";
        internal const string Version = "1.0.1";
        internal const string HarmonyId = Guid + ".patches";
    }
}
