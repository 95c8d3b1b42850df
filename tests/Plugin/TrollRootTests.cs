/*
 * Exercises a plugin's staff summons in a simulated game world: a red staff that raises a troll
 * and a green staff that raises a tentaroot, both only as the plugin's settings, server checks and
 * data allow. The abstract base prepares every world the same way, with a still, sturdy greydwarf
 * and Blood Magic at zero. It supplies helpers to change settings, hold and cast staffs, find
 * spawned characters and run frames. Each test class acts through these helpers, then reads the
 * spawned character's network data, health, AI targets, HUD text and log to check the outcome.
 * Settings are changed mid-test and take effect only after frames run.
 */
using HarmonyLib;
using TMPro;
using TorviTor.Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TorviTor.Tests.Plugin;

/// <summary>
/// The start's world with the red troll staff and the green roots staff: each staff's attack launches
/// a spawn ability that summons Troll_Summoned or staff_greenroots_tentaroot; plus a stationary
/// hostile Greydwarf and the fortress ballista.
/// </summary>
public abstract class TrollRootWorld : WorldTest
{
    /// <summary>
    /// Prefab name of the fortress ballista, which roots may pick as a static target.
    /// </summary>
    protected const string RootTarget = "piece_Charred_Balista";

    /// <summary>
    /// Every test world gets the same greydwarf and skill setup before any test body runs.
    /// </summary>
    protected TrollRootWorld() => Prepare(World);

    /// <summary>
    /// Two directory levels above the directory that holds the config file, used as the game folder
    /// when the world is started again.
    /// </summary>
    protected string Folder => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(ConfigFile), "..", ".."));
    /// <summary>
    /// Ledger file for the current world, named after the world's uid, so a different uid points to
    /// a different ledger.
    /// </summary>
    protected string Ledger => Path.Combine(Folder, "BepInEx", "config", "SagaCompanions", "trolls", ZNet.m_world.m_uid + ".bin");

    /// <summary>The start's greydwarf stands still, unarmed, and takes many hits.</summary>
    protected static void Prepare(StandInWorld world)
    {
        // This changes the prefab, not a live greydwarf, so only greydwarfs spawned afterwards get
        // the health, zero speed and empty item list.
        var enemy = ZNetScene.instance.GetPrefab("Greydwarf").GetComponent<Humanoid>();
        enemy.m_health = 400f;
        enemy.m_speed = enemy.m_runSpeed = 0f;
        enemy.m_defaultItems = [];
        // Blood Magic starts at zero, so a test that needs a higher level must set it after
        // construction.
        Skill(world.Player, Skills.SkillType.BloodMagic, 0f);
        world.Frames(20);
    }

    /// <summary>The player's skill at a level, as a loaded profile has it.</summary>
    protected static void Skill(Player player, Skills.SkillType skill, float level)
    {
        // Writes straight into the private skill levels dictionary through Harmony's Traverse, so
        // the skill holds this level with no experience gain.
        Traverse.Create(player.GetSkills()).Field<Dictionary<Skills.SkillType, float>>("m_levels").Value[skill] = level;
    }

    /// <summary>Puts a staff of the quality in the player's inventory and takes it in hand.</summary>
    protected static ItemDrop.ItemData Hold(Player player, string staff, int quality)
    {
        // The quality is set on the inventory copy before equipping, so the staff in hand casts at
        // that quality.
        var item = player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(staff), 1);
        item.m_quality = quality;
        player.EquipItem(item);
        return item;
    }

    /// <summary>
    /// Sets every config entry whose key name matches, whatever its section; T must be the entry's
    /// exact type, or the cast throws InvalidCastException.
    /// </summary>
    protected void Set<T>(string key, T value)
    {
        foreach (var entry in World.Plugin.Config)
            if (entry.Key.Key == key) ((BepInEx.Configuration.ConfigEntry<T>)entry.Value).Value = value;
    }

    /// <summary>
    /// Returns the first live character whose name begins with the prefab name, which also matches
    /// clone names; returns null when none exists, and the Unity truth test skips destroyed
    /// objects.
    /// </summary>
    protected static Character Find(string prefab) =>
        Character.GetAllCharacters().FirstOrDefault(c => c && c.name.StartsWith(prefab));

    /// <summary>Records each of the characters when it takes damage.</summary>
    protected static List<Character> Hurt(params Character[] characters)
    {
        var hurt = new List<Character>();
        // One handler per character adds it each time it is damaged, so repeated hits give
        // repeated entries, which is why tests compare Distinct() results.
        foreach (var character in characters) character.m_onDamaged += (_, _) => hurt.Add(character);
        return hurt;
    }

    /// <summary>
    /// Network data of the object, where the plugin's markers are read and written.
    /// </summary>
    protected static ZDO Data(Component c) => c.GetComponent<ZNetView>().GetZDO();
    protected static string Text(string token) => Localization.instance.Localize(token);

    /// <summary>Casts with the staff in hand and lets the world answer.</summary>
    protected void Cast(int frames = 10)
    {
        // A left mouse press triggers the held staff's attack.
        World.Press(KeyCode.Mouse0);
        World.Frames(frames);
    }

    /// <summary>
    /// Spawns through the world and returns the Character, for prefabs that have one.
    /// </summary>
    protected Character Spawn(string prefab, Vector3 position) => World.Spawn(prefab, position).GetComponent<Character>();

    /// <summary>A troll summoned with a staff of quality 1.</summary>
    protected Character Summon()
    {
        // At quality 1, with Blood Magic still at zero.
        Hold(Player, "StaffRedTroll", 1);
        Cast();
        return Find("Troll_Summoned");
    }

    /// <summary>Runs frames until the condition holds, at most the given number.</summary>
    protected bool Until(Func<bool> condition, int frames)
    {
        // The condition is checked before every frame, so no frame runs if it already holds; the
        // return value is a final check after the loop.
        for (int i = 0; i < frames && !condition(); i++) World.Frames(1);
        return condition();
    }

    /// <summary>
    /// Horizontal distance using x and z only, so a height difference between the character and the
    /// point does not count.
    /// </summary>
    protected static float Flat(Component a, Vector3 b) => Vector2.Distance(new Vector2(a.transform.position.x, a.transform.position.z), new Vector2(b.x, b.z));
}

