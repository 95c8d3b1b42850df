// Stand-in for the game's Humanoid: a character with an inventory, equipped items and attacks (plain, for building and running the plug-in here).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Humanoid : Character
{
    public GameObject[] m_defaultItems = Array.Empty<GameObject>();
    public GameObject[] m_randomWeapon = Array.Empty<GameObject>();
    public GameObject[] m_randomShield = Array.Empty<GameObject>();
    public ItemDrop m_unarmedWeapon;

    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected VisEquipment m_visEquipment;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public void Start()
    {
        if (IsPlayer() || !m_nview.IsValid() || !m_nview.IsOwner() || m_nview.GetZDO().GetBool("addedDefaultItems", false)) return;
        GiveDefaultItems();
        m_nview.GetZDO().Set("addedDefaultItems", true);
    }

    /// <summary>Puts the prefab's default items, and one random weapon and shield, in the inventory and equips them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems) GiveDefaultItem(prefab);
        if (m_randomWeapon.Length > 0) GiveDefaultItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomShield.Length > 0) GiveDefaultItem(m_randomShield[UnityEngine.Random.Range(0, m_randomShield.Length)]);
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        m_inventory.AddItem(item);
        EquipItem(item);
    }

    public void EquipItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) m_leftItem = item;
        else m_rightItem = item;
        // The game's VisEquipment shares the item in the right hand with the other peers through the ZDO.
        if (m_rightItem == item && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_rightItem, item.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? (m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null);

    /// <summary>Starts the current weapon's (secondary) attack; it strikes at once, unless the attack refuses.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null || attack.m_attackType == Attack.AttackType.None) return false;
        m_currentAttack = attack.Clone();
        m_lastAttackTime = Time.time;
        if (m_currentAttack.Start(this, weapon)) return true;
        m_currentAttack = null;
        return false;
    }
}
