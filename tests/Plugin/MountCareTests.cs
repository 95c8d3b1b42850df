/*
 * Tests how the plug-in cares for a saddled lox: its saddlebags, the return of its saddle after
 * death, how it acts when left alone, its stamina while ridden, and its status log. MountCareWorld
 * saddles a tamed lox the way a player does, by using a crafted saddle on it. It also offers item
 * makers, a ride-and-dismount helper and access to the lox's network data. Each test drives the
 * game with key presses and frames, then checks messages, log lines, inventories and positions.
 */
using BepInEx.Configuration;
using HarmonyLib;
using TorviTor.Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TorviTor.Tests.Plugin;

/// <summary>A world with a Lox as the game ships it (body, eyes, a saddle child with its seat, the
/// saddle item) and a player who has skills and controls.</summary>
public abstract class MountCareWorld : WorldTest
{
    protected MountCareWorld(params string[] plugins) : base(plugins) { }

    protected void Set<T>(string section, string key, T value)
    {
        Assert.True(World.Plugin.Config.TryGetEntry(section, key, out ConfigEntry<T> entry));
        entry.Value = value;
    }

    /// <summary>An item prefab in the item database.</summary>
    protected static GameObject Goods(string name, int stack = 1, bool teleportable = true)
    {
        // Makes an item prefab with the given stack size and teleport flag and registers it so
        // inventories and bags can hold it. The horn check relies on ore being made
        // non-teleportable here.
        var prefab = StandInWorld.Item(name);
        prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = stack;
        prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_teleportable = teleportable;
        return StandInWorld.Register(prefab);
    }

    protected ItemDrop.ItemData Give(GameObject prefab, int amount = 1) => Player.GetInventory().AddItem(prefab, amount);

    protected static string Text(string token) => Localization.instance.Localize(token);
    protected bool Shown(string token) => Messages.Any(m => m.Contains(Text(token)));

    /// <summary>
    /// One hit of 1e6 blunt damage kills the lox as combat would, so the plug-in's handling of
    /// cargo and saddle on death runs.
    /// </summary>
    protected static void Kill(Character mount)
    {
        var hit = new HitData();
        hit.m_damage.m_blunt = 1e6f;
        mount.Damage(hit);
    }

    protected static float DistanceXZ(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

    protected static ZDO Data(Component mount) => mount.GetComponent<ZNetView>().GetZDO();

    /// <summary>A tamed Lox; the player puts a saddle they made on it as the game does (using the item on it).</summary>
    protected Character Lox(Vector3 position)
    {
        var lox = World.SpawnTamed("Lox", position);
        var saddle = Give(ZNetScene.instance.GetPrefab("SaddleLox"));
        // The crafter name lets the recovery test tell that the saddle it gets back is this same
        // item.
        saddle.m_crafterName = "Host";
        Assert.True(lox.GetComponent<Tameable>().UseItem(Player, saddle));
        World.Frames(60);
        return lox;
    }

    /// <summary>The player (at the origin, facing +z at the mount) rides it with Use and gets off with Jump.</summary>
    protected void RideAndDismount()
    {
        World.Press(KeyCode.E);
        World.Frames(60);
        Assert.True(Player.IsRiding());
        World.Press(KeyCode.Space);
        World.Frames(5);
    }
}

public class MountCareSaddlebagTests : MountCareWorld
{
    /// <summary>
    /// Reads whatever inventory the open container grid shows, so it stands for the bags only while
    /// they are open.
    /// </summary>
    private Inventory Bag => InventoryGui.instance.m_containerGrid.GetInventory();

    /// <summary>The player presses the open key (Q) while looking at the saddle.</summary>
    private void Open()
    {
        World.Press(KeyCode.Q);
        World.Frames(2);
    }

    /// <summary>Drags a whole stack from the player's inventory onto a cell of the open bag.</summary>
    private bool Deposit(ItemDrop.ItemData item, int x, int y) =>
        InventoryGui.instance.m_containerGrid.DropItem(Player.GetInventory(), item, item.m_stack, new Vector2i(x, y));