/// <summary>
/// Admission, health, lifetime, ledger and the persisted cooldown of a troll cast.
/// </summary>
public class TrollRootTrollCastTests : TrollRootWorld
{
    [Fact]
    public void CastIsAdmittedByTheServerRecordedInItsLedgerAndReadBackAtTheNextStart()
    {
        // With Blood Magic at 50 and a quality 3 staff, the troll comes out at 1600 health and its
        // expiry falls 150,000 after its birth stamp.
        Skill(Player, Skills.SkillType.BloodMagic, 50f);
        Hold(Player, "StaffRedTroll", 3);
        Cast();

        var troll = Find("Troll_Summoned");
        var data = Data(troll);
        Assert.Equal(1, data.GetInt("sagacompanions.troll.schema"));
        // The owner stored is 1, the local player's id in this world.
        Assert.Equal(1L, data.GetLong("sagacompanions.summon.owner"));
        Assert.Equal(Character.Faction.Players, troll.GetFaction());
        Assert.Equal(1600f, troll.GetMaxHealth());
        Assert.Equal(1600f, troll.GetHealth());
        Assert.Equal(150_000L, data.GetLong("sagacompanions.troll.expires") - data.GetLong("sagacompanions.summon.born"));
        Assert.True(Logged("SAGACOMPANIONS_TROLL admitted owner=1"));
        Assert.True(File.Exists(Ledger));

        // The world is stopped and a new one started from the same folder, so only what the ledger
        // file kept can carry over.
        World.Stop();
        var again = StandInWorld.Start(Folder);
        Prepare(again);
        Hold(again.Player, "StaffRedTroll", 1);
        again.Press(KeyCode.Mouse0);
        again.Frames(10);
        // No troll appears in the restarted world and the cooldown message shows, so the cooldown
        // was read back from the ledger.
        Assert.Null(Find("Troll_Summoned"));
        Assert.StartsWith(Text("$saga_troll_cooldown"), Messages.Last());
        Assert.Empty(Errors);
    }
}

