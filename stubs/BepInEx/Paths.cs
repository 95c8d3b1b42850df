// Stand-in for BepInEx's Paths (plain, for building and running the plug-in here).
using System.IO;

namespace BepInEx
{
    /// <summary>
    /// BepInEx's folders. A host sets BepInExRootPath (default: a "BepInEx" folder under the current
    /// directory); plug-in config files live in its "config" folder.
    /// </summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}
