// Stand-in for the FeedingTrough plug-in's meal (Repas): a hungry tamed creature picks the nearest
// trough holding food it eats, walks to the place beside it and eats one item.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FeedingTrough
{
    public static class Repas
    {
        /// <summary>How far a creature looks for a trough.</summary>
        private const float Portee = 30f;

        /// <summary>Each creature's meal under way: the trough it goes to and its own radius.</summary>
        public static readonly ConditionalWeakTable<MonsterAI, Envie> Envies = new ConditionalWeakTable<MonsterAI, Envie>();

        public class Envie
        {
            public Auge Cible;
            public float Rayon;
        }

        /// <summary>True while the creature is busy with a meal at a trough (walking to it or eating).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Occuper(MonsterAI ai, Humanoid humanoid, float dt)
        {
            Character character = ai.GetComponent<Character>();
            Tameable tameable = ai.GetComponent<Tameable>();
            if (!character || !character.IsTamed() || !tameable || !tameable.IsHungry() || ai.m_consumeItems == null)
            {
                Envies.Remove(ai);
                return false;
            }
            Envie envie = Envies.GetValue(ai, _ => new Envie());
            envie.Rayon = character.GetRadius();
            if (!envie.Cible || envie.Cible.NourriturePour(ai.m_consumeItems) == null) envie.Cible = LaPlusProche(ai);
            if (!envie.Cible) return false;
            if (!ai.MoveTo(dt, envie.Cible.PlaceRepas(ai.transform.position, envie.Rayon), ai.m_consumeRange, false)) return true;
            ItemDrop.ItemData food = envie.Cible.NourriturePour(ai.m_consumeItems);
            if (food == null || !envie.Cible.Manger(food)) return false;
            ai.m_onConsumedItem?.Invoke(ai.m_consumeItems.Find(diet => diet && diet.m_itemData.m_shared.m_name == food.m_shared.m_name));
            envie.Cible = null;
            return true;
        }

        private static Auge LaPlusProche(MonsterAI ai)
        {
            Auge best = null;
            float bestDistance = Portee;
            foreach (Auge auge in Auge.Toutes)
            {
                float distance = Vector3.Distance(auge.transform.position, ai.transform.position);
                if (distance > bestDistance || auge.NourriturePour(ai.m_consumeItems) == null) continue;
                best = auge;
                bestDistance = distance;
            }
            return best;
        }
    }
}
