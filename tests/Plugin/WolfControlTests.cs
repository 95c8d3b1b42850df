/*
 * A base class builds tamed wolves, followers, still enemies, key presses and a fixed camera, and
 * the test classes use it to check wolf commands end to end. They cover seeding wolf state from
 * the game's own tame data, ordering by Use with its sequence and acknowledgement rules, escort
 * keys for attack, regroup and guard, and the status output. Most checks read the wolf's WolfState
 * or ZDO, the shown messages or the log after a key press and some frames.
 */
using BepInEx.Configuration;
using TorviTor.Core;
using TorviTor.Host;
using UnityEngine;
using Xunit;

namespace TorviTor.Tests.Plugin;

/// <summary>Tamed wolves, targets and the player's keys in the stand-in world.</summary>
public abstract class WolfControlTest : WorldTest
{
    /// <summary>
    /// Two frames after spawning let the wolf's state be seeded before the test reads it.
    /// </summary>
    protected WolfState Wolf(float x, float z, string prefab = "Wolf")
    {
        var wolf = WolfState.For(World.SpawnTamed(prefab, new Vector3(x, 0, z)));
        World.Frames(2);
        return wolf;
    }

    /// <summary>A tamed wolf that follows the player, ordered as Use orders it.</summary>
    protected WolfState Follower(float x, float z)
    {
        var wolf = Wolf(x, z);
        // The Follow order takes one frame to apply.
        WolfCommands.Request(wolf, WolfOrder.Follow, Player);
        World.Frames(1);
        Assert.Equal(WolfMode.Follow, wolf.Mode);
        return wolf;
    }

    /// <summary>A wild creature of a hostile faction, standing still.</summary>
    protected Character Enemy(float x, float z)
    {
        var enemy = World.Spawn("Skeleton", new Vector3(x, 0, z)).GetComponent<Character>();
        // With its AI disabled, the skeleton stays where it was spawned.
        enemy.GetBaseAI().enabled = false;
        return enemy;
    }

    /// <summary>
    /// Asserts that the entry exists with this type and returns it so the test can change its
    /// value.
    /// </summary>
    protected ConfigEntry<T> Setting<T>(string section, string key)
    {
        Assert.True(World.Plugin.Config.TryGetEntry(section, key, out ConfigEntry<T> entry));
        return entry;
    }

    /// <summary>The player turns to the wolf and presses Use.</summary>
    protected void Use(WolfState wolf)
    {
        // The height difference is dropped so the player turns flat toward the wolf before
        // pressing E.
        Vector3 toward = wolf.transform.position - Player.transform.position;
        Player.transform.forward = new Vector3(toward.x, 0, toward.z);
        Press(KeyCode.E);
    }

    /// <summary>The game's camera, held looking down on a point from above.</summary>
    protected void CameraAbove(Vector3 point)
    {
        // The game camera is disabled so it no longer moves the transform. Placed 20 m above the
        // point and looking down, it aims at that point.
        GameCamera.instance.enabled = false;
        var camera = GameCamera.instance.transform;
        camera.position = point + Vector3.up * 20;
        camera.forward = Vector3.down;
    }

    /// <summary>On guard at the point where it stood when ordered (it may have stepped since).</summary>
    protected static void AssertGuards(WolfState wolf)
    {
        Assert.Equal(WolfMode.Active, wolf.Mode);
        // 0.2 m of slack allows for the step the summary mentions.
        Assert.InRange(Vector3.Distance(wolf.Home, wolf.transform.position), 0f, 0.2f);
    }

    /// <summary>
    /// All keys are held for one frame and then released for another, so both the press and the
    /// release are seen.
    /// </summary>
    protected void Press(params KeyCode[] keys)
    {
        foreach (var key in keys) Input.SetKey(key, true);
        World.Frames(1);
        foreach (var key in keys) Input.SetKey(key, false);
        World.Frames(1);
    }

