/*
 * Tests mount ownership and calling. A tamed lox gets an id and a home kept in a registry file for
 * each world, riding binds it to the rider, and its saddle can be taken off. A key, a horn or the
 * stock tankard calls it back. MountRideWorld saddles a lox directly, rides and dismounts it with
 * the game's controls, moves the player and reads the plug-in's keys from the lox's network data.
 * Refusals are checked by their localized messages; calls are checked by position, new home and
 * sounds.
 */
using BepInEx;
using Jotunn.Managers;
using TorviTor.Host;
using UnityEngine;
using Xunit;

namespace TorviTor.Tests.Plugin;

/// <summary>
/// A world with a Lox as the game builds it (a saddle child with its seat, the saddle item it drops).
/// The mount stands ahead of the player (+z).
/// </summary>
public abstract class MountRideWorld : WorldTest
{
    /// <summary>
    /// The file is named after the loaded world's uid, so worlds with other uids use other files.
    /// </summary>
    protected static string RegistryFile => Path.Combine(Paths.ConfigPath, "TorviTor", "mounts", "world-" + ZNet.m_world.m_uid + ".bin");

    /// <summary>A tamed Lox wearing its saddle.</summary>
    protected Character Lox(Vector3 position)
    {
        var lox = World.SpawnTamed("Lox", position);
        lox.GetComponent<Tameable>().RPC_AddSaddle(0L);
        World.Frames(2);
        return lox;
    }

    protected static ZDO Data(Component thing) => thing.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// (-1, -1, -1) comes back when no home is stored, which tells an unset home apart from one at
    /// the origin.
    /// </summary>
    protected static Vector3 Home(Component mount) => Data(mount).GetVec3("torvitor_mount_home", new Vector3(-1, -1, -1));
    protected static long Owner(Component mount) => Data(mount).GetLong("torvitor_mount_owner");
    protected static string Text(string token) => Localization.instance.Localize(token);
    /// <summary>
    /// The whole message must match exactly, so a message with text in front of the token needs its
    /// own check.
    /// </summary>
    protected bool Shown(string token) => Messages.Contains(Text(token));
    protected static string Hover(Component mount) => mount.GetComponent<Tameable>().m_saddle.GetHoverText();
    /// <summary>
    /// True only while an audio source under the player with exactly that name is playing.
    /// </summary>
    protected bool Playing(string sound) => Player.GetComponentsInChildren<AudioSource>().Any(source => source.name == sound && source.isPlaying);

    /// <summary>The player, looking at the saddle, presses Use (holding the given keys).</summary>
    protected void Use(params KeyCode[] held)
    {
        // The keys are held only for the frame of the Use press and are let go before the 60
        // frames that follow.
        foreach (var key in held) Input.SetKey(key, true);
        World.Press(KeyCode.E);
        foreach (var key in held) Input.SetKey(key, false);
        World.Frames(60);
    }

    /// <summary>The player's movement input for this frame, as the game's controller sends it.</summary>
    /// <summary>Holds the keys of the controls: W to move ahead, Space to jump, Mouse0 to attack.</summary>
    protected static void Controls(Vector3 move, bool attack = false, bool jump = false)
    {
        // Of the move vector, only the forward part is read: W is held while z is positive.
        Input.SetKey(KeyCode.W, move.z > 0);
        Input.SetKey(KeyCode.Space, jump);
        Input.SetKey(KeyCode.Mouse0, attack);
    }

    /// <summary>Rides the mount ahead some way (seconds of walking), then jumps off and stands 3 m behind it.</summary>
    protected void RideAndDismount(Character mount, float seconds = 0f)
    {
        Use();
        Assert.True(Player.IsRiding());
        Controls(Vector3.forward);
        // Frames are counted at 0.02 s each, so 2 s of walking is 100 frames.
        World.Frames((int)(seconds / 0.02f));
        Controls(Vector3.zero);
        World.Frames(2);
        Controls(Vector3.zero, jump: true);
        World.Frames(5);
        Controls(Vector3.zero);
        // The player is placed 3 m behind the mount, facing +z, so the saddle is ahead again for
        // the next Use.
        Player.transform.position = mount.transform.position - Vector3.forward * 3f;
        Player.transform.rotation = Quaternion.identity;
        World.Frames(5);
    }

    /// <summary>Puts the player at the position (the world sees it there from the next frame).</summary>
    protected void Teleport(Vector3 position)
    {
        Player.transform.position = position;
        World.Frames(2);
    }

    protected void Call()
    {
        World.Press(KeyCode.J);
        World.Frames(60);
    }
}

