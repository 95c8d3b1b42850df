// Stand-in for the FeedingTrough plug-in's trough (Auge): a container piece whose items are the
// food, with the place beside it where a creature eats.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FeedingTrough
{
    public class Auge : MonoBehaviour, Hoverable
    {
        /// <summary>How far from its middle the trough's side is.</summary>
        private const float Bord = 0.75f;
        internal static readonly List<Auge> Toutes = new List<Auge>();
        private Container container;

        /// <summary>The trough piece as the plug-in ships it: a 4x2 container with a body to look at.</summary>
        internal static GameObject Prefab()
        {
            GameObject prefab = StandInLoop.Prefab("FeedingTrough");
            prefab.layer = LayerMask.NameToLayer("piece");
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Piece>();
            Container box = prefab.AddComponent<Container>();
            box.m_name = "$piece_feedingtrough";
            box.m_width = 4;
            box.m_height = 2;
            BoxCollider body = prefab.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, 0.5f, 0f);
            body.size = new Vector3(2 * Bord, 1f, 2 * Bord);
            prefab.AddComponent<Auge>();
            return prefab;
        }

        private void Awake()
        {
            container = GetComponent<Container>();
            Toutes.Add(this);
        }

        private void OnDestroy() => Toutes.Remove(this);

        /// <summary>The first item in the trough that the diet names, or null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemDrop.ItemData NourriturePour(List<ItemDrop> regime)
        {
            Inventory contenu = container ? container.GetInventory() : null;
            if (contenu == null || regime == null) return null;
            foreach (ItemDrop.ItemData item in contenu.GetAllItems())
                foreach (ItemDrop food in regime)
                    if (food && food.m_itemData.m_shared.m_name == item.m_shared.m_name) return item;
            return null;
        }

        /// <summary>The point at the trough's side facing <paramref name="depuis"/> where an eater of that radius stands.</summary>
        public Vector3 PlaceRepas(Vector3 depuis, float rayon)
        {
            Vector3 direction = depuis - transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f) direction = transform.forward;
            return transform.position + direction.normalized * (Bord + rayon);
        }

        /// <summary>Takes one of the item out of the trough.</summary>
        internal bool Manger(ItemDrop.ItemData item) => container.GetInventory().RemoveItem(item, 1);

        public string GetHoverName() => container.m_name;

        public string GetHoverText() => Localization.instance.Localize(container.m_name + " ( " + container.GetInventory().NrOfItems() + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }
}