    /// <summary>
    /// Localizes the token with its arguments and looks for it anywhere in the shown messages.
    /// </summary>
    protected void Shown(string token, params string[] words) =>
        Assert.Contains(Localization.instance.Localize(token, words), string.Join("\n", Messages));

    /// <summary>Warnings are shown at most once per 1.5 s (and pets once per second) of game time.</summary>
    protected void Wait() => World.Frames(80);
}

public class WolfControlStateTests : WolfControlTest
{
    [Fact]
    public void TamedWolfIsSeededFromVanillaTameState()
    {
        // The guard comes from SpawnTamed. The follower gets a follow target first and is tamed
        // afterwards, the way the game would leave it.
        var guard = Wolf(3, 0);
        var follower = World.Spawn("Wolf", new Vector3(-3, 0, 0)).GetComponent<Character>();
        follower.GetComponent<MonsterAI>().SetFollowTarget(Player.gameObject);
        follower.SetTamed(true);
        World.Frames(2);

        Assert.NotNull(guard.GetComponent<WolfBrain>());
        Assert.True(guard.Ready);
        ZDO data = guard.Data;
        // Each Get uses a default that differs from the expected value, so a missing key fails the
        // check.
        Assert.Equal(new Vector3(3, 0, 0), data.GetVec3("torvitor_home", Vector3.one));
        Assert.Equal((int)WolfMode.Active, data.GetInt("torvitor_mode", -1));
        Assert.Equal(0, data.GetLong("torvitor_commander", -1));
        Assert.Equal(1, data.GetInt("torvitor_schema", 0));
        var state = follower.GetComponent<WolfState>();
        Assert.Equal((int)WolfMode.Follow, state.Data.GetInt("torvitor_mode", -1));
        Assert.Equal(1, state.Data.GetLong("torvitor_commander", 0));
    }

    [Fact]
    public void SeedingTakesTheSavedFollowNameAndPatrolPointButCubsNoCommander()
    {
        // Writes the game's follow name and an optional patrol point before taming, so seeding
        // reads them.
        GameObject Untamed(string prefab, Vector3 at, string follow, Vector3? patrol)
        {
            var creature = World.Spawn(prefab, at).GetComponent<Character>();
            var data = creature.GetComponent<ZNetView>().GetZDO();
            data.Set(ZDOVars.s_follow, follow);
            if (patrol is Vector3 point) { data.Set(ZDOVars.s_patrol, true); data.Set(ZDOVars.s_patrolPoint, point); }
            creature.SetTamed(true);
            return creature.gameObject;
        }
        var named = Untamed("Wolf", new Vector3(2, 0, 0), "Host", null).GetComponent<WolfState>();
        var stranger = Untamed("Wolf", new Vector3(4, 0, 0), "Nobody", new Vector3(9, 0, 9)).GetComponent<WolfState>();
        var cub = Untamed("Wolf_cub", new Vector3(6, 0, 0), "Host", new Vector3(9, 0, 9)).GetComponent<WolfState>();
        World.Frames(2);

        // The follow name "Host" gives Follow under commander 1. "Nobody" gives Active with home
        // at the patrol point. A cub named "Host" still gets commander 0 but is ready.
        Assert.Equal((WolfMode.Follow, 1L), (named.Mode, named.CommanderId));
        Assert.Equal((WolfMode.Active, 0L), (stranger.Mode, stranger.CommanderId));
        Assert.Equal(new Vector3(9, 0, 9), stranger.Home);
        Assert.Equal((WolfMode.Active, 0L, true), (cub.Mode, cub.CommanderId, cub.Ready));
    }
}

