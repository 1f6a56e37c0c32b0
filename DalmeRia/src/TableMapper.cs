/*
 * Holds static references to crafting stations looked up by prefab name, from either a ZNetScene
 * or a plain prefab list. setupTables stores both sources and then fills every station field. Any
 * station that is not found stays null, and the fields are only current after that call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia;

public class TableMapper
{
    /// <summary>
    /// Replaced by whatever setupTables receives, which may be null.
    /// </summary>
    public static List<GameObject> list = new();
    public static CraftingStation cauldron;
    public static CraftingStation workbench;
    public static CraftingStation heavyWorkbench;
    public static CraftingStation forge;
    public static CraftingStation ironworks;
    public static CraftingStation blackforge;
    public static CraftingStation stoneCutter;
    public static CraftingStation artisian;
    public static CraftingStation magetable;
    public static CraftingStation runeforge;
    public static CraftingStation tannery;
    public static CraftingStation fletcher;
    public static CraftingStation grill;
    public static CraftingStation alchemylab;
    public static CraftingStation shamantable;
    public static CraftingStation foodtable;
    public static CraftingStation smeltworks;
    public static ZNetScene zNetScene;

    /// <summary>
    /// Stores the sources and refreshes all station fields at once. Called with no arguments, every
    /// field becomes null.
    /// </summary>
    public static void setupTables(ZNetScene zNetScene = null, List<GameObject> list = null)
    {
        TableMapper.zNetScene = zNetScene;
        TableMapper.list = list;
        prepareTables();
    }

    /// <summary>
    /// Looks the prefab up in the scene's hash-keyed dictionary by the name's stable hash, then
    /// falls back to a linear name scan of the prefab list. A null scene or an empty name returns
    /// null.
    /// </summary>
    private static GameObject FindPrefabInZnet(string name, ZNetScene zNetScene)
    {
        if (zNetScene == null || string.IsNullOrEmpty(name))
            return null;

        GameObject prefab = null;

       
        if (zNetScene.m_namedPrefabs != null)
        {
            zNetScene.m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out prefab);
        }

        
        if (prefab == null && zNetScene.m_prefabs != null)
        {
            prefab = zNetScene.m_prefabs.Find(x => x != null && x.name == name);
        }

        return prefab;
    }

    private static CraftingStation FindStation(string name)
    {
        GameObject item = null;

       
        // A non-null scene takes precedence: the list is not searched even when the scene lacks
        // the prefab.
        if (zNetScene != null)
        {
            item = FindPrefabInZnet(name, zNetScene);
        }
        
        else if (list != null)
        {
            item = list.Find(x => x != null && x.name == name);
        }

        if (item != null)
        {
            return item.GetComponent<CraftingStation>();
        }

        return null;
    }

    /// <summary>
    /// Resolves each station by its exact prefab name. Several of these names differ from the ones
    /// BuildPieceBuilder.SetupTables uses, such as the ones ending in _bal.
    /// </summary>
    private static void prepareTables()
    {
        cauldron = FindStation("piece_cauldron");
        workbench = FindStation("piece_workbench");
        heavyWorkbench = FindStation("piece_heavy_workbench_bal");
        forge = FindStation("forge");
        ironworks = FindStation("piece_metalworks_bal");
        blackforge = FindStation("blackforge");
        stoneCutter = FindStation("piece_stonecutter");
        artisian = FindStation("piece_artisanstation");
        runeforge = FindStation("piece_runeforge_bal");
        magetable = FindStation("piece_magetable");
        tannery = FindStation("piece_tannery_bal");
        fletcher = FindStation("piece_fletcher_bal");
        shamantable = FindStation("piece_shamantable_bal");
        foodtable = FindStation("piece_preptable");
        grill = FindStation("piece_grill_bal");
        alchemylab = FindStation("piece_MeadCauldron");
        smeltworks = FindStation("piece_scrapsmelter_bal");
    }
}
