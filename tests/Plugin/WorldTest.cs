using TorviTor.Host;
using UnityEngine;

namespace TorviTor.Tests.Plugin;

/// <summary>Starts the plug-in as examples/Host does, in a fresh folder, and records what it logs
/// and what the player is shown.</summary>
public abstract class WorldTest : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("torvitor-").FullName;
    protected readonly List<string> Log = new();
    protected readonly List<string> Errors = new();
    protected readonly StandInWorld World;

    /// <param name="plugins">The other plug-ins' stand-ins loaded before it, as the start's command line names them.</param>
    protected WorldTest(params string[] plugins)
    {
        Debug.Logged += Record;
        World = StandInWorld.Start(folder, plugins);
    }

    private void Record(LogType type, string text)
    {
        Log.Add(text);
        if (type == LogType.Error || type == LogType.Exception) Errors.Add(text);
    }

    protected Player Player => World.Player;
    protected string ConfigFile => Path.Combine(folder, "BepInEx", "config", WolfPlugin.PluginGuid + ".cfg");
    protected IEnumerable<string> Messages => MessageHud.instance.m_messages.Select(m => m.Item2);
    protected bool Logged(string marker) => Log.Any(line => line.Contains(marker));

    public void Dispose()
    {
        World.Stop();
        Debug.Logged -= Record;
        Directory.Delete(folder, true);
    }
}
