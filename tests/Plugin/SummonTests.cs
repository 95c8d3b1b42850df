/*
 * Tests the plug-in's summons in the test world, one behaviour per class. Casting ties a summon to
 * its caster in its ZDO, with blood magic and birth values, and the server retires the oldest
 * summons beyond a shared capacity. The summons' behaviour covers following, catching up, staying
 * out of fire and fighting, and the middle button orders summons apart from wolves. Use pets a
 * spirit and Alt+Use sacrifices a summon; portals carry summons, collisions with the owner's gear
 * are ignored, the HUD lists them, and blood magic scales them and the shield. Another player's
 * summons ignore the host. Results are read through ZDO fields, log lines and shown messages.
 */
using HarmonyLib;
using TMPro;
using TorviTor.Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TorviTor.Tests.Plugin;

public class SummonCastingTests : SummonTest
{
    [Fact]
    public void CastSkeletonIsTiedToCasterWithTheNextTypeAndKeepsItsRoleOnReload()
    {
        // The blood magic level at casting, 40, is stored on the summon together with its owner id
        // and a birth value.
        SetBloodMagic(40f);
        Character archer = Cast(SkeletonStaff);
        ZDO data = Data(archer);
        Assert.Equal(1L, data.GetLong("sagacompanions.summon.owner"));
        Assert.Equal(40f, data.GetFloat("sagacompanions.summon.bloodmagic"));
        Assert.True(data.GetLong("sagacompanions.summon.born") > 0);
        // The weapon is checked after two frames, once the summon is set up; the first cast gives
        // an archer with a bow.
        World.Frames(2);
        Assert.Equal("skeleton_bow2", Weapon(archer));

        // H switches the next type to swordsman and says so; the reloaded archer keeps its bow, so
        // the role is kept in saved data.
        World.Press(KeyCode.H);
        Assert.Contains(Text("$saga_next_sword"), Messages);
        Character swordsman = Cast(SkeletonStaff);
        World.Frames(2);
        Assert.Equal("skeleton_sword2", Weapon(swordsman));
        Assert.Equal("skeleton_bow2", Weapon(Reload(archer)));
        Assert.Equal(1L, Data(Cast(SpiritStaff)).GetLong("sagacompanions.summon.owner"));
        Assert.Empty(Errors);
    }
}

public class SummonLimitTests : SummonTest
{
    [Fact]
    public void TheServerRetiresTheOldestSummonsBeyondTheSharedCapacity()
    {
        Set("SharedCapacity", 3);
        Character troll = Cast(TrollStaff), first = Cast(SkeletonStaff);
        World.Frames(60);
        // A destroyed Unity object reads as false, so this checks that the troll was retired.
        Assert.False(troll);
        Character second = Cast(SpiritStaff);
        Cast(SkeletonStaff);
        Cast(SkeletonStaff);
        World.Frames(60);
        // Five casts against 3 slots: the first skeleton, the oldest of those still present, is
        // retired and the spirit kept, leaving 3.
        Assert.False(first);
        Assert.True(second);
        Assert.Equal(3, Summons().Count());
    }
}

public class SummonBrainTests : SummonTest
{
    [Fact]
    public void FollowsInFormationCatchesUpAndFightsHostilesWithinDetection()
    {
        Set("NextArcher", false, "Invocaciones local");
        Character skeleton = Cast(SkeletonStaff);
        Player.transform.position = new Vector3(0f, 0f, 40f);
        World.Frames(5);
        // From 40 m behind, the skeleton runs at 2.5 times its speed of 7 to catch up, and drops
        // back to 7 once at its place about 4 m ahead of the player.
        Assert.Equal(7f * 2.5f, skeleton.m_runSpeed);
        World.Frames(200);
        Assert.True(Vector3.Distance(skeleton.transform.position, new Vector3(0f, 0f, 44f)) < 1f);
        Assert.Equal(7f, skeleton.m_runSpeed);

        Set("ChaseRadius", 30f);
        // With chase at 30, the foe at (-20, 0, 84) is about 45 m from the skeleton at z 44 and
        // the one at z 75 is 31 m away, so neither is touched; the one 8 m away is fought.
        Character unseen = Spawn("Greydwarf", new Vector3(-20f, 0f, 84f)), beyondChase = Spawn("Greydwarf", new Vector3(0f, 0f, 75f));
        World.Frames(100);
        Assert.Equal(unseen.GetMaxHealth(), unseen.GetHealth());
        Assert.Equal(beyondChase.GetMaxHealth(), beyondChase.GetHealth());
        Character near = Spawn("Greydwarf", new Vector3(8f, 0f, 44f));
        World.Frames(150);
        Assert.True(near.GetHealth() < near.GetMaxHealth());
        Assert.Empty(Errors);
    }

