using BepInEx.Configuration;
using HarmonyLib;
using TorviTor.Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TorviTor.Tests.Plugin;

/// <summary>The world of the summon tests: the player has skills and controls, the staffs of the
/// skeletons, the spirits and the troll, and their summons, built as the game ships them.</summary>
public abstract class SummonTest : WorldTest
{
    protected readonly GameObject SkeletonStaff, SpiritStaff, TrollStaff;

    protected SummonTest(params string[] plugins) : base(plugins)
    {
        var sword = Weapon("skeleton_sword2", ItemDrop.ItemData.ItemType.OneHandedWeapon, 2f);
        Weapon("skeleton_bow2", ItemDrop.ItemData.ItemType.Bow, 20f);
        var skeleton = Summon("Skeleton_Friendly", "$enemy_skeleton", 400f);
        // The prefab rolls its own sword; the bow comes from the item database.
        skeleton.GetComponent<Humanoid>().m_randomWeapon = [sword];
        SkeletonStaff = Staff("StaffSkeleton", "staff_skeleton_spawn", skeleton);
        SpiritStaff = Staff("StaffSpiritCaller", "staff_SpiritCaller_spawn", Summon("Wolf_spiritcaller", "$enemy_wolf_spirit", 200f));
        var troll = StandInWorld.Creature("Troll_Summoned", "$enemy_troll", typeof(Humanoid), typeof(MonsterAI));
        troll.GetComponent<Humanoid>().m_faction = Character.Faction.PlayerSpawned;
        TrollStaff = Staff("StaffRedTroll", "staff_redtroll_spawn", StandInWorld.Register(troll));
    }

    private static GameObject Weapon(string name, ItemDrop.ItemData.ItemType type, float range)
    {
        var prefab = StandInWorld.Item(name);
        var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_itemType = type;
        shared.m_aiAttackRange = range;
        shared.m_damages.m_slash = 20f;
        shared.m_attack.m_attackRange = range + 0.5f;
        return StandInWorld.Register(prefab);
    }

    private static GameObject Summon(string name, string displayName, float health)
    {
        var prefab = StandInWorld.Creature(name, displayName, typeof(Humanoid), typeof(MonsterAI), typeof(Tameable));
        var body = prefab.GetComponent<Humanoid>();
        body.m_health = health;
        body.m_faction = Character.Faction.Players;
        var tame = prefab.GetComponent<Tameable>();
        tame.m_startsTamed = true;
        tame.m_commandable = true;
        tame.m_levelUpOwnerSkill = Skills.SkillType.BloodMagic;
        return StandInWorld.Register(prefab);
    }

    /// <summary>A staff whose attack launches the spawn ability that calls the summon.</summary>
    private static GameObject Staff(string name, string ability, GameObject summon)
    {
        var spawn = StandInLoop.Prefab(ability);
        spawn.AddComponent<ZNetView>();
        var spawner = spawn.AddComponent<SpawnAbility>();
        spawner.m_spawnPrefab = [summon];
        spawner.m_spawnDelay = 0f;
        spawner.m_setMaxInstancesFromWeaponLevel = true;
        spawner.m_copySkill = Skills.SkillType.BloodMagic;
        spawner.m_copySkillToRandomFactor = 0.02f;
        StandInWorld.Register(spawn);
        var staff = StandInWorld.Item(name);
        var shared = staff.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        shared.m_skillType = Skills.SkillType.BloodMagic;
        shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = spawn };
        return StandInWorld.Register(staff);
    }

    /// <summary>A creature of the prefab standing at the position; built on first use. Greydwarfs are
    /// rooted hostile monsters, boars wild animals.</summary>
    protected Character Spawn(string prefab, Vector3 position)
    {
        if (!ZNetScene.instance.GetPrefab(prefab))
        {
            var body = prefab == "Boar"
                ? StandInWorld.Creature(prefab, "$enemy_boar", typeof(Character), typeof(AnimalAI))
                : StandInWorld.Creature(prefab, "$enemy_greydwarf", typeof(Humanoid), typeof(MonsterAI));
            var character = body.GetComponent<Character>();
            character.m_health = 1000f;
            character.m_faction = prefab == "Boar" ? Character.Faction.AnimalsVeg : Character.Faction.ForestMonsters;
            character.m_speed = character.m_runSpeed = 0f;
            StandInWorld.Register(body);
        }
        return World.Spawn(prefab, position).GetComponent<Character>();
    }

    /// <summary>A burning area (a trigger volume, as the game's fires are).</summary>
    protected static void Fire(Vector3 center, Vector3 size)
    {
        var fire = new GameObject("fire_area");
        fire.transform.position = center;
        var volume = fire.AddComponent<BoxCollider>();
        volume.size = size;
        volume.isTrigger = true;
        fire.AddComponent<EffectArea>().m_type = EffectArea.Type.Burning;
    }

    protected void Set<T>(string key, T value, string section = "Invocaciones")
    {
        Assert.True(World.Plugin.Config.TryGetEntry(section, key, out ConfigEntry<T> entry));
        entry.Value = value;
    }

    protected void SetBloodMagic(float level) =>
        ((Dictionary<Skills.SkillType, float>)AccessTools.Field(typeof(Skills), "m_levels").GetValue(Player.GetSkills()))[Skills.SkillType.BloodMagic] = level;

    /// <summary>Equips the staff and attacks with it (the Attack button); returns the summon it called.</summary>
    protected Character Cast(GameObject staff)
    {
        Equip(staff);
        var before = Summons().ToList();
        World.Frames(60);
        World.Press(KeyCode.Mouse0);
        World.Frames(3);
        return Summons().Single(summon => !before.Contains(summon));
    }

    /// <summary>The summon unloaded and loaded again: a new body of its prefab whose ZDO carries the
    /// summon's saved record, as the world's save brings it back.</summary>
    protected Character Reload(Character summon)
    {
        ZDO saved = Data(summon);
        var body = World.Spawn(summon.GetComponent<ZNetView>().GetPrefabName(), summon.transform.position).GetComponent<Character>();
        Object.Destroy(summon.gameObject);
        ZDO data = Data(body);
        foreach (string key in new[] { "owner", "born" }) data.Set("sagacompanions.summon." + key, saved.GetLong("sagacompanions.summon." + key));
        data.Set("sagacompanions.summon.schema", saved.GetInt("sagacompanions.summon.schema"));
        data.Set("sagacompanions.summon.bloodmagic", saved.GetFloat("sagacompanions.summon.bloodmagic"));
        data.Set("sagacompanions.summon.archer", saved.GetBool("sagacompanions.summon.archer"));
        World.Frames(2);
        return body;
    }

    protected void Equip(GameObject prefab) => Player.EquipItem(Player.GetInventory().AddItem(prefab, 1));

    protected static IEnumerable<Character> Summons() =>
        Character.GetAllCharacters().Where(c => c && !c.IsPlayer() && !c.IsDead()
            && c.GetFaction() is Character.Faction.Players or Character.Faction.PlayerSpawned).ToList();

    protected static ZDO Data(Component component) => component.GetComponent<ZNetView>().GetZDO();

    protected static string Weapon(Character summon) =>
        ((Humanoid)summon).GetCurrentWeapon()?.m_dropPrefab?.name;

    protected static string Text(string token) => Localization.instance.Localize(token);
}
