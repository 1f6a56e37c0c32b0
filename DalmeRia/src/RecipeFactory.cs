/*
 * Builds crafting recipes for the mod's own items. createRecipes resets the factory, reads the
 * vanilla Hammer's piece table from ObjectDB and passes its pieces to TableMapper. It then walks
 * the new items and, for each name listed in toRecipe, builds a recipe at TableMapper.artisian;
 * for six of those names it also builds a second recipe at the railway table's station.
 * Ingredients are given as (name, amount, per-level amount) tuples and turned into requirements by
 * createReq. createReq resolves prefabs through FindItem, which tries ObjectDB first, then the new
 * items, then a Wood fallback, and caches each result by name until the next createRecipes call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DalmeRia
{
    public class RecipeFactory
    {
        /// <summary>
        /// Holds every recipe built by the last createRecipes call, including railway-table ones
        /// added directly by CreateRailwayTableRecipe; createRecipes returns this same instance and
        /// clears it on the next call, so a caller keeping the old result sees it emptied.
        /// </summary>
        public List<Recipe> recipes = new List<Recipe>();
        private List<GameObject> pieces;
        private List<GameObject> items;
        private List<GameObject> newItems;
        /// <summary>
        /// Maps a requested ingredient name to the prefab FindItem resolved for it, including the
        /// Wood fallback, so a missing name warns only once per createRecipes run.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, GameObject> _itemCache =
            new System.Collections.Generic.Dictionary<string, GameObject>();

        /// <summary>
        /// Only new items whose name appears here get recipes. Six of them also get a railway-table
        /// recipe in CreateRailwayTableRecipeIfNeeded; WagonBundlePersonel_bal,
        /// BuilderWorkstationBundle_bal and UncharedThunderstone_bal get only the generic one.
        /// </summary>
        private readonly string[] toRecipe = new string[]
        {
            "WagonBundlePower_bal",
            "WagonBundleCargo_bal",
            "WagonBundleTable_bal",
            "WagonBundlePersonel_bal",
            "RailPartsBundle_bal",
            "RailwayHammer_bal",
            "WagonPartsBundle_bal",
            "BuilderWorkstationBundle_bal",
            "UncharedThunderstone_bal"
        };

        public List<Recipe> createRecipes(List<GameObject> items, List<GameObject> newItems, GameObject railwayTable)
        {
            // Both collections are reset so that repeated calls neither accumulate recipes nor
            // reuse prefabs cached against an earlier item list.
            recipes.Clear();
            _itemCache.Clear();
            this.items = items ?? new List<GameObject>();
            this.newItems = newItems ?? new List<GameObject>();

            // The station pieces come from the vanilla Hammer's build table; if ObjectDB or that
            // table isn't loaded yet, the method returns the empty list without building anything.
            GameObject hammerPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            ItemDrop hammerDrop = hammerPrefab != null ? hammerPrefab.GetComponent<ItemDrop>() : null;
            PieceTable table = hammerDrop != null
                ? hammerDrop.m_itemData.m_shared.m_buildPieces
                : null;
            if (table == null || table.m_pieces == null)
            {
                Debug.LogWarning("[BCS] RecipeFactory: Hammer/PieceTable is unavailable; recipes were not generated.");
                return recipes;
            }

            pieces = table.m_pieces;
            // Runs before TableMapper.forge is read on the next line and before
            // TableMapper.artisian is read in createResources.
            TableMapper.setupTables(null, pieces);
            CraftingStation forge = TableMapper.forge;

            foreach (GameObject item in this.newItems)
            {
                if (item == null || !toRecipe.Contains(item.name))
                {
                    continue;
                }

                // The forge at level 3 set here is overwritten by createResources, so the stored
                // recipe ends up at TableMapper.artisian with minimum level 1. Example: a new item
                // named RailwayHammer_bal yields Recipe_RailwayHammer_bal at TableMapper.artisian.
                // If the railway table station exists, Recipe_WagonRailwayHammer_bal follows at
                // that station, and both are added to recipes in that order.
                Recipe newRecipe = CreateBaseRecipe(item, forge, 3);
                newRecipe = createResources(item, newRecipe);
                recipes.Add(newRecipe);
                CreateRailwayTableRecipeIfNeeded(railwayTable, item);
            }

            return recipes;
        }

        private Recipe CreateBaseRecipe(GameObject item, CraftingStation station, int stationLevel)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_craftingStation = station;
            recipe.m_repairStation = station;
            recipe.m_minStationLevel = stationLevel;
            recipe.m_item = item.GetComponent<ItemDrop>();
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.name = "Recipe_" + item.name;
            return recipe;
        }

        private void CreateRailwayTableRecipeIfNeeded(GameObject railwayTable, GameObject itemToMake)
        {
            // Each case calls a builder that adds its recipe to recipes itself; names without a
            // case add nothing here.
            switch (itemToMake.name)
            {
                case "RailwayHammer_bal":
                    createRailwayHammerRecipe(railwayTable, itemToMake);
                    break;
                case "RailPartsBundle_bal":
                    createRailwayPartsRecipe(railwayTable, itemToMake);
                    break;
                case "WagonPartsBundle_bal":
                    createRailwayWagonPartsRecipe(railwayTable, itemToMake);
                    break;
                case "WagonBundleCargo_bal":
                    createRailwayWagonCargoRecipe(railwayTable, itemToMake);
                    break;
                case "WagonBundleTable_bal":
                    createRailwayWagonTableRecipe(railwayTable, itemToMake);
                    break;
                case "WagonBundlePower_bal":
                    createRailwayWagonPowerRecipe(railwayTable, itemToMake);
                    break;
            }
        }

        private CraftingStation GetRailwayTableStation(GameObject railwayTable)
        {
            if (railwayTable == null)
            {
                return null;
            }

            // The CraftingStation sits on a child transform named "table", not on the root object;
            // a null table or a missing child returns null, which makes CreateRailwayTableRecipe
            // skip the recipe with a warning.
            Transform table = railwayTable.transform.Find("table");
            return table != null ? table.GetComponent<CraftingStation>() : null;
        }

        /// <summary>
        /// Each tuple is (ingredient name, amount, per-level amount). The recipe is added to
        /// recipes here as well as returned, and the callers of the builders ignore the return
        /// value. A missing station or output ItemDrop skips the recipe instead of adding one with
        /// a null station or item.
        /// </summary>
        private Recipe CreateRailwayTableRecipe(GameObject railwayTable, GameObject itemToMake, string recipeName, params Tuple<string, int, int>[] ingredients)
        {
            CraftingStation station = GetRailwayTableStation(railwayTable);
            ItemDrop itemDrop = itemToMake != null ? itemToMake.GetComponent<ItemDrop>() : null;
            if (station == null || itemDrop == null)
            {
                Debug.LogWarning("[BCS] RecipeFactory: skipped " + recipeName + " because RailwayTable station or output ItemDrop is missing.");
                return null;
            }

            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = recipeName;
            recipe.m_craftingStation = station;
            recipe.m_repairStation = station;
            recipe.m_enabled = true;
            recipe.m_amount = 1;
            recipe.m_minStationLevel = 1;
            recipe.m_item = itemDrop;
            recipe.m_resources = CreateRequirements(ingredients).ToArray();
            recipes.Add(recipe);
            return recipe;
        }

        private Recipe createRailwayHammerRecipe(GameObject railwayTable, GameObject itemToMake)
        {
            return CreateRailwayTableRecipe(
                railwayTable,
                itemToMake,
                "Recipe_WagonRailwayHammer_bal",
                Tuple.Create("Iron", 3, 1),
                Tuple.Create("FineWood", 4, 2),
                Tuple.Create("BronzeNails", 10, 5));
        }

        private Recipe createRailwayPartsRecipe(GameObject railwayTable, GameObject itemToMake)
        {
            return CreateRailwayTableRecipe(
                railwayTable,
                itemToMake,
                "Recipe_WagonRailwayParts_bal",
                Tuple.Create("IronNails", 4, 0),
                Tuple.Create("FineWood", 2, 0),
                Tuple.Create("BronzeNails", 4, 0),
                Tuple.Create("GreydwarfEye", 2, 0));
        }

        /// <summary>
        /// These railway-table amounts differ from the generic recipe in GetRecipeRequirements:
        /// there WagonPartsBundle_bal needs 10 FineWood and 16 BronzeNails, here 12 and 22.
        /// </summary>
        private Recipe createRailwayWagonPartsRecipe(GameObject railwayTable, GameObject itemToMake)
        {
            return CreateRailwayTableRecipe(
                railwayTable,
                itemToMake,
                "Recipe_WagonCartParts_bal",
                Tuple.Create("Iron", 2, 0),
                Tuple.Create("FineWood", 12, 0),
                Tuple.Create("BronzeNails", 22, 0),
                Tuple.Create("Tin", 2, 0));
        }

        private Recipe createRailwayWagonCargoRecipe(GameObject railwayTable, GameObject itemToMake)
        {
            // Here the second ingredient is 10 Wood, while the generic cargo recipe in
            // GetRecipeRequirements asks for 10 FineWood.
            return CreateRailwayTableRecipe(
                railwayTable,
                itemToMake,
                "Recipe_WagonWagonBundleCargo_bal",
                Tuple.Create("WagonPartsBundle_bal", 1, 0),
                Tuple.Create("Wood", 10, 0));
        }

        private Recipe createRailwayWagonTableRecipe(GameObject railwayTable, GameObject itemToMake)
        {
            return CreateRailwayTableRecipe(
                railwayTable,
                itemToMake,
                "Recipe_WagonWagonBundleTable_bal",
                Tuple.Create("WagonPartsBundle_bal", 1, 0),
                Tuple.Create("BuilderWorkstationBundle_bal", 1, 0),
                Tuple.Create("Crystal", 4, 0));
        }

        private Recipe createRailwayWagonPowerRecipe(GameObject railwayTable, GameObject itemToMake)
        {
            return CreateRailwayTableRecipe(
                railwayTable,
                itemToMake,
                "Recipe_WagonWagonBundlePower_bal",
                Tuple.Create("WagonPartsBundle_bal", 1, 0),
                Tuple.Create("SurtlingCore", 2, 0),
                Tuple.Create("Thunderstone", 1, 0));
        }

        /// <summary>
        /// Overwrites the station, level, name and item set by CreateBaseRecipe. The amount stays
        /// at 1, except for UncharedThunderstone_bal, where one craft gives 6.
        /// </summary>
        private Recipe createResources(GameObject item, Recipe recipe)
        {
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item.GetComponent<ItemDrop>();

            if (item.name == "UncharedThunderstone_bal")
            {
                recipe.m_amount = 6;
            }

            recipe.m_enabled = true;
            List<Piece.Requirement> reqs = GetRecipeRequirements(item.name);
            recipe.m_craftingStation = TableMapper.artisian;
            recipe.m_repairStation = recipe.m_craftingStation;
            recipe.m_minStationLevel = 1;
            recipe.m_resources = reqs.ToArray();

            return recipe;
        }

        private List<Piece.Requirement> GetRecipeRequirements(string itemName)
        {
            // Unknown names get an empty list, which leaves the recipe with no resources rather
            // than failing.
            switch (itemName)
            {
                case "UncharedThunderstone_bal":
                    return CreateRequirements(Tuple.Create("Flint", 6, 0), Tuple.Create("HardAntler", 1, 0), Tuple.Create("Crystal", 3, 0));
                case "RailPartsBundle_bal":
                    return CreateRequirements(Tuple.Create("IronNails", 4, 0), Tuple.Create("FineWood", 2, 0), Tuple.Create("BronzeNails", 4, 0), Tuple.Create("GreydwarfEye", 2, 0));
                case "RailwayHammer_bal":
                    return CreateRequirements(Tuple.Create("Iron", 3, 1), Tuple.Create("FineWood", 4, 2), Tuple.Create("BronzeNails", 10, 5));
                case "WagonPartsBundle_bal":
                    return CreateRequirements(Tuple.Create("Iron", 2, 0), Tuple.Create("FineWood", 10, 0), Tuple.Create("BronzeNails", 16, 0), Tuple.Create("Tin", 2, 0));
                case "BuilderWorkstationBundle_bal":
                    return CreateRequirements(Tuple.Create("Bronze", 6, 0), Tuple.Create("FineWood", 20, 0), Tuple.Create("Flint", 10, 0), Tuple.Create("Iron", 6, 0));
                case "WagonBundleTable_bal":
                    return CreateRequirements(Tuple.Create("WagonPartsBundle_bal", 1, 0), Tuple.Create("BuilderWorkstationBundle_bal", 1, 0), Tuple.Create("Crystal", 4, 0));
                case "WagonBundlePower_bal":
                    return CreateRequirements(Tuple.Create("WagonPartsBundle_bal", 1, 0), Tuple.Create("SurtlingCore", 2, 0), Tuple.Create("Thunderstone", 1, 0));
                case "WagonBundleCargo_bal":
                    return CreateRequirements(Tuple.Create("WagonPartsBundle_bal", 1, 0), Tuple.Create("FineWood", 10, 0));
                case "WagonBundlePersonel_bal":
                    return CreateRequirements(Tuple.Create("WagonPartsBundle_bal", 1, 0), Tuple.Create("Wood", 5, 0));
                default:
                    return new List<Piece.Requirement>();
            }
        }

        /// <summary>
        /// Requirements that createReq can't build are dropped, so the array can be shorter than
        /// the tuple list, or empty.
        /// </summary>
        private List<Piece.Requirement> CreateRequirements(params Tuple<string, int, int>[] ingredients)
        {
            List<Piece.Requirement> requirements = new List<Piece.Requirement>();

            foreach (Tuple<string, int, int> ingredient in ingredients)
            {
                Piece.Requirement requirement = createReq(ingredient.Item1, ingredient.Item2, ingredient.Item3);
                if (requirement != null)
                {
                    requirements.Add(requirement);
                }
            }

            return requirements;
        }

        private Piece.Requirement createReq(string name, int amount, int amountPerLevel, GameObject commonReference = null)
        {
            // When commonReference is given, the name lookup is bypassed entirely. Because
            // FindItem falls back to Wood, a null result here needs both the name and Wood to be
            // unresolvable, or a prefab without an ItemDrop.
            ItemDrop itemDrop = commonReference != null
                ? commonReference.GetComponent<ItemDrop>()
                : FindItem(name)?.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                Debug.LogWarning("createReq failed: ItemDrop missing for \"" + name + "\"");
                return null;
            }

            return new Piece.Requirement
            {
                m_resItem = itemDrop,
                m_amount = amount,
                m_amountPerLevel = amountPerLevel,
                m_recover = true
            };
        }

        private GameObject FindItem(string name)
        {
            if (_itemCache.TryGetValue(name, out GameObject cached))
                return cached;

            GameObject found = ObjectDB.instance.GetItemPrefab(name);
            if (found == null && newItems != null)
            {
                found = newItems.Find(x => x.name == name);
            }

            // A name found nowhere is replaced by Wood, so a misspelt ingredient yields a recipe
            // that asks for Wood, with one warning, instead of being skipped; the fallback is
            // cached under the requested name.
            if (found == null)
            {
                Debug.LogWarning($"FindItem: \"{name}\" not found, using fallback \"Wood\"");
                found = ObjectDB.instance.GetItemPrefab("Wood");
            }

            // Nothing is cached when even Wood is missing, so the next lookup of that name tries
            // again.
            if (found != null) _itemCache[name] = found;
            return found;
        }
        /// <summary>
        /// Builds requirements like CreateRequirements but also drops repeats of the same ItemDrop
        /// and keeps the first. Example: ("Iron",2,0) then ("Iron",3,0) keeps amount 2, and two
        /// unknown names both resolve to Wood, so only the first survives. m_resources is assigned
        /// before the empty check, so a null return still leaves newRecipe modified.
        /// </summary>
        private Recipe AddRecipe(Recipe newRecipe, int amount, CraftingStation station, int stationLevel, List<Tuple<string, int, int>> ingredients)
        {
            newRecipe.m_craftingStation = station;
            newRecipe.m_minStationLevel = stationLevel;
            newRecipe.m_amount = amount;

            var requirements = new List<Piece.Requirement>();
            var seen = new HashSet<ItemDrop>();

            foreach (var ingredient in ingredients)
            {
                Piece.Requirement req = createReq(ingredient.Item1, ingredient.Item2, ingredient.Item3);
                if (req == null)
                {
                    Debug.LogWarning($"Requirement skipped: {ingredient.Item1} is null or invalid.");
                    continue;
                }

                if (seen.Contains(req.m_resItem))
                {
                    Debug.LogWarning($"Duplicate ingredient skipped: {req.m_resItem.name}");
                    continue;
                }

                requirements.Add(req);
                seen.Add(req.m_resItem);
            }

            newRecipe.m_resources = requirements.ToArray();

            if (requirements.Count == 0)
            {
                Debug.LogWarning($"No valid requirements found for recipe: {newRecipe.name}");
                return null;
            }

            return newRecipe;
        }
    }
}