/// <summary>
/// Capacity, existing-troll and cooldown refusals, and removal of trolls the server cannot confirm.
/// </summary>
public class TrollRootCastRuleTests : TrollRootWorld
{
    /// <summary>
    /// Damage far above any troll's health, so one hit kills it.
    /// </summary>
    private static HitData Lethal => new() { m_damage = new HitData.DamageTypes { m_damage = 100_000f } };

    [Fact]
    public void RefusedCastsShowTheirMessageAndSummonNothing()
    {
        Hold(Player, "StaffRedTroll", 1);
        // A troll costing 4 slots does not fit a capacity of 3, so the cast is refused with the
        // capacity message.
        Set("SharedCapacity", 3);
        Set("TrollSlotCost", 4);
        Cast(80);
        Assert.Equal(Text("$saga_troll_capacity"), Messages.Last());
        Assert.Null(Find("Troll_Summoned"));

        // At cost 3 the troll fits exactly; a second cast while it lives is refused as already
        // existing.
        Set("TrollSlotCost", 3);
        Cast(80);
        var troll = Find("Troll_Summoned");
        Cast(80);
        Assert.Equal(Text("$saga_troll_existing"), Messages.Last());

        // Once the troll is dead the next cast hits the cooldown instead, and still summons
        // nothing.
        troll.ApplyDamage(Lethal, true, true);
        Cast(80);
        Assert.StartsWith(Text("$saga_troll_cooldown"), Messages.Last());
        Assert.Null(Find("Troll_Summoned"));
    }

    [Fact]
    public void SpawnTheServerCannotVerifyIsNeverAdmittedAndIsCleanedUp()
    {
        // Without the staff's quality stamped on the spawn, the server can't confirm it.
        ZNetScene.instance.GetPrefab("staff_redtroll_spawn").GetComponent<SpawnAbility>().m_setMaxInstancesFromWeaponLevel = false;
        // The spawn ability was changed beforehand so it does not stamp the staff's quality on
        // what it summons.
        Hold(Player, "StaffRedTroll", 2);
        Cast();
        var troll = Find("Troll_Summoned");
        // Schema 0 means the troll was never admitted.
        Assert.Equal(0, Data(troll).GetInt("sagacompanions.troll.schema"));

        // Within these 25 frames the unadmitted troll is destroyed, and no ledger file is ever
        // written.
        World.Frames(25, 1f);
        Assert.False(troll);
        Assert.False(File.Exists(Ledger));
    }
}

/// <summary>
/// Eitr and health costs of the red staff, and the cooldown timers on the HUD.
/// </summary>
public class TrollRootStaffTests : TrollRootWorld
{
    /// <summary>
    /// The prefab's shared attack, which the plugin rewrites from its settings, so reading it shows
    /// the costs currently in force.
    /// </summary>
    private Attack NativeAttack => ObjectDB.instance.GetItemPrefab("StaffRedTroll").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;

    [Fact]
    public void CostsFollowTheSettingsAndGoBackToTheGamesWhenTrollsAreOff()
    {
        // Under the default settings the attack costs 150 eitr and 80 percent of health.
        Assert.Equal((150f, 80f), (NativeAttack.m_attackEitr, NativeAttack.m_attackHealthPercentage));
        // The player holds 250 eitr: a cast that costs 300 is refused.
        Set("TrollEitrCost", 300f);
        Hold(Player, "StaffRedTroll", 1);
        float health = Player.GetHealth();
        Cast(80);
        Assert.Equal(Text("$hud_eitrrequired"), Messages.Last());
        Assert.Null(Find("Troll_Summoned"));
        // The refused cast took nothing: eitr stays at 250 and health is unchanged.
        Assert.Equal((250f, health), (Player.GetEitr(), Player.GetHealth()));

        Set("TrollEitrCost", 200f);
        Set("TrollHealthCostPercent", 70f);
        // Frames are needed before the new costs reach the attack.
        World.Frames(20);
        Assert.Equal((200f, 70f), (NativeAttack.m_attackEitr, NativeAttack.m_attackHealthPercentage));
        Cast();
        Assert.True(Find("Troll_Summoned"));
        // 250 eitr minus the 200 cost leaves 50, and a 70 percent health cost leaves 30 percent of
        // the earlier health.
        Assert.Equal(50f, Player.GetEitr());
        Assert.Equal(health * 0.3f, Player.GetHealth(), 0.001f);

        // With trolls off the attack goes back to 100 eitr and 50 percent health.
        Set("TrollEnabled", false);
        World.Frames(20);
        Assert.Equal((100f, 50f), (NativeAttack.m_attackEitr, NativeAttack.m_attackHealthPercentage));
    }

