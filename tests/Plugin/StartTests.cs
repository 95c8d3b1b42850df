/*
 * Starts the plug-in and checks its start logs, its config file and its Harmony patches. It then
 * runs 100 frames with a wolf without errors and expects every patch to be removed once the
 * plug-in stops.
 */
using HarmonyLib;
using Xunit;

namespace TorviTor.Tests.Plugin;

public class StartTests : WorldTest
{
    /// <summary>
    /// Counts patched methods whose owners include the plug-in's GUID.
    /// </summary>
    private static int PatchedByPlugin() => Harmony.GetAllPatchedMethods()
        .Count(method => Harmony.GetPatchInfo(method)?.Owners.Contains(WolfPlugin.PluginGuid) == true);

    [Fact]
    public void LoadsWithEveryPatchRunsFramesAndUnpatchesOnDestroy()
    {
        Assert.True(Logged("TORVITOR_LOADED"));
        Assert.True(Logged("TORVITOR_SCOPE"));
        Assert.True(Logged("TORVITOR_CALLING_HORN ready=True"));
        Assert.True(File.Exists(ConfigFile));
        Assert.True(PatchedByPlugin() > 50);
        World.SpawnTamed("Wolf", new UnityEngine.Vector3(0, 0, 3));
        World.Frames(100);
        Assert.Empty(Errors);

        World.Stop();
        Assert.Equal(0, PatchedByPlugin());
    }
}