    [Fact]
    public void OpenKeyOpensTheBagsWhichKeepTheirItemsInTheMountAcrossAReload()
    {
        var wood = Goods("Wood", 50);
        var lox = Lox(new Vector3(0, 0, 3));
        RideAndDismount();
        Open();
        Assert.True(InventoryGui.IsVisible());
        // The bags open as a 2 by 2 grid. A deposit writes their contents into the lox's data
        // under the cargo key.
        Assert.Equal((2, 2), (Bag.GetWidth(), Bag.GetHeight()));
        Assert.True(Deposit(Give(wood, 30), 1, 1));
        Assert.NotNull(Data(lox).GetByteArray("torvitor_cargo_v1"));

        // The bags' object is unloaded; the plug-in builds them again from the mount's data.
        InventoryGui.instance.Hide();
        // Only the bags' container child is destroyed; the lox and its data stay. On reopening,
        // the 30 wood must be rebuilt from that data, and none of it goes back to the player.
        Object.Destroy(lox.GetComponentInChildren<Container>().gameObject);
        World.Frames(60);
        Open();
        Assert.Equal(30, Bag.CountItems("$item_wood"));
        Assert.Equal(0, Player.GetInventory().CountItems("$item_wood"));
        Assert.Empty(Errors);
    }

    [Fact]
    public void OnlyTheBoundOwnerOpensAndExcessOrRestrictedCargoIsRefused()
    {
        var amber = Goods("Amber");
        var ore = Goods("CopperOre", 30, teleportable: false);
        var lox = Lox(new Vector3(0, 0, 3));
        RideAndDismount();
        Open();
        // Amber stacks to one, so two ambers and the ore take three cells.
        Assert.True(Deposit(Give(amber), 0, 0) && Deposit(Give(amber), 1, 0) && Deposit(Give(ore, 5), 0, 1));
        InventoryGui.instance.Hide();

        // With fewer slots than items the bags only give: nothing goes in, even where a cell is free.
        Set("Alforjas", "Slots", 2);
        World.Frames(60);
        Open();
        Assert.True(Shown("$saga_saddle_overflow"));
        var taken = Bag.GetItemAt(0, 0);
        // One amber is moved to the player's cell (7, 3), leaving two items for two slots. Putting
        // it back on the now free cell (0, 0) is refused, because it would make three.
        Assert.True(InventoryGui.instance.m_playerGrid.DropItem(Bag, taken, 1, new Vector2i(7, 3)));
        Assert.Null(Bag.GetItemAt(0, 0));
        Assert.False(Deposit(Player.GetInventory().GetItemAt(7, 3), 0, 0));
        Assert.Equal(2, Bag.NrOfItems());
        InventoryGui.instance.Hide();

        // The horn will not carry cargo that may not be teleported.
        var horn = Give(ZNetScene.instance.GetPrefab("TankardAnniversary"));
        Player.EquipItem(horn);
        World.Frames(60);
        // Blowing the horn with the non-teleportable ore still in the bags is refused with the
        // restricted message.
        World.Press(KeyCode.Mouse0);
        World.Frames(10);
        Assert.True(Shown("$saga_cargo_restricted"));

        // Another player looking at the mount cannot open its bags.
        Player.SetPlayerID(2, "Guest");
        Open();
        Assert.True(Shown("$saga_saddle_dismount"));
        Assert.False(InventoryGui.IsVisible());
    }

    [Fact]
    public void TheCargoDropsToTheGroundWhenTheMountDies()
    {
        var wood = Goods("Wood", 50);
        var lox = Lox(new Vector3(0, 0, 3));
        RideAndDismount();
        Open();
        Assert.True(Deposit(Give(wood, 30), 0, 0));
        InventoryGui.instance.Hide();
        Kill(lox);
        World.Frames(5);
        Assert.True(Logged("TORVITOR_CARGO_DEATH"));
        // Single checks that the 30 wood fell as one drop, and the drop must lie near (0, 0, 3),
        // where the lox died.
        var dropped = Object.FindObjectsOfType<ItemDrop>().Single(drop => drop.m_itemData.m_shared.m_name == "$item_wood");
        Assert.Equal(30, dropped.m_itemData.m_stack);
        Assert.True(Vector3.Distance(dropped.transform.position, new Vector3(0, 0, 3)) < 2f);
    }
}

public class MountCareRecoveryTests : MountCareWorld
{
    private ItemDrop.ItemData[] Saddles(Inventory inventory) => inventory.GetAllItems().Where(item => item.m_shared.m_name == "$item_saddlelox").ToArray();

    /// <summary>The server's record of a dead mount's saddle, kept in its mount registry.</summary>
    private static object Recovery(string guid) =>
        AccessTools.Method(AccessTools.TypeByName("TorviTor.MountRegistry"), "GetRecovery").Invoke(null, [guid]);

