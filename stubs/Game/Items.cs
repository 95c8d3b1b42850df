// Stand-in for the game's items, inventories and containers, the item database, effects and pieces (plain, for building and running the plug-in here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Takes one item off this stack; the last one leaves the world.</summary>
    public bool RemoveOne()
    {
        if (m_itemData.m_stack <= 1) ZNetScene.instance.Destroy(gameObject);
        else m_itemData.m_stack--;
        return true;
    }

    private void Awake()
    {
        // Unity gives every instance its own copy of the serialized item; the stand-in's Instantiate shares it.
        m_itemData = m_itemData.Clone();
        if (!m_itemData.m_dropPrefab && ObjectDB.instance)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon() => m_variant < m_shared.m_icons.Length ? m_shared.m_icons[m_variant] : null;

        /// <summary>Writes the item's own state, led by its prefab's name hash.</summary>
        public void Save(ZPackage pkg)
        {
            // The prefab is written as its name hash, with 0 when there is none. The game's
            // inventory writes the prefab name as a string at this point, so a saved game
            // inventory and this layout do not read each other.
            pkg.Write(m_dropPrefab ? m_dropPrefab.name.GetStableHashCode() : 0);
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_gridPos);
            pkg.Write(m_equipped);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName);
            pkg.Write(m_customData.Count);
            foreach (KeyValuePair<string, string> pair in m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
            pkg.Write(m_worldLevel);
            pkg.Write(m_pickedUp);
        }

        /// <summary>Reads what Save wrote into item and returns the prefab's name hash.</summary>
        public static int Load(ZPackage pkg, ItemData item, int version)
        {
            // version is ignored, so only the layout Save writes can be read back. The game's
            // loader branches on the version to read older saves.
            int prefab = pkg.ReadInt();
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = pkg.ReadVector2i();
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            item.m_customData = new Dictionary<string, string>();
            for (int count = pkg.ReadInt(); count > 0; count--)
                item.m_customData[pkg.ReadString()] = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt();
            item.m_pickedUp = pkg.ReadBool();
            return prefab;
        }

        public partial class SharedData
        {
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_attackStatusEffect;
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public string m_ammoType = "";
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodRegen;
            public float m_attackForce;
            public float m_aiAttackRange = 2f;
            public float m_attackStatusEffectChance = 1f;
            public HitData.DamageTypes m_damagesPerLevel;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
        }

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24
        }
    }
}

