// Stand-in for the game's own content that the plug-ins look up by name: tools with their piece
// table, crafting stations, the incinerator, the items named in costs and recipes, and the Karve
// boat. Plain template prefabs with just the parts the plug-ins read; made once, like game assets.
using System.Collections.Generic;
using UnityEngine;

public static class GameContent
{
    public static readonly string[] ItemNames =
    {
        "Wood", "FineWood", "RoundLog", "Stone", "Flint", "Thunderstone", "Crystal", "BronzeNails", "IronNails", "Bronze",
        "Iron", "Tin", "Copper", "Amber", "Coal", "DeerHide", "SurtlingCore", "GreydwarfEye", "HardAntler", "LeatherScraps", "Resin",
    };
    public static readonly string[] ToolNames = { "Hammer", "HammerIron", "HammerDverger", "HammerBlackmetal", "Cultivator" };
    public static readonly string[] StationNames =
    {
        "piece_workbench", "forge", "piece_stonecutter", "piece_artisanstation", "piece_cauldron", "blackforge",
        "piece_magetable", "piece_preptable", "piece_MeadCauldron",
    };

    private static List<GameObject> s_items, s_prefabs;
    private static List<Recipe> s_recipes;
    /// <summary>The game's shaders, in a bundle of their own as the game ships them.</summary>
    public static AssetBundle Shaders { get; private set; }

    public static List<GameObject> Items { get { Build(); return s_items; } }
    public static List<GameObject> Prefabs { get { Build(); return s_prefabs; } }
    /// <summary>The game's recipes: each tool made of wood at the workbench.</summary>
    public static List<Recipe> Recipes { get { Build(); return s_recipes; } }

    private static GameObject Template(string name) => new GameObject(name, false);

    private static void Build()
    {
        if (s_items != null) return;
        s_items = new List<GameObject>();
        s_prefabs = new List<GameObject>();
        s_recipes = new List<Recipe>();
        Shaders = new AssetBundle("shaders", new[] { new Shader("Custom/Piece"), new Shader("Custom/Creature"), new Shader("Custom/Vegetation"), new Shader("Particles/Standard Surface2"), new Shader("Standard") });

        // Every material stacks to 50 in this stub, while in the game stack sizes differ, for
        // example iron stacks to 30.
        foreach (string name in ItemNames) s_items.Add(Item(name, ItemDrop.ItemData.ItemType.Material, 50));
        foreach (string name in ToolNames)
        {
            GameObject tool = Item(name, ItemDrop.ItemData.ItemType.Tool, 1);
            GameObject table = Template("_" + name + "PieceTable");
            tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table.AddComponent<PieceTable>();
            s_items.Add(tool);
        }

        // The stations are built with the Hammer, so its table lists them.
        PieceTable hammerTable = s_items.Find(i => i.name == "Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        foreach (string name in StationNames)
        {
            GameObject station = Piece(name);
            CraftingStation cs = station.AddComponent<CraftingStation>();
            cs.m_name = "$" + (name.StartsWith("piece_") ? name : "piece_" + name);
            station.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 1f);
            if (name == "piece_workbench")
            {
                GameObject raven = Template("piece_workbench_raven");
                GameObject guide = Template("GuidePoint");
                guide.transform.SetParent(station.transform, false);
                guide.AddComponent<GuidePoint>().m_ravenPrefab = raven;
            }
            s_prefabs.Add(station);
            hammerTable.m_pieces.Add(station);
        }

        ItemDrop wood = s_items[0].GetComponent<ItemDrop>();
        CraftingStation workbench = s_prefabs[0].GetComponent<CraftingStation>();
        foreach (GameObject tool in s_items.FindAll(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool))
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + tool.name;
            recipe.m_item = tool.GetComponent<ItemDrop>();
            recipe.m_craftingStation = workbench;
            // Every tool costs 3 Wood at the workbench in this stub, unlike the game, where for
            // example the Cultivator needs bronze and is made at the forge.
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 3 } };
            s_recipes.Add(recipe);
        }

        GameObject incinerator = Piece("incinerator");
        incinerator.AddComponent<Incinerator>();
        s_prefabs.Add(incinerator);

        GameObject karve = Piece("Karve");
        karve.layer = LayerMask.NameToLayer("vehicle");
        Rigidbody body = karve.AddComponent<Rigidbody>();
        body.mass = 600f;
        karve.AddComponent<BoxCollider>().size = new Vector3(3f, 1.5f, 9f);
        Ship ship = karve.AddComponent<Ship>();
        GameObject rudder = Template("rudder");
        rudder.transform.SetParent(karve.transform, false);
        rudder.transform.localPosition = new Vector3(0f, 1f, -3.5f);
        rudder.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
        ShipControlls controls = rudder.AddComponent<ShipControlls>();
        controls.m_ship = ship;
        ship.m_shipControlls = controls;
        s_prefabs.Add(karve);
    }

    private static GameObject Piece(string name)
    {
        GameObject go = Template(name);
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_name = "$" + name;
        return go;
    }

    private static GameObject Item(string name, ItemDrop.ItemData.ItemType type, int stack)
    {
        GameObject go = Template(name);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_maxStackSize = stack;
        return go;
    }
}
