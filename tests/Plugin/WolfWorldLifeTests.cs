/*
 * Tests the tamed wolf's life cycle and two console commands: breeding, growing up, the grow
 * command and the perf command. Each test edits prefabs or global flags, advances the world with
 * World.Frames or the real-time Until helper, and then checks WolfState, the Tameable name, the
 * console's last chat line and log markers.
 */
using TorviTor.Core;
using UnityEngine;
using Xunit;

namespace TorviTor.Tests.Plugin;

public class WolfWorldLifeTests : WolfWorldTest
{
    [Fact]
    public void CubsBornOfTamedWolvesAndGrownCubsTakeTheirStateFromThePack()
    {
        // These are the shared prefabs, so every wolf and cub created later in this test gets the
        // added Procreation component and the five-second grow time.
        var adult = ZNetScene.instance.GetPrefab("Wolf");
        var young = ZNetScene.instance.GetPrefab("Wolf_cub");
        var love = adult.AddComponent<Procreation>();
        love.m_offspring = young;
        // These Procreation values are set so that a cub should appear within the 100-frame search
        // loop below.
        love.m_pregnancyChance = 0;
        love.m_requiredLovePoints = 1;
        love.m_pregnancyDuration = 0;
        love.m_updateInterval = 0.1f;
        young.GetComponent<Growup>().m_grownPrefab = adult;
        young.GetComponent<Growup>().m_growTime = 5;
        var mother = Follower(new Vector3(0, 0, 3));
        var father = Guard(new Vector3(1, 0, 3));
        // Both parents' last feeding is stamped with the current game time, so they count as fed.
        foreach (var parent in new[] { mother, father })
            parent.GetComponent<ZNetView>().GetZDO().Set("TameLastFeeding", ZNet.instance.GetTime().Ticks);

        Character cub = null;
        // Steps one frame at a time for at most 100 frames and stops at the first character whose
        // name starts with Wolf_cub. Unity names spawned instances "Wolf_cub(Clone)", so an exact
        // name match would miss it; `!cub` relies on Unity's null test for objects.
        for (int i = 0; i < 100 && !cub; i++) { World.Frames(1); cub = Character.GetAllCharacters().Find(c => c.name.StartsWith("Wolf_cub")); }
        // Set up at birth, before its own first update: a guard with no commander, fresh from an order.
        Assert.True(cub.IsTamed());
        Assert.True(State(cub).Ready);
        Assert.Equal(WolfMode.Active, State(cub).Mode);
        Assert.Equal(0, State(cub).CommanderId);
        Assert.True(State(cub).NoAggroUntil > WolfAiClock.Now);

        // With both parents destroyed, no other wolf is left for the search for "Wolf" below to
        // find.
        ZNetScene.instance.Destroy(mother.gameObject);
        ZNetScene.instance.Destroy(father.gameObject);
        // The name is set before growing up so the test can check that it carries over to the
        // adult.
        cub.GetComponent<Tameable>().SetText("Skoll");
        Character grown = null;
        for (int i = 0; i < 1000 && !grown; i++) { World.Frames(1); grown = Character.GetAllCharacters().Find(c => c.name == "Wolf"); }
        // A false Unity test here means the cub object was destroyed when the adult replaced it.
        Assert.False(cub);
        Assert.Equal("Skoll", grown.GetComponent<Tameable>().GetText());
        Assert.Equal(WolfMode.Guard, State(grown).Mode);
        Assert.True(State(grown).Ready);
        // As a guard, the grown wolf's Home is the exact spot where it appeared.
        Assert.Equal(grown.transform.position, State(grown).Home);
    }

    [Fact]
    public void GrowCommandGrowsTheTamedCubInViewAndSaysWhyNotOtherwise()
    {
        var cub = World.SpawnTamed("Wolf_cub", new Vector3(0, 0, 3));
        // Level 2 is checked again on the grown wolf at the end.
        cub.SetLevel(2);
        World.Frames(2);
        cub.GetComponent<Tameable>().SetText("Skoll");
        var console = Console.instance.m_chatBuffer;
        World.Command("torvitor_grow");
        // With cheats off, the command replies with "not valid" and does nothing.
        Assert.Contains("not valid", console.Last());

        // The global cheat flag is reset in finally, so a failed assertion cannot leave cheats on
        // for the tests that run after this one.
        Terminal.m_cheat = true;
        try
        {
            // Facing -z turns the player away from the cub at z=3, so the command only prompts the
            // player to look at a cub and the cub survives.
            Player.transform.rotation = Quaternion.LookRotation(Vector3.back);
            World.Frames(1);
            World.Command("torvitor_grow");
            Assert.Contains("Mira una cría de lobo domesticada", console.Last());
            Assert.True(cub);

            // Facing +z brings the cub into view, so this call grows it.
            Player.transform.rotation = Quaternion.identity;
            World.Frames(1);
            World.Command("torvitor_grow");
        }
        finally { Terminal.m_cheat = false; }
        Assert.Contains("El lobo ya es adulto", console.Last());
        Assert.Contains(Log, line => line.Contains("TORVITOR_TEST_GROW after") && line.Contains("verified=True"));
        Assert.False(cub);
        var grown = Character.GetAllCharacters().Find(c => c.name == "Wolf");
        Assert.Equal(2, grown.GetLevel());
        Assert.Equal("Skoll", grown.GetComponent<Tameable>().GetText());
    }

    [Fact]
    public void PerfCommandMeasuresFifteenSecondsAfterThreeAndRefusesASecondWhileItRuns()
    {
        var console = Console.instance.m_chatBuffer;
        World.Command("torvitor_perf");
        Assert.Contains("La medición empieza en 3 segundos y dura 15 segundos", console.Last());
        World.Frames(5);
        World.Command("torvitor_perf");
        Assert.Contains("Ya hay una medición", console.Last());

        // The report is due about 18 s after the first call (3 s delay plus 15 s of measuring). It
        // must not appear within 17.5 s of wall clock, but must appear within the next 1.5 s.
        Assert.False(Until(() => Logged("TORVITOR_PERF"), 17.5));
        Assert.True(Until(() => Logged("TORVITOR_PERF"), 1.5));
        // The pattern requires a decimal FPS value, a frame count of at least 1 with no leading
        // zero, and a native_guard_moves field.
        Assert.Matches(@"^SagaCompanions FPS=[\d.]+ frames=[1-9]\d* .* native_guard_moves=", console.Last());
    }
}
