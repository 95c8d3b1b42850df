// Stand-in for the game's Procreation: tamed creatures near a partner fall pregnant and give birth (plain, for building and running the plug-in here).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Procreation : MonoBehaviour
{
    /// <summary>
    /// Every m_updateInterval seconds of frame time, the owner of a tamed creature gives birth once
    /// the net-time ticks stored as pregnant in its ZDO are m_pregnancyDuration seconds old;
    /// otherwise, with a same-kind partner close and fewer than m_maxCreatures of its kind or
    /// offspring around, it gains a ZDO love point, and enough points start a pregnancy.
    /// </summary>
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 2f;
    public EffectList m_birthEffects = new EffectList();
    public EffectList m_loveEffects = new EffectList();

    private ZNetView m_nview;
    private Character m_character;
    private BaseAI m_baseAI;
    private Tameable m_tameable;
    private float m_timer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_baseAI = GetComponent<BaseAI>();
        m_tameable = GetComponent<Tameable>();
    }

    public void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval) return;
        m_timer = 0f;
        Procreate();
    }

    /// <summary>One procreation step: a due pregnancy gives birth; otherwise a calm, fed tamed creature with a partner and room around gains love, and enough love makes it pregnant.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_character.IsTamed()) return;
        ZDO zdo = m_nview.GetZDO();
        long pregnant = zdo.GetLong("pregnant", 0L);
        if (pregnant != 0L)
        {
            if ((ZNet.instance.GetTime() - new System.DateTime(pregnant)).TotalSeconds < m_pregnancyDuration) return;
            zdo.Set("pregnant", 0L);
            Vector3 position = transform.position - transform.forward * m_spawnOffset;
            Character child = Instantiate(m_offspring, position, Quaternion.LookRotation(-transform.forward)).GetComponent<Character>();
            if (child)
            {
                child.SetTamed(m_character.IsTamed());
                child.SetLevel(Mathf.Max(m_minOffspringLevel, m_character.GetLevel()));
            }
            m_birthEffects.Create(position, Quaternion.identity);
            return;
        }
        if (Random.value <= m_pregnancyChance || m_baseAI.IsAlerted() || m_tameable.IsHungry()) return;
        string kind = Utils.GetPrefabName(gameObject);
        string offspring = Utils.GetPrefabName(m_offspring);
        int nearby = 0;
        bool partner = false;
        foreach (Character other in Character.GetAllCharacters())
        {
            string otherKind = Utils.GetPrefabName(other.gameObject);
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if ((otherKind == kind || otherKind == offspring) && distance < m_totalCheckRange) nearby++;
            if (other != m_character && otherKind == kind && distance < m_partnerCheckRange) partner = true;
        }
        if (nearby >= m_maxCreatures || !partner) return;
        int love = zdo.GetInt("lovePoints", 0) + 1;
        m_loveEffects.Create(transform.position, Quaternion.identity);
        if (love >= m_requiredLovePoints)
        {
            love = 0;
            zdo.Set("pregnant", ZNet.instance.GetTime().Ticks);
        }
        zdo.Set("lovePoints", love);
    }
}
