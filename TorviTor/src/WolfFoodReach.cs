/*
 * Decides whether a piece of food is out of a tamed Wolf's reach because it lies under water. It
 * takes the water level at the item and measures how deep the item sits below it. That depth, the
 * wolf's swim depth, its consume range and the current distance go to SubmergedFoodPolicy.
 * Non-wolves, non-finite positions and unusable level readings count as reachable.
 */
using UnityEngine;
using TorviTor.Core;

namespace TorviTor
{
    internal static class WolfFoodReach
    {
        internal static bool IsInaccessible(Character wolf, ItemDrop item, float consumeRange, out float depth)
        {
            depth = 0f;
            if (!wolf || !item || wolf.IsPlayer() || !wolf.IsTamed() || WolfState.PrefabName(wolf.gameObject) != "Wolf")
            {
                return false;
            }

            Vector3 wolfPosition = wolf.transform.position;
            Vector3 itemPosition = item.transform.position;
            if (!WolfState.IsFinite(wolfPosition) || !WolfState.IsFinite(itemPosition))
            {
                return false;
            }

            // A NaN, infinite or very negative level ends the check as reachable.
            float liquidLevel = Floating.GetLiquidLevel(itemPosition, 1f, LiquidType.Water);
            if (float.IsNaN(liquidLevel) || float.IsInfinity(liquidLevel) || liquidLevel <= -10000f)
            {
                return false;
            }

            float submersion = liquidLevel - itemPosition.y;
            if (float.IsNaN(submersion) || float.IsInfinity(submersion))
            {
                return false;
            }

            // An item above the surface has depth 0; a level of 30 with the item at y 29.2 gives
            // 0.8.
            depth = Mathf.Max(0f, submersion);
            return SubmergedFoodPolicy.IsInaccessible(depth, wolf.m_swimDepth, consumeRange,
                Vector3.Distance(wolfPosition, itemPosition));
        }
    }
}