public class MountRideRegistryTests : MountRideWorld
{
    [Fact]
    public void TamedMountGetsIdentityAndHomeAndTheServerReadsItsRegistryBackAtTheNextStart()
    {
        var lox = Lox(new Vector3(0, 0, 3));
        // A tamed, saddled lox gets a guid of 32 lowercase hex characters, and its spawn point as
        // home.
        Assert.Matches("^[0-9a-f]{32}$", Data(lox).GetString("torvitor_mount_guid"));
        Assert.Equal(lox.transform.position, Home(lox));
        var wild = World.Spawn("Lox", new Vector3(60, 0, 60)).transform;
        var wolf = World.SpawnTamed("Wolf", new Vector3(-60, 0, 60));
        World.Frames(60);
        // Neither a wild lox nor a tamed wolf gets a home or a guid, so their two guids joined
        // together read as nothing.
        Assert.False(Data(wild).GetBool("torvitor_mount_has_home") || Data(wolf).GetBool("torvitor_mount_has_home"));
        Assert.Equal("", Data(wild).GetString("torvitor_mount_guid") + Data(wolf).GetString("torvitor_mount_guid"));
        RideAndDismount(lox);
        // Riding and dismounting writes the registry file.
        Assert.True(File.Exists(RegistryFile));
        Assert.Empty(Errors);

        // The world is stopped and started again from the same root, so the new world reads the
        // file written above. A call there gets the missing-world message.
        string root = Path.GetDirectoryName(Paths.BepInExRootPath);
        World.Stop();
        var again = StandInWorld.Start(root);
        try
        {
            again.Frames(60);
            again.Press(KeyCode.J);
            again.Frames(5);
            Assert.Contains(Text("$saga_mount_missing_world"), Messages);
        }
        finally { again.Stop(); }
    }

    [Fact]
    public void UnreadableRegistryIsKeptAndBlocksMountChanges()
    {
        ZNet.m_world.m_uid = 2; // another world is loaded, whose registry file can't be read
        Directory.CreateDirectory(Path.GetDirectoryName(RegistryFile));
        // Three bytes that are not a readable registry. Riding and calling are refused, no owner
        // is set, and the file keeps its bytes.
        File.WriteAllBytes(RegistryFile, [9, 9, 9]);
        var lox = Lox(new Vector3(0, 0, 3));
        Use();
        Assert.True(Logged("No se pudo leer el registro de monturas"));
        Assert.False(Player.IsRiding());
        Assert.Equal(0, Owner(lox));
        Call();
        Assert.True(Shown("$saga_mount_register_wait"));
        Assert.Equal([9, 9, 9], File.ReadAllBytes(RegistryFile));
    }
}

public class MountRideSaddleTests : MountRideWorld
{
    [Fact]
    public void UseOnTheSaddleRidesAndBindsTheMountToTheRider()
    {
        var lox = Lox(new Vector3(0, 0, 3));
        Use();
        Assert.True(Player.IsRiding());
        // Riding sets the lox's user to the rider's network user id, stores the player id as
        // owner, and sets the bound flag.
        Assert.Equal(Player.GetZDOID().UserID, Data(lox).GetLong(ZDOVars.s_user));
        Assert.Equal(Player.GetPlayerID(), Owner(lox));
        Assert.True(Data(lox).GetBool("torvitor_mount_bound"));
        Assert.Empty(Errors);
    }

    [Fact]
    public void MountBoundToAnotherPlayerRefusesAndItsSaddleSaysWhoseItIs()
    {
        var lox = Lox(new Vector3(0, 0, 3));
        RideAndDismount(lox);
        Assert.Contains("Tu montura", Hover(lox));

        // The player id changes to 2 while the lox stays owned by 1. The hover text and the
        // refused Use both say the lox belongs to someone else.
        Player.SetPlayerID(2, "Guest");
        Assert.Contains("Montura de otro jugador", Hover(lox));
        Use();
        Assert.True(Shown("$saga_mount_other_owner"));
        Assert.False(Player.IsRiding());
        Assert.Equal(1, Owner(lox));
    }