    [Fact]
    public void AnArcherStepsBackFromAnEnemyAtItsSide()
    {
        Character archer = Cast(SkeletonStaff);
        World.Frames(100);
        Vector3 post = archer.transform.position;
        // The foe appears 2 m to the archer's side; within 60 frames the archer is more than 3.5 m
        // away.
        Character enemy = Spawn("Greydwarf", post + new Vector3(2f, 0f, 0f));
        World.Frames(60);
        Assert.True(Vector3.Distance(archer.transform.position, enemy.transform.position) > 3.5f);
    }

    [Fact]
    public void StepsIntoFireAreRefused()
    {
        Set("NextArcher", false, "Invocaciones local");
        Character skeleton = Cast(SkeletonStaff);
        // The fire box is centred at z 10, 12 m wide and 2 m deep, between the skeleton and the
        // player at z 20. On every frame the skeleton must stay off its footprint, meaning |x|
        // below 6 with z within 1 of 10.
        Fire(new Vector3(0f, 0f, 10f), new Vector3(12f, 2f, 2f));
        Player.transform.position = new Vector3(0f, 0f, 20f);
        for (int frame = 0; frame < 150; frame++)
        {
            World.Frames(1);
            Assert.False(Mathf.Abs(skeleton.transform.position.z - 10f) < 1f && Mathf.Abs(skeleton.transform.position.x) < 6f);
        }
    }

    [Fact]
    public void AStrandedSummonIsPlacedNearItsOwner()
    {
        // The prefab's run speed is set to 0, so the skeleton cannot walk the 100 m. After 2 s it
        // is still more than 90 m away, and within 150 more frames it is placed within 12 m.
        ZNetScene.instance.GetPrefab("Skeleton_Friendly").GetComponent<Character>().m_runSpeed = 0f;
        Character skeleton = Cast(SkeletonStaff);
        Player.transform.position = new Vector3(0f, 0f, 100f);
        World.Frames(100);
        Assert.True(Vector3.Distance(skeleton.transform.position, Player.transform.position) > 90f);
        World.Frames(150);
        Assert.True(Vector3.Distance(skeleton.transform.position, Player.transform.position) <= 12f);
    }

    [Fact]
    public void AWildAnimalThatHurtsTheOwnerOrASummonIsFought()
    {
        Set("NextArcher", false, "Invocaciones local");
        Character skeleton = Cast(SkeletonStaff), other = Cast(SkeletonStaff);
        Character boar = Spawn("Deer", new Vector3(6f, 0f, 0f)), pig = Spawn("Deer", new Vector3(-6f, 0f, 0f));
        World.Frames(100);
        // Deer that do nothing are left alone; the fight starts only once one of them hurts the
        // owner.
        Assert.Equal(boar.GetMaxHealth(), boar.GetHealth());
        Assert.Equal(pig.GetMaxHealth(), pig.GetHealth());
        // A 5-point pierce hit credited to the first deer stands in for its bite on the player.
        var bite = new HitData();
        bite.m_damage.m_pierce = 5f;
        bite.SetAttacker(boar);
        Player.Damage(bite);
        World.Frames(100);
        Assert.True(boar.GetHealth() < boar.GetMaxHealth());

        // The pig bites one summon: the other one nearby leaves the boar and goes for the pig.
        bite = new HitData();
        bite.m_damage.m_pierce = 5f;
        bite.SetAttacker(pig);
        skeleton.Damage(bite);
        World.Frames(100);
        Assert.True(Vector3.Distance(other.transform.position, pig.transform.position) < 3f);
        Assert.True(pig.GetHealth() < pig.GetMaxHealth());
    }
}