public class WolfControlUseTests : WolfControlTest
{
    [Fact]
    public void UseMakesAWolfFollowThenGuardWhereItStands()
    {
        // Waiting first lets any earlier warning or pet cooldown run out.
        Wait();
        var wolf = Wolf(0, 2.5f);
        Use(wolf);

        // The first Use makes the wolf follow: the game's follow name becomes "Host", the follow
        // target is the player, and the pet stat counts 1.
        Assert.Equal((WolfMode.Follow, 1L), (wolf.Mode, wolf.CommanderId));
        Assert.Equal("Host", wolf.Data.GetString(ZDOVars.s_follow, ""));
        Assert.Same(Player.gameObject, wolf.AI.GetFollowTarget());
        Shown("Wolf $saga_wolf_now_follows");
        Assert.Equal(1f, Game.instance.m_playerStats[PlayerStatType.TameCreaturePet]);

        // After another wait, the second Use makes the wolf guard where it stands. The follow
        // target and name are cleared and the pet stat reaches 2.
        Wait();
        Use(wolf);
        AssertGuards(wolf);
        Assert.Null(wolf.AI.GetFollowTarget());
        Assert.Equal("", wolf.Data.GetString(ZDOVars.s_follow, "?"));
        Shown("Wolf $saga_wolf_now_guards");
        Assert.Equal(2f, Game.instance.m_playerStats[PlayerStatType.TameCreaturePet]);
    }

    [Fact]
    public void UseRefusesCubsAndFollowFromAfar()
    {
        Wait();
        var cub = Wolf(0, 2.5f, "Wolf_cub");
        // A cub takes no order, keeps commander 0 and gets the pup message.
        Use(cub);
        Assert.Equal(0L, cub.CommanderId);
        Shown("$saga_wolf_command_pup");

        ZNetScene.instance.Destroy(cub.gameObject);
        Wait();
        // At 5.4 m the follow order is refused with the distance message and the wolf stays Active
        // with no commander.
        var far = Wolf(0, 5.4f);
        Use(far);
        Assert.Equal((WolfMode.Active, 0L), (far.Mode, far.CommanderId));
        Shown("$saga_wolf_follow_distance");
    }

    [Fact]
    public void OwnerRefusesStaleSequenceAndAcksARepeatedOneWithoutApplyingIt()
    {
        Wait();
        var wolf = Wolf(0, 2.5f);
        Use(wolf);
        // The sequence stored by the first applied order is the base for the next two cases.
        long applied = wolf.Data.GetLong("torvitor_command_sequence", 0);
        Assert.Equal(WolfMode.Follow, wolf.Mode);

        // The owner already applied the next order (its ack was lost): the retry is acked, not redone.
        wolf.Data.Set("torvitor_command_sequence", applied + 1);
        Wait();
        // The retry keeps the wolf in Follow yet shows the guard message, because it was
        // acknowledged without being redone.
        Use(wolf);
        Assert.Equal(WolfMode.Follow, wolf.Mode);
        Shown("Wolf $saga_wolf_now_guards");

        // A later order from this sender was applied: an older sequence is refused.
        wolf.Data.Set("torvitor_command_sequence", applied + 100);
        Wait();
        // Against a stored sequence 100 ahead, the order is refused.
        Use(wolf);
        Assert.Equal(WolfMode.Follow, wolf.Mode);
        Shown("$saga_wolf_order_rejected");
    }

    [Fact]
    public void OrderWithoutAckTimesOut()
    {
        Wait();
        var wolf = Wolf(0, 2.5f);
        // Ownership is handed to another peer, so nothing here applies the order or acknowledges
        // it.
        wolf.Data.SetOwner(ZNet.GetUID() + 1);
        Use(wolf);
        // There is no timeout message after 140 frames, but there is one by 160, and the order
        // never took effect.
        World.Frames(140);
        Assert.DoesNotContain(Localization.instance.Localize("$saga_wolf_order_timeout"), string.Join("\n", Messages));
        World.Frames(20);
        Shown("$saga_wolf_order_timeout");
        Assert.Equal(0L, wolf.CommanderId);
    }

