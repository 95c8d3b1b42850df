/*
 * Shared helpers set config entries, defeat bosses by global key, spawn wild creatures and deal
 * slash hits, and the test classes built on them check the tamed animals' vitality features. These
 * features are the host-owned clock that clients adopt, boss blessings, max health scaled per
 * boss, boss armor, hostility rules and regeneration. Each test arranges the world state, runs
 * frames and compares health, messages or log markers against exact figures.
 */
using System.Reflection;
using BepInEx.Configuration;
using TorviTor.Core;
using TorviTor.Host;
using UnityEngine;
using Xunit;

namespace TorviTor.Tests.Plugin;

/// <summary>Settings, creatures, bosses and hits for the tamed animals' vitality tests.</summary>
public abstract class VitalityTest : WorldTest
{
    /// <summary>
    /// The exact text the blessing tests look for in Messages.
    /// </summary>
    protected const string Blessing = "Fenrir blesses your companions.";

    protected VitalityTest(params string[] plugins) : base(plugins) { }

    /// <summary>
    /// Asserts that an entry with this section, key and type exists, so a wrong name or type fails
    /// the test instead of leaving the setting unchanged.
    /// </summary>
    protected void Set<T>(string section, string key, T value)
    {
        Assert.True(World.Plugin.Config.TryGetEntry(section, key, out ConfigEntry<T> entry));
        entry.Value = value;
    }

    /// <summary>
    /// Each name is set as a global key. A repeated name is set again, and the blessing test
    /// expects only one blessing from it.
    /// </summary>
    protected static void Defeat(params string[] bosses)
    {
        foreach (string boss in bosses) ZoneSystem.instance.SetGlobalKey(boss);
    }

    /// <summary>Wolves with the game's 200 health.</summary>
    protected static void StrongWolves() => ZNetScene.instance.GetPrefab("Wolf").GetComponent<Character>().m_health = 200f;

    /// <summary>Health changes then come from the job under test alone.</summary>
    protected void NoRegeneration() => Set("Regeneracion", "Enabled", false);

    /// <summary>
    /// Spawned without taming, so it gets none of the tamed-only effects.
    /// </summary>
    protected Character Wild(string prefab, Vector3 at) => World.Spawn(prefab, at).GetComponent<Character>();

    /// <summary>
    /// A hit carrying only slash damage, applied straight to the target, so the health loss equals
    /// the slash value minus any armor.
    /// </summary>
    protected static void Hit(Character target, float slash)
    {
        var hit = new HitData();
        hit.m_damage.m_slash = slash;
        target.Damage(hit);
    }
}