public partial class Inventory
{
    private const int currentVersion = 110;
    public Action m_onChanged;
    private string m_name;
    private int m_width;
    private int m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private ItemDrop.ItemData FindFreeStackItem(ItemDrop.ItemData item) => m_inventory.Find(other =>
        other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality &&
        other.m_worldLevel == item.m_worldLevel && other.m_stack < other.m_shared.m_maxStackSize);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int space = (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality && other.m_worldLevel == item.m_worldLevel)
                space += Math.Max(0, other.m_shared.m_maxStackSize - other.m_stack);
        return space >= stack;
    }

    /// <summary>Fills free stacks of the same item first, then the first empty slots.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool added = true;
        while (item.m_stack > 0)
        {
            ItemDrop.ItemData stack = item.m_shared.m_maxStackSize > 1 ? FindFreeStackItem(item) : null;
            if (stack != null)
            {
                int moved = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
                stack.m_stack += moved;
                item.m_stack -= moved;
                continue;
            }
            Vector2i slot = FindEmptySlot();
            if (slot.x < 0) { added = false; break; }
            item.m_gridPos = slot;
            m_inventory.Add(item);
            break;
        }
        Changed();
        return added;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(amount, item.m_shared.m_maxStackSize);
        return AddItem(item) ? item : null;
    }

    /// <summary>Moves amount of item from fromInventory onto slot (x, y), stacking onto the same item there.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData target = GetItemAt(x, y);
        if (target != null)
        {
            if (target.m_shared.m_name != item.m_shared.m_name || target.m_quality != item.m_quality) return false;
            amount = Math.Min(amount, target.m_shared.m_maxStackSize - target.m_stack);
            if (amount <= 0) return false;
            target.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData moved = item.Clone();
            moved.m_stack = amount;
            moved.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(moved);
        }
        fromInventory.RemoveItem(item, amount);
        Changed();
        return true;
    }

    /// <summary>Moves every item of fromInventory that fits here.</summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            ItemDrop.ItemData moved = item.Clone();
            if (AddItem(moved)) fromInventory.RemoveItem(item);
            else fromInventory.RemoveItem(item, item.m_stack - moved.m_stack);
        }
    }

    /// <summary>Moves the items of fromInventory that this inventory already holds a stack of.</summary>
    public void StackAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            if (item.m_equipped || item.m_shared.m_maxStackSize <= 1 || m_inventory.Find(own => own.m_shared.m_name == item.m_shared.m_name) == null) continue;
            ItemDrop.ItemData moved = item.Clone();
            if (AddItem(moved)) fromInventory.RemoveItem(item);
            else fromInventory.RemoveItem(item, item.m_stack - moved.m_stack);
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack == 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>
    /// matchWorldLevel is ignored here, so items of every world level are counted. In the game, it
    /// limits the count to items of the matching world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public bool IsTeleportable() => m_inventory.TrueForAll(item => item.m_shared.m_teleportable);

    /// <summary>
    /// updateWeight and fromOwner are ignored and no total weight is kept. The game's inventory
    /// recomputes its total weight here before notifying m_onChanged.
    /// </summary>
    private void Changed(bool updateWeight = true, bool fromOwner = true) => m_onChanged?.Invoke();

    public void Save(ZPackage pkg)
    {
        pkg.Write(currentVersion);
        // The count is written as a ushort, and Load reads it back the same way.
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) item.Save(pkg);
    }

    /// <summary>Replaces the items with the saved ones; items whose prefab the item database lacks are left out.</summary>
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            int hash = ItemDrop.ItemData.Load(pkg, item, version);
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
            if (!prefab) continue;
            item.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            item.m_dropPrefab = prefab;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public partial class Container : MonoBehaviour, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;
    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private bool m_inUse;
    private bool m_loading;
    private uint m_lastRevision = uint.MaxValue;
    private string m_lastDataString = "";
    private float m_nextCheck;

    private void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        m_piece = GetComponent<Piece>();
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        m_nview.Register<long>("RPC_RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool("addedDefaultItems"))
        {
            AddDefaultItems();
            m_nview.GetZDO().Set("addedDefaultItems", true);
        }
    }

    /// <summary>Checks the saved items once a second, as the game does.</summary>
    private void Update()
    {
        // m_autoDestroyEmpty is never acted on here, so an empty container stays. The game's
        // container removes itself once it is empty and not in use.
        if (Time.time < m_nextCheck) return;
        m_nextCheck = Time.time + 1f;
        if (m_nview && m_nview.IsValid()) Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview.IsOwner();
    public bool IsInUse() => m_inUse;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        // m_checkGuardStone is not checked here. The game's container also refuses to open when
        // the player has no access to a ward covering it.
        long playerID = character is Player player ? player.GetPlayerID() : 0L;
        if (!CheckAccess(playerID))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_nview.InvokeRPC("RPC_RequestOpen", playerID);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckAccess(long playerID) =>
        m_privacy == PrivacySetting.Public || (m_piece && m_piece.GetCreator() == playerID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        // The in-use flag lives only in this local field, and only the owner changes it. The game
        // keeps it in the ZDO, so every client sees the same state.
        if (!m_nview.IsOwner() || m_inUse == inUse) return;
        m_inUse = inUse;
        (inUse ? m_openEffects : m_closeEffects).Create(transform.position, transform.rotation);
    }

    private bool Granted(long uid, long playerID) =>
        m_nview.IsOwner() && (!IsInUse() || uid == ZNet.GetUID()) && CheckAccess(playerID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestOpen(long uid, long playerID) =>
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", Granted(uid, playerID));

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (!Player.m_localPlayer) return;
        if (granted) InventoryGui.instance.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestStack(long uid, long playerID) =>
        m_nview.InvokeRPC(uid, "RPC_StackResponse", Granted(uid, playerID));

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_StackResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer) m_inventory.StackAll(Player.m_localPlayer.GetInventory());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestTakeAll(long uid, long playerID) =>
        m_nview.InvokeRPC(uid, "RPC_TakeAllResponse", Granted(uid, playerID));

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer) Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddDefaultItems()
    {
        foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems()) m_inventory.AddItem(item);
    }

    private void OnContainerChanged()
    {
        if (m_loading || !IsOwner()) return;
        Save();
    }

    /// <summary>Writes the items into the ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        string data = Convert.ToBase64String(pkg.GetArray());
        m_nview.GetZDO().Set("items", data);
        m_lastRevision = m_nview.GetZDO().DataRevision;
        m_lastDataString = data;
    }

    /// <summary>Reads the items from the ZDO when it changed; false when nothing changed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        string data = zdo.GetString("items", "");
        if (string.IsNullOrEmpty(data) || data == m_lastDataString) return true;
        m_loading = true;
        m_inventory.Load(new ZPackage(Convert.FromBase64String(data)));
        m_loading = false;
        m_lastDataString = data;
        return true;
    }
}

public partial class DropTable
{
    public List<DropData> m_drops = new List<DropData>();

    public partial class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
    }

    public List<ItemDrop.ItemData> GetDropListItems()
    {
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
        foreach (DropData drop in m_drops)
        {
            if (!drop.m_item) continue;
            ItemDrop.ItemData item = drop.m_item.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = drop.m_item;
            item.m_stack = UnityEngine.Random.Range(drop.m_stackMin, drop.m_stackMax + 1);
            items.Add(item);
        }
        return items;
    }
}

/// <summary>The item prefabs by name and name hash; a host adds prefabs to m_items.</summary>
public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item && item.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item && item.name.GetStableHashCode() == hash);
}

public partial class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    /// <summary>Spawns every enabled effect prefab at the position.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID spawnerID = default)
    {
        List<GameObject> created = new List<GameObject>();
        // scale, variant and spawnerID are ignored here. The game's list also skips effects that
        // belong to another variant, and it scales what it spawns.
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || !effect.m_prefab) continue;
            GameObject spawned = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent) spawned.transform.SetParent(baseParent);
            created.Add(spawned);
        }
        return created.ToArray();
    }
}

public partial class Piece : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public long GetCreator() => m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
}

/// <summary>The saved player: SavePlayerData copies the player's data, Save keeps that copy as saved.</summary>
public partial class PlayerProfile
{
    private Dictionary<string, string> m_playerData = new Dictionary<string, string>();
    public Dictionary<string, string> m_savedPlayerData = new Dictionary<string, string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerData(Player player) => m_playerData = new Dictionary<string, string>(player.m_customData);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Save()
    {
        // The copy is only kept in memory. The game's profile writes the character to its save
        // file here.
        m_savedPlayerData = new Dictionary<string, string>(m_playerData);
        return true;
    }
}
