using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TorviTor.Host;

/// <summary>
/// The mod loader's and the game's part, and no more: the loader adds WolfPlugin to a GameObject,
/// then the game sets up its network, its prefabs and a local player in the stand-in world.
/// </summary>
public sealed class StandInWorld
{
    public WolfPlugin Plugin { get; private set; }
    public Player Player { get; private set; }
    public GameObject Loader { get; private set; }
    public GameObject GameMain { get; private set; }

    /// <summary>Starts the plug-in with its BepInEx folder under <paramref name="root"/>, after the
    /// other plug-ins' stand-ins named in <paramref name="plugins"/> (assembly names, in load order).</summary>
    public static StandInWorld Start(string root, params string[] plugins)
    {
        var world = new StandInWorld();
        Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
        world.Loader = new GameObject("BepInEx_Manager");
        foreach (var plugin in plugins)
            foreach (var type in Assembly.Load(plugin).GetTypes().Where(type => type.IsDefined(typeof(BepInPlugin))))
                world.Loader.AddComponent(type);
        world.Plugin = world.Loader.AddComponent<WolfPlugin>();

        var prefabs = new[] { Creature("Player", "$player", typeof(Player), typeof(Skills), typeof(PlayerController)), Creature("Wolf", "$enemy_wolf", typeof(Humanoid), typeof(MonsterAI), typeof(Tameable)),
                              Creature("Wolf_cub", "$enemy_wolfcub", typeof(Character), typeof(MonsterAI), typeof(Tameable), typeof(Growup)) };
        var items = new[] { Item("TankardAnniversary") };
        ZNet.m_world = new World { m_name = "StandIn", m_uid = 1 };
        world.GameMain = new GameObject("_GameMain");
        world.GameMain.AddComponent<ZNet>();
        var scene = world.GameMain.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(prefabs.Concat(items));
        foreach (var type in new[] { typeof(ZoneSystem), typeof(Pathfinding), typeof(ObjectDB), typeof(MessageHud), typeof(Console), typeof(Minimap), typeof(InventoryGui) })
            world.GameMain.AddComponent(type);
        world.GameMain.AddComponent<Game>().m_playerProfile = new PlayerProfile();
        ObjectDB.instance.m_items.AddRange(items);
        GameContent.Build();
        ZInput.Initialize();
        PrefabManager.InvokeOnVanillaPrefabsAvailable();

        world.Player = world.Spawn("Player", Vector3.zero).GetComponent<Player>();
        world.Player.SetPlayerID(1, "Host");
        // The eitr the foods eaten give (no regeneration here).
        world.Player.SetMaxEitr(250f);
        world.Player.AddEitr(250f);
        Player.m_localPlayer = world.Player;
        var peer = ZNet.instance.GetPeer(ZNet.GetUID());
        peer.m_characterID = world.Player.GetZDOID();
        peer.m_playerName = "Host";
        world.Frames(2);
        return world;
    }

    /// <summary>An item prefab with a visual and a small body on the item layer, as the game's items have.</summary>
    public static GameObject Item(string name)
    {
        var prefab = StandInLoop.Prefab(name);
        prefab.layer = LayerMask.NameToLayer("item");
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<SphereCollider>().radius = 0.2f;
        prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        var visual = new GameObject("attach");
        visual.transform.SetParent(prefab.transform, false);
        visual.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        return prefab;
    }

    /// <summary>A creature prefab: network view, synced transform, body and the given parts.</summary>
    public static GameObject Creature(string name, string displayName, params Type[] parts)
    {
        var prefab = StandInLoop.Prefab(name);
        prefab.layer = LayerMask.NameToLayer("character");
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<ZSyncTransform>();
        prefab.AddComponent<Rigidbody>();
        var body = prefab.AddComponent<CapsuleCollider>();
        body.radius = 0.5f; body.height = 1.8f; body.center = new Vector3(0, 0.9f, 0);
        foreach (var part in parts) prefab.AddComponent(part);
        prefab.GetComponent<Character>().m_name = displayName;
        return prefab;
    }

    /// <summary>Adds a prefab to the game's prefabs (and an item's to ObjectDB).</summary>
    public static GameObject Register(GameObject prefab)
    {
        ZNetScene.instance.m_prefabs.Add(prefab);
        if (prefab.GetComponent<ItemDrop>()) ObjectDB.instance.m_items.Add(prefab);
        return prefab;
    }

    public GameObject Spawn(string prefab, Vector3 position) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);

    /// <summary>A tamed creature of the prefab, standing at the position.</summary>
    public Character SpawnTamed(string prefab, Vector3 position)
    {
        var creature = Spawn(prefab, position).GetComponent<Character>();
        creature.SetTamed(true);
        return creature;
    }

    public void Frames(int count, float seconds = 0.02f)
    {
        for (int i = 0; i < count; i++) StandInLoop.RunFrame(seconds);
    }

    /// <summary>Holds a key for one frame, then lets it go.</summary>
    public void Press(KeyCode key)
    {
        Input.SetKey(key, true);
        Frames(1);
        Input.SetKey(key, false);
        Frames(1);
    }

    /// <summary>Drags amount (0: the whole stack) of the item from the player's inventory onto the first
    /// empty slot of the container open in the inventory window, as the window's drag and drop does.</summary>
    public bool Drag(string prefab, int amount)
    {
        var item = Player.GetInventory().GetAllItems().FirstOrDefault(item => item.m_dropPrefab && item.m_dropPrefab.name == prefab);
        var grid = InventoryGui.instance.m_containerGrid;
        var inventory = grid.GetInventory();
        if (item == null || !InventoryGui.IsVisible() || inventory == null) return false;
        int width = inventory.GetWidth();
        for (int slot = 0; slot < width * inventory.GetHeight(); slot++)
            if (inventory.GetItemAt(slot % width, slot / width) == null)
                return grid.DropItem(Player.GetInventory(), item, amount > 0 ? amount : item.m_stack, new Vector2i(slot % width, slot / width));
        return false;
    }

    /// <summary>A line typed into the game's console.</summary>
    public void Command(string line) => Console.instance.TryRunCommand(line);

    /// <summary>The mod loader unloads the plug-in, then the game ends its scene.</summary>
    public void Stop()
    {
        Object.Destroy(Loader);
        Chainloader.PluginInfos.Clear();
        StandInLoop.Clear();
    }
}
