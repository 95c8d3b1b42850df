/*
 * Finds the nearest item drop that a tamed Wolf owned by this client may eat. It scans the item
 * layer with a physics overlap sphere and filters by MonsterAI's private CanConsume, by submersion
 * reach, and by an optional caller predicate. It returns false only when the AI isn't such a wolf.
 * true means the search was handled, and result stays null when nothing qualifies.
 */
using System;
using HarmonyLib;
using UnityEngine;
using TorviTor.Core;

namespace TorviTor
{
    internal static class WolfFoodSelection
    {
        /// <summary>
        /// Bound once to MonsterAI's non-public CanConsume, so each candidate is judged by the AI's
        /// own food rules.
        /// </summary>
        private static readonly Func<MonsterAI, ItemDrop.ItemData, bool> CanConsume =
            AccessTools.MethodDelegate<Func<MonsterAI, ItemDrop.ItemData, bool>>(
                AccessTools.Method(typeof(MonsterAI), "CanConsume", new Type[] { typeof(ItemDrop.ItemData) }));

        /// <summary>
        /// Zero means the item layer mask hasn't been looked up yet.
        /// </summary>
        private static int itemMask;

        internal static bool TryFindClosest(
            MonsterAI ai,
            float maxRange,
            out ItemDrop result,
            Action<ItemDrop> onRejected = null,
            Func<ItemDrop, bool> isEligible = null)
        {
            result = null;
            if (!ai) return false;

            Character wolf = ai.GetComponent<Character>();
            ZNetView wolfView = ai.GetComponent<ZNetView>();
            if (!wolf || wolf.IsPlayer() || !wolf.IsTamed() || WolfState.PrefabName(ai.gameObject) != "Wolf" ||
                !wolfView || !wolfView.IsValid() || !wolfView.IsOwner())
            {
                return false;
            }

            Vector3 origin = ai.transform.position;
            if (!WolfState.IsFinite(origin) || float.IsNaN(maxRange) || float.IsInfinity(maxRange) || maxRange < 0f)
            {
                // A bad origin or range still counts as handled, with no result.
                return true;
            }

            if (itemMask == 0)
            {
                itemMask = LayerMask.GetMask("item");
            }

            Collider[] nearby = Physics.OverlapSphere(origin, maxRange, itemMask);
            float closest = float.MaxValue;
            for (int i = 0; i < nearby.Length; i++)
            {
                Collider collider = nearby[i];
                if (!collider || !collider.attachedRigidbody) continue;
                ItemDrop item = collider.attachedRigidbody.GetComponent<ItemDrop>();
                if (!item || item.m_itemData == null)
                {
                    continue;
                }

                ZNetView itemView = item.GetComponent<ZNetView>();
                if (!itemView || !itemView.IsValid() || !CanConsume(ai, item.m_itemData))
                {
                    continue;
                }

                Vector3 point = item.transform.position;
                if (!WolfState.IsFinite(point))
                {
                    continue;
                }

                float distance = Vector3.Distance(origin, point);
                // Items no closer than the best so far are skipped before the costlier reach
                // check, so onRejected fires only for items that would otherwise have won.
                if (float.IsNaN(distance) || float.IsInfinity(distance) || (result && distance >= closest))
                {
                    continue;
                }

                float depth;
                if (WolfFoodReach.IsInaccessible(wolf, item, ai.m_consumeRange, out depth))
                {
                    if (onRejected != null) onRejected(item);
                    continue;
                }

                // The caller's filter runs last, only for items that already passed every other
                // check.
                if (isEligible != null && !isEligible(item))
                {
                    continue;
                }

                result = item;
                closest = distance;
            }

            return true;
        }
    }
}
