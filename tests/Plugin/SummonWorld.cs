using BepInEx.Configuration;
using HarmonyLib;
using TorviTor.Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TorviTor.Tests.Plugin;

/// <summary>The world of the summon tests: the start's staffs of the skeletons, the spirits and the troll.</summary>
public abstract class SummonTest : WorldTest
{
    protected readonly GameObject SkeletonStaff, SpiritStaff, TrollStaff;

    protected SummonTest(params string[] plugins) : base(plugins)
    {
        SkeletonStaff = ObjectDB.instance.GetItemPrefab("StaffSkeleton");
        SpiritStaff = ObjectDB.instance.GetItemPrefab("StaffSpiritCaller");
        TrollStaff = ObjectDB.instance.GetItemPrefab("StaffRedTroll");
    }

    /// <summary>A creature of the prefab standing at the position, unarmed, still and taking many hits.</summary>
    protected Character Spawn(string prefab, Vector3 position)
    {
        var body = ZNetScene.instance.GetPrefab(prefab).GetComponent<Character>();
        body.m_health = 1000f;
        body.m_speed = body.m_runSpeed = 0f;
        if (body is Humanoid armed) armed.m_defaultItems = [];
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
