// Stand-in for the game's Aoe: an area effect that hits what is inside its radius once (plain, for building and running the plug-in here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Aoe : MonoBehaviour, IProjectile
{
    public float m_radius = 4f;
    public bool m_hitOwner;
    public bool m_hitFriendly = true;
    public bool m_hitEnemy = true;
    public HitData.DamageTypes m_damage;
    public float m_ttl = 4f;

    private Character m_owner;
    private ItemDrop.ItemData m_itemData;
    private List<GameObject> m_hitList;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_itemData = item;
    }

    public void Awake() => m_hitList = new List<GameObject>();

    public void Start() => Initiate();

    public void Update()
    {
        m_ttl -= Time.deltaTime;
        if (m_ttl <= 0f) ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initiate()
    {
        foreach (Collider collider in Physics.OverlapSphere(transform.position, m_radius))
            OnHit(collider, collider.ClosestPoint(transform.position));
    }

    /// <summary>Damages the collider's destructible once; characters only if the owner may hit them (self, friend or enemy).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnHit(Collider collider, Vector3 hitPoint)
    {
        IDestructible target = collider.GetComponentInParent<IDestructible>();
        if (target == null) return false;
        GameObject go = ((Component)target).gameObject;
        if (m_hitList.Contains(go)) return false;
        m_hitList.Add(go);
        if (target is Character character && m_owner)
        {
            if (character == m_owner ? !m_hitOwner : BaseAI.IsEnemy(m_owner, character) ? !m_hitEnemy : !m_hitFriendly) return false;
        }
        var hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = (hitPoint - transform.position).normalized };
        hit.SetAttacker(m_owner);
        target.Damage(hit);
        return true;
    }
}