    [Fact]
    public void ASaddledMountsDeathDeliversItsSaddleToTheOwnerAndTheSavedProfileAcknowledgesIt()
    {
        var lox = Lox(new Vector3(0, 0, 3));
        RideAndDismount();
        Assert.Empty(Saddles(Player.GetInventory()));
        // The guid is read before the kill, while the lox's data still exists.
        string guid = Data(lox).GetString("torvitor_mount_guid");
        Kill(lox);
        World.Frames(250);
        Assert.Equal("Host", Assert.Single(Saddles(Player.GetInventory())).m_crafterName);
        Assert.True(Shown("$saga_saddle_recovered"));
        Assert.DoesNotContain(Object.FindObjectsOfType<ItemDrop>(), drop => drop.m_itemData.m_shared.m_name == "$item_saddlelox");
        // A receipt key in the saved player profile marks the delivery on the player's side; the
        // registry record's Delivered flag marks it on the other side.
        Assert.Contains(Game.instance.GetPlayerProfile().m_savedPlayerData.Keys, key => key.StartsWith("torvitor_mount_receipt_"));
        Assert.True(Traverse.Create(Recovery(guid)).Field<bool>("Delivered").Value);
        Assert.Empty(Errors);
    }

    [Fact]
    public void AnOwnerAwayWhenTheMountDiesGetsTheSaddleOnComingBack()
    {
        var lox = Lox(new Vector3(0, 0, 3));
        RideAndDismount();
        // The owner leaves: no local player and no character on the network.
        var peer = ZNet.instance.GetPeer(ZNet.GetUID());
        Player.m_localPlayer = null;
        peer.m_characterID = ZDOID.None;
        Kill(lox);
        World.Frames(250);
        Assert.Empty(Saddles(Player.GetInventory()));
        Assert.DoesNotContain(Object.FindObjectsOfType<ItemDrop>(), drop => drop.m_itemData.m_shared.m_name == "$item_saddlelox");
        Player.m_localPlayer = Player;
        peer.m_characterID = Player.GetZDOID();
        World.Frames(250);
        Assert.Single(Saddles(Player.GetInventory()));
        Assert.True(Shown("$saga_saddle_recovered"));
    }
}

public class MountCareAiTests : MountCareWorld
{
    private static readonly Vector3 Home = new(12, 0, 12);

    [Fact]
    public void AnUnriddenMountTakenBeyondTheGuardRadiusGoesBackHome()
    {
        var lox = Lox(Home);
        // The lox is moved 15 m along z from home. It must come back to within 2 m of home,
        // measured on the ground plane.
        lox.transform.position = Home + new Vector3(0, 0, 15);
        // The mount's brain decides once a second (wall clock).
        Thread.Sleep(1100);
        World.Frames(300);
        Assert.True(DistanceXZ(lox.transform.position, Home) < 2f);
        Assert.Empty(Errors);
    }

    [Fact]
    public void AFleeingFoeIsChasedNoFurtherThanTheChaseRadius()
    {
        var lox = Lox(Home);
        var foe = World.Spawn("Greydwarf", Home + new Vector3(0, 0, 10));
        World.Frames(150);
        Assert.True(DistanceXZ(lox.transform.position, foe.transform.position) < 4f);
        float farthest = 0f;
        // The foe moves away from home in 2 m steps from 12 m to 30 m, with 40 frames at each
        // step. Meanwhile the lox's greatest distance from home must stay between 10 and 15 m, and
        // at the end it has dropped the foe as target.
        for (int step = 12; step <= 30; step += 2)
        {
            foe.transform.position = Home + new Vector3(0, 0, step);
            World.Frames(40);
            farthest = Mathf.Max(farthest, DistanceXZ(lox.transform.position, Home));
        }
        Assert.InRange(farthest, 10f, 15f);
        Assert.Null(lox.GetComponent<MonsterAI>().GetTargetCreature());
    }

    [Fact]
    public void AMountStandingInFireStepsOutOfIt()
    {
        var fire = new GameObject("fire_pit");
        fire.transform.position = Home;
        var burning = fire.AddComponent<SphereCollider>();
        burning.radius = 1.5f;
        burning.isTrigger = true;
        // A trigger sphere of radius 1.5 m, marked as burning fire, sits on home. The lox, saddled
        // there, must end more than 2.5 m from its centre, which is outside the sphere.
        fire.AddComponent<EffectArea>().m_type = EffectArea.Type.Burning | EffectArea.Type.Fire;
        var lox = Lox(Home);
        World.Frames(60);
        Assert.True(DistanceXZ(lox.transform.position, Home) > 2.5f);
    }