    /// <summary>
    /// Only active cooldown texts count, so slots whose timer is hidden are left out.
    /// </summary>
    private static TMP_Text[] Timers(Component view) => view.GetComponentsInChildren<TMP_Text>()
        .Where(t => t.name == "SagaTrollstavCooldown" && t.gameObject.activeInHierarchy).ToArray();

    [Fact]
    public void CooldownsShowOnTheStaffsSlotsAndAboveTheGuardianPower()
    {
        var hud = Hud.instance;
        var inventory = InventoryGui.instance;
        // The inventory is shown so its grid and the staff slots exist to be searched.
        inventory.Show(null);
        var hotbar = Object.FindObjectOfType<HotkeyBar>();
        var used = Hold(Player, "StaffRedTroll", 1);
        // A second, unused red staff goes into the inventory to check it gets no timer.
        Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("StaffRedTroll"), 1);
        Cast(20);

        // Only the staff that cast carries the staff's cooldown; the spare one shows none.
        var slot = Assert.Single(Timers(inventory.m_playerGrid));
        // Just after casting, the timer reads minutes and seconds from 4:00 to 5:59.
        Assert.Matches("^[45]:[0-5][0-9]$", slot.text);
        // The timer's grandparent is the grid element at the cast staff's x position, so it sits
        // on that staff's slot.
        Assert.Equal(inventory.m_playerGrid.transform.GetChild(used.m_gridPos.x), slot.transform.parent.parent);
        Assert.Equal(slot.text, Assert.Single(Timers(hotbar)).text);
        var panel = hud.GetComponentsInChildren<RectTransform>(true).Single(r => r.name == "SagaTrollstavPowerTimer");
        Assert.True(panel.gameObject.activeSelf);
        var texts = panel.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();
        // The power panel shows the staff's localized name, then the same time as the slot.
        Assert.Equal([Text("$item_staffredtroll"), slot.text], texts);

        // Turning the setting off hides the panel above the guardian power but leaves the slot
        // timers in place.
        Set("ShowTrollCooldown", false);
        World.Frames(20);
        Assert.False(panel.gameObject.activeSelf);
        Assert.Single(Timers(hotbar));
    }
}

