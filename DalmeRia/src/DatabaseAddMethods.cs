/*
 * Registers items, recipes and status effects in the game's ObjectDB. Each list method passes its
 * entries one by one to a private add method. That method does nothing while ObjectDB is not
 * ready, logs null entries, and skips entries that are already present. Added items are also
 * written into the hash lookup dictionary so lookups by hash find them.
 */
using System.Collections.Generic;
using System.Reflection;
using DalmeRia;
using UnityEngine;

namespace DalmeRia
{
    public class DatabaseAddMethods
    {
        public void AddItems(List<GameObject> items)
        {
            foreach (GameObject item in items)
            {
                AddItem(item);
            }
        }

        public void AddRecipes(List<Recipe> recipes)
        {
            foreach (Recipe recipe in recipes)
            {
                AddRecipe(recipe);
            }
        }

        public void AddStatuseffects(List<StatusEffect> statusEffects)
        {
            foreach (StatusEffect status in statusEffects)
            {
                AddStatus(status);
            }
        }

        private bool IsObjectDBValid()
        {
            // ObjectDB counts as ready only when it exists, its item and recipe lists are
            // non-empty, and an item named "Amber" resolves. Until then every add is dropped with
            // no log, unless the argument is null.
            return ObjectDB.instance != null && ObjectDB.instance.m_items.Count != 0 &&
                   ObjectDB.instance.m_recipes.Count != 0 && ObjectDB.instance.GetItemPrefab("Amber") != null;
        }

        private void AddStatus(StatusEffect status)
        {
            if (!IsObjectDBValid() || status == null)
            {
                if (status == null)
                {
                    Debug.LogError($"{Launch.projectName}: Status not found");
                }

                return;
            }

            // Duplicates are detected by name hash, so a status effect whose hash matches an
            // existing one is not added.
            if (ObjectDB.instance.GetStatusEffect(status.m_nameHash) == null)
            {
                ObjectDB.instance.m_StatusEffects.Add(status);
            }
        }

        private void AddRecipe(Recipe recipe)
        {
            if (!IsObjectDBValid() || recipe == null)
            {
                if (recipe == null)
                {
                    Debug.LogError($"{Launch.projectName}: Recipe not found");
                }

                return;
            }

            if (recipe.m_item == null)
            {
                Debug.LogWarning($"{Launch.projectName}: {recipe.name} - Recipe output ItemDrop not found");
                return;
            }

            // The duplicate check compares recipe asset names and ignores null entries in the
            // list; recipes with no output item were already rejected above.
            if (ObjectDB.instance.m_recipes.Find(x => x != null && x.name == recipe.name) == null)
            {
                ObjectDB.instance.m_recipes.Add(recipe);
            }
        }

        private void AddItem(GameObject newPrefab)
        {
            if (!IsObjectDBValid() || newPrefab == null)
            {
                if (newPrefab == null)
                {
                    Debug.LogError($"{Launch.projectName}: Item prefab not found");
                }

                return;
            }

            ItemDrop itemDrop = newPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                Debug.LogError($"{Launch.projectName}: {newPrefab.name} - ItemDrop not found on prefab");
                return;
            }

            // An existing prefab with the same name wins, and the new one is ignored without a
            // log.
            if (ObjectDB.instance.GetItemPrefab(newPrefab.name) != null)
            {
                return;
            }

            ObjectDB.instance.m_items.Add(newPrefab);

            // The item has already been added to m_items; here it is also stored in m_itemByHash,
            // read through reflection and keyed by the name's stable hash. If that field is
            // missing or has another type, a warning is logged and the item stays only in m_items.
            FieldInfo itemByHashField =
                typeof(ObjectDB).GetField("m_itemByHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (itemByHashField?.GetValue(ObjectDB.instance) is Dictionary<int, GameObject> itemByHash)
            {
                itemByHash[StringExtensionMethods.GetStableHashCode(newPrefab.name)] = newPrefab;
            }
            else
            {
                Debug.LogWarning($"{Launch.projectName}: ObjectDB.m_itemByHash was not available for {newPrefab.name}");
            }
        }
    }
}
