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

    /// <summary>Registers a Lox as the game ships it: a body with eyes, a saddle child with its
    /// seat, and the saddle item it takes.</summary>
    protected static GameObject RegisterLox()
    {
        Localization.instance.AddWord("English", "enemy_lox", "Lox");
        var saddleItem = StandInWorld.Register(StandInWorld.Item("SaddleLox"));
        var lox = StandInWorld.Creature("Lox", "$enemy_lox", typeof(Humanoid), typeof(MonsterAI), typeof(Tameable));
        Child(lox, "EyePos", new Vector3(0, 1.6f, 0.4f));
        var saddle = Child(lox, "Saddle", new Vector3(0, 1f, 0));
        saddle.layer = lox.layer;
        saddle.AddComponent<BoxCollider>().size = new Vector3(1.2f, 0.8f, 1.4f);
        var sadle = saddle.AddComponent<Sadle>();
        sadle.m_attachPoint = Child(saddle, "attach", new Vector3(0, 0.4f, 0)).transform;
        // Getting off puts the rider back on the ground, 3 m behind the mount.
        sadle.m_detachOffset = new Vector3(0, -1.4f, -3f);
        // A Lox's own senses reach 20 m.
        lox.GetComponent<MonsterAI>().m_viewRange = lox.GetComponent<MonsterAI>().m_hearRange = 20f;
        var tameable = lox.GetComponent<Tameable>();
        tameable.m_saddle = sadle;
        tameable.m_saddleItem = saddleItem.GetComponent<ItemDrop>();
        return StandInWorld.Register(lox);
    }

    private static GameObject Child(GameObject parent, string name, Vector3 position)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = position;
        return child;
    }

    public void Dispose()
    {
        World.Stop();
        Debug.Logged -= Record;
        Directory.Delete(folder, true);
    }
}