public class SummonOrderTests : SummonTest
{
    [Fact]
    public void ATapOnThePracticeDummyOrdersOnlySummonsToAttackAndTwoTapsRegroup()
    {
        Set("NextArcher", false, "Invocaciones local");
        Character skeleton = Cast(SkeletonStaff);
        var wolf = WolfState.For(World.SpawnTamed("Wolf", new Vector3(2f, 0f, 1f)));
        World.Frames(2);
        WolfCommands.Request(wolf, WolfOrder.Follow, Player);
        World.Frames(1);
        var dummy = World.Spawn("piece_TrainingDummy", new Vector3(0f, 0f, 12f)).GetComponent<Character>();
        // The game camera is stopped so it keeps this pose, 20 m above the dummy looking straight
        // down, which makes the middle button aim at the dummy.
        GameCamera.instance.enabled = false;
        var camera = GameCamera.instance.transform;
        camera.position = dummy.transform.position + Vector3.up * 20f;
        camera.forward = Vector3.down;

        World.Press(KeyCode.Mouse2);
        World.Frames(20);
        // The summon takes Attack with the dummy as its target, while the following wolf gets no
        // target.
        Assert.Equal((int)WolfOrder.Attack, Data(skeleton).GetInt("sagacompanions.summon.order"));
        Assert.Equal(dummy.GetZDOID(), Data(skeleton).GetZDOID("sagacompanions.summon.target"));
        Assert.True(Logged("wolvesRequested=0 summonsRequested=1"));
        Assert.Equal(ZDOID.None, wolf.ManualTarget);
        Assert.Contains("SagaCompanions: " + Text("$saga_escort_sent_one"), Messages);
        World.Frames(150);
        Assert.True(dummy.GetHealth() < dummy.GetMaxHealth());

        // Moved 40 m behind, the skeleton is called back by a double tap, and its order returns to
        // 0 once it is within 6 m.
        skeleton.transform.position = new Vector3(0f, 0f, -40f);
        World.Press(KeyCode.Mouse2);
        World.Press(KeyCode.Mouse2);
        World.Frames(2);
        Assert.Equal((int)WolfOrder.Regroup, Data(skeleton).GetInt("sagacompanions.summon.order"));
        World.Frames(200);
        Assert.True(Vector3.Distance(skeleton.transform.position, Player.transform.position) < 6f);
        Assert.Equal(0, Data(skeleton).GetInt("sagacompanions.summon.order"));
        Assert.Empty(Errors);
    }
}

public class SummonInteractionTests : SummonTest
{
    /// <summary>The player presses Use on the summon 2 m away in the direction, with the given keys held too.</summary>
    private void Use(Character summon, Vector3 direction, params KeyCode[] held)
    {
        // The summon is placed 2 m along the direction and the player faces it, so it becomes the
        // hovered object.
        summon.transform.position = Player.transform.position + direction * 2f;
        Player.transform.forward = direction;
        foreach (var key in held) Input.SetKey(key, true);
        World.Press(KeyCode.E);
        foreach (var key in held) Input.SetKey(key, false);
    }

    [Fact]
    public void AltUseSacrificesOnesOwnSummonUsePetsASpiritAndTheHoverShowsTheHint()
    {
        Character skeleton = Cast(SkeletonStaff), spirit = Cast(SpiritStaff);
        World.Frames(1);
        Assert.Contains(Text("$saga_sacrifice"), skeleton.GetComponent<Tameable>().GetHoverText());
        int shown = Messages.Count();
        Use(skeleton, Vector3.right);
        // Only messages shown after the count was taken are checked, so earlier ones don't count.
        Assert.DoesNotContain(Text("$hud_tamelove"), Messages.Skip(shown));
        Use(spirit, Vector3.forward);
        Assert.Contains(Text("$hud_tamelove"), Messages.Last());
        // Holding Alt with Use sacrifices the skeleton, and the spirit stays.
        Use(skeleton, Vector3.right, KeyCode.LeftAlt);
        World.Frames(1);
        Assert.True(Logged("SAGACOMPANIONS_SUMMON_SACRIFICE"));
        Assert.False(skeleton);
        Assert.True(spirit);
    }
}

public class SummonPortalTests : SummonTest
{
    [Fact]
    public void TeleportingCarriesTheSummonsToTheArrival()
    {
        Character skeleton = Cast(SkeletonStaff), spirit = Cast(SpiritStaff);
        var arrival = new Vector3(300f, 0f, 50f);
        // The arrival is about 304 m from the start; 250 frames give the portal handling time to
        // place both summons within 14 m.
        Assert.True(Player.TeleportTo(arrival, Quaternion.identity, true));
        World.Frames(250);
        Assert.True(Logged("SAGACOMPANIONS_SUMMON_PORTAL_RESULT"));
        foreach (var summon in new[] { skeleton, spirit })
            Assert.True(Vector3.Distance(summon.transform.position, arrival) <= 14f);
        Assert.Empty(Errors);
    }

