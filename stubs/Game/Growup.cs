// Stand-in for the game's Growup: a young creature is replaced by its grown prefab once old enough (plain, for building and running the plug-in here).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;

    private ZNetView m_nview;
    private BaseAI m_baseAI;
    private float m_timer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
    }

    public void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < 10f) return;
        m_timer = 0f;
        GrowUpdate();
    }

    /// <summary>Once the creature has lived m_growTime seconds, spawns the grown prefab in its place with its tameness and level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrowUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_baseAI.GetTimeSinceSpawned().TotalSeconds <= m_growTime) return;
        Character young = GetComponent<Character>();
        Character grown = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        if (young && grown)
        {
            if (m_inheritTame) grown.SetTamed(young.IsTamed());
            grown.SetLevel(young.GetLevel());
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}
