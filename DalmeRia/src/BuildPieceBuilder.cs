/*
 * Rewrites the recipes of this mod's build pieces and adds one incinerator conversion, working
 * from a list of prefabs passed to SetupBuildPieces. That method stores the list and resolves
 * crafting stations into fields through SetupTables. It then passes each prefab named in
 * BuildPieceList.buildPieces to EditBuildPiece, which picks a fixed cost by prefab name. Costs are
 * written as ResourceCost values and turned into Piece.Requirement entries by name lookups in the
 * stored list, and a missing alternate item is replaced with the Wood prefab. SetupBuildPieces has
 * to run before anything else, because the lookups read the list and station fields it sets.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DalmeRia;

public class BuildPieceBuilder
{
    /// <summary>
    /// Prefab list that the name lookups search. It is set at the start of SetupBuildPieces and
    /// read later by CreateRequirement, setFireplaceFuelItem and EditIncinerator.
    /// </summary>
    private List<GameObject> list;
    /// <summary>
    /// Names of the prefabs to edit, taken from BuildPieceList.buildPieces. Each is handled in this
    /// order, and a name with no matching prefab is logged and skipped.
    /// </summary>
    private readonly string[] piecesNames = BuildPieceList.buildPieces;
    /// <summary>
    /// Station references filled by SetupTables. They stay null until then, and a required station
    /// that is not found stays null too.
    /// </summary>
    private CraftingStation workbench;
    private CraftingStation tannery;
    private CraftingStation runeForge;
    private CraftingStation alchemyLab;
    private CraftingStation grill;
    private CraftingStation fletcher;
    private CraftingStation blackforge;
    private CraftingStation forge;
    private CraftingStation cauldron;
    private CraftingStation stonecutter;
    private CraftingStation artisan;


    /// <summary>
    /// One recipe line: a primary item with its amounts, plus an alternate item and amounts that
    /// CreateRequirement uses only when the primary prefab is absent from the list.
    /// </summary>
    private readonly struct ResourceCost
    {
        public readonly string ItemName;
        public readonly int Amount;
        public readonly int AmountPerLevel;
        public readonly string AltItemName;
        public readonly int AltAmount;
        public readonly int AltAmountPerLevel;

        public ResourceCost(
            string itemName,
            int amount,
            int amountPerLevel,
            string altItemName,
            int altAmount,
            int altAmountPerLevel)
        {
            ItemName = itemName;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            AltItemName = altItemName;
            AltAmount = altAmount;
            AltAmountPerLevel = altAmountPerLevel;
        }
    }

    /// <summary>
    /// Prefab name that FindItem substitutes for a missing non-station item; the railtrackStop_bal
    /// recipe also uses it directly.
    /// </summary>
    private const string WoodFallbackItemName = "Wood";


    /// <summary>
    /// Takes the full prefab list, looks up stations, rewrites each named piece's recipe, then adds
    /// the incinerator conversion. A missing piece only produces a warning, and processing
    /// continues with the next name.
    /// </summary>
    public void SetupBuildPieces(List<GameObject> list)
    {
        // Stored first because CreateRequirement searches this field, and EditIncinerator passes
        // it to FindItem.
        this.list = list;


        // Must come before the loop, since EditBuildPiece reads the workbench field that this
        // sets.
        SetupTables(list);

        foreach (var name in piecesNames)
        {
            // List.Find returns the first prefab whose name matches exactly, so with duplicate
            // names only the first one is edited.
            var piecePrefab = list.Find(x => x.name == name);
            if (piecePrefab == null)
            {
                Debug.LogWarning("Cant find buildpiece with name: " + name);
                continue;
            }

            EditBuildPiece(piecePrefab);
        }

        // Either spelling is accepted. A null result is handled inside EditIncinerator with a
        // warning.
        var incinerator =
            list.Find(x => x.name == "incinerator" || x.name == "iincinerator");
        EditIncinerator(incinerator);
    }


    /// <summary>
    /// Adds an incinerator conversion that turns one unchargedStone from Launch.modResourceLoader
    /// into one Thunderstone. Each missing prerequisite logs a warning and returns without adding
    /// the conversion.
    /// </summary>
    private void EditIncinerator(GameObject incinerator)
    {
        if (incinerator == null)
        {
            Debug.LogWarning("[BCS] EditIncinerator: prefab incinerator not found.");
            return;
        }

        var inc = incinerator.GetComponent<Incinerator>();
        if (inc == null)
        {
            Debug.LogWarning($"[BCS] EditIncinerator: Incinerator component missing on {incinerator.name}");
            return;
        }

        // Creating the list here means the later Add cannot hit a null list. The list is created
        // even when a later check returns early.
        if (inc.m_conversions is null)
        {
            inc.m_conversions = new List<Incinerator.IncineratorConversion>();
        }

        if (Launch.modResourceLoader is null || Launch.modResourceLoader.unchargedStone == null)
        {
            Debug.LogWarning("[BCS] EditIncinerator: unchargedStone is missing.");
            return;
        }

        var unchargedDrop =
            Launch.modResourceLoader.unchargedStone.GetComponent<ItemDrop>();
        if (unchargedDrop == null)
        {
            Debug.LogWarning("[BCS] EditIncinerator: unchargedStone has no ItemDrop.");
            return;
        }

        // FindItem substitutes the Wood prefab when Thunderstone is absent, so this null check
        // only trips when Wood is missing as well.
        var thunder = FindItem(list, "Thunderstone");
        if (thunder == null)
        {
            Debug.LogWarning("[BCS] EditIncinerator: Thunderstone prefab missing.");
            return;
        }

        var thunderDrop = thunder.GetComponent<ItemDrop>();
        if (thunderDrop == null)
        {
            Debug.LogWarning("[BCS] EditIncinerator: Thunderstone has no ItemDrop.");
            return;
        }

        // Returns early if a conversion with the Thunderstone result already lists unchargedStone
        // as a requirement, so repeated calls add at most one such entry. Null conversions and
        // null requirement lists are skipped instead of being dereferenced.
        for (var i = 0; i < inc.m_conversions.Count; i++)
        {
            var conversion = inc.m_conversions[i];
            if (conversion is not null &&
                conversion.m_result == thunderDrop &&
                conversion.m_requirements is not null)
            {
                for (var j = 0; j < conversion.m_requirements.Count; j++)
                {
                    var req = conversion.m_requirements[j];
                    if (req is not null && req.m_resItem == unchargedDrop)
                    {
                        return; // ya existe
                    }
                }
            }
        }


        // One unchargedStone yields one Thunderstone at priority 1, with a single requirement and
        // m_requireOnlyOneIngredient set to false.
        var newConversion = new Incinerator.IncineratorConversion
        {
            m_priority = 1,
            m_requirements = new List<Incinerator.Requirement>
            {
                new()
                {
                    m_amount = 1,
                    m_resItem = unchargedDrop
                }
            },
            m_result = thunderDrop,
            m_resultAmount = 1,
            m_requireOnlyOneIngredient = false
        };

        inc.m_conversions.Add(newConversion);
    }


    /// <summary>
    /// Replaces the recipe of one piece prefab according to its name. Every piece is first reset to
    /// no cost at the workbench, and a name that matches no case below keeps that reset state.
    /// Matched cases rebuild the cost through ConfigureRailPiece or ConfigurePiece, which also set
    /// the station to null and set the category.
    /// </summary>
    private void EditBuildPiece(GameObject gameObject)
    {
        var component = gameObject.GetComponent<Piece>();

        if (component == null)
        {
            Debug.LogWarning($"[BCS] EditBuildPiece: Piece component missing on {gameObject.name}");
            return;
        }

        ClearResources(component);

        SetStation(component, workbench);

        // Names are compared exactly and case-sensitively. Cases that share a body get identical
        // costs.
        switch (gameObject.name)
        {
            case "railSignalDoor_bal":
                ConfigureRailPiece(component, 5,
                    Resource("Crystal", 2));
                break;

            case "railSignalLiftGate_bal":
                ConfigureRailPiece(component, 7,
                    Resource("Crystal", 2),
                    Resource("RoundLog", 10));
                break;

            case "railtrackLampReciver_bal":
                ConfigureRailPiece(component, 2,
                    Resource("Tin", 3),
                    Resource("Crystal", 2));
                break;

            case "railtrackSpeakerReciver_bal":
                ConfigureRailPiece(component, 2,
                    Resource("Tin", 3),
                    Resource("Crystal", 2));
                break;

            case "railtrackStop_bal":
                ConfigureRailPiece(component, 1,
                    Resource(WoodFallbackItemName, 2));
                break;

            case "daycycleSignalEmitter_bal":
            case "pressenceSignalEmitter_bal":
            case "railtrackSignalEmitter_bal":
                ConfigureRailPiece(component, 1,
                    Resource("Thunderstone", 1),
                    Resource("Crystal", 1));
                break;

            // The builder station costs one bundle item and goes under the Crafting category. Its
            // prefab then gets a BuilderWorkstation component and its station settings.
            case "piece_buildstation_bal":
                ConfigurePiece(component, null, Piece.PieceCategory.Crafting,
                    Resource("BuilderWorkstationBundle_bal", 1));
                ConfigureBuilderWorkstation(component.gameObject);
                break;

            case "railtrackRamp26short_bal":
            case "railtrackRamp45short_bal":
            case "railtrack1m_bal":
                // Example: railtrack1m_bal costs only 1 RailPartsBundle_bal, since no extras are
                // passed.
                ConfigureRailPiece(component, 1);
                break;

            case "railtrackSwitchMid_bal":
            case "railtrackSwitchRight_bal":
            case "railtrackSwitchLeft_bal":
                ConfigureRailPiece(component, 3,
                    Resource("Crystal", 1));
                break;

            case "railtrack8m_bal":
                ConfigureRailPiece(component, 4);
                break;

            // Example: railtrackUnload_bal ends up with these lines in order: RailPartsBundle_bal
            // 2, Iron 2, SurtlingCore 1, FineWood 5. A line is left out only when
            // CreateRequirement returns null for it.
            case "railtrackUnload_bal":
                ConfigureRailPiece(component, 2,
                    Resource("Iron", 2),
                    Resource("SurtlingCore", 1),
                    Resource("FineWood", 5));
                break;

            case "railtrackSpeed_bal":
                ConfigureRailPiece(component, 3,
                    Resource("Thunderstone", 1));
                break;

            case "railtrack4m_bal":
                ConfigureRailPiece(component, 3);
                break;

            case "railtrackCross_bal":
                ConfigureRailPiece(component, 2);
                break;

            case "railtrackTurnRight45_bal":
            case "railtrackTurnRight30_bal":
            case "railtrackTurnRight15_bal":
            case "railtrackTurnLeft45_bal":
            case "railtrackTurnLeft30_bal":
            case "railtrackTurnLeft15_bal":
            case "railtrackRamp_bal":
            case "railtrackRamp45_bal":
            case "railtrackRamp64_bal":
            case "railtrack_bal":
                ConfigureRailPiece(component, 2);
                break;

            case "railtrackControl_bal":
                ConfigureRailPiece(component, 2,
                    Resource("Thunderstone", 1),
                    Resource("Crystal", 1));
                break;

            case "railtrackSignalStopReceiver_bal":
                ConfigureRailPiece(component, 2,
                    Resource("Crystal", 1));
                break;

            case "railtrackContainer_bal":
                ConfigureRailPiece(component, 2,
                    Resource("Thunderstone", 1),
                    Resource("Iron", 4),
                    Resource("FineWood", 20));
                break;

            case "railtrackJump4m_bal":
                ConfigureRailPiece(component, 2,
                    Resource("SurtlingCore", 1));
                break;

            case "railtrackJump6m_bal":
                ConfigureRailPiece(component, 3,
                    Resource("SurtlingCore", 1));
                break;

            case "railtrackDrop8m_bal":
            case "railtrackJump8m_bal":
                ConfigureRailPiece(component, 4,
                    Resource("SurtlingCore", 1));
                break;

            case "railtrackDrawbridge10m_bal":
                ConfigureRailPiece(component, 8,
                    Resource("Thunderstone", 1),
                    Resource("Iron", 4),
                    Resource("FineWood", 20));
                break;

            // Wagons cost a single bundle item with no RailPartsBundle_bal line, under the Misc
            // category.
            case "RailPersonelWagon_bal":
                ConfigurePiece(component, null, Piece.PieceCategory.Misc,
                    Resource("WagonBundlePersonel_bal", 1));
                break;

            case "RailPowerWagon_bal":
                ConfigurePiece(component, null, Piece.PieceCategory.Misc,
                    Resource("WagonBundlePower_bal", 1));
                break;

            case "RailCargoWagon_bal":
                ConfigurePiece(component, null, Piece.PieceCategory.Misc,
                    Resource("WagonBundleCargo_bal", 1));
                break;

            case "RailTableWagon_bal":
                ConfigurePiece(component, null, Piece.PieceCategory.Misc,
                    Resource("WagonBundleTable_bal", 1));
                // The table wagon's CraftingStation may sit on the piece itself or on a child.
                // That object is configured as a builder workstation only when a station is found.
                var station = component.GetComponentInChildren<CraftingStation>();
                if (station != null)
                {
                    ConfigureBuilderWorkstation(station.gameObject);
                }

                break;
        }
    }


    /// <summary>
    /// Builds a rail cost whose first line is always RailPartsBundle_bal at railPartsAmount,
    /// followed by the extra resources in the given order. It applies that cost with no station
    /// under the Misc category.
    /// </summary>
    private void ConfigureRailPiece(
        Piece piece,
        int railPartsAmount,
        params ResourceCost[] extraResources)
    {
        var resources = new List<ResourceCost>
        {
            Resource("RailPartsBundle_bal", railPartsAmount)
        };

        // params gives an empty array when no extras are passed; an explicit null argument is also
        // tolerated here.
        if (extraResources is not null)
        {
            resources.AddRange(extraResources);
        }

        ConfigurePiece(piece, null, Piece.PieceCategory.Misc, resources.ToArray());
    }

    /// <summary>
    /// Sets the station, clears the existing requirements and appends one requirement per
    /// ResourceCost in order, then sets the category. Because it clears first, it discards the
    /// reset done in EditBuildPiece and any earlier cost.
    /// </summary>
    private void ConfigurePiece(
        Piece piece,
        CraftingStation station,
        Piece.PieceCategory category,
        params ResourceCost[] resources)
    {
        SetStation(piece, station);
        ClearResources(piece);
        foreach (var r in resources)
        {
            AddResources(piece, r.ItemName, r.Amount, r.AmountPerLevel, r.AltItemName, r.AltAmount, r.AltAmountPerLevel);
        }

        piece.m_category = category;
    }

    /// <summary>
    /// Shorthand for a ResourceCost that by default has no per-level amount and no alternate item.
    /// </summary>
    private static ResourceCost Resource(
        string itemName,
        int amount,
        int amountPerLevel = 0,
        string altItemName = "",
        int altAmount = 0,
        int altAmountPerLevel = 0)
    {
        return new ResourceCost(
            itemName,
            amount,
            amountPerLevel,
            altItemName,
            altAmount,
            altAmountPerLevel);
    }

    /// <summary>
    /// Replaces the array with an empty one instead of null, so AddResources can copy it with
    /// AddRange.
    /// </summary>
    private static void ClearResources(Piece piece)
    {
        piece.m_resources = new Piece.Requirement[]
        {
        };
    }

    /// <summary>
    /// Makes a prefab act as a builder workstation. It adds BuilderWorkstation if missing, then
    /// adjusts the first CraftingStation found on the prefab or its children. Null input returns
    /// silently, and a prefab with no station only logs a warning.
    /// </summary>
    private static void ConfigureBuilderWorkstation(GameObject prefab)
    {
        if (prefab == null)
        {
            return;
        }

        var builder = prefab.GetComponent<BuilderWorkstation>();
        if (builder == null)
        {
            prefab.AddComponent<BuilderWorkstation>();
        }

        var station = prefab.GetComponent<CraftingStation>();
        if (station == null)
        {
            // The true argument includes inactive children in the search.
            station = prefab.GetComponentInChildren<CraftingStation>(true);
        }

        if (station != null)
        {
            // Crafting at this station no longer needs a fire, and its build range becomes 40.
            station.m_craftRequireFire = false;
            station.m_rangeBuild = 40f;
        }
        else
        {
            Debug.LogWarning($"[BCS] ConfigureBuilderWorkstation: CraftingStation missing on {prefab.name}");
        }
    }


    /// <summary>
    /// Points a piece's Fireplace at a fuel item found by name and can change its fuel numbers; -1
    /// for any number keeps the current value. Pieces without a Fireplace are left unchanged.
    /// Example: startFuel 5 with maxFuel -1 sets m_startFuel to 5 and keeps m_maxFuel.
    /// </summary>
    private void setFireplaceFuelItem(Piece piece, string name, int startFuel = -1, int maxFuel = -1,
        float secPerFuel = -1)
    {
        var fireplace = piece.GetComponent<Fireplace>();
        if (fireplace == null)
        {
            return;
        }

        // FindItem falls back to Wood when the name is absent, so the fuel becomes Wood in that
        // case.
        fireplace.m_fuelItem = FindItem(list, name).GetComponent<ItemDrop>();
        fireplace.m_startFuel = startFuel != -1 ? startFuel : fireplace.m_startFuel;
        fireplace.m_maxFuel = maxFuel != -1 ? maxFuel : fireplace.m_maxFuel;
        fireplace.m_secPerFuel = secPerFuel != -1 ? secPerFuel : fireplace.m_secPerFuel;
    }

    private void SetStation(Piece piece, CraftingStation station)
    {
        piece.m_craftingStation = station;
    }

    /// <summary>
    /// With remove set, drops every requirement whose item GameObject name equals itemName.
    /// Otherwise it sets the amount on every matching requirement, so duplicates all change. A name
    /// with no match leaves the array as it was.
    /// </summary>
    private void EditResource(Piece piece, string itemName, int amount, bool remove = false)
    {
        if (remove)
        {
            var reslist = new List<Piece.Requirement>();
            foreach (var resource in piece.m_resources)
            {
                if (resource.m_resItem.gameObject.name != itemName)
                {
                    reslist.Add(resource);
                }
            }

            piece.m_resources = reslist.ToArray();
        }
        else
        {
            foreach (var resource in piece.m_resources)
            {
                if (resource.m_resItem.gameObject.name == itemName)
                {
                    resource.m_amount = amount;
                }
            }
        }
    }

    /// <summary>
    /// Appends one requirement by copying the current array into a list, adding to it and writing a
    /// new array back. The current array must be non-null.
    /// </summary>
    private void AddResources(Piece piece, string itemName, int amount, int amountPerLevel = 0, string altItem = "",
        int altAmount = 0, int altAmountPerLevel = 0)
    {
        var reslist = new List<Piece.Requirement>();
        reslist.AddRange(piece.m_resources);

        var reqItem = CreateRequirement(itemName, amount, amountPerLevel, altItem, altAmount, altAmountPerLevel);
        // A requirement that CreateRequirement could not build is skipped instead of being added
        // as a null entry.
        if (reqItem is not null)
        {
            reslist.Add(reqItem);
        }

        piece.m_resources = reslist.ToArray();
    }

    /// <summary>
    /// Builds a recoverable requirement from the primary name if that prefab is in the list.
    /// Otherwise it uses the alternate name with the alternate amounts.
    /// </summary>
    private Piece.Requirement CreateRequirement(
        string name,
        int amount,
        int amountPerLevel,
        string altItem = "",
        int altAmount = 0,
        int altAmountPerLevel = 0)
    {
        // The primary lookup searches the list directly, so a missing primary item is not swapped
        // for Wood at this step.
        var reqitem = list.Find(x => x.name == name);
        if (reqitem != null)
        {
            return new Piece.Requirement
            {
                m_recover = true,
                m_amount = amount,
                m_amountPerLevel = amountPerLevel,
                m_resItem = reqitem.GetComponent<ItemDrop>()
            };
        }

        // FindItem replaces a missing alternate with Wood, so null is returned only when Wood is
        // missing as well. In that path the requirement carries the alternate amounts, not the
        // primary ones.
        reqitem = FindItem(list, altItem);
        if (reqitem == null)
        {
            return null;
        }

        return new Piece.Requirement
        {
            m_recover = true,
            m_amount = altAmount,
            m_amountPerLevel = altAmountPerLevel,
            m_resItem = reqitem.GetComponent<ItemDrop>()
        };
    }

    /// <summary>
    /// Returns the first prefab with an exact name match. For stations a miss returns null without
    /// logging. For items a miss is logged with Launch.projectName and the Wood prefab is returned,
    /// which is null when Wood is not in the list.
    /// </summary>
    private GameObject FindItem(List<GameObject> list, string name, bool isStation = false)
    {
        var item = list.Find(x => x.name == name);
        if (item != null)
        {
            return item;
        }

        if (isStation)
        {
            return null;
        }

        Debug.LogWarning($"{Launch.projectName}: Item Not Found - {name}, Replaced With Wood");
        return list.Find(x => x.name == WoodFallbackItemName);
    }

    /// <summary>
    /// Looks up a station prefab without the Wood fallback and returns its CraftingStation, or null
    /// when either the prefab or the component is missing.
    /// </summary>
    private CraftingStation FindStation(List<GameObject> list, string name)
    {
        var prefab = FindItem(list, name, true);
        return prefab != null ? prefab.GetComponent<CraftingStation>() : null;
    }

    /// <summary>
    /// Fills the station fields. Five stations are looked up as required and are only warned about
    /// if absent. The rest fall back to an already resolved station when absent, so they must be
    /// assigned after workbench, forge and cauldron. Example: with no piece_grill prefab, grill
    /// becomes the cauldron station, which may itself be null.
    /// </summary>
    private void SetupTables(List<GameObject> list)
    {
        workbench = FindRequiredStation(list, "piece_workbench", "piece_workbench");
        artisan = FindRequiredStation(list, "piece_artisanstation", "piece_workbench");
        blackforge = FindRequiredStation(list, "blackforge", "blackforge");
        forge = FindRequiredStation(list, "forge", "forge");
        cauldron = FindRequiredStation(list, "piece_cauldron", "piece_cauldron");

        tannery = FindOptionalStation(list, "piece_tannery", workbench);
        runeForge = FindOptionalStation(list, "piece_runeforge", forge);
        alchemyLab = FindOptionalStation(list, "piece_alchemylab", cauldron);
        grill = FindOptionalStation(list, "piece_grill", cauldron);
        fletcher = FindOptionalStation(list, "piece_fletcher", workbench);
        stonecutter = FindOptionalStation(list, "piece_stonecutter", workbench, true);
    }

    /// <summary>
    /// Returns the station or null, logging a warning that names warningName when it is missing.
    /// </summary>
    private CraftingStation FindRequiredStation(
        List<GameObject> list,
        string stationName,
        string warningName)
    {
        var station = FindStation(list, stationName);
        if (station == null)
        {
            Debug.LogWarning("Did not found" + warningName);
        }

        return station;
    }

    /// <summary>
    /// Returns the found station or else the fallback. A miss is logged only when logMissing is
    /// true, which only the stonecutter lookup sets.
    /// </summary>
    private CraftingStation FindOptionalStation(
        List<GameObject> list,
        string stationName,
        CraftingStation fallback,
        bool logMissing = false)
    {
        var station = FindStation(list, stationName);
        if (station == null)
        {
            if (logMissing)
            {
                Debug.LogWarning("Did not found" + stationName);
            }

            return fallback;
        }

        return station;
    }
}
