// Stand-in for BepInEx's Chainloader (plain, for building and running the plug-in here).
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// The loaded plug-ins by GUID. Only plug-ins started here appear (each BaseUnityPlugin adds
    /// itself); the plug-in's soft dependencies are absent.
    /// </summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
