// Stand-in for BepInEx 5 (the mod loader): Paths, the folders the loader works in. The host sets
// GameRootPath (the example to its working folder, a test to a temporary one); the config files
// live in BepInEx/config below it.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}
