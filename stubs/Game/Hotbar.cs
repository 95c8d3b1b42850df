// Stand-in for the game's item use: picking up an item on the ground, the hotbar keys 1-8 using their slot's item on what the player looks at or equipping it (plain, for building and running the plug-in here).
using UnityEngine;

public partial interface Interactable
{
    /// <summary>Uses an item on this thing; false when it takes no item.</summary>
    bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class ItemDrop : Hoverable, Interactable
{
    public string GetHoverName() => Localization.instance.Localize(m_itemData.m_shared.m_name);
    public string GetHoverText() => Localization.instance.Localize(m_itemData.m_shared.m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && user.Pickup(gameObject);
}

public partial class Humanoid
{
    /// <summary>Puts the item on the ground into the inventory; it leaves the world.</summary>
    public bool Pickup(GameObject go)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        if (!item.m_dropPrefab) item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go));
        if (!m_inventory.CanAddItem(item) || !m_inventory.AddItem(item)) return false;
        ZNetScene.instance.Destroy(go);
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, item.m_stack);
        return true;
    }

    /// <summary>Uses the item on what the player looks at if that takes it, otherwise equips or unequips it.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        GameObject hover = this is Player player ? player.GetHoverObject() : null;
        Interactable target = hover ? hover.GetComponentInParent<Interactable>() : null;
        if (target != null && !fromInventoryGui && target.UseItem(this, item)) return;
        if (item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Material or ItemDrop.ItemData.ItemType.Consumable or ItemDrop.ItemData.ItemType.Misc) return;
        if (m_rightItem == item || m_leftItem == item) UnequipItem(item);
        else EquipItem(item);
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (m_leftItem == item) m_leftItem = null;
        if (m_rightItem != item) return;
        m_rightItem = null;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_rightItem, 0);
    }
}

public partial class Player
{
    private static readonly KeyCode[] s_hotbarKeys = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8 };

    /// <summary>The hotbar keys: each uses the item in its slot of the inventory's first row.</summary>
    private void UpdateHotbar()
    {
        for (int slot = 0; slot < s_hotbarKeys.Length; slot++)
            if (Input.GetKeyDown(s_hotbarKeys[slot])) UseHotbarItem(slot + 1);
    }

    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }
}

public partial class Skills
{
    /// <summary>The console's raiseskill: adds levels outright, within 0 to 100.</summary>
    public void CheatRaiseSkill(string name, float value)
    {
        if (!System.Enum.TryParse(name, true, out SkillType skill)) return;
        m_levels[skill] = Mathf.Clamp(GetSkillLevel(skill) + value, 0f, 100f);
    }
}