public class VitalityClockTests : VitalityTest
{
    /// <summary>
    /// RPC names for the clock request and reply, which both sides of the tests register.
    /// </summary>
    private const string Request = "SagaCompanions.WolfClock.Request", Reply = "SagaCompanions.WolfClock.Reply";
    /// <summary>
    /// Seconds since the Unix epoch, the scale the clock assertions compare against.
    /// </summary>
    private static double UtcNow => (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;

    /// <summary>A new game session on this machine, as host or as a client joining one.</summary>
    private static ZNet NewSession(bool server)
    {
        // The object stays inactive while ZNet is added and its private m_isServer is set through
        // reflection. Unity runs the component's Awake only on activation, so startup sees the
        // chosen role.
        var go = new GameObject("_NetworkSession");
        go.SetActive(false);
        var net = go.AddComponent<ZNet>();
        typeof(ZNet).GetField("m_isServer", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(net, server);
        go.SetActive(true);
        return net;
    }

    /// <summary>The host's connection, played by the test: it answers a time request with the given time.</summary>
    private static ZNetPeer Server(ZNet client, Func<double, double> hostTime)
    {
        // The fake host peer (uid 77, flagged as server) answers each Request by echoing the sent
        // value with hostTime(sent). Adding it to the peers and announcing it lets the client send
        // its request.
        var server = new ZNetPeer(new ZRpc(), 77L) { m_server = true };
        server.m_rpc.Register<double>(Request, (rpc, sent) => rpc.Invoke(Reply, sent, hostTime(sent)));
        client.GetPeers().Add(server);
        client.OnNewConnection(server);
        return server;
    }

    [Fact]
    public void HostOwnsTheClockLetsWolvesActAndAnswersClientsWithIt()
    {
        // On the host the wolf is ready after two frames, with no time exchange.
        var wolf = WolfState.For(World.SpawnTamed("Wolf", new Vector3(0, 0, 3)));
        World.Frames(2);
        Assert.True(wolf.Ready);
        // The host's own peer is used as the connection. The reply must echo 12.5 and carry a time
        // within 1 s of real UTC.
        var connection = ZNet.instance.GetPeer(ZNet.GetUID()).m_rpc;
        double echoed = -1, host = 0;
        connection.Register<double, double>(Reply, (rpc, sent, time) => { echoed = sent; host = time; });
        connection.Invoke(Request, 12.5);
        Assert.Equal(12.5, echoed);
        Assert.InRange(host - UtcNow, -1, 1);

        // A client session skewed the clock; hosting again reads the host's own UTC time.
        WolfAiClock.UseHostTime(UtcNow + 1000, 0, 0);
        NewSession(server: true);
        Assert.InRange(WolfAiClock.Now - UtcNow, -1, 1);
    }

    [Fact]
    public void ClientAsksTheHostForItsTimeThenItsWolfActsOnTimersMovedToRealTime()
    {
        var client = NewSession(server: false);
        var wolf = WolfState.For(World.SpawnTamed("Wolf", new Vector3(0, 0, 3)));
        // The no-aggro timer is stored in milliseconds, 3 s past the wolf's current time.
        wolf.Data.Set("torvitor_no_aggro", (long)((WolfState.Now + 3) * 1000));
        World.Frames(3);
        // Until the host answers, the wolf is not ready and its no-aggro time reads as 0.
        Assert.False(wolf.Ready);
        Assert.Equal(0, wolf.NoAggroUntil);

        // The host answers 1000 s ahead. The clock then sits about 1000 s ahead of UTC, the timer
        // is moved so it is still 2.5–3.01 s away on the new clock, and the real-timers flag is
        // stored.
        Server(client, sent => WolfAiClock.Now + 1000);
        World.Frames(2);
        Assert.True(wolf.Ready);
        Assert.InRange(WolfAiClock.Now - UtcNow, 999, 1001);
        Assert.InRange(wolf.NoAggroUntil - WolfAiClock.Now, 2.5, 3.01);
        Assert.True(wolf.Data.GetBool("torvitor.ai.real-timers"));
    }

    [Fact]
    public void ClientRefusesAnUnaskedReplyAndAnInvalidHostTime()
    {
        var client = NewSession(server: false);
        var wolf = WolfState.For(World.SpawnTamed("Wolf", new Vector3(0, 0, 3)));
        // The host answers −5, and a reply nobody asked for (sent 0.0) arrives first. Neither is
        // taken: the wolf stays unready and the clock stays within 1 s of UTC.
        var server = Server(client, sent => -5);
        server.m_rpc.Invoke(Reply, 0.0, UtcNow);
        World.Frames(3);
        Assert.False(wolf.Ready);
        Assert.InRange(Math.Abs(WolfAiClock.Now - UtcNow), 0, 1);
    }
}

public class VitalityBlessingTests : VitalityTest
{
    [Fact]
    public void EachNewBossBlessesOnceWithTheMessage()
    {
        // The dragon is listed twice but counts once, so there are 2 blessings, logged with boss
        // counts 1 and 2.
        Defeat("defeated_dragon", "defeated_dragon", "defeated_goblinking");
        World.Frames(2);
        Assert.Equal(2, Messages.Count(m => m == Blessing));
        Assert.True(Logged("TORVITOR_BLESSING key=defeated_dragon bosses=1 source=server"));
        Assert.True(Logged("TORVITOR_BLESSING key=defeated_goblinking bosses=2 source=server"));
    }

    [Fact]
    public void WithoutShowBlessingMessageTheNoticeComesSilently()
    {
        // With the message turned off, the log line is still written but no message is shown.
        Set("Interfaz local", "ShowBlessingMessage", false);
        Defeat("defeated_dragon");
        Assert.True(Logged("TORVITOR_BLESSING key=defeated_dragon"));
        Assert.DoesNotContain(Blessing, Messages);
    }

    [Fact]
    public void ABossThatChangesNeitherHealthNorArmorSendsNoNotice()
    {
        // With no health gain per boss and boss armor off, a boss changes nothing, so there is
        // neither a log line nor a message.
        Set("Vitalidad", "HealthPerBossPercent", 0f);
        Set("Defensa", "BossArmorEnabled", false);
        Defeat("defeated_dragon");
        Assert.False(Logged("TORVITOR_BLESSING"));
        Assert.DoesNotContain(Blessing, Messages);
    }
}

public class VitalityHealthTests : VitalityTest
{
    [Fact]
    public void TamedWolfMaxHealthGrowsWithBossesKeepingItsFraction()
    {
        // Wolves start at 200 max health and regeneration is off, so only scaling moves their
        // health.
        StrongWolves();
        NoRegeneration();
        Defeat("defeated_dragon", "defeated_goblinking");
        var tamed = World.SpawnTamed("Wolf", new Vector3(0, 0, 3));
        var wild = Wild("Wolf", new Vector3(4, 0, 3));
        tamed.SetHealth(100);
        // Three frames of 0.5 s each.
        World.Frames(3, 0.5f);
        // Two bosses give 320 = 200 × 1.6. The wolf was at 100/200, so it keeps half at 160. The
        // wild wolf stays at 200.
        Assert.Equal(320f, tamed.GetMaxHealth(), 3);
        Assert.Equal(160f, tamed.GetHealth(), 3);
        Assert.Equal(200f, wild.GetMaxHealth());
        Assert.True(Logged("TORVITOR_HEALTH_APPLY"));
    }

    [Fact]
    public void CapLimitsItAndScalingOffGivesBackTheGamesOwn()
    {
        StrongWolves();
        NoRegeneration();
        // With three bosses the cap of 250 wins.
        Set("Vitalidad", "MaxHealth", 250f);
        Defeat("defeated_dragon", "defeated_goblinking", "defeated_queen");
        var wolf = World.SpawnTamed("Wolf", new Vector3(0, 0, 3));
        World.Frames(3, 0.5f);
        Assert.Equal(250f, wolf.GetMaxHealth(), 3);
        // At 125/250, or half health, scaling off returns the max to 200 and the health to 100,
        // which is still half.
        wolf.SetHealth(125);
        Set("Vitalidad", "HealthScalingEnabled", false);
        World.Frames(3, 0.5f);
        Assert.Equal(200f, wolf.GetMaxHealth(), 3);
        Assert.Equal(100f, wolf.GetHealth(), 3);
    }
}

public class VitalityArmorTests : VitalityTest
{
    [Fact]
    public void BossArmorShieldsATamedWolfOthersKeepTheWorldLevelArmor()
    {
        StrongWolves();
        Defeat("defeated_dragon");
        // The world level is static, so the finally block puts it back to 0 for later tests.
        Game.m_worldLevel = 2;
        try
        {
            var tamed = World.SpawnTamed("Wolf", new Vector3(0, 0, 3));
            var wild = Wild("Wolf", new Vector3(4, 0, 3));
            World.Frames(2);
            Hit(tamed, 40);
            Hit(wild, 40);
            // Both wolves get 4 armor from world level 2, and the tamed wolf gets 15 more from one
            // boss. It loses 40 − 19 = 21 health against the wild wolf's 36.
            Assert.Equal(200f - (40 - (4 + 15)), tamed.GetHealth(), 3);
            Assert.Equal(200f - (40 - 4), wild.GetHealth(), 3);
        }
        finally { Game.m_worldLevel = 0; }
    }

    [Fact]
    public void ASaddledBoundLoxGetsItsArmorFromTheSecondBossAnUnsaddledOneNone()
    {
        Defeat("defeated_dragon", "defeated_goblinking");
        var saddled = World.SpawnTamed("Lox", new Vector3(0, 0, 5));
        var bare = World.SpawnTamed("Lox", new Vector3(6, 0, 5));
        foreach (var lox in new[] { saddled, bare })
        {
            // Both lox are bound to the player through their ZDO. Only the first one has a saddle.
            var data = lox.GetComponent<ZNetView>().GetZDO();
            data.Set("torvitor_mount_owner", Player.GetPlayerID());
            data.Set("torvitor_mount_bound", true);
            data.Set(ZDOVars.s_haveSaddleHash, lox == saddled);
        }
        World.Frames(2);
        Hit(saddled, 40);
        Hit(bare, 40);
        // With two bosses, the saddled lox blocks 10 of the 40 damage and the bare one blocks none
        // (both start at 1000).
        Assert.Equal(1000f - (40 - 10), saddled.GetHealth(), 3);
        Assert.Equal(1000f - 40, bare.GetHealth(), 3);
    }
}

public class VitalityHostilityTests : VitalityTest
{
    [Fact]
    public void TamedBoarHuntsWildCreaturesAndPassiveOnesOnlyWithHostileToPassive()
    {
        var boar = World.SpawnTamed("Boar", new Vector3(10, 0, 0));
        var deer = Wild("Deer", new Vector3(10, 0, 2));
        var greydwarf = Wild("Greydwarf", new Vector3(10, 0, 8));
        World.Frames(2);
        // The boar targets the greydwarf 8 m away and not the deer 2 m away while HostileToPassive
        // is off. Turning it on makes the deer an enemy.
        Assert.Equal(greydwarf, boar.GetBaseAI().GetTargetCreature());
        Set("Animales domesticados", "HostileToPassive", true);
        Assert.True(BaseAI.IsEnemy(boar, deer));
    }

    [Fact]
    public void AlliesAreSparedWolvesLeaveDeerToHuntDeerAndAnAggressorIsAnEnemy()
    {
        var wolf = World.SpawnTamed("Wolf", new Vector3(10, 0, 0));
        var boar = World.SpawnTamed("Boar", new Vector3(12, 0, 0));
        var deer = Wild("Deer", new Vector3(10, 0, 20));
        var ally = Wild("Greydwarf", new Vector3(10, 0, 30));
        // The PlayerSpawned faction makes this greydwarf an ally, so the boar spares it even with
        // HostileToPassive on.
        ally.m_faction = Character.Faction.PlayerSpawned;
        Set("Animales domesticados", "HostileToPassive", true);
        Assert.False(BaseAI.IsEnemy(boar, ally));
        // The wolf still leaves the deer alone until the deer's "aggravated" flag is set.
        Assert.False(BaseAI.IsEnemy(wolf, deer));
        deer.GetComponent<ZNetView>().GetZDO().Set("aggravated", true);
        Assert.True(BaseAI.IsEnemy(wolf, deer));
    }
}

public class VitalityRegenerationTests : VitalityTest
{
    /// <summary>
    /// Runs seconds / 0.25 frames of 0.25 s each (4 s → 16 frames) and returns the health gained.
    /// </summary>
    private float Gain(Character creature, float seconds)
    {
        float before = creature.GetHealth();
        World.Frames((int)(seconds / 0.25f), 0.25f);
        return creature.GetHealth() - before;
    }

    [Fact]
    public void TamedWolfHealsAtTheCombatRateThenTheQuietRate()
    {
        StrongWolves();
        var wolf = World.SpawnTamed("Wolf", new Vector3(0, 0, 3));
        World.Frames(2);
        Hit(wolf, 100);
        // Each unchecked Gain call only moves time forward. The first 2 s are skipped, the next 4
        // s gain about 0.7 × 4 = 2.8, and after 10 quiet seconds 4 s gain 2 × 4 = 8.
        Gain(wolf, 2);
        Assert.Equal(0.7f * 4, Gain(wolf, 4), 1);
        Gain(wolf, 10);
        Assert.Equal(2f * 4, Gain(wolf, 4), 1);
    }

    [Fact]
    public void WithRequiresFoodOnlyAFedCompanionHeals()
    {
        StrongWolves();
        Set("Regeneracion", "RequiresFood", true);
        var wolf = World.SpawnTamed("Wolf", new Vector3(0, 0, 3));
        wolf.SetHealth(100);
        // An unfed wolf gains nothing in 4 s. Consuming an item (null here) feeds it, and after 2
        // skipped seconds it heals 2 per second.
        Assert.Equal(0f, Gain(wolf, 4));
        wolf.GetComponent<Tameable>().OnConsumedItem(null);
        Gain(wolf, 2);
        Assert.Equal(2f * 4, Gain(wolf, 4), 1);
    }
}
