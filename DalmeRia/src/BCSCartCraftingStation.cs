/*
 * Holds three inspector flags for a crafting station carried on a cart, with no behaviour of its
 * own.
 */
using UnityEngine;

namespace DalmeRia
{
    public class BCSCartCraftingStation : MonoBehaviour
    {
        [Header("Cart Crafting Station")]
        public bool m_useCartZNetView = true;
        public bool m_disableRoofRequirement = true;
        public bool m_disableFireRequirement = true;
    }
}
