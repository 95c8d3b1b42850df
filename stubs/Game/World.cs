// Stand-in for the game's world: zones, terrain, paths, pieces (plain, for building and running the plug-in here).
// The world is flat ground at height 0, loaded everywhere, with water only where a host sets a water level.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys { PlayerDamage, EnemyDamage, WorldLevel, PassiveMobs, NoPortals }

public enum PlayerStatType { TameCreaturePet }

public enum LiquidType { Water, Tar, All = 10 }

public partial class ZoneSystem : MonoBehaviour
{
    private static ZoneSystem s_instance;
    /// <summary>Sea level; below the ground unless a host raises it.</summary>
    public float m_waterLevel = -1000f;
    private HashSet<string> m_globalKeys = new HashSet<string>();

    public static ZoneSystem instance => s_instance;

    private void Awake()
    {
        s_instance = this;
        m_globalKeys = new HashSet<string>();
        ZRoutedRpc.instance.Register<string>("SetGlobalKey", RPC_SetGlobalKey);
        ZRoutedRpc.instance.Register<List<string>>("GlobalKeys", RPC_GlobalKeys);
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public float GetGroundHeight(Vector3 p) => 0f;
    public bool IsZoneLoaded(Vector3 point) => true;

    /// <summary>
    /// Whatever the point, the normal is straight up and the biome area is Median, whereas the
    /// game's version reads both from the terrain there. Only the biome and the heightmap follow a
    /// tile that a host has laid.
    /// </summary>
    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        p.y = GetGroundHeight(p);
        normal = Vector3.up;
        biome = WorldGenerator.GetBiome(p.x, p.z);
        biomeArea = Heightmap.BiomeArea.Median;
        hmap = Heightmap.FindHeightmap(p);
    }

    /// <summary>Lava lies only on a heightmap's lava; the flat ground has none.</summary>
    public bool IsLava(Vector3 p, bool defaultTrue = false)
    {
        Heightmap hmap = Heightmap.FindHeightmap(p);
        return hmap && hmap.GetLava(p) > 0.6f;
    }

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
    public void SetGlobalKey(string name) => ZRoutedRpc.instance.InvokeRoutedRPC("SetGlobalKey", name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetGlobalKey(long sender, string name)
    {
        m_globalKeys.Add(name.ToLowerInvariant());
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "GlobalKeys", new List<string>(m_globalKeys));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_GlobalKeys(long sender, List<string> keys) => m_globalKeys = new HashSet<string>(keys);
}

public static partial class WorldGenerator
{
    /// <summary>The stand-in world is one meadow, except on the tiles a host lays with their own biome.</summary>
    public static Heightmap.Biome GetBiome(float x, float z)
    {
        Heightmap tile = Heightmap.FindHeightmap(new Vector3(x, 0f, z));
        return tile ? tile.m_biome : Heightmap.Biome.Meadows;
    }
    public static bool IsAshlands(float x, float z) => GetBiome(x, z) == Heightmap.Biome.AshLands;
    /// <summary>Above 0 on the ashlands' ocean side; the meadow lies on no such side.</summary>
    public static float GetAshlandsOceanGradient(Vector3 pos) => IsAshlands(pos.x, pos.z) ? 1f : -1f;
}

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    public enum BiomeArea { Edge = 1, Median = 2 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    public Biome m_biome = Biome.Meadows;
    /// <summary>How much lava the tile's ground holds (0..1).</summary>
    public float m_lava;

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(h => h && h.IsPointInside(point));

    /// <summary>The ground height under the point: a tile's own height, else the flat ground.</summary>
    public static bool GetHeight(Vector3 p, out float height)
    {
        Heightmap hmap = FindHeightmap(p);
        // This always returns true and gives a tile's transform height for every point on that
        // tile. The game's version samples the tile's own heights and returns false where no tile
        // lies.
        height = hmap ? hmap.transform.position.y : ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(p) : 0f;
        return true;
    }

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 position = transform.position;
        return point.x + radius >= position.x - half && point.x - radius <= position.x + half
            && point.z + radius >= position.z - half && point.z - radius <= position.z + half;
    }

    public bool HaveBiome(Biome biome) => (m_biome & biome) != 0;
    /// <summary>
    /// The whole tile gives the same amount at every point, whereas the game's version reads a lava
    /// mask that varies across the tile.
    /// </summary>
    public float GetLava(Vector3 worldPos) => m_lava;
}

public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static partial class Floating
{
    /// <summary>The highest surface of the liquid at the point: the sea for water; the flat world has no tar.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) =>
        type != LiquidType.Tar && ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : -10000f;
}

public partial class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish, GoblinBruteSize, HumanoidBigNoSwim, Abomination, SeekerQueen }

    private static Pathfinding s_instance;

    public static Pathfinding instance => s_instance;

    private void Awake() => s_instance = this;

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    /// <summary>The open flat ground needs no turns: the path runs straight from start to end.</summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        // The agent type and the flags are ignored and the answer is always true. The game's
        // pathfinding searches a navigation mesh built for each agent type and can fail to find a
        // path.
        path.Clear();
        path.Add(from);
        path.Add(to);
        return true;
    }

    /// <summary>The nearest walkable point: the ground under the center, if within range of it.</summary>
    public bool FindValidPoint(out Vector3 point, Vector3 center, float range, AgentType agentType)
    {
        // The agent type is ignored, and the point is the ground under the center even when the
        // method returns false. The game's version looks for a point on the agent's navigation
        // mesh.
        Heightmap.GetHeight(center, out float ground);
        point = new Vector3(center.x, ground, center.z);
        return Mathf.Abs(center.y - ground) <= range;
    }
}