    [Fact]
    public void StorageModifierAndUseRemoveAnEmptySaddleAndUnbindTheMount()
    {
        var lox = Lox(new Vector3(0, 0, 3));
        RideAndDismount(lox);
        // Use with Left Alt held takes off an empty saddle: the saddle flag clears, owner and
        // binding reset, and the saddle item lands on the ground.
        Use(KeyCode.LeftAlt);
        Assert.True(Shown("$saga_saddle_removed"));
        Assert.False(Data(lox).GetBool(ZDOVars.s_haveSaddleHash));
        Assert.Equal(0, Owner(lox));
        Assert.False(Data(lox).GetBool("torvitor_mount_bound"));
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<ItemDrop>(), drop => drop.name == "SaddleLox");
    }

    [Fact]
    public void SaddleWithItemsInItsBagsStaysOn()
    {
        var lox = Lox(new Vector3(0, 0, 3));
        RideAndDismount(lox);
        // Writes a 2 by 2 inventory holding one item into the cargo key, so the saddle's bags are
        // not empty.
        var bags = new Inventory("Alforjas", null, 2, 2);
        var saddle = ObjectDB.instance.GetItemPrefab("SaddleLox");
        var item = saddle.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = saddle;
        bags.AddItem(item);
        var package = new ZPackage();
        bags.Save(package);
        Data(lox).Set("torvitor_cargo_v1", package.GetArray());

        // Removal is refused while cargo remains, and the lox stays saddled and owned.
        Use(KeyCode.LeftAlt);
        Assert.True(Shown("$saga_saddle_empty"));
        Assert.True(Data(lox).GetBool(ZDOVars.s_haveSaddleHash));
        Assert.Equal(1, Owner(lox));
    }

    [Fact]
    public void DismountingLeavesTheMountGuardingWhereItWasLeft()
    {
        var lox = Lox(new Vector3(0, 0, 3));
        // Two seconds of walking carries the lox past z = 8 from its start at 3. The spot where it
        // is left becomes its home, and 300 frames later it is still within 5 m of it.
        RideAndDismount(lox, 2f);
        Vector3 left = lox.transform.position;
        Assert.True(left.z > 8f);
        Assert.Equal(left, Home(lox));
        World.Frames(300);
        Assert.True(Vector3.Distance(lox.transform.position, left) <= 5f);
    }
}

public class MountRideCallTests : MountRideWorld
{
    [Fact]
    public void CallKeyBringsTheLastRiddenMountToThePlayerAndItGuardsThere()
    {
        var lox = Lox(new Vector3(0, 0, 3));
        RideAndDismount(lox);
        // 40 m is within the call's reach, unlike the 200 m tried in the refusal test.
        Teleport(new Vector3(0, 0, 40));
        Call();
        Assert.True(Shown("$saga_mount_coming"));
        Assert.True(Playing("TorviTor mount whistle"));
        World.Frames(400);
        // The arrival message has the mount's name in front, so it is matched whole instead of
        // through Shown.
        Assert.Contains("Lox " + Text("$saga_mount_arrived"), Messages);
        Assert.True(Vector3.Distance(lox.transform.position, Player.transform.position) <= 5f);
        // After arriving, the lox guards where it stopped, because its home moves there.
        Assert.Equal(lox.transform.position, Home(lox));
        Assert.Empty(Errors);
    }

    [Fact]
    public void CallRefusalsShowTheirMessages()
    {
        // Each refusal builds on the one before: first with no mount ridden yet, then too far
        // away, then without a saddle, then with the lox dead.
        Call();
        Assert.True(Shown("$saga_mount_unregistered"));

        var lox = Lox(new Vector3(0, 0, 3));
        RideAndDismount(lox);
        Teleport(new Vector3(0, 0, 200));
        Call();
        Assert.True(Shown("$saga_mount_whistle_far"));

        Teleport(Vector3.zero);
        lox.GetComponent<Tameable>().DropSaddle(Vector3.zero);
        Call();
        Assert.True(Shown("$saga_mount_last_needs_saddle"));

        // The saddle goes back on first, so only death is left to refuse the call.
        lox.GetComponent<Tameable>().RPC_AddSaddle(0L);
        lox.SetHealth(0f);
        World.Frames(10);
        Call();
        Assert.True(Shown("$saga_mount_dead"));
    }

    [Fact]
    public void CallOfAMountWhoseObjectIsNotLoadedSaysSo()
    {
        var lox = Lox(new Vector3(0, 0, 3));
        RideAndDismount(lox);
        // Only the game object is destroyed, not through ZNetScene, and the call reports that the
        // mount is not loaded here.
        UnityEngine.Object.Destroy(lox.gameObject);
        World.Frames(2);
        Call();
        World.Frames(100);
        Assert.True(Shown("$saga_mount_unloaded_here"));
    }

    [Fact]
    public void CallThatTheMountsSimulatorNeverAnswersTimesOut()
    {
        var lox = Lox(new Vector3(0, 0, 3));
        RideAndDismount(lox);
        // A peer with id 77 that never answers is added, and the lox's data is handed to it. The
        // call then fails with the contact message and never announces that the lox is coming.
        ZNet.instance.GetPeers().Add(new ZNetPeer(new ZRpc(), 77));
        Data(lox).SetOwner(77);
        Call();
        World.Frames(30, 0.5f);
        Assert.True(Shown("$saga_mount_contact_failed"));
        Assert.False(Shown("$saga_mount_coming"));
    }
}

public class MountRideHornTests : MountRideWorld
{
    private void Hold(string prefab)
    {
        // The item is cloned from the item database's prefab and tied back to it as its drop
        // prefab, then added and equipped.
        var source = ObjectDB.instance.GetItemPrefab(prefab);
        var item = source.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = source;
        Player.GetInventory().AddItem(item);
        Player.EquipItem(item);
    }

