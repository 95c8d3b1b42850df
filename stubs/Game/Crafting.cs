// Stand-in for the game's crafting: recipes in ObjectDB, crafting stations and their extensions, the
// player's requirement checks and payment, and the craft button (plain, for building and running the plug-in here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>What an item is made of and where: its ingredients, its station and that station's least level.</summary>
public partial class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public partial class Piece
{
    /// <summary>One ingredient: an item and how many.</summary>
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

/// <summary>A crafting station: level 1, plus one for each of its extensions standing within their reach of it.</summary>
public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 20f;

    public int GetLevel()
    {
        int level = 1;
        foreach (StationExtension extension in Object.FindObjectsOfType<StationExtension>())
            if (extension.m_craftingStation && extension.m_craftingStation.m_name == m_name
                && Vector3.Distance(extension.transform.position, transform.position) <= extension.m_maxStationDistance) level++;
        return level;
    }

    /// <summary>A station of that name whose range takes in the point, or null.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in Object.FindObjectsOfType<CraftingStation>())
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild) return station;
        return null;
    }
}

/// <summary>A piece that raises the level of the station of its kind nearby.</summary>
public partial class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
}

public partial class Player
{
    /// <summary>The recipe's station in range at its level, and the ingredients for amount crafts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe.m_craftingStation)
        {
            CraftingStation station = CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, transform.position);
            if (!station || station.GetLevel() < recipe.m_minStationLevel) return false;
        }
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    /// <summary>The ingredients for amount crafts are in the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement resource in piece.m_resources)
            if (resource.m_resItem && m_inventory.CountItems(resource.m_resItem.m_itemData.m_shared.m_name) < resource.m_amount * amount) return false;
        return true;
    }

    /// <summary>Takes the ingredients, multiplier times over, from the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement resource in requirements)
            if (resource.m_resItem) m_inventory.RemoveItem(resource.m_resItem.m_itemData.m_shared.m_name, resource.m_amount * multiplier, itemQuality);
    }
}

public partial class Inventory
{
    /// <summary>Takes amount of the named item (of that quality, -1 any) from its stacks in turn.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        Changed();
    }
}

public partial class InventoryGui
{
    /// <summary>The craft button: with the station and ingredients, pays them and puts the item, made by the player, in the inventory.</summary>
    public bool DoCrafting(Player player, Recipe recipe)
    {
        if (!player.HaveRequirements(recipe, false, 1))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        if (!player.GetInventory().CanAddItem(recipe.m_item.m_itemData, recipe.m_amount))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return false;
        }
        player.ConsumeResources(recipe.m_resources, 1);
        ItemDrop.ItemData made = player.GetInventory().AddItem(recipe.m_item.gameObject, recipe.m_amount);
        made.m_crafterID = player.GetPlayerID();
        made.m_crafterName = player.GetPlayerName();
        return true;
    }
}

public partial class ObjectDB
{
    public List<Recipe> m_recipes = new List<Recipe>();
}

public partial class Terminal
{
    /// <summary>`craft [item]`: the craft button pressed on the recipe of that item prefab.</summary>
    private static void Craft(ConsoleEventArgs args)
    {
        Recipe recipe = args.Length > 1 ? ObjectDB.instance.m_recipes.Find(r => r.m_item && r.m_item.name == args[1]) : null;
        if (recipe == null) args.Context.AddString("No recipe makes that item");
        else args.Context.AddString(InventoryGui.instance.DoCrafting(Player.m_localPlayer, recipe) ? "Crafted " + args[1] : "Can't craft " + args[1]);
    }
}
