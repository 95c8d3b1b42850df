using UnityEngine;
using Xunit;

namespace TorviTor.Tests.Plugin;

/// <summary>The plug-in beside AzuCraftyBoxes, loaded before it as the start loads it: the bound
/// mount's saddlebags are among the containers its owner crafts from.</summary>
public class CraftyBoxesTests : MountCareWorld
{
    public CraftyBoxesTests() : base("AzuCraftyBoxes") { }

    private static int Count(Inventory inventory, string item) => inventory.CountItems("$item_" + item.ToLowerInvariant());

    private bool CraftHorn()
    {
        World.Command("craft TorviTor_CallingHorn");
        return Count(Player.GetInventory(), "torvitor_callinghorn") == 1;
    }

    /// <summary>The crafting screen's total of an item at a quality, as the add-on's screen asks for it.</summary>
    private static int TotalAtQuality(string item, int quality) =>
        (int)Type.GetType("AzuCraftyBoxes.Util.Functions.UiItemBank, AzuCraftyBoxes").GetMethod("GetTotalAtQuality")
            .Invoke(null, new object[] { "$item_" + item.ToLowerInvariant(), quality });

    [Fact]
    public void TheOwnerCraftsTheHornWithTheWholeWoodStackInTheMountsBagsNearbyWhileAChestKeepsOne()
    {
        var lox = Lox(new Vector3(0, 0, 3));
        RideAndDismount();
        // The owner opens the bags (Q at the saddle) and puts the wood in; the ride's admission (12 s)
        // and the open bags' lease (8 s) then run out.
        World.Press(KeyCode.Q);
        var wood = Give(ZNetScene.instance.GetPrefab("FineWood"), 10);
        Assert.True(InventoryGui.instance.m_containerGrid.DropItem(Player.GetInventory(), wood, 10, new Vector2i(0, 0)));
        InventoryGui.instance.Hide();
        World.Frames(650);
        Give(ZNetScene.instance.GetPrefab("LeatherScraps"), 4);
        var here = Player.transform.position;
        World.Spawn("piece_workbench", here + new Vector3(-3, 0, 0));
        World.Spawn("piece_workbench_ext1", here + new Vector3(-4, 0, 0));
        var chest = new GameObject("piece_chest_wood");
        chest.AddComponent<ZNetView>();
        var box = chest.AddComponent<Container>();
        chest.transform.position = here + new Vector3(3, 0, 0);
        box.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Bronze"), 3);
        var bags = lox.GetComponentInChildren<Container>().GetInventory();

        Input.SetKey(KeyCode.LeftAlt, true);
        World.Press(KeyCode.I);
        Input.SetKey(KeyCode.LeftAlt, false);
        Assert.True(Logged("TORVITOR_CARGO_COMPAT craftyReady=True craftyRange=20.0 craftySites=20"));

        // Another player can't use the bags, nor the owner out of the add-on's range of the mount.
        Player.SetPlayerID(2, "Guest");
        Assert.False(CraftHorn());
        Player.SetPlayerID(1, "Host");
        lox.transform.position = here + new Vector3(0, 0, 25);
        Assert.False(CraftHorn());
        Assert.Equal(10, Count(bags, "FineWood"));

        lox.transform.position = here + new Vector3(0, 0, 3);
        // The screen's total at a quality counts the bags' wood of that quality only, and in full.
        var horn = ObjectDB.instance.m_recipes.Find(recipe => recipe.m_item.name == "TorviTor_CallingHorn");
        Assert.True(Player.HaveRequirementItems(horn, false, 1));
        Assert.Equal(10, TotalAtQuality("FineWood", 1));
        Assert.Equal(0, TotalAtQuality("FineWood", 2));
        Assert.True(CraftHorn());
        Assert.Equal(0, Count(bags, "FineWood"));
        Assert.Equal(1, Count(box.GetInventory(), "Bronze"));
        Assert.Equal(0, Count(Player.GetInventory(), "LeatherScraps"));
        Assert.Empty(Errors);
    }
}