    private void Blow()
    {
        // A blow is the attack button held for 60 frames and then let go.
        Controls(Vector3.zero, attack: true);
        World.Frames(60);
        Controls(Vector3.zero);
    }

    [Fact]
    public void CallingHornIsRegisteredThroughJotunnWithItsRecipeAndNames()
    {
        var horn = ItemManager.Instance.GetItem("TorviTor_CallingHorn");
        Assert.Same(horn.ItemPrefab, ObjectDB.instance.GetItemPrefab("TorviTor_CallingHorn"));
        Assert.Equal("piece_workbench", horn.ItemConfig.CraftingStation);
        Assert.Equal(2, horn.ItemConfig.MinStationLevel);
        // The recipe is compared as item-amount pairs, in order.
        Assert.Equal(["FineWood 10", "Bronze 2", "LeatherScraps 4"], horn.ItemConfig.Requirements.Select(r => r.Item + " " + r.Amount));
        string name = horn.ItemDrop.m_itemData.m_shared.m_name;
        Assert.Equal("Calling Horn", Text(name));
        try
        {
            // The Spanish name is checked, and English is set again in finally so other tests read
            // English texts.
            Localization.instance.SetupLanguage("Spanish");
            Assert.Equal("Cuerno de llamada", Text(name));
        }
        finally { Localization.instance.SetupLanguage("English"); }
    }

    [Fact]
    public void DroppedHornIsPickedUpByAPlayerLookingUpAtIt()
    {
        // The horn is spawned with dev commands on while the player faces away (yaw 180), and
        // cheats are turned off again in finally. Then the player turns back, looks up by 7 and
        // presses Use to pick the horn up.
        Player.SetMouseLook(new Vector2(180f, 0f));
        World.Command("devcommands");
        try
        {
            World.Command("spawn TorviTor_CallingHorn");
            World.Frames(2);
        }
        finally { Terminal.m_cheat = false; }
        Player.SetMouseLook(new Vector2(0f, 7f));
        World.Press(KeyCode.E);
        Assert.Equal(1, Player.GetInventory().CountItems("$item_torvitor_callinghorn"));
    }

    [Fact]
    public void HornBringsTheLastMountToASafeSpotNearThePlayerWithGestureAndSound()
    {
        var lox = Lox(new Vector3(0, 0, 3));
        RideAndDismount(lox);
        Teleport(new Vector3(300, 0, 300));
        Hold("TorviTor_CallingHorn");
        // From 300 m away, the horn brings the lox to within 6 m, makes that spot its home, plays
        // the upper-body gesture and sounds the horn.
        Blow();
        Assert.True(Shown("$saga_mount_horn_arrival"));
        Assert.True(Vector3.Distance(lox.transform.position, Player.transform.position) <= 6f);
        Assert.Equal(lox.transform.position, Home(lox));
        Assert.True(Logged("event=entered mode=upper-body"));
        Assert.True(Playing("TorviTor mount horn"));
        Assert.Empty(Errors);

        // A second blow right after, from the origin, is refused by the cooldown.
        Teleport(new Vector3(0, 0, 0));
        Blow();
        Assert.True(Shown("$saga_mount_horn_cooldown"));
    }

    [Fact]
    public void StockTankardCallsTooWithTheToastEmote()
    {
        var lox = Lox(new Vector3(0, 0, 3));
        RideAndDismount(lox);
        Teleport(new Vector3(300, 0, 300));
        Hold("TankardAnniversary");
        Blow();
        Assert.True(Shown("$saga_mount_horn_arrival"));
        // The stock tankard calls the lox too, and the player's data shows the toast emote.
        Assert.Equal("toast", Data(Player).GetString(ZDOVars.s_emote));
        Assert.True(Playing("TorviTor mount horn"));
    }

    [Fact]
    public void HornRefusalsWithoutAHornInHandOrASafeSpot()
    {
        var lox = Lox(new Vector3(0, 0, 3));
        RideAndDismount(lox);
        Teleport(new Vector3(300, 0, 300));
        Hold("TankardAnniversary");
        // Clearing the right-hand item in the player's data leaves no horn in hand, so the blow
        // asks the player to equip one.
        Data(Player).Set(ZDOVars.s_rightItem, 0);
        Blow();
        Assert.True(Shown("$saga_mount_equip_horn"));

        Player.EquipItem(Player.GetCurrentWeapon());
        // With the water level at 30, the call is refused as unsafe, and the lox stays exactly
        // where it was dismounted.
        ZoneSystem.instance.m_waterLevel = 30f;
        Blow();
        Assert.True(Shown("$saga_mount_unsafe_landing"));
        Assert.Equal(new Vector3(0, 0, 3), lox.transform.position);
    }
}