    [Fact]
    public void SummonsThatCannotBePlacedAreReported()
    {
        Cast(SkeletonStaff);
        Cast(SpiritStaff);
        var arrival = new Vector3(300f, 0f, 50f);
        // A fire area 40 m square around the arrival leaves the summons nowhere to go. After 1000
        // frames both are reported with the count 2, and no placement is ever accepted.
        Fire(arrival, new Vector3(40f, 2f, 40f));
        Player.TeleportTo(arrival, Quaternion.identity, true);
        World.Frames(1000);
        Assert.Contains("2 " + Text("$saga_portal_many"), Messages);
        Assert.False(Logged("accepted=True"));
    }
}

public class SummonCollisionTests : SummonTest
{
    [Fact]
    public void SummonsPassThroughThePlayerTheItemItHoldsAndTheCartItPulls()
    {
        // Reflection gives the player visible equipment with a collider named StaffSkeleton_model
        // in its right hand, and the player also pulls a cart.
        var equipment = Player.gameObject.AddComponent<VisEquipment>();
        AccessTools.Field(typeof(Humanoid), "m_visEquipment").SetValue(Player, equipment);
        var held = new GameObject("StaffSkeleton_model");
        held.transform.SetParent(Player.transform, false);
        var item = held.AddComponent<BoxCollider>();
        held.AddComponent<Rigidbody>();
        AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance").SetValue(equipment, held);
        var cart = new GameObject("Cart");
        cart.transform.position = new Vector3(3f, 0f, -3f);
        var frame = cart.AddComponent<BoxCollider>();
        cart.AddComponent<Rigidbody>();
        var vagon = cart.AddComponent<Vagon>();
        vagon.AttachTo(Player.gameObject);

        CapsuleCollider body = Cast(SkeletonStaff).GetCollider();
        World.Frames(30);
        // After 30 frames the summon's body ignores the player, the held item and the cart.
        Assert.True(Physics.GetIgnoreCollision(body, Player.GetCollider()));
        Assert.True(Physics.GetIgnoreCollision(body, item));
        Assert.True(Physics.GetIgnoreCollision(body, frame));

        // Once the cart is let go its collisions return, while the player stays ignored.
        vagon.AttachTo(null);
        World.Frames(30);
        Assert.False(Physics.GetIgnoreCollision(body, frame));
        Assert.True(Physics.GetIgnoreCollision(body, Player.GetCollider()));
    }
}

public class SummonHudTests : SummonTest
{
    [Fact]
    public void ThePanelListsTheOwnSummonsWithNameAndHealthAtTheConfiguredScaleAndOffset()
    {
        var root = Hud.instance.m_rootObject.GetComponent<RectTransform>();
        Set("SummonHudScale", 1.2f, "Interfaz local");
        Set("SummonHudOffsetX", 50f, "Interfaz local");
        Character archer = Cast(SkeletonStaff), spirit = Cast(SpiritStaff);
        Data(spirit).Set(ZDOVars.s_tamedName, "Fenrir");
        World.Frames(20);
        var panel = root.Find("SagaCompanionsSummons") as RectTransform;
        Assert.True(panel.gameObject.activeSelf);
        // An X offset of 50 puts the panel at -50 in anchored position, and the scale of 1.2
        // becomes its local scale.
        Assert.Equal(new Vector2(-50f, 120f), panel.anchoredPosition);
        Assert.Equal(1.2f, panel.localScale.x);
        var rows = panel.GetComponentsInChildren<TMP_Text>().Select(text => text.text).ToList();
        Assert.Contains("Invocaciones (2)", rows);
        Assert.Contains("Arquero invocado  400/400", rows);
        Assert.Contains("Fenrir  200/200", rows);

        // With one row for two summons, the header stays, a line counts the one not shown, and
        // then the first summon's row follows.
        Set("SummonHudRows", 1, "Interfaz local");
        World.Frames(20);
        rows = panel.GetComponentsInChildren<TMP_Text>().Select(text => text.text).ToList();
        Assert.Equal(["Invocaciones (2)", "+1 invocación", "Arquero invocado  400/400"], rows);

        Set("ShowSummonHud", false, "Interfaz local");
        World.Frames(2);
        Assert.False(panel.gameObject.activeSelf);
    }
}

