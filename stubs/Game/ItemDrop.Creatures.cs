// Stand-in additions to the game's ItemDrop for creatures and combat: a weapon's attacks and damage, and eating one of a stack (plain, for building and running the plug-in here).
using UnityEngine;

public partial class ItemDrop
{
    /// <summary>Takes one item off this stack; the last one leaves the world.</summary>
    public bool RemoveOne()
    {
        if (m_itemData.m_stack <= 1) ZNetScene.instance.Destroy(gameObject);
        else m_itemData.m_stack--;
        return true;
    }

    public partial class ItemData
    {
        public partial class SharedData
        {
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_attackStatusEffect;
        }
    }
}
