/*
 * Decides which items a rail transfer may move and how each filter is cycled and labelled.
 * AllowsItem normalizes the filter, settles None, All and UniqueItem directly, and checks every
 * other category against a fixed item-type array through Contains. The UniqueItem path runs
 * through MatchesUniqueItem, which uses the same TryGetUniqueItemData key that the transfer
 * component stores when a player picks an item. GetNext and GetText both normalize first, so
 * stored integers outside the enum cycle and display like All. The class holds no state besides
 * the read-only type arrays.
 */
using System;
using UnityEngine;

namespace DalmeRia
{
    /// <summary>
    /// Maps each BCSRailUnloadFilter to the item types it lets through, plus a single-item match by
    /// prefab name.
    /// </summary>
    public static class BCSRailItemFilterUtility
    {
        /// <summary>
        /// Single-type categories are still arrays, so every category filter uses the same Contains
        /// lookup.
        /// </summary>
        private static readonly ItemDrop.ItemData.ItemType[] Materials =
        {
            ItemDrop.ItemData.ItemType.Material
        };

        private static readonly ItemDrop.ItemData.ItemType[] Consumables =
        {
            ItemDrop.ItemData.ItemType.Consumable
        };

        /// <summary>
        /// Shield is not listed, so the Weapons filter rejects shields, and only Equipables and All
        /// let them through.
        /// </summary>
        private static readonly ItemDrop.ItemData.ItemType[] Weapons =
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
            ItemDrop.ItemData.ItemType.Bow
        };

        /// <summary>
        /// Only worn armor slots are listed; Utility items pass Equipables but are rejected by
        /// Armor.
        /// </summary>
        private static readonly ItemDrop.ItemData.ItemType[] Armor =
        {
            ItemDrop.ItemData.ItemType.Helmet,
            ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Shoulder
        };

        private static readonly ItemDrop.ItemData.ItemType[] Ammo =
        {
            ItemDrop.ItemData.ItemType.Ammo,
            ItemDrop.ItemData.ItemType.AmmoNonEquipable
        };

        /// <summary>
        /// Trophy and Customization items count as Misc, which GetText shows as "Misc / Trophies".
        /// </summary>
        private static readonly ItemDrop.ItemData.ItemType[] Misc =
        {
            ItemDrop.ItemData.ItemType.Misc,
            ItemDrop.ItemData.ItemType.Trophy,
            ItemDrop.ItemData.ItemType.Customization
        };