/// <summary>
/// Expiry, server clean-up of unaccounted trolls, and lifting a troll out of the ground.
/// </summary>
public class TrollRootTrollLifeTests : TrollRootWorld
{
    [Fact]
    public void TrollWhoseLifetimeEndsPlaysItsDeathEffectsAndIsRemoved()
    {
        // With a base duration of 10, the troll is still alive after 8 steps of 1f and gone after
        // 4 more, a total of 12.
        Set("TrollBaseDuration", 10f);
        var troll = Summon();
        var id = troll.GetZDOID();
        World.Frames(8, 1f);
        Assert.True(troll);

        World.Frames(4, 1f);
        Assert.False(troll);
        // The troll's network data is removed too, not just its object.
        Assert.Null(ZDOMan.instance.GetZDO(id));
        Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("vfx_troll_death"));
        Assert.True(Logged("SAGACOMPANIONS_TROLL reason=expired-death-effects"));
    }

    /// <summary>
    /// Creates a troll directly with the plugin's markers already set (owner 1, a fresh token, the
    /// given schema and a far expiry), bypassing a cast so the server never approved it.
    /// </summary>
    private Character Stored(int schema)
    {
        var troll = Spawn("Troll_Summoned", new Vector3(10f, 0f, 10f));
        var data = Data(troll);
        data.Set("sagacompanions.summon.owner", 1L);
        data.Set("sagacompanions.troll.token", Guid.NewGuid().ToString("N"));
        data.Set("sagacompanions.troll.schema", schema);
        data.Set("sagacompanions.summon.born", 1000L);
        data.Set("sagacompanions.troll.expires", 10_000_000L);
        return troll;
    }

    [Fact]
    public void ServerRetiresTrollsItsLedgerCannotAccountFor()
    {
        var own = Summon();
        long world = ZNet.m_world.m_uid;
        // The world is loaded again holding two more trolls under the player's name: one approved
        // under another cast's token, one never approved.
        ZNet.m_world.m_uid = 0;
        World.Frames(2);
        var stray = Stored(1);
        var unapproved = Stored(0);
        ZNet.m_world.m_uid = world;
        World.Frames(60);

        Assert.True(own);
        // Schema 1 but a token from no recorded cast: retired. Schema 0, never approved: retired
        // too. The legitimately cast troll stays.
        Assert.False(stray);
        Assert.False(unapproved);
    }

    [Fact]
    public void TrollSpawnedInsideTheGroundIsLiftedOnceOntoAClearSurface()
    {
        // A heightmap raised to y 3 under the spawn point makes the troll's spawn height fall
        // inside the ground.
        var hill = new GameObject("hill").AddComponent<Heightmap>();
        hill.transform.position = new Vector3(0f, 3f, 0f);
        var troll = Summon();
        Assert.True(troll.transform.position.y < 1f);

        World.Frames(150);
        // Lifted to 0.15 above the surface at 3, and the lifted spot is saved as its home.
        Assert.Equal(3.15f, troll.transform.position.y, 0.01f);
        Assert.Equal(troll.transform.position, Data(troll).GetVec3("sagacompanions.troll.home", Vector3.zero));
        Assert.True(Logged("result=lifted"));

        // After the troll is pushed 2 below its lifted height it stays at 1.15, so the lift
        // happens only once.
        troll.transform.position += Vector3.down * 2f;
        World.Frames(70, 0.1f);
        Assert.Equal(1.15f, troll.transform.position.y, 0.01f);
    }
}

/// <summary>
/// The troll's target choice, guarding, fire avoidance and ally-safe damage.
/// </summary>
public class TrollRootTrollBrainTests : TrollRootWorld
{
    [Fact]
    public void TargetsTheNearestHostileWithinDetectionAndKeepsItWithinTheChaseLimit()
    {
        var troll = Summon();
        // Zero speed keeps the troll at home, so target distances stay as placed.
        troll.m_speed = troll.m_runSpeed = 0f;
        var home = troll.transform.position;
        World.SpawnTamed("Wolf", home + new Vector3(2f, 0f, 0f));
        var beyond = Spawn("Greydwarf", home + new Vector3(0f, 0f, 35f));
        var ai = (MonsterAI)troll.GetBaseAI();
        World.Frames(100);
        // A tamed wolf at 2 is an ally and a greydwarf at 35 lies outside detection, so no target
        // is chosen.
        Assert.Null(ai.GetTargetCreature());

        var near = Spawn("Greydwarf", home + new Vector3(0f, 0f, -20f));
        World.Frames(100);
        // At 20 the greydwarf is detected; moved to 38 it stays targeted within the chase limit,
        // and at 45 it is dropped.
        Assert.Equal(near, ai.GetTargetCreature());
        near.transform.position = home + new Vector3(0f, 0f, -38f);
        World.Frames(100);
        Assert.Equal(near, ai.GetTargetCreature());
        near.transform.position = home + new Vector3(0f, 0f, -45f);
        World.Frames(100);
        Assert.Null(ai.GetTargetCreature());
        Assert.True(beyond);
    }

    [Fact]
    public void ReturnsHomeFromBeyondTheGuardRadius()
    {
        Set("TrollGuardRadius", 10f);
        var troll = Summon();
        var home = Data(troll).GetVec3("sagacompanions.troll.home", Vector3.zero);
        // Starts 13 from home, 3 beyond the guard radius of 10, and must come back within 3.5
        // inside 175 frames.
        troll.transform.position = home + new Vector3(13f, 0f, 0f);
        // Left alone it would idle for 5 s before wandering.
        Assert.True(Until(() => Flat(troll, home) <= 3.5f, 175));
    }

