/*
 * Two test classes each load one named plug-in ahead of this one, then drive the world frame by
 * frame and judge the outcome from inventory counts, hunger and positions. The trough test checks
 * that a hungry guard wolf feeds only within its radii. The inventory test checks that the deposit
 * key fills and sorts a nearby chest but leaves closed saddlebags unsorted until they are opened.
 */
using TorviTor.Host;
using UnityEngine;
using Xunit;

namespace TorviTor.Tests.Plugin;

/// <summary>The FeedingTrough plug-in loaded before this one, as the start loads it.</summary>
public class FeedingTroughTests : WolfWorldTest
{
    /// <summary>
    /// The base loads the "FeedingTrough" plug-in before this one.
    /// </summary>
    public FeedingTroughTests() : base("FeedingTrough") { }

    /// <summary>
    /// Every trough starts with 3 of the given food, so a count of 2 later means exactly one item
    /// was eaten.
    /// </summary>
    private Container Trough(Vector3 at, GameObject food)
    {
        var trough = World.Spawn("FeedingTrough", at).GetComponent<Container>();
        trough.GetInventory().AddItem(food, 3);
        return trough;
    }

    [Fact]
    public void HungryGuardEatsFromATroughWithinItsBoundsAndIsKeptFromOneBeyond()
    {
        var meat = ZNetScene.instance.GetPrefab("RawMeat");
        // Both radii are 5, so the trough at x = 14 lies beyond both of them and the one at z = 4
        // lies inside both.
        Set("Guardia", "GuardRadius", 5f);
        Set("Alimentacion", "GroundFoodSearchRadius", 5f);
        var wolf = Guard(Vector3.zero);
        var far = Trough(new Vector3(14, 0, 0), meat);

        // With only the far trough in place, it keeps all 3 meat, the wolf stays hungry and it
        // does not leave a 6 m circle around its post (radius 5 plus some slack).
        World.Frames(300);
        Assert.Equal(3, far.GetInventory().CountItems("$item_rawmeat"));
        Assert.True(wolf.GetComponent<Tameable>().IsHungry());
        Assert.InRange(Flat(wolf.transform.position, Vector3.zero), 0f, 6f);

        var near = Trough(new Vector3(0, 0, 4), meat);
        World.Frames(300);
        // One meat leaves the near trough, hunger clears, and the far trough is still untouched.
        Assert.Equal(2, near.GetInventory().CountItems("$item_rawmeat"));
        Assert.False(wolf.GetComponent<Tameable>().IsHungry());
        Assert.Equal(3, far.GetInventory().CountItems("$item_rawmeat"));
    }
}

/// <summary>The InventoryActions plug-in loaded before this one, as the start loads it.</summary>
public class InventoryActionsTests : MountCareWorld
{
    public InventoryActionsTests() : base("InventoryActions") { }

    /// <summary>
    /// Reads the item name in slot (0, 0), which shows which item a sort put first.
    /// </summary>
    private static string First(Container container) => container.GetInventory().GetItemAt(0, 0).m_shared.m_name;

    [Fact]
    public void DepositFillsAndSortsAChestNearbyButNotTheClosedSaddlebagsWhichSortOnlyWhenOpen()
    {
        var wood = Goods("Wood", 50);
        var stone = Goods("Stone", 50);
        var lox = Lox(new Vector3(0, 0, 3));
        RideAndDismount();
        // Q opens the lox's container in the inventory view. Wood goes to slot (0, 0) and stone to
        // (1, 0), so wood comes first before any sort.
        World.Press(KeyCode.Q);
        var grid = InventoryGui.instance.m_containerGrid;
        Assert.True(grid.DropItem(Player.GetInventory(), Give(wood), 1, new Vector2i(0, 0)));
        Assert.True(grid.DropItem(Player.GetInventory(), Give(stone), 1, new Vector2i(1, 0)));
        InventoryGui.instance.Hide();
        var bags = lox.GetComponentInChildren<Container>();
        // The chest prefab is given a ZNetView and a Container at run time and registered before
        // spawning. It is placed 2 m away and starts with 5 wood and 5 stone.
        var chestPrefab = StandInLoop.Prefab("piece_chest_wood");
        chestPrefab.AddComponent<ZNetView>();
        chestPrefab.AddComponent<Container>();
        var chest = World.Spawn(StandInWorld.Register(chestPrefab).name, new Vector3(2, 0, 0)).GetComponent<Container>();
        chest.GetInventory().AddItem(wood, 5);
        chest.GetInventory().AddItem(stone, 5);
        // The player carries 10 wood to deposit.
        Give(wood, 10);
        World.Frames(60);

        // P moves all 10 carried wood into the chest (5 → 15) and sorts it so stone comes first.
        // The closed bags keep their single wood, still in first place.
        World.Press(KeyCode.P);
        Assert.Equal(15, chest.GetInventory().CountItems("$item_wood"));
        Assert.Equal("$item_stone", First(chest));
        Assert.Equal(1, bags.GetInventory().CountItems("$item_wood"));
        Assert.Equal("$item_wood", First(bags));

        // Q reopens the bags and O sorts them, which puts stone first.
        World.Press(KeyCode.Q);
        World.Press(KeyCode.O);
        Assert.Equal("$item_stone", First(bags));
        Assert.Empty(Errors);
    }
}
