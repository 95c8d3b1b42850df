// Stand-in for the game's SpawnAbility (a staff's summon): spawns its prefabs around the caster over a coroutine (plain, for building and running the plug-in here).
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SpawnAbility : MonoBehaviour, IProjectile
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public int m_maxSpawned = 3;
    public int m_minToSpawn = 1;
    public int m_maxToSpawn = 1;
    public float m_spawnRadius = 3f;
    public float m_initialSpawnDelay;
    public float m_spawnDelay = 1f;
    public bool m_alertSpawnedCreature = true;
    public bool m_setMaxInstancesFromWeaponLevel;
    public Skills.SkillType m_copySkill;
    public float m_copySkillToRandomFactor;
    public EffectList m_spawnEffects = new EffectList();

    private Character m_owner;
    private ItemDrop.ItemData m_weapon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_weapon = item;
        StartCoroutine(Spawn());
    }

    /// <summary>Spawns each prefab near the ability; a tameable spawn follows its caster, and at most m_maxSpawned of its kind stay.</summary>
    public IEnumerator Spawn()
    {
        if (m_initialSpawnDelay > 0f) yield return new WaitForSeconds(m_initialSpawnDelay);
        int count = Random.Range(m_minToSpawn, m_maxToSpawn + 1);
        for (int i = 0; i < count; i++)
        {
            foreach (GameObject prefab in m_spawnPrefab)
            {
                Vector2 offset = Random.insideUnitCircle * m_spawnRadius;
                Vector3 position = transform.position + new Vector3(offset.x, 0f, offset.y);
                GameObject spawned = Instantiate(prefab, position, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                ZDO zdo = spawned.GetComponent<ZNetView>().GetZDO();
                if (m_copySkill != Skills.SkillType.None && m_copySkillToRandomFactor > 0f && m_owner is Player player)
                    zdo.Set(ZDOVars.s_randomSkillFactor, 1f + player.GetSkillLevel(m_copySkill) * m_copySkillToRandomFactor);
                if (m_setMaxInstancesFromWeaponLevel) zdo.Set(ZDOVars.s_maxInstances, m_weapon.m_quality);
                if (m_alertSpawnedCreature && spawned.TryGetComponent(out MonsterAI ai)) ai.Alert();
                if (spawned.TryGetComponent(out Tameable tameable) && m_owner is Humanoid caster)
                {
                    tameable.Command(caster, false);
                    if (m_maxSpawned > 0)
                    {
                        spawned.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_maxInstances, m_maxSpawned);
                        tameable.UnsummonMaxInstances(m_maxSpawned);
                    }
                }
                m_spawnEffects.Create(position, Quaternion.identity);
                if (m_spawnDelay > 0f) yield return new WaitForSeconds(m_spawnDelay);
            }
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}