    [Fact]
    public void StepsOutOfABurningArea()
    {
        var troll = Summon();
        var fire = new GameObject("fire");
        fire.transform.position = troll.transform.position;
        var area = fire.AddComponent<SphereCollider>();
        area.radius = 1f;
        area.isTrigger = true;
        fire.AddComponent<EffectArea>().m_type = EffectArea.Type.Burning;
        // Left alone it would idle in the fire for 5 s before wandering.
        Assert.True(Until(() => Flat(troll, fire.transform.position) > 1.5f, 100));
    }

    [Fact]
    public void ItsHitsAndAreaDamageSkipThePlayersAllies()
    {
        var troll = Summon();
        var at = troll.transform.position;
        // Subtracting at.y puts the greydwarf and wolf at ground level, near the troll.
        var enemy = Spawn("Greydwarf", at + new Vector3(0f, -at.y, 2f));
        var wolf = World.SpawnTamed("Wolf", at + new Vector3(0.8f, -at.y, 1.6f));
        var hurt = Hurt(enemy, wolf, Player);
        // The troll's own attacks must reach the enemy first.
        Assert.True(Until(() => hurt.Contains(enemy), 200));

        var slam = StandInLoop.Prefab("troll_groundslam");
        slam.AddComponent<Aoe>().m_damage = new HitData.DamageTypes { m_blunt = 30f };
        int hits = hurt.Count;
        // A ground slam owned by the troll and centred on it, with 30 blunt damage.
        Object.Instantiate(slam, at, Quaternion.identity).GetComponent<Aoe>().Setup(troll, Vector3.zero, -1f, null, null, null);
        World.Frames(2);
        Assert.True(hurt.Count > hits);
        // The slam added hits, but only the enemy was ever hurt: neither the tamed wolf nor the
        // player.
        Assert.Equal([enemy], hurt.Distinct());
    }
}

/// <summary>
/// Tentaroot ownership, health, targeting, strikes and immobilize chance.
/// </summary>
public class TrollRootRootTests : TrollRootWorld
{
    private const string Tentaroot = "staff_greenroots_tentaroot";

    /// <summary>A root cast with a green roots staff of the quality, moved to stand at the point.</summary>
    private Character Grow(int quality, Vector3 at, float elemental = 0f)
    {
        Skill(Player, Skills.SkillType.ElementalMagic, elemental);
        Hold(Player, "StaffGreenRoots", quality);
        Cast(60);
        // The newest root is the one this cast produced.
        var root = Character.GetAllCharacters().Last(c => c.name.StartsWith(Tentaroot));
        root.transform.position = at;
        return root;
    }

    [Fact]
    public void CastRootIsTiedToItsCasterWithHealthByElementalMagic()
    {
        // At quality 2 with Elemental Magic at 40 the root gets 300 health, stored with owner 1
        // and the quality.
        var root = Grow(2, new Vector3(20f, 0f, 0f), 40f);
        Assert.Equal(1L, Data(root).GetLong("sagacompanions.root.owner"));
        Assert.Equal(2, Data(root).GetInt("sagacompanions.root.quality"));
        Assert.Equal((300f, 300f), (root.GetMaxHealth(), root.GetHealth()));

        // A root nobody cast keeps the game's own health.
        var wild = Spawn(Tentaroot, new Vector3(-20f, 0f, 0f));
        World.Frames(60);
        // A root spawned without a cast keeps 100 health.
        Assert.Equal(100f, wild.GetMaxHealth());
    }

    [Fact]
    public void RootTargetsTheNearestHostileWithinReachOrANearerFortressBallista()
    {
        var at = new Vector3(20f, 0f, 0f);
        var ai = (MonsterAI)Grow(1, at).GetBaseAI();
        Spawn("Greydwarf", at + new Vector3(0f, 0f, 5f));
        var near = Spawn("Greydwarf", at + new Vector3(0f, 0f, -3f));
        World.SpawnTamed("Wolf", at + new Vector3(1.5f, 0f, 0f));
        World.Frames(120);
        // Of the greydwarfs at 3 and 5, the nearer one is chosen and the tamed wolf is ignored.
        Assert.Equal(near, ai.GetTargetCreature());

        // The ballista at 2.5 is nearer than the greydwarf at 3, so the root drops the creature
        // and takes the ballista as its static target.
        var ballista = World.Spawn(RootTarget, at + new Vector3(-2.5f, 0f, 0f));
        World.Frames(120);
        Assert.Null(ai.GetTargetCreature());
        Assert.Equal(ballista.GetComponent<StaticTarget>(), ai.GetStaticTarget());
    }

