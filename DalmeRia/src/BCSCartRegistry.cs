using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    public static class BCSCartRegistry
    {
        // Cart ID -> Cart.
        private static readonly Dictionary<string, BCSCartRoot> CartsById =
            new Dictionary<string, BCSCartRoot>();

        /// <summary>
        /// Reused by every cleanup pass so pruning allocates no new list; it is empty between
        /// calls.
        /// </summary>
        private static readonly List<string> RemoveKeysScratch =
            new List<string>(32);

        private static float _nextCleanupTime;
        private const float CleanupInterval = 5f;

        /// <summary>
        /// Registers a cart in the simple ID registry.
        /// </summary>
        public static void Register(BCSCartRoot cart)
        {
            CleanupInvalidReferencesIfNeeded();

            if (!IsValidCart(cart))
            {
                return;
            }

            string id = cart.GetCartId();

            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            // A later cart with the same id replaces the earlier one.
            CartsById[id] = cart;
        }

        /// <summary>
        /// Removes a cart from the simple ID registry.
        /// Only removes it when the registered reference is the same instance.
        /// </summary>
        public static void Unregister(BCSCartRoot cart)
        {
            if (cart == null)
            {
                return;
            }

            string id = cart.GetCartId();

            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            // Another instance may have taken over this id; removing only the same instance keeps
            // the newer registration.
            if (CartsById.TryGetValue(id, out BCSCartRoot registeredCart) &&
                registeredCart == cart)
            {
                CartsById.Remove(id);
            }
        }

        /// <summary>
        /// Returns all currently registered carts.
        /// The collection is live, not a copy.
        /// </summary>
        public static ICollection<BCSCartRoot> GetAll()
        {
            CleanupInvalidReferencesIfNeeded();

            // Callers must not add or remove registry entries while iterating this, or the
            // enumeration throws.
            return CartsById.Values;
        }

        /// <summary>
        /// Fills a reusable list with registered carts.
        /// </summary>
        public static void FillAll(List<BCSCartRoot> result)
        {
            if (result == null)
            {
                return;
            }

            result.Clear();
            CleanupInvalidReferencesIfNeeded();

            foreach (BCSCartRoot cart in CartsById.Values)
            {
                // Unity's overloaded null check also skips destroyed carts that the throttled
                // cleanup has not pruned yet.
                if (cart != null)
                {
                    result.Add(cart);
                }
            }
        }

        /// <summary>
        /// Finds a cart by ID.
        /// Removes stale references if the registered object is no longer valid.
        /// </summary>
        public static BCSCartRoot FindById(string cartId)
        {
            if (string.IsNullOrEmpty(cartId))
            {
                return null;
            }

            if (!CartsById.TryGetValue(cartId, out BCSCartRoot cart))
            {
                return null;
            }

            // Validity is checked on every lookup regardless of the cleanup interval, so a stale
            // cart is never returned.
            if (!IsValidCart(cart))
            {
                CartsById.Remove(cartId);
                return null;
            }

            return cart;
        }

        /// <summary>
        /// Cleanup with a small interval to avoid repeated scans every time carts are queried.
        /// </summary>
        public static void CleanupInvalidReferencesIfNeeded()
        {
            // Time.time starts at zero, so the first call always runs a full cleanup.
            if (Time.time < _nextCleanupTime)
            {
                return;
            }

            // The next scan is scheduled before pruning, so at most one full scan runs per five
            // seconds of game time.
            _nextCleanupTime = Time.time + CleanupInterval;
            CleanupInvalidReferences();
        }

        /// <summary>
        /// Removes registry entries that point to destroyed or otherwise invalid carts.
        /// </summary>
        public static void CleanupInvalidReferences()
        {
            RemoveKeysScratch.Clear();

            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            foreach (KeyValuePair<string, BCSCartRoot> pair in CartsById)
            {
                if (!IsValidCart(pair.Value))
                {
                    RemoveKeysScratch.Add(pair.Key);
                }
            }

            for (int i = 0; i < RemoveKeysScratch.Count; i++)
            {
                CartsById.Remove(RemoveKeysScratch[i]);
            }

            RemoveKeysScratch.Clear();
        }

        /// <summary>
        /// Counts valid registered carts.
        /// </summary>
        public static int GetCartCount()
        {
            // Always runs a full scan, ignoring the interval, so the count holds only valid carts.
            CleanupInvalidReferences();

            return CartsById.Count;
        }

        /// <summary>
        /// Returns raw registry count without triggering a cleanup.
        /// </summary>
        public static int GetRawCartCount()
        {
            return CartsById.Count;
        }

        /// <summary>
        /// Valid means not Unity-destroyed, active in the hierarchy, and backed by a live network
        /// view with a ZDO; any exception counts as invalid.
        /// </summary>
        private static bool IsValidCart(BCSCartRoot cart)
        {
            if (cart == null)
            {
                return false;
            }

            try
            {
                if (!cart.gameObject.activeInHierarchy)
                {
                    return false;
                }

                ZNetView netView = cart.GetNetView();

                return netView != null &&
                       netView.IsValid() &&
                       netView.GetZDO() != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