public partial class Game : MonoBehaviour
{
    private static Game s_instance;
    public static int m_worldLevel;
    private static bool s_paused;
    public int m_worldLevelEnemyBaseAC = 2;
    public float m_worldLevelEnemyHPMultiplier = 0.5f;
    /// <summary>The local player's profile; a host sets it.</summary>
    public PlayerProfile m_playerProfile;
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    public static Game instance => s_instance;

    private void Awake() => s_instance = this;

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public static bool IsPaused() => s_paused;
    public static void Pause() => s_paused = true;
    public static void Unpause() => s_paused = false;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void SavePlayerProfile(bool setLogoutPoint, bool logout = false)
    {
        if (Player.m_localPlayer) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerStats.TryGetValue(stat, out float value);
        m_playerStats[stat] = value + amount;
    }
}

public static partial class Utils
{
    /// <summary>The prefab's name: an instance's name without the "(Clone)" that instantiating adds.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static float SmoothStep(float p_Min, float p_Max, float p_X)
    {
        float t = Mathf.Clamp01((p_X - p_Min) / (p_Max - p_Min));
        return t * t * (3f - 2f * t);
    }
}

/// <summary>The game's named buttons, each bound to a key that Input reads; a host calls Initialize once.</summary>
public partial class ZInput
{
    public static bool GetButtonDown(string name) =>
        instance != null && instance.GetButtonDef(name) is ButtonDef def && def.m_key != KeyCode.None && Input.GetKeyDown(def.m_key);

    public class ButtonDef
    {
        public string m_name;
        public KeyCode m_key;
        public bool m_gamepad;

        public string GetActionPath(bool effective) => KeyCodeToPath(m_key, m_gamepad);
    }

    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public static ZInput instance { get; private set; }

    public static void Initialize()
    {
        instance = new ZInput();
        instance.AddButton("Attack", KeyCode.Mouse0);
        instance.AddButton("SecondaryAttack", KeyCode.Mouse2);
        instance.AddButton("Use", KeyCode.E);
        instance.AddButton("AltPlace", KeyCode.LeftShift);
        instance.AddButton("Forward", KeyCode.W);
        instance.AddButton("Backward", KeyCode.S);
        instance.AddButton("Left", KeyCode.A);
        instance.AddButton("Right", KeyCode.D);
        instance.AddButton("Jump", KeyCode.Space);
        instance.AddButton("Run", KeyCode.LeftShift);
        instance.AddButton("JoyAttack", KeyCode.None, true);
        instance.AddButton("JoySecondaryAttack", KeyCode.None, true);
        instance.AddButton("JoyUse", KeyCode.None, true);
    }

    public void AddButton(string name, KeyCode key, bool gamepad = false) =>
        m_buttons[name] = new ButtonDef { m_name = name, m_key = key, m_gamepad = gamepad };

    public ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out ButtonDef def) ? def : null;

    /// <summary>Whether the button's key is held; an unbound gamepad button never is.</summary>
    public static bool GetButton(string name) =>
        instance != null && instance.GetButtonDef(name) is ButtonDef def && def.m_key != KeyCode.None && Input.GetKey(def.m_key);

    private static string KeyCodeToPath(KeyCode keyCode, bool isGamepad)
    {
        if (isGamepad) return "<Gamepad>/" + keyCode.ToString().ToLowerInvariant();
        switch (keyCode)
        {
            case KeyCode.Mouse0: return "<Mouse>/leftButton";
            case KeyCode.Mouse1: return "<Mouse>/rightButton";
            case KeyCode.Mouse2: return "<Mouse>/middleButton";
            default: return "<Keyboard>/" + keyCode.ToString().ToLowerInvariant();
        }
    }
}

public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Takes the damage from the piece's health; at none left the piece is destroyed. False when it had none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health);
        if (health <= 0f) return false;
        health -= damage;
        zdo.Set(ZDOVars.s_health, health);
        if (health <= 0f) ZNetScene.instance.Destroy(gameObject);
        return true;
    }
}

public partial class Vagon : MonoBehaviour
{
    private static readonly List<Vagon> m_instances = new List<Vagon>();
    private GameObject m_attachedObject;

    private void Awake() => m_instances.Add(this);
    private void OnDestroy() => m_instances.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachTo(GameObject go) => m_attachedObject = go;

    public bool IsAttached() => m_attachedObject;
}

public partial class TeleportWorld : MonoBehaviour
{
    public float m_exitDistance = 1f;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Sends the player out in front of the portal this one is connected to.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        if (target == null) return;
        Quaternion rotation = target.GetRotation();
        Vector3 position = target.GetPosition() + rotation * Vector3.forward * m_exitDistance + Vector3.up;
        player.TeleportTo(position, rotation, true);
    }
}

public partial class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget = true;
    public bool m_randomTarget = true;

    public List<Collider> GetAllColliders() => new List<Collider>(GetComponentsInChildren<Collider>());

    /// <summary>The point of the target's colliders nearest to the position; the target's own position without colliders.</summary>
    public Vector3 FindClosestPoint(Vector3 point)
    {
        Vector3 best = transform.position;
        float bestDistance = float.MaxValue;
        foreach (Collider collider in GetAllColliders())
        {
            Vector3 candidate = collider.ClosestPoint(point);
            float distance = Vector3.Distance(candidate, point);
            if (distance < bestDistance) { best = candidate; bestDistance = distance; }
        }
        return best;
    }
}

public partial class Turret : MonoBehaviour
{
    public bool m_targetPlayers = true;
    public bool m_targetTamed = true;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_nview = GetComponent<ZNetView>();
}

public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type;
    public bool m_playerOnly;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    public static List<EffectArea> GetAllAreas() => s_allAreas;
}

public partial class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    private bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);
}

public partial class Ship : MonoBehaviour
{
}