    [Fact]
    public void RootStrikesHitThroughWallsAndSkipAllies()
    {
        var at = new Vector3(20f, 0f, 0f);
        var root = Grow(1, at);
        var enemy = Spawn("Greydwarf", at + new Vector3(0f, 0f, 3.5f));
        var wolf = World.SpawnTamed("Wolf", at + new Vector3(-0.8f, 0f, 1f));
        // A wall on the piece layer stands between the root and the enemy, yet the enemy is still
        // hit and the wolf is not.
        var wall = new GameObject("wall") { layer = LayerMask.NameToLayer("piece") };
        wall.transform.position = at + new Vector3(0f, 1.5f, 2.2f);
        wall.AddComponent<BoxCollider>().size = new Vector3(4f, 3f, 0.2f);
        var hurt = Hurt(enemy, wolf);
        World.Frames(200);
        Assert.Equal([enemy], hurt.Distinct());

        var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 50f } };
        hit.SetAttacker(Player);
        // The player's own slash leaves the root at full health.
        root.Damage(hit);
        Assert.Equal(root.GetMaxHealth(), root.GetHealth());
    }

    /// <summary>
    /// Static so the Harmony prefix can add to it; cleared before use.
    /// </summary>
    private static readonly List<(Character Target, int Effect)> Received = new();
    /// <summary>
    /// Harmony fills __instance with the damaged character and hit with the call's argument of that
    /// name, recording each hit's status effect hash.
    /// </summary>
    private static void Receive(Character __instance, HitData hit) => Received.Add((__instance, hit.m_statusEffectHash));

    [Fact]
    public void ImmobilizeChanceFollowsTheStaffsQuality()
    {
        // With these settings, every recorded hit from the quality 1 root carries no effect and
        // every one from the quality 5 root immobilizes.
        Set("RootImmobilizeBasePercent", 0f);
        Set("RootImmobilizePerLevelPercent", 25f);
        Set("RootImmobilizeCapPercent", 100f);
        var observer = new Harmony("t12.hits");
        // Patched only for this test and unpatched in finally, so other tests never see the
        // prefix.
        observer.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"), new HarmonyMethod(typeof(TrollRootRootTests), nameof(Receive)));
        try
        {
            Received.Clear();
            Grow(1, new Vector3(20f, 0f, 0f));
            Grow(5, new Vector3(-20f, 0f, 0f));
            var weak = Spawn("Greydwarf", new Vector3(20f, 0f, 3f));
            var strong = Spawn("Greydwarf", new Vector3(-20f, 0f, 3f));
            World.Frames(200);
            int immobilize = "Immobilized".GetStableHashCode();
            Assert.All(Received.Where(r => r.Target == weak).Select(r => r.Effect), effect => Assert.Equal(0, effect));
            Assert.All(Received.Where(r => r.Target == strong).Select(r => r.Effect), effect => Assert.Equal(immobilize, effect));
            // At least two hits per greydwarf, so the per-hit checks above are not vacuous.
            Assert.True(Received.Count(r => r.Target == weak) >= 2 && Received.Count(r => r.Target == strong) >= 2);
        }
        finally { observer.UnpatchSelf(); }
    }

    [Fact]
    public void WorldSpawnedFortressBallistasAreMarkedAsRootTargets()
    {
        // A separate turret prefab is registered to check that only the fortress ballista is
        // marked.
        var turret = StandInLoop.Prefab("piece_turret");
        turret.AddComponent<ZNetView>();
        turret.AddComponent<Turret>();
        StandInWorld.Register(turret);

        var fortress = World.Spawn(RootTarget, new Vector3(10f, 0f, 10f)).GetComponent<StaticTarget>();
        Assert.True(fortress);
        // The ballista gets a static target that is neither primary nor random.
        Assert.False(fortress.m_primaryTarget || fortress.m_randomTarget);
        Assert.False(World.Spawn("piece_turret", new Vector3(-10f, 0f, 10f)).GetComponent<StaticTarget>());
    }
}