    [Fact]
    public void ACalledMountThatCannotMoveIsPlacedNearItsCaller()
    {
        // The stuck time is lowered to 5 s, and the loop below waits up to 8 s of wall time for
        // the recovery log, polling every 5 frames.
        Set("Monturas", "CallStuckSeconds", 5f);
        var lox = Lox(new Vector3(0, 0, 3));
        RideAndDismount();
        lox.transform.position = new Vector3(0, 0, 60);
        // With every speed at zero, the lox cannot walk the 60 m back, so only being placed can
        // bring it within 12 m of the player.
        lox.m_speed = lox.m_runSpeed = lox.m_walkSpeed = 0f;
        World.Frames(5);
        World.Press(KeyCode.J);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!Logged("TORVITOR_MOUNT_RECOVERY") && clock.Elapsed.TotalSeconds < 8)
        {
            World.Frames(5);
            Thread.Sleep(50);
        }
        Assert.True(Logged("TORVITOR_MOUNT_RECOVERY id=" + lox.GetZDOID() + " success=True"));
        Assert.True(DistanceXZ(lox.transform.position, Player.transform.position) <= 12f);
        Assert.True(Shown("$saga_mount_rescued"));
    }

    [Fact]
    public void ARiddenMountIsAlertedByThreatsWithinTheMountedDetectionRadius()
    {
        var lox = Lox(new Vector3(0, 0, 3));
        var ai = lox.GetComponent<MonsterAI>();
        // The greydwarf stands 30 m from the lox with its AI off, so it cannot start a fight. The
        // lox becomes alerted only once ridden, which shows the ridden detection radius reaches
        // past 30 m.
        var foe = World.Spawn("Greydwarf", new Vector3(0, 0, 33));
        foe.GetComponent<BaseAI>().enabled = false;
        World.Frames(60);
        Assert.False(ai.IsAlerted());
        World.Press(KeyCode.E);
        World.Frames(60);
        Assert.True(Player.IsRiding());
        Assert.True(ai.IsAlerted());

        // Beyond the radius nothing is perceived, and the alert the plug-in raised ends.
        foe.transform.position = new Vector3(0, 0, 45);
        // At z = 45 the foe is 42 m from the lox, and the check comes after 700 frames.
        World.Frames(700);
        Assert.False(ai.IsAlerted());
    }
}

public class MountCareStaminaTests : MountCareWorld
{
    [Fact]
    public void RidingRegeneratesTheMountsStaminaFasterWithTheRidersRideSkill()
    {
        var lox = Lox(new Vector3(0, 0, 3));
        var saddle = lox.GetComponent<Tameable>().m_saddle;
        World.Press(KeyCode.E);
        World.Frames(60);
        Assert.True(Player.IsRiding());
        // Empties the stamina in the lox's data, lets 50 ridden frames pass, and returns what the
        // saddle reports back.
        float Regained()
        {
            Data(lox).Set("stamina", 0f);
            World.Frames(50);
            return saddle.GetStamina();
        }
        // Stamina regained is 10 at the starting Ride skill. With Ride at 100 the default bonus
        // gives 10 × 1.5 = 15, and with the bonus at 100 set to 20 it gives 10 × 1.2 = 12. The
        // saddle's own regen field stays 10 throughout.
        Assert.Equal(10f, Regained(), 2);
        ((Dictionary<Skills.SkillType, float>)AccessTools.Field(typeof(Skills), "m_levels").GetValue(Player.GetSkills()))[Skills.SkillType.Ride] = 100f;
        Assert.Equal(15f, Regained(), 2);
        Set("Monturas", "RidingRegenBonusAt100", 20f);
        Assert.Equal(12f, Regained(), 2);
        Assert.Equal(10f, saddle.m_staminaRegen);
    }
}

public class MountCareDiagnosticsTests : MountCareWorld
{
    [Fact]
    public void TheStatusKeyLogsTheMountsStateRouteAndCargo()
    {
        var lox = Lox(new Vector3(0, 0, 3));
        RideAndDismount();
        World.Press(KeyCode.Q);
        InventoryGui.instance.Hide();
        Input.SetKey(KeyCode.LeftAlt, true);
        World.Press(KeyCode.I);
        Input.SetKey(KeyCode.LeftAlt, false);
        string guid = Data(lox).GetString("torvitor_mount_guid");
        // Opening the bags with Q gives the lox its cargo, so the cargo line shows an empty 2 by 2
        // grid with 0 of 4 slots used. The state line shows owner 1 and the binding.
        Assert.Contains(Log, line => line.Contains("TORVITOR_MOUNT_STATE guid=" + guid) && line.Contains(" owner=1 ") && line.Contains(" bound=True "));
        Assert.Contains(Log, line => line.Contains("TORVITOR_MOUNT_ROUTE id=" + lox.GetZDOID()));
        Assert.Contains(Log, line => line.Contains("TORVITOR_CARGO id=" + lox.GetZDOID() + " slots=0/4 grid=2x2"));
    }
}
