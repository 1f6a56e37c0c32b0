/*
 * Loads the mod's prefabs from an asset bundle embedded in the assembly and registers them with
 * the game's prefab registry and tool piece tables. loadAssets must run first. It opens the bundle
 * and fills the per-category lists, and it passes each accepted prefab to ShaderReplacment so its
 * materials can be fixed later. AddPrefabsToZnetScene then registers vegetation, item, build and
 * effect prefabs by unique name, and hands the named rail, cart and signal prefabs to
 * BCSPrefabConfigurator. It also adds plants to the Cultivator and makes the hammer variants share
 * one piece table that holds the build prefabs. setupBuildPiecesListDB repeats the build-list step
 * against ObjectDB.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace DalmeRia;

/// <summary>
/// Holds every prefab loaded from the bundle, grouped by category. The same instance is meant to be
/// used for loading and later for registration, because the lists filled by loadAssets are what
/// AddPrefabsToZnetScene reads.
/// </summary>
public class ModResourceLoader
{
    /// <summary>
    /// Filled by loadPieces. It is the source for the rail, cart and signal lookups and for the
    /// hammer build list.
    /// </summary>
    public List<GameObject> buildPrefabs = new();
    public List<GameObject> plantPrefabs = new();
    /// <summary>
    /// Filled by loadItems. Only prefabs that carry a ZNetView end up here.
    /// </summary>
    public List<GameObject> itemPrefabs = new();
    public List<GameObject> monsterPrefabs = new();
    public List<GameObject> vegetationPrefabs = new();
    public List<GameObject> clutterPrefabs = new();
    public List<GameObject> locationPrefabs = new();
    public List<GameObject> roomPrefabs = new();
    /// <summary>
    /// Filled by loadOther. Despite the name, it also receives the sound prefab and the piece-table
    /// prefab from the Other folder, and all of them get registered with ZNetScene.
    /// </summary>
    public List<GameObject> vfxPrefabs = new();
    public List<Texture2D> texturePrefabs = new();
    public List<Recipe> recipes = new();
    public List<StatusEffect> statusEffects = new();

    public StatusEffect newBarleyStatus = null;
    public AssetBundle assetBundle;
    public ShaderReplacment shaderReplacment = new();

    public Sprite newLogo = null;
    /// <summary>
    /// Set by loadPieces when the prefab named "RailTableWagon_bal" loads. It stays null if that
    /// asset is missing.
    /// </summary>
    public GameObject railwaytable = null;
    /// <summary>
    /// Set by addNewPrefabToCollection when "UncharedThunderstone_bal" loads. This happens before
    /// the ZNetView check, so it is set even if the prefab is then rejected from itemPrefabs.
    /// </summary>
    public GameObject unchargedStone = null;



    /// <summary>
    /// Entry point for loading. On failure it logs and returns with every list still empty, so the
    /// later registration steps find nothing to add.
    /// </summary>
    public void loadAssets()
    {
        // The name is matched as a case-insensitive suffix of an embedded resource name (see
        // GetAssetBundleFromResources).
        assetBundle = GetAssetBundleFromResources("brivovelcargosystem");
        if (assetBundle == null)
        {
            Debug.LogError("[BCS] Embedded AssetBundle 'brivovelcargosystem' could not be loaded.");
            return;

        }
        // Root folder inside the bundle. Each loader appends a subfolder and ".prefab", e.g.
        // "Assets/Custom/DalmeRia/Items/RailwayHammer_bal.prefab".
        string mainPath = "Assets/Custom/DalmeRia/";
        loadPieces(mainPath);
        loadItems(mainPath);
        loadOther(mainPath);
    }

    /// <summary>
    /// Lazily yields the non-null prefabs of the nine GameObject lists in a fixed order: build,
    /// plant, item, monster, vegetation, clutter, location, room, vfx. Textures, recipes and status
    /// effects are not included. A prefab present in two lists is yielded twice.
    /// </summary>
    public IEnumerable<GameObject> EnumerateAudioPrefabs() {
        foreach (GameObject prefab in EnumeratePrefabList(buildPrefabs)) yield return prefab;
        foreach (GameObject prefab in EnumeratePrefabList(plantPrefabs)) yield return prefab;
        foreach (GameObject prefab in EnumeratePrefabList(itemPrefabs)) yield return prefab;
        foreach (GameObject prefab in EnumeratePrefabList(monsterPrefabs)) yield return prefab;
        foreach (GameObject prefab in EnumeratePrefabList(vegetationPrefabs)) yield return prefab;
        foreach (GameObject prefab in EnumeratePrefabList(clutterPrefabs)) yield return prefab;
        foreach (GameObject prefab in EnumeratePrefabList(locationPrefabs)) yield return prefab;
        foreach (GameObject prefab in EnumeratePrefabList(roomPrefabs)) yield return prefab;
        foreach (GameObject prefab in EnumeratePrefabList(vfxPrefabs)) yield return prefab;
    }

    /// <summary>
    /// A null list yields nothing, and null entries inside a list are skipped rather than ending
    /// the sequence.
    /// </summary>
    private static IEnumerable<GameObject> EnumeratePrefabList(List<GameObject> prefabs) {
        if (prefabs == null) yield break;
        for (int i = 0; i < prefabs.Count; i++) {
            GameObject prefab = prefabs[i];
            if (prefab != null) yield return prefab;
        }
    }

    /// <summary>
    /// Expects loadAssets to have run and ZNetScene to have its prefab list. Items, build pieces
    /// and effects are added only when no registered prefab already has the same name; a name clash
    /// is logged and the mod's prefab is dropped, so the existing one wins.
    /// </summary>
    public void AddPrefabsToZnetScene(ZNetScene zNetScene) {
        // Vegetation goes through the null-tolerant helper, which adds silently without any
        // duplicate warning.
        AddUniquePrefabs(zNetScene.m_prefabs, vegetationPrefabs);
        foreach (GameObject gm in itemPrefabs)
        {
            GameObject ifExist = zNetScene.m_prefabs.Find(x => x.name == gm.name);
            if (ifExist == null)
            {
                zNetScene.m_prefabs.Add(gm);
            }
            else
            {
                Debug.LogWarning("Object exists: " + gm.name);
            }
        }

        foreach (GameObject gm in buildPrefabs)
        {
            GameObject ifExist = zNetScene.m_prefabs.Find(x => x.name == gm.name);
            if (ifExist == null)
            {
                zNetScene.m_prefabs.Add(gm);
            }
            else
            {
                Debug.LogWarning("Object exists: " + gm.name);
            }
        }

        foreach (GameObject gm in vfxPrefabs)
        {
            GameObject ifExist = zNetScene.m_prefabs.Find(x => x.name == gm.name);
            if (ifExist == null)
            {
                zNetScene.m_prefabs.Add(gm);
            }
            else
            {
                Debug.LogWarning("Object exists: " + gm.name);
            }
        }

        // Runs after all additions, so the piece-table steps below work on a list without null
        // entries.
        zNetScene.m_prefabs.RemoveAll(x => x == null);

            // These three steps only configure the mod's own build prefabs, found by name. They do
            // not depend on the registration above having succeeded.
            setupRails(zNetScene);
            setupTraincarts(zNetScene);
            setupSignalPieces(zNetScene);
            
        // Runs before the hammer step, but the two touch different piece tables, so either order
        // gives the same result.
        addPlantstoCultivator(zNetScene);
        setupBuildPiecesList(zNetScene);
    }

    /// <summary>
    /// Appends each non-null source prefab whose name is not yet present in target. Because target
    /// grows during the loop, two source prefabs with the same name add only the first one. A null
    /// list on either side makes this a no-op.
    /// </summary>
    private static void AddUniquePrefabs(List<GameObject> target, List<GameObject> source)
    {
        if (target == null || source == null)
            return;

        for (int i = 0; i < source.Count; i++)
        {
            GameObject prefab = source[i];
            if (prefab == null)
                continue;

            GameObject existing = target.Find(x => x != null && x.name == prefab.name);
            if (existing == null)
            {
                target.Add(prefab);
            }
        }
    }

    /// <summary>
    /// Looks up each fixed cart name among buildPrefabs by exact name. A name that was not loaded
    /// is logged and skipped, so the remaining carts are still configured.
    /// </summary>
    private void setupTraincarts(ZNetScene zNetScene)
    {
        string[] cartNames = ["RailCargoWagon_bal", "RailPowerWagon_bal", "RailTableWagon_bal", "RailPersonelWagon_bal"];
        foreach (string name in cartNames)
        {
            GameObject gameObject = buildPrefabs.Find(x => x != null && x.name == name);
            if (gameObject == null)
            {
                Debug.LogWarning("[BCS] setupTraincarts: prefab not found: " + name);
                continue;
            }
            setupTraincart(zNetScene, gameObject);
        }
    }
    private void setupTraincart(ZNetScene zNetScene, GameObject gameObject)
    {
        BCSPrefabConfigurator.ConfigureTrainCart(gameObject);
    }


    /// <summary>
    /// Same lookup-and-configure pattern as setupTraincarts, applied to the six signal emitter,
    /// receiver, door and gate prefabs.
    /// </summary>
    private void setupSignalPieces(ZNetScene zNetScene)
    {
        string[] signalNames = ["daycycleSignalEmitter_bal", "pressenceSignalEmitter_bal", "railtrackSignalEmitter_bal", "railtrackLampReciver_bal", "railSignalDoor_bal", "railSignalLiftGate_bal"];
        foreach (string name in signalNames)
        {
            GameObject gameObject = buildPrefabs.Find(x => x != null && x.name == name);
            if (gameObject == null)
            {
                Debug.LogWarning("[BCS] setupSignalPieces: prefab not found: " + name);
                continue;
            }
            setupSignalPiece(zNetScene, gameObject);
        }
    }

    private void setupSignalPiece(ZNetScene zNetScene, GameObject gameObject)
    {
        BCSPrefabConfigurator.ConfigureSignalPiece(gameObject);
    }

    /// <summary>
    /// Same pattern for the rail pieces: straight and fixed-length tracks, ramps, turns, switches,
    /// jumps, drops, drawbridge and the special control/container/unload/speed/stop tracks. Each
    /// one found is passed to BCSPrefabConfigurator.ConfigureRail.
    /// </summary>
    private void setupRails(ZNetScene zNetScene)
    {
        string[] railNames = ["railtrackControl_bal", "railtrackSignalStopReceiver_bal", "railtrackContainer_bal", "railtrackUnload_bal", "railtrackSpeed_bal", "railtrack_bal", "railtrack1m_bal", "railtrack4m_bal", "railtrack8m_bal", "railtrackRamp_bal", "railtrackRamp26short_bal", "railtrackRamp45_bal", "railtrackRamp45short_bal", "railtrackRamp64_bal", "railtrackCross_bal", "railtrackSwitchLeft_bal", "railtrackSwitchMid_bal", "railtrackSwitchRight_bal", "railtrackTurnRight15_bal", "railtrackTurnRight30_bal", "railtrackTurnRight45_bal", "railtrackTurnLeft15_bal", "railtrackTurnLeft30_bal", "railtrackTurnLeft45_bal", "railtrackJump4m_bal", "railtrackJump6m_bal", "railtrackJump8m_bal", "railtrackDrop8m_bal", "railtrackDrawbridge10m_bal"];
        foreach (string name in railNames)
        {
            GameObject gameObject = buildPrefabs.Find(x => x != null && x.name == name);
            if (gameObject == null)
            {
                Debug.LogWarning("[BCS] setupRails: prefab not found: " + name);
                continue;
            }
            setupRail(zNetScene, gameObject);
        }
    }
    private void setupRail(ZNetScene zNetScene, GameObject gameObject)
    {
        BCSPrefabConfigurator.ConfigureRail(gameObject);
    }

    /// <summary>
    /// Takes the piece table of the base "Hammer" and assigns that same object to each listed
    /// hammer variant, "Hammer" itself included. Every build prefab appended afterward therefore
    /// shows up in all four tools. If the base hammer or its table is missing, nothing is changed.
    /// </summary>
    private void setupBuildPiecesList(ZNetScene zNetScene)
    {
        string[] hammerList = ["Hammer", "HammerIron", "HammerDverger", "HammerBlackmetal"];
        if (zNetScene == null || zNetScene.m_prefabs == null)
            return;

        GameObject hammerPrefab = zNetScene.m_prefabs.Find(x => x != null && x.name == "Hammer");
        ItemDrop hammerItemDrop = hammerPrefab ? hammerPrefab.GetComponent<ItemDrop>() : null;
        PieceTable hammerPieceTable = hammerItemDrop ? hammerItemDrop.m_itemData.m_shared.m_buildPieces : null;
        if (hammerPieceTable == null)
        {
            Debug.LogWarning("[BCS] setupBuildPiecesList: Hammer/PieceTable not available.");
            return;
        }

        // Share the same piece table across all hammer variants
        foreach (string item in hammerList)
        {
            // A variant that is not registered or has no ItemDrop is skipped silently by the
            // helper.
            addBuildpiecesToOtherHammer(item, hammerPieceTable, zNetScene);
        }

        List<GameObject> buildPieces = hammerPieceTable.m_pieces;

        // Add all BCS pieces
        foreach (GameObject gameObject in buildPrefabs)
        {
            // The raven guide is wired up before the piece joins the list, and it is done for
            // every build prefab, also for ones already in the table.
            setupRavenGuide(gameObject, zNetScene.m_prefabs);
            AddToBuildList(gameObject, buildPieces);
        }
    }

    /// <summary>
    /// Overwrites the variant's own piece table reference rather than merging, so pieces that only
    /// that variant had before are no longer reachable through it.
    /// </summary>
    private void addBuildpiecesToOtherHammer(string name, PieceTable pieceTable, ZNetScene zNetScene)
    {
        GameObject hammerPrefab = zNetScene.m_prefabs.Find(x => x.name == name);
        if (hammerPrefab == null)
        {
            return;
        }
        ItemDrop itemDrop = hammerPrefab.GetComponent<ItemDrop>();
        if (itemDrop == null)
        {
            return;
        }
        itemDrop.m_itemData.m_shared.m_buildPieces = pieceTable;
    }

    /// <summary>
    /// Copies the raven prefab from the game's "piece_workbench" GuidePoint child to the piece's
    /// own "GuidePoint" child. Pieces without that child return before any lookup. A missing
    /// workbench or workbench guide logs "Ravens not found" and leaves the piece unchanged.
    /// </summary>
    public void setupRavenGuide(GameObject gameObject, List<GameObject> gameObjects)
    {

        GameObject defaultRavenPrefab = null;
        Transform guidePointTransform = gameObject.transform.Find("GuidePoint");
        if (guidePointTransform == null)
        {
            return;
        }
        GameObject workbenchprefab = gameObjects?.Find(x => x != null && x.name == "piece_workbench");
        if (workbenchprefab != null )
        {
            Transform workbenchGuidePointTransform = workbenchprefab.transform.Find("GuidePoint");
            if (workbenchGuidePointTransform != null)
            {
                GuidePoint guidePoint = workbenchGuidePointTransform.GetComponent<GuidePoint>();
                if (guidePoint != null)
                {
                    defaultRavenPrefab = guidePoint.m_ravenPrefab;
                }
            }
        }

        if (defaultRavenPrefab == null)
        {
            Debug.LogWarning("Ravens not found");
            return;
        }
        // The child transform may exist without a GuidePoint component; in that case the found
        // raven prefab is simply not assigned.
        GuidePoint pieceGuidePoint = guidePointTransform.GetComponent<GuidePoint>();
        if (pieceGuidePoint != null)
        {
            pieceGuidePoint.m_ravenPrefab = defaultRavenPrefab;
        }
    }

    /// <summary>
    /// Variant of the build-list step that reads the Hammer from ObjectDB instead of ZNetScene. It
    /// returns quietly when ObjectDB, the Hammer or its piece table is not available. It neither
    /// re-links hammer variants nor sets up raven guides.
    /// </summary>
    public void setupBuildPiecesListDB()
    {
        if (ObjectDB.instance == null || ObjectDB.instance.m_items == null)
            return;

        GameObject hammerPrefab = ObjectDB.instance.m_items.Find(x => x != null && x.name == "Hammer");
        ItemDrop hammerItemDrop = hammerPrefab ? hammerPrefab.GetComponent<ItemDrop>() : null;
        PieceTable pieceTable = hammerItemDrop ? hammerItemDrop.m_itemData.m_shared.m_buildPieces : null;
        if (pieceTable == null || pieceTable.m_pieces == null)
            return;

        List<GameObject> buildPieces = pieceTable.m_pieces;
        foreach (GameObject gameObject in buildPrefabs)
        {
            AddToBuildList(gameObject, buildPieces);
        }
    }

    /// <summary>
    /// Adds prefab only if no entry with the same name exists. Calling it again after a list was
    /// already populated is therefore harmless, and an existing same-named piece is kept in place
    /// of the mod's.
    /// </summary>
    private void AddToBuildList(GameObject prefab, List<GameObject> buildPieces)
    {
        if (prefab == null || buildPieces == null)
            return;

        GameObject ifExist = buildPieces.Find(x => x != null && x.name == prefab.name);
        if (ifExist == null)
        {
            buildPieces.Add(prefab);
        }
    }

    /// <summary>
    /// Appends plant prefabs to the Cultivator's piece table with the same name-based duplicate
    /// check. When plantPrefabs is empty it returns before looking up the Cultivator, so no warning
    /// is logged.
    /// </summary>
    private void addPlantstoCultivator(ZNetScene zNetScene)
    {
        if (plantPrefabs == null || plantPrefabs.Count == 0 || zNetScene == null || zNetScene.m_prefabs == null)
            return;

        GameObject cultivatorPrefab = zNetScene.m_prefabs.Find(x => x != null && x.name == "Cultivator");
        ItemDrop cultivatorItemDrop = cultivatorPrefab ? cultivatorPrefab.GetComponent<ItemDrop>() : null;
        PieceTable pieceTable = cultivatorItemDrop ? cultivatorItemDrop.m_itemData.m_shared.m_buildPieces : null;
        if (pieceTable == null || pieceTable.m_pieces == null)
        {
            Debug.LogWarning("[BCS] addPlantstoCultivator: Cultivator/PieceTable not available.");
            return;
        }
        List<GameObject> buildPieces = pieceTable.m_pieces;
        foreach (GameObject gameObject in plantPrefabs)
        {
            AddToBuildList(gameObject, buildPieces);
        }
    }

    /// <summary>
    /// Loads the fixed set of item prefabs from the Items folder through the shared collection
    /// helper under the "item" label.
    /// </summary>
    private void loadItems(string basePath)
    {
        string path = basePath + "Items/";
        string[] itemList = [
            "WagonBundlePower_bal",
            "WagonBundleCargo_bal",
            "WagonBundleTable_bal",
            "WagonBundlePersonel_bal",
            "WagonPartsBundle_bal",
            "RailPartsBundle_bal",
            "RailwayHammer_bal",
            "BuilderWorkstationBundle_bal",
            "UncharedThunderstone_bal",
        ];
        addNewPrefabToCollection(itemList, path, itemPrefabs, "item");
    }

    /// <summary>
    /// For each name, loads "&lt;mainPath&gt;&lt;name&gt;.prefab" and logs a warning if it is
    /// absent. A prefab is accepted only if it has a ZNetView, unless typeName is "clutter".
    /// Accepted prefabs are queued for shader fixing and appended to prefabList; rejected ones are
    /// logged and not added.
    /// </summary>
    private void addNewPrefabToCollection(string[] nameList, string mainPath, List<GameObject> prefabList, string typeName)
    {
        foreach (string bundleName in nameList)
        {
            GameObject gameObject = assetBundle.LoadAsset<GameObject>(mainPath + bundleName + ".prefab");
            if (gameObject == null)
            {
                Debug.LogWarning("Could not find " + typeName + " with name: " + bundleName);
            }
            else
            {
                if (gameObject.name == "UncharedThunderstone_bal")
                {
                    unchargedStone = gameObject;
                }
                if (gameObject.GetComponent<ZNetView>() || typeName == "clutter")
                {
                    ShaderReplacment.Replace(gameObject);
                    prefabList.Add(gameObject);
                }
                else
                {
                    Debug.LogWarning("Prefab with name has no ZNetView could not been removed: " + bundleName);
                }
            }
        }
    }

    /// <summary>
    /// Picks the first manifest resource whose name ends with filename, ignoring case, so a prefix
    /// added to the resource name still matches. Both a missing resource and a stream that cannot
    /// be opened log an error and return null.
    /// </summary>
    private AssetBundle GetAssetBundleFromResources(string filename)
    {
        var execAssembly = System.Reflection.Assembly.GetExecutingAssembly();
        var resourceName = System.Linq.Enumerable.FirstOrDefault(execAssembly.GetManifestResourceNames(), str => str.EndsWith(filename, StringComparison.OrdinalIgnoreCase));

        if (string.IsNullOrEmpty(resourceName))
        {
            Debug.LogError("[BCS] Embedded resource not found: " + filename);
            return null;
        }

        var stream = execAssembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            Debug.LogError("[BCS] Embedded resource stream could not be opened: " + resourceName);
            return null;
        }

        // The stream is left open: the bundle reads its assets from it for as long as it is
        // loaded.
        return AssetBundle.LoadFromStream(stream);
    }

    /// <summary>
    /// Loads each listed name from the Plants folder into plantPrefabs and queues it for shader
    /// fixing. No ZNetView check is applied here.
    /// </summary>
    private void loadPlants(string basePath)
    {
        string path = basePath + "Plants/";
        string[] itemList = [];
        foreach (string bundleName in itemList)
        {
            GameObject gameObject = assetBundle.LoadAsset<GameObject>(path + bundleName + ".prefab");
            if (gameObject == null)
            {
                Debug.LogWarning("Could not find plant with name: " + bundleName);
            }
            else
            {
                ShaderReplacment.Replace(gameObject);
                plantPrefabs.Add(gameObject);
            }
        }
    }

    /// <summary>
    /// Piece names come from BuildPieceList.buildPieces. Unlike items, pieces are accepted without
    /// a ZNetView check, and missing names are logged and skipped.
    /// </summary>
    private void loadPieces(string basePath)
    {
        string path = basePath + "Pieces/";
        string[] itemList = BuildPieceList.buildPieces;
        foreach (string bundleName in itemList)
        {
            GameObject gameObject = assetBundle.LoadAsset<GameObject>(path + bundleName + ".prefab");
            if (gameObject == null)
            {
                Debug.LogWarning("Could not find piece with name: " + bundleName);
            }
            else
            {
                ShaderReplacment.Replace(gameObject);
                // Keeps a direct reference to the table wagon while it is still being added to
                // buildPrefabs.
                if (gameObject.name == "RailTableWagon_bal")
                {
                    railwaytable = gameObject;
                }
                buildPrefabs.Add(gameObject);
            }
        }
    }

    /// <summary>
    /// Same loading pattern as loadPlants, using the Vegetation folder and vegetationPrefabs.
    /// </summary>
    private void loadVegetation(string basePath)
    {
        string path = basePath + "Vegetation/";
        string[] itemList = [];
        foreach (string bundleName in itemList)
        {
            GameObject gameObject = assetBundle.LoadAsset<GameObject>(path + bundleName + ".prefab");
            if (gameObject == null)
            {
                Debug.LogWarning("Could not find vegegation with name: " + bundleName);
            }
            else
            {
                ShaderReplacment.Replace(gameObject);
                vegetationPrefabs.Add(gameObject);
            }
        }
    }

    /// <summary>
    /// Loads the listed prefabs from the Other folder into vfxPrefabs, queuing each for shader
    /// fixing. Missing names are logged and skipped.
    /// </summary>
    private void loadOther(string basePath)
    {
        string mainPath = basePath + "Other/";
        string[] itemList = [
            "sfx_stop_cart_bal",
            "vfx_cartconnector_bal",
            "_railhammerPieceTable_bal"
            ];
        foreach (string item in itemList)
        {
            GameObject gameObject = assetBundle.LoadAsset<GameObject>(mainPath + item + ".prefab");
            if (gameObject == null)
            {
                Debug.LogWarning("Could not find object with name: " + item);
            }
            else
            {
                ShaderReplacment.Replace(gameObject);
                vfxPrefabs.Add(gameObject);
            }
        }
    }
    /// <summary>
    /// Loads each listed name as an SE_Stats asset from "&lt;mainPath&gt;Status/&lt;name&gt;.asset"
    /// into statusEffects. Misses are logged.
    /// </summary>
    private void prepareOtherEffects(string mainPath)
    {
        string[] statusList = [];
        foreach (string item in statusList)
        {
            StatusEffect statusEffect = assetBundle.LoadAsset<SE_Stats>(mainPath + "Status/" + item + ".asset");
            if (statusEffect == null)
            {
                Debug.LogWarning("Status not found: " + item);
            }
            else
            {
                statusEffects.Add(statusEffect);
            }
        }
    }
}