    [Fact]
    public void HoverShowsTheWolfsPromptAndMode()
    {
        var wolf = Wolf(0, 2.5f);
        var cub = Wolf(3, 0, "Wolf_cub");
        string Hover(WolfState state) => state.GetComponent<Tameable>().GetHoverText();
        string Prompt(string action) => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + action);

        // A guarding wolf offers the follow prompt instead of a plain pet line, and its hover ends
        // with the mode label "Guardia".
        Assert.Contains(Prompt("$saga_wolf_pet_follow"), Hover(wolf));
        Assert.DoesNotContain(Prompt("$hud_pet") + "\n", Hover(wolf));
        Assert.EndsWith("SagaCompanions · Guardia</color>", Hover(wolf));
        Assert.Contains("Cría: guardará donde se vuelva adulta", Hover(cub));
        // The hover is read right after the request with no frame in between, and it already shows
        // the stay prompt and "Escolta".
        WolfCommands.Request(wolf, WolfOrder.Follow, Player);
        Assert.Contains(Prompt("$saga_wolf_pet_stay"), Hover(wolf));
        Assert.EndsWith("SagaCompanions · Escolta</color>", Hover(wolf));
    }
}

public class WolfControlEscortTests : WolfControlTest
{
    [Fact]
    public void OneTapAttacksTheAimedEnemyAndTwoTapsRegroup()
    {
        var wolves = new[] { Follower(-2, 1), Follower(2, 1) };
        var enemy = Enemy(0, 15);
        CameraAbove(enemy.transform.position);
        // Two other players owned by other peers: id 2 is 5 m from the wolves' side and id 3 is 60
        // m behind.
        foreach (var (id, z) in new[] { (2L, 5f), (3L, -60f) })
        {
            var other = World.Spawn("Player", new Vector3(4, 0, z)).GetComponent<Player>();
            other.SetPlayerID(id, "Guest" + id);
            other.GetComponent<ZNetView>().GetZDO().SetOwner(ZNet.GetUID() + id);
        }
        Press(KeyCode.Mouse2);
        // Nothing is applied in the two frames of the tap itself. After 15 more frames both wolves
        // attack.
        Assert.DoesNotContain(Log, line => line.Contains("TORVITOR_COMMAND_APPLIED"));
        World.Frames(15);

        Assert.All(wolves, wolf => Assert.Equal(enemy.GetZDOID(), wolf.ManualTarget));
        Assert.Equal(2, Log.Count(line => line.Contains("TORVITOR_COMMAND_APPLIED order=Attack")));
        Shown("$saga_escort_sent_many", "2");
        // Only the nearer guest is counted as a whistle listener, and the whistle sound plays on
        // the player.
        Assert.True(Logged("TORVITOR_WOLF_WHISTLE actor=1 listeners=1"));
        Assert.True(Player.GetComponentInChildren<AudioSource>().isPlaying);

        World.Frames(30);
        // The wolves are moved 20 m back, and two quick taps regroup them.
        foreach (var wolf in wolves) wolf.transform.position += new Vector3(0, 0, -20);
        Press(KeyCode.Mouse2);
        Press(KeyCode.Mouse2);
        Assert.All(wolves, wolf => Assert.Equal(WolfMode.Regroup, wolf.Mode));
        Assert.Equal(2, Log.Count(line => line.Contains("TORVITOR_COMMAND_APPLIED order=Regroup")));
    }

    [Fact]
    public void TapWithEscortsOutOfAttackRangeSendsNone()
    {
        var wolf = Follower(0, -2);
        var enemy = Enemy(0, 15);
        CameraAbove(enemy.transform.position);
        // At 100 m the follower is out of attack range, so the tap sends no one and its target
        // stays None.
        wolf.transform.position = new Vector3(0, 0, -100);
        Press(KeyCode.Mouse2);
        World.Frames(15);
        Shown("$saga_escort_none");
        Assert.Equal(ZDOID.None, wolf.ManualTarget);
    }