public class SummonScalingTests : SummonTest
{
    [Fact]
    public void ASkeletonsHealthAndArmorGrowWithBloodMagicAndItsHitsTrainTheOwner()
    {
        Set("NextArcher", false, "Invocaciones local");
        SetBloodMagic(50f);
        Character skeleton = Cast(SkeletonStaff);
        // At blood magic 50 the skeleton is cast at its full 600 health with 15 armour.
        Assert.Equal(600f, skeleton.GetMaxHealth());
        Assert.Equal(600f, skeleton.GetHealth());
        Assert.Equal(15f, skeleton.GetBodyArmor());

        // Blood magic is set to 0 first, so a skill level of at least 1 afterwards shows that the
        // skeleton's hits trained the owner.
        SetBloodMagic(0f);
        Character enemy = Spawn("Greydwarf", skeleton.transform.position + new Vector3(0f, 0f, 3f));
        World.Frames(100);
        Assert.True(enemy.GetHealth() < enemy.GetMaxHealth());
        Assert.True(Player.GetSkillLevel(Skills.SkillType.BloodMagic) >= 1f);
    }
}

public class SummonProtectionStaffTests : SummonTest
{
    [Fact]
    public void TheShieldRadiusGrowsWithBloodMagicAndEveryCopyUsesIt()
    {
        var aoe = ZNetScene.instance.GetPrefab("staff_shield_aoe");
        var staff = ObjectDB.instance.GetItemPrefab("StaffShield");
        SetBloodMagic(50f);
        Set("ProtectionStaffRangeAt100", 20f);

        Equip(staff);
        World.Press(KeyCode.Mouse0);
        // The player's shield is the Aoe that is not the prefab; at blood magic 50, with 20 m at
        // level 100, its radius is 13 m, as the log also shows.
        Aoe shield = Object.FindObjectsOfType<Aoe>().Single(a => a.gameObject != aoe);
        Assert.Equal(13f, shield.m_radius);
        Assert.True(Logged("SAGACOMPANIONS_PROTECTION bloodMagic=50 radius=13m"));

        // Another client's copy of the shield: the same ZDO, never set up by a caster.
        var copy = Object.Instantiate(aoe, shield.transform.position, Quaternion.identity);
        // Reflection gives the copy's ZNetView the shield's ZDO, and after one frame the copy
        // reads 13 m from it as well.
        AccessTools.Field(typeof(ZNetView), "m_zdo").SetValue(copy.GetComponent<ZNetView>(), Data(shield));
        World.Frames(1);
        Assert.Equal(13f, copy.GetComponent<Aoe>().m_radius);
    }
}

public class SummonOwnershipTests : SummonTest
{
    [Fact]
    public void AnotherPlayersSummonIgnoresTheHostsSacrificeOrdersAndTeleport()
    {
        // A second player with id 2 casts the skeleton staff, so the summon's owner is 2 and the
        // host is shown no sacrifice hint.
        var guest = World.Spawn("Player", new Vector3(2f, 0f, 2f)).GetComponent<Player>();
        guest.SetPlayerID(2, "Guest");
        var item = SkeletonStaff.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = SkeletonStaff;
        guest.EquipItem(item);
        Assert.True(guest.StartAttack(null, false));
        World.Frames(3);
        Character skeleton = Summons().Single();
        Assert.Equal(2L, Data(skeleton).GetLong("sagacompanions.summon.owner"));
        Assert.DoesNotContain(Text("$saga_sacrifice"), skeleton.GetComponent<Tameable>().GetHoverText());

        World.Frames(100);
        skeleton.transform.position = new Vector3(0f, 0f, 2f);
        Player.transform.forward = Vector3.forward;
        World.Frames(1);
        Assert.Same(skeleton.gameObject, Player.GetHoverObject());
        // With the summon hovered, the host tries Alt+Use, a double middle tap and a teleport 300
        // m away. The summon survives, keeps order 0, stays within 10 m of its owner, and the
        // portal log shows the host's request refused.
        Input.SetKey(KeyCode.LeftAlt, true);
        World.Press(KeyCode.E);
        Input.SetKey(KeyCode.LeftAlt, false);
        World.Press(KeyCode.Mouse2);
        World.Press(KeyCode.Mouse2);
        Player.TeleportTo(new Vector3(300f, 0f, 0f), Quaternion.identity, true);
        World.Frames(250);
        Assert.True(skeleton);
        Assert.Equal(0, Data(skeleton).GetInt("sagacompanions.summon.order"));
        Assert.True(Vector3.Distance(skeleton.transform.position, guest.transform.position) < 10f);
        Assert.Contains(Log, line => line.Contains("SAGACOMPANIONS_SUMMON_PORTAL_AUTH") && line.Contains("accepted=0"));
    }
}