        /// <summary>
        /// Shield, Utility, Tool and Torch are here but in no other category list, so Weapons plus
        /// Armor is not the same as Equipables.
        /// </summary>
        private static readonly ItemDrop.ItemData.ItemType[] Equipables =
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
            ItemDrop.ItemData.ItemType.Bow,
            ItemDrop.ItemData.ItemType.Shield,
            ItemDrop.ItemData.ItemType.Helmet,
            ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Shoulder,
            ItemDrop.ItemData.ItemType.Utility,
            ItemDrop.ItemData.ItemType.Tool,
            ItemDrop.ItemData.ItemType.Torch
        };

        /// <summary>
        /// With an empty unique name the UniqueItem filter matches nothing, because
        /// MatchesUniqueItem rejects an empty name.
        /// </summary>
        public static bool AllowsItem(
            ItemDrop.ItemData item,
            BCSRailUnloadFilter filter)
        {
            return AllowsItem(item, filter, string.Empty);
        }

        /// <summary>
        /// None lets nothing through, All lets every item with shared data through, and
        /// NonEquipable lets through every type not in Equipables.
        /// </summary>
        public static bool AllowsItem(
            ItemDrop.ItemData item,
            BCSRailUnloadFilter filter,
            string uniquePrefabName)
        {
            // An item with no shared data is rejected even under All, because every category test
            // needs m_shared.
            if (item == null || item.m_shared == null)
                return false;

            // None is checked first, since Normalize turns it into All.
            if (filter == BCSRailUnloadFilter.None)
                return false;

            // Unknown values become All, so a bad stored filter lets everything through rather
            // than nothing.
            filter = Normalize(filter);

            if (filter == BCSRailUnloadFilter.All)
                return true;

            if (filter == BCSRailUnloadFilter.UniqueItem)
                return MatchesUniqueItem(item, uniquePrefabName);

            // The item type is read only after All and UniqueItem have returned, so those two
            // filters never depend on it.
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;

            if (filter == BCSRailUnloadFilter.Materials)
                return Contains(Materials, type);

            if (filter == BCSRailUnloadFilter.Consumables)
                return Contains(Consumables, type);

            if (filter == BCSRailUnloadFilter.Ammo)
                return Contains(Ammo, type);

            if (filter == BCSRailUnloadFilter.Weapons)
                return Contains(Weapons, type);

            if (filter == BCSRailUnloadFilter.Armor)
                return Contains(Armor, type);

            if (filter == BCSRailUnloadFilter.Misc)
                return Contains(Misc, type);

            if (filter == BCSRailUnloadFilter.Equipables)
                return Contains(Equipables, type);

            // Example: a Material, a Consumable or a Trophy is not in Equipables and passes, while
            // a Shield or Torch is rejected.
            if (filter == BCSRailUnloadFilter.NonEquipable)
                return !Contains(Equipables, type);

            return false;
        }

        /// <summary>
        /// Any integer is cast, so a stored value such as 999 lands in the default case and reads
        /// as All.
        /// </summary>
        public static BCSRailUnloadFilter Normalize(int raw)
        {
            return Normalize((BCSRailUnloadFilter)raw);
        }

        /// <summary>
        /// None is not in the list, so Normalize turns it into All.
        /// </summary>
        public static BCSRailUnloadFilter Normalize(BCSRailUnloadFilter raw)
        {
            switch (raw)
            {
                case BCSRailUnloadFilter.All:
                case BCSRailUnloadFilter.Materials:
                case BCSRailUnloadFilter.Consumables:
                case BCSRailUnloadFilter.Ammo:
                case BCSRailUnloadFilter.Weapons:
                case BCSRailUnloadFilter.Armor:
                case BCSRailUnloadFilter.Misc:
                case BCSRailUnloadFilter.Equipables:
                case BCSRailUnloadFilter.NonEquipable:
                case BCSRailUnloadFilter.UniqueItem:
                    return raw;

                default:
                    return BCSRailUnloadFilter.All;
            }
        }

        /// <summary>
        /// Cycles All, Materials, Consumables, Ammo, Weapons, Armor, Equipables, NonEquipable,
        /// Misc, then back to All; UniqueItem is not in the cycle and also goes to All.
        /// </summary>
        public static BCSRailUnloadFilter GetNext(BCSRailUnloadFilter current)
        {
            // Normalizing first means None or an unknown value steps from All to Materials, and
            // UniqueItem falls to the default case and returns to All.
            current = Normalize(current);

            switch (current)
            {
                case BCSRailUnloadFilter.All:
                    return BCSRailUnloadFilter.Materials;

                case BCSRailUnloadFilter.Materials:
                    return BCSRailUnloadFilter.Consumables;

                case BCSRailUnloadFilter.Consumables:
                    return BCSRailUnloadFilter.Ammo;

                case BCSRailUnloadFilter.Ammo:
                    return BCSRailUnloadFilter.Weapons;

                case BCSRailUnloadFilter.Weapons:
                    return BCSRailUnloadFilter.Armor;

                case BCSRailUnloadFilter.Armor:
                    return BCSRailUnloadFilter.Equipables;

                case BCSRailUnloadFilter.Equipables:
                    return BCSRailUnloadFilter.NonEquipable;

                case BCSRailUnloadFilter.NonEquipable:
                    return BCSRailUnloadFilter.Misc;

                // Reached by Misc, which closes the cycle, and by UniqueItem, which leaves the
                // unique selection for All.
                default:
                    return BCSRailUnloadFilter.All;
            }
        }

        /// <summary>
        /// Without a display name, UniqueItem is shown only as "Unique Item".
        /// </summary>
        public static string GetText(BCSRailUnloadFilter filter)
        {
            return GetText(filter, string.Empty);
        }

        public static string GetText(
            BCSRailUnloadFilter filter,
            string uniqueDisplayName)
        {
            // After normalizing, None and out-of-range values are labelled "Everything", the same
            // as All.
            filter = Normalize(filter);

            switch (filter)
            {
                case BCSRailUnloadFilter.All:
                    return "Everything";

                case BCSRailUnloadFilter.Materials:
                    return "Materials";

                case BCSRailUnloadFilter.Consumables:
                    return "Consumables";

                case BCSRailUnloadFilter.Ammo:
                    return "Ammo";

                case BCSRailUnloadFilter.Weapons:
                    return "Weapons";

                case BCSRailUnloadFilter.Armor:
                    return "Armor";

                case BCSRailUnloadFilter.Equipables:
                    return "Equipables";

                case BCSRailUnloadFilter.NonEquipable:
                    return "Non Equipables";

                case BCSRailUnloadFilter.Misc:
                    return "Misc / Trophies";

                case BCSRailUnloadFilter.UniqueItem:
                    // Display names may be localization tokens, so they are localized when
                    // Localization is available.
                    if (!string.IsNullOrEmpty(uniqueDisplayName))
                    {
                        // When no Localization instance exists, the stored name is shown exactly
                        // as it was saved.
                        string localized = Localization.instance != null
                            ? Localization.instance.Localize(uniqueDisplayName)
                            : uniqueDisplayName;

                        return "Unique: " + localized;
                    }

                    return "Unique Item";

                default:
                    return "Everything";
            }
        }

        /// <summary>
        /// Uses the drop prefab name as the key and falls back to the shared name; each field fills
        /// the other when one is empty. Fails only when both are empty.
        /// </summary>
        public static bool TryGetUniqueItemData(
            ItemDrop.ItemData item,
            out string prefabName,
            out string displayName)
        {
            prefabName = string.Empty;
            displayName = string.Empty;

            if (item == null)
                return false;

            // The drop prefab's object name is the preferred key, since it names the prefab the
            // item comes from.
            if (item.m_dropPrefab != null &&
                !string.IsNullOrEmpty(item.m_dropPrefab.name))
            {
                prefabName = item.m_dropPrefab.name;
            }

            if (item.m_shared != null)
            {
                // A null shared name becomes empty so the fallbacks below only need to check for
                // empty strings.
                displayName = item.m_shared.m_name ?? string.Empty;
            }

            // Example: an item with no drop prefab and shared name "A" ends with both prefabName
            // and displayName set to "A".
            if (string.IsNullOrEmpty(prefabName))
                prefabName = displayName;

            if (string.IsNullOrEmpty(displayName))
                displayName = prefabName;

            // Because each value fills the other, prefabName is empty only when both the prefab
            // name and the shared name were empty.
            return !string.IsNullOrEmpty(prefabName);
        }

        /// <summary>
        /// Compares exact prefab names, matching case.
        /// </summary>
        public static bool MatchesUniqueItem(
            ItemDrop.ItemData item,
            string uniquePrefabName)
        {
            if (item == null || string.IsNullOrEmpty(uniquePrefabName))
                return false;

            // The item's key goes through the same fallback used when the choice was stored, so an
            // item without a drop prefab is matched by its shared name.
            if (!TryGetUniqueItemData(item, out string itemPrefabName, out string _))
                return false;

            return string.Equals(
                itemPrefabName,
                uniquePrefabName,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// A linear scan is used; the arrays hold between one and twelve types.
        /// </summary>
        private static bool Contains(
            ItemDrop.ItemData.ItemType[] list,
            ItemDrop.ItemData.ItemType itemType)
        {
            // A null list counts as no match, so the caller's category rejects the item.
            if (list == null)
                return false;

            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] == itemType)
                    return true;
            }

            return false;
        }
    }
}