    [Fact]
    public void RegroupGuardAndAttackKeysOrderEveryFollower()
    {
        // Rebinds regroup, guard and attack to R, G and T.
        Setting<KeyboardShortcut>("Teclas locales", "Regroup").Value = new KeyboardShortcut(KeyCode.R);
        Setting<KeyboardShortcut>("Teclas locales", "GuardHere").Value = new KeyboardShortcut(KeyCode.G);
        Setting<KeyboardShortcut>("Teclas locales", "Attack").Value = new KeyboardShortcut(KeyCode.T);
        var wolves = new[] { Follower(-2, 1), Follower(2, 1) };
        Press(KeyCode.T);
        // With no enemy under the aim, T only shows the aim hint.
        Shown("$saga_escort_aim");

        var enemy = Enemy(0, 15);
        CameraAbove(enemy.transform.position);
        Press(KeyCode.T);
        Assert.All(wolves, wolf => Assert.Equal(enemy.GetZDOID(), wolf.ManualTarget));

        foreach (var wolf in wolves) wolf.transform.position += new Vector3(0, 0, -20);
        Press(KeyCode.R);
        Assert.All(wolves, wolf => Assert.Equal(WolfMode.Regroup, wolf.Mode));

        // The wolves return to their start points and settle for 10 frames, then G makes each
        // guard where it stands.
        foreach (var wolf in wolves) wolf.transform.position += new Vector3(0, 0, 20);
        World.Frames(10);
        Press(KeyCode.G);
        Assert.All(wolves, AssertGuards);
    }

    [Fact]
    public void HoldingTheEscortKeyDoesNotSwingItsAttackButton()
    {
        // An unarmed weapon is set so that an attack can be seen.
        Player.m_unarmedWeapon = ZNetScene.instance.GetPrefab("TankardAnniversary").GetComponent<ItemDrop>();
        var wolf = Follower(2, 1);
        Input.SetKey(KeyCode.Mouse2, true);
        World.Frames(3);
        // While a follower exists, holding the middle button does not attack. After the wolf is
        // gone, the same hold attacks.
        Assert.False(Player.InAttack());

        ZNetScene.instance.Destroy(wolf.gameObject);
        World.Frames(3);
        Input.SetKey(KeyCode.Mouse2, false);
        Assert.True(Player.InAttack());
    }
}

public class WolfControlStatusTests : WolfControlTest
{
    [Fact]
    public void StatusKeyLogsEveryPartAndEveryWolfAndShowsTheCounts()
    {
        Follower(2, 1);
        Wolf(-3, 0);
        Wolf(3, -3, "Wolf_cub");
        // The status chord is LeftAlt with I.
        Press(KeyCode.LeftAlt, KeyCode.I);

        foreach (var marker in new[] { "SAGACOMPANIONS_COMMAND_BINDINGS wolves=Mouse2", "TORVITOR_WOLF_WHISTLE_STATUS" })
            Assert.True(Logged(marker), marker);
        // One state line per wolf, the cub included. The message shows 1, 1, 1 for the follower,
        // the guard and the cub.
        Assert.Equal(3, Log.Count(line => line.Contains("TORVITOR_STATE id=")));
        Shown("$saga_diag_saved", "1", "1", "1");
    }

    [Fact]
    public void PanelShowsTheFollowerCount()
    {
        var boxes = new List<string>();
        void Draw(Rect rect, string text) => boxes.Add(text);
        // The handler is removed in finally so it cannot outlive this test.
        GUI.Drawn += Draw;
        try
        {
            Follower(2, 1);
            World.Frames(1);
            // With ShowPanel off nothing is drawn. Once it is on, the panel shows one follower.
            Assert.Empty(boxes);
            Setting<bool>("Interfaz local", "ShowPanel").Value = true;
            World.Frames(1);
            Assert.Contains("SagaCompanions · seguidores: 1", boxes.Last());
        }
        finally { GUI.Drawn -= Draw; }
    }
}
