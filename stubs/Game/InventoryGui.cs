// Stand-in for the game's inventory screens: the inventory window, its slot grids and the hotbar (plain, for building and running the plug-in here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The inventory window: Show opens it on a container (or none), Hide closes it.</summary>
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    private Container m_currentContainer;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        if (!m_playerGrid) m_playerGrid = AddGrid("PlayerGrid");
        if (!m_containerGrid) m_containerGrid = AddGrid("ContainerGrid");
    }

    private InventoryGrid AddGrid(string name)
    {
        GameObject grid = new GameObject(name);
        grid.transform.SetParent(transform, false);
        return grid.AddComponent<InventoryGrid>();
    }

    public static bool IsVisible() => instance && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        CloseContainer();
        m_visible = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (m_visible && Input.GetKeyDown(KeyCode.Escape)) Hide();
        if (!m_visible || !player) return;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, null);
        UpdateContainer();
    }

    /// <summary>Keeps the open container in use while this client owns it, and closes it otherwise.</summary>
    private void UpdateContainer()
    {
        if (!m_currentContainer) return;
        if (!m_currentContainer.IsOwner())
        {
            CloseContainer();
            return;
        }
        m_currentContainer.SetInUse(true);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, null);
    }

    private void CloseContainer()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }
}

/// <summary>One slot of an inventory grid.</summary>
public partial class InventoryElement
{
    public GameObject m_go;
    public Vector2i m_pos;
    public Image m_icon;
    public TMP_Text m_amount;

    /// <summary>A slot object under parent with its icon and amount text.</summary>
    public static T Create<T>(Transform parent) where T : InventoryElement, new()
    {
        GameObject slot = new GameObject("Element", typeof(RectTransform));
        slot.transform.SetParent(parent, false);
        GameObject icon = new GameObject("icon", typeof(RectTransform), typeof(Image));
        icon.transform.SetParent(slot.transform, false);
        GameObject amount = new GameObject("amount", typeof(RectTransform), typeof(TextMeshProUGUI));
        amount.transform.SetParent(slot.transform, false);
        return new T { m_go = slot, m_icon = icon.GetComponent<Image>(), m_amount = amount.GetComponent<TMP_Text>() };
    }

    /// <summary>Shows item's icon and stack here, or an empty slot for null.</summary>
    public void Show(ItemDrop.ItemData item)
    {
        m_icon.enabled = item != null;
        m_icon.sprite = item?.GetIcon();
        m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
    }
}

/// <summary>The slots of one inventory, one element per cell in row-major order.</summary>
public partial class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;
    private List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth(), slots = width * m_inventory.GetHeight();
        while (m_elements.Count > slots)
        {
            Destroy(m_elements[m_elements.Count - 1].m_go);
            m_elements.RemoveAt(m_elements.Count - 1);
        }
        while (m_elements.Count < slots) m_elements.Add(InventoryElement.Create<InventoryElement>(transform));
        for (int i = 0; i < slots; i++)
        {
            m_elements[i].m_pos = new Vector2i(i % width, i / width);
            m_elements[i].Show(m_inventory.GetItemAt(i % width, i / width));
        }
    }

    /// <summary>Drops amount of item from fromInventory on pos: a whole stack on a different item swaps the two.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData target = m_inventory.GetItemAt(pos.x, pos.y);
        if (target == item) return true;
        if (target != null && item.m_stack == amount && (target.m_shared.m_name != item.m_shared.m_name ||
            (item.m_shared.m_maxQuality > 1 && target.m_quality != item.m_quality) || target.m_shared.m_maxStackSize == 1))
        {
            Vector2i from = item.m_gridPos;
            fromInventory.RemoveItem(item);
            fromInventory.MoveItemToThis(m_inventory, target, target.m_stack, from.x, from.y);
            return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

/// <summary>The hotbar: one element per slot of the player's first inventory row.</summary>
public partial class HotkeyBar : MonoBehaviour
{
    private class ElementData : InventoryElement
    {
    }

    private List<ElementData> m_elements = new List<ElementData>();

    private void Update() => UpdateIcons(Player.m_localPlayer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateIcons(Player player)
    {
        int slots = player && !player.IsDead() ? player.GetInventory().GetWidth() : 0;
        while (m_elements.Count > slots)
        {
            Destroy(m_elements[m_elements.Count - 1].m_go);
            m_elements.RemoveAt(m_elements.Count - 1);
        }
        while (m_elements.Count < slots) m_elements.Add(InventoryElement.Create<ElementData>(transform));
        for (int x = 0; x < slots; x++) m_elements[x].Show(player.GetInventory().GetItemAt(x, 0));
    }
}
