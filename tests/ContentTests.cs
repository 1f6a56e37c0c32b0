/*
 * Boots the game through World.Load and checks that the mod's content reaches the game's
 * registries: build pieces on the hammer table, items and recipes in ObjectDB, the incinerator
 * conversion, build stations that count as the game's stations, config defaults and clamping,
 * translations and shader replacement. Several tests load twice and assert single entries, which
 * shows that a second boot adds nothing again. Tests that change files, config bindings,
 * translations or a shared material undo the change in a finally block, so later tests start from
 * the default setup. The config class is reached through reflection, and its IsInitialized flag
 * must be cleared before each re-initialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using DalmeRia;
using UnityEngine;
using Xunit;

public class ContentTests
{
    /// <summary>
    /// The Hammer's shared PieceTable, which the first test compares by reference against the other
    /// hammers' tables.
    /// </summary>
    private static PieceTable HammerTable(GameHost host) => host.ObjectDB.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
    /// <summary>
    /// Turns a piece's costs into "item xN" strings in m_resources order, so the comparisons also
    /// check order; railtrackSpeed_bal, for example, yields "RailPartsBundle_bal x3" followed by
    /// "Thunderstone x1".
    /// </summary>
    private static string[] Costs(GameHost host, string piece)
        => host.Scene.GetPrefab(piece).GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount).ToArray();

    [Fact]
    public void BuildPiecesJoinTheSharedHammerTableWithTheirCosts()
    {
        GameHost host = World.Load();
        PieceTable table = HammerTable(host);
        // Assert.Same needs the very same table object on each of the three other hammers, so
        // pieces registered once show on all of them.
        foreach (string hammer in new[] { "HammerIron", "HammerDverger", "HammerBlackmetal" })
            Assert.Same(table, host.ObjectDB.GetItemPrefab(hammer).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);
        // The loader holds 41 build prefabs, and each must match exactly one table entry by name,
        // so a piece added twice fails Assert.Single.
        Assert.Equal(41, Launch.modResourceLoader.buildPrefabs.Count);
        foreach (GameObject prefab in Launch.modResourceLoader.buildPrefabs)
        {
            Assert.Single(table.m_pieces, p => p.name == prefab.name);
            Piece piece = prefab.GetComponent<Piece>();
            Assert.Null(piece.m_craftingStation);
            // Only piece_buildstation_bal is filed under Crafting; every other piece goes under
            // Misc.
            Assert.Equal(prefab.name == "piece_buildstation_bal" ? Piece.PieceCategory.Crafting : Piece.PieceCategory.Misc, piece.m_category);
            Assert.NotEmpty(piece.m_resources);
            // Every cost must be recoverable and at least 1.
            Assert.All(piece.m_resources, r => Assert.True(r.m_recover && r.m_amount > 0));
        }
        Assert.Equal(new[] { "RailPartsBundle_bal x3", "Thunderstone x1" }, Costs(host, "railtrackSpeed_bal"));
        Assert.Equal(new[] { "RailPartsBundle_bal x7", "Crystal x2", "RoundLog x10" }, Costs(host, "railSignalLiftGate_bal"));
        Assert.Equal(new[] { "WagonBundleTable_bal x1" }, Costs(host, "RailTableWagon_bal"));
        Assert.Equal(new[] { "BuilderWorkstationBundle_bal x1" }, Costs(host, "piece_buildstation_bal"));

        // The build station's GuidePoint must reference the same raven prefab object as the
        // workbench's GuidePoint.
        GameObject raven = host.Scene.GetPrefab("piece_workbench").transform.Find("GuidePoint").GetComponent<GuidePoint>().m_ravenPrefab;
        Assert.Same(raven, host.Scene.GetPrefab("piece_buildstation_bal").transform.Find("GuidePoint").GetComponent<GuidePoint>().m_ravenPrefab);
    }

    [Fact]
    public void ItemsAndRecipesJoinObjectDBSortedAndOnlyOnceOnTheNextBoot()
    {
        // The first load's host is discarded and the assertions run on the second boot, so each
        // Assert.Single below shows that booting again did not add items or recipes twice.
        World.Load();
        GameHost host = World.Load();
        ObjectDB db = host.ObjectDB;
        CraftingStation artisan = host.Scene.GetPrefab("piece_artisanstation").GetComponent<CraftingStation>();
        // The wagon table's CraftingStation sits on the prefab's "table" child, not on its root.
        CraftingStation wagonTable = host.Scene.GetPrefab("RailTableWagon_bal").transform.Find("table").GetComponent<CraftingStation>();

        Assert.Equal(9, Launch.modResourceLoader.itemPrefabs.Count);
        foreach (GameObject item in Launch.modResourceLoader.itemPrefabs)
        {
            Assert.Same(item, db.GetItemPrefab(item.name));
            Assert.Single(db.m_items, i => i == item);
            Recipe recipe = Assert.Single(db.m_recipes, r => r.name == "Recipe_" + item.name);
            Assert.Same(item.GetComponent<ItemDrop>(), recipe.m_item);
            Assert.Same(artisan, recipe.m_craftingStation);
            // Each of the 9 items has exactly one recipe, named "Recipe_" plus the item name, at
            // the artisan station; UncharedThunderstone_bal yields 6 per craft and all the others
            // 1.
            Assert.Equal(item.name == "UncharedThunderstone_bal" ? 6 : 1, recipe.m_amount);
        }
        // These six recipes use the wagon table instead; the names are sorted before comparing, so
        // only membership is checked.
        string[] atWagon = db.m_recipes.Where(r => r.m_craftingStation == wagonTable).Select(r => r.m_item.name).OrderBy(n => n).ToArray();
        Assert.Equal(new[] { "RailPartsBundle_bal", "RailwayHammer_bal", "WagonBundleCargo_bal", "WagonBundlePower_bal", "WagonBundleTable_bal", "WagonPartsBundle_bal" }, atWagon);
        // Costs are compared in their stored order: one WagonPartsBundle_bal, then 10 Wood.
        Assert.Equal(new[] { "WagonPartsBundle_bal x1", "Wood x10" }, db.m_recipes.Single(r => r.name == "Recipe_WagonWagonBundleCargo_bal").m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount));
        List<string> names = db.m_recipes.Select(r => r.m_item.name).ToList();
        // The whole recipe list, the game's recipes included, must already be in ordinal item-name
        // order, in which "Z" sorts before "a".
        Assert.Equal(names.OrderBy(n => n, StringComparer.Ordinal), names);
    }

    /// <summary>
    /// Builds a separate ObjectDB that holds the given items and a copy of the game's recipe list.
    /// The GameObject is deactivated before AddComponent, so Unity delays the component's Awake
    /// until activation and the lists are filled before it runs.
    /// </summary>
    private static ObjectDB GameDatabase(IEnumerable<GameObject> items)
    {
        var go = new GameObject("ObjectDB");
        go.SetActive(false);
        ObjectDB db = go.AddComponent<ObjectDB>();
        db.m_items = items.ToList();
        db.m_recipes = new List<Recipe>(GameContent.Recipes);
        return db;
    }

    [Fact]
    public void ObjectDBGetsTheContentAfterCopyOtherDBButNotWithoutAmber()
    {
        GameHost host = World.Load();
        // Copying from a database with all the game's items brings in the mod's item and its
        // recipe.
        host.ObjectDB.CopyOtherDB(GameDatabase(GameContent.Items));
        Assert.NotNull(host.ObjectDB.GetItemPrefab("RailPartsBundle_bal"));
        Assert.Contains(host.ObjectDB.m_recipes, r => r.name == "Recipe_RailPartsBundle_bal");

        // The same database without Amber becomes ObjectDB.instance once activated, yet it gains
        // no mod item, and its recipe count stays at the game's count.
        ObjectDB early = GameDatabase(GameContent.Items.Where(i => i.name != "Amber"));
        early.gameObject.SetActive(true);
        Assert.Same(early, ObjectDB.instance);
        Assert.Null(early.GetItemPrefab("RailPartsBundle_bal"));
        Assert.Equal(GameContent.Recipes.Count, early.m_recipes.Count);
    }

    [Fact]
    public void IncineratorTurnsUnchargedThunderstoneIntoThunderstoneOnce()
    {
        World.Load();
        // Booting twice and then asserting a single conversion shows that the second boot does not
        // add the conversion again; the conversion turns 1 UncharedThunderstone_bal into 1
        // Thunderstone.
        GameHost host = World.Load();
        GameObject placed = host.Place("incinerator", new Vector3(0f, 0f, 5f));
        Incinerator.IncineratorConversion conversion = Assert.Single(placed.GetComponent<Incinerator>().m_conversions);
        Incinerator.Requirement input = Assert.Single(conversion.m_requirements);
        Assert.Equal(("UncharedThunderstone_bal", 1), (input.m_resItem.name, input.m_amount));
        Assert.Equal(("Thunderstone", 1), (conversion.m_result.name, conversion.m_resultAmount));
    }

    [Fact]
    public void BuildStationAndTableWagonCountAsTheGamesStationsWithinTheirBuildRange()
    {
        GameHost host = World.Load();
        CraftingStation station = host.Place("piece_buildstation_bal", Vector3.zero).GetComponent<CraftingStation>();
        // The wagon table is placed 200 m along x, far enough from the station that each range
        // check below finds at most one of them.
        CraftingStation wagonTable = host.Place("RailTableWagon_bal", new Vector3(200f, 0f, 0f)).transform.Find("table").GetComponent<CraftingStation>();
        // One step lets both placed stations register before they are looked up.
        host.Step();
        foreach (string name in new[] { "$piece_workbench", "$piece_forge", "$piece_stonecutter", "$piece_artisanstation" })
        {
            // (39, 10, 0) is found although its straight-line distance is about 40.26 m, while
            // (40, 0, 0), exactly 40 m away, is not; so the 10 m height does not count here, and
            // the horizontal limit lies between 39 and 40 m.
            Assert.Same(station, CraftingStation.HaveBuildStationInRange(name, new Vector3(39f, 10f, 0f)));
            Assert.Null(CraftingStation.HaveBuildStationInRange(name, new Vector3(40f, 0f, 0f)));
            // 230 on x is 30 m from the wagon table, which answers for all four station names too.
            Assert.Same(wagonTable, CraftingStation.HaveBuildStationInRange(name, new Vector3(230f, 0f, 0f)));
            // With a 5 m radius, a point 4 m above is found and one exactly 5 m above is not, so
            // height does count in this search and the radius itself is excluded.
            Assert.Same(station, CraftingStation.FindClosestStationInRange(name, new Vector3(0f, 4f, 0f), 5f));
            Assert.Null(CraftingStation.FindClosestStationInRange(name, new Vector3(0f, 5f, 0f), 5f));
            var found = new List<CraftingStation>();
            CraftingStation.FindStationsInRange(name, new Vector3(0f, 0f, 4f), 5f, found);
            Assert.Equal(new[] { station }, found);
        }
        // The cauldron name matches neither placed station.
        Assert.Null(CraftingStation.HaveBuildStationInRange("$piece_cauldron", Vector3.zero));
    }

    [Fact]
    public void ConfigFileHoldsEveryEntryWithItsDefaultAndAnEditedFileIsReadBackClamped()
    {
        World.Load();
        // The Launch plugin's ConfigFile, whose file on disk was written during boot.
        ConfigFile config = GameHost.Plugins.OfType<Launch>().Single().Config;
        string text = File.ReadAllText(config.ConfigFilePath);
        var defaults = new Dictionary<string, string>();
        // Walks the cfg text line by line: group 1 catches a section header, group 2 a "# Default
        // value:" comment and group 3 a key before " = ". The scratch keys "section" and "default"
        // hold the latest of each, so "[Train]", "# Default value: 16" and then "MaximumTrainSpeed
        // = ..." store "Train/MaximumTrainSpeed" as "16". This relies on each default comment
        // coming before its key.
        foreach (Match m in Regex.Matches(text, @"^\[(.+)\]|^# Default value: (.*)$|^(\w+) = ", RegexOptions.Multiline))
        {
            if (m.Groups[1].Success) defaults["section"] = m.Groups[1].Value;
            else if (m.Groups[2].Success) defaults["default"] = m.Groups[2].Value.Trim();
            else defaults[defaults["section"] + "/" + m.Groups[3].Value] = defaults["default"];
        }
        string[] expected =
        {
            "General/LockConfiguration=True", "Train/TrainSpeedMultiplier=1", "Train/MaximumTrainSpeed=16", "Train/StraightRunAcceleration=True",
            "Train/SlopeSpeedEffects=True", "Speed Rails/SpeedRailMultiplier=1.75", "Coupling/AutoCoupling=True", "Coupling/AutoCoupleRadius=0.35",
            "Train Damage/EnableRunDamage=True", "Train Damage/RunDamageMultiplier=1", "Train Damage/RunKnockbackMultiplier=1",
            "Cargo/MinimumCargoOperationStopTime=3", "Cargo/UnloaderSpeedMultiplier=1", "Signals/SignalMaximumRange=50",
            "Signals/PresenceSignalMaximumRange=50", "Signals/DayNightSignalMaximumRange=100", "Signals/MaximumSignalDuration=120",
            "Controls/SwitchModifierKey=LeftShift", "Controls/CameraModifierKey=LeftAlt", "Debug/EnableDebugLogging=False", "Debug/EnableAudioRoutingDebugLogging=False",
        };
        // Keeping only keys with '/' drops the two scratch entries; both sides are sorted, so any
        // missing, extra or changed entry fails, whatever order the file uses.
        Assert.Equal(expected.OrderBy(e => e), defaults.Where(d => d.Key.Contains('/')).Select(d => d.Key + "=" + d.Value).OrderBy(e => e));

        // The next start reads the edited file.
        string edited = Path.Combine(World.ConfigPath, "edited.cfg");
        // Each Replace matches one exact "Key = value" line, writing values outside their range (9
        // and 0), another key code and a flipped switch.
        File.WriteAllText(edited, text.Replace("TrainSpeedMultiplier = 1", "TrainSpeedMultiplier = 9").Replace("MinimumCargoOperationStopTime = 3", "MinimumCargoOperationStopTime = 0")
            .Replace("SwitchModifierKey = LeftShift", "SwitchModifierKey = RightControl").Replace("AutoCoupling = True", "AutoCoupling = False"));
        // The config class is looked up by name in the plugin's assembly and driven through static
        // members via reflection.
        Type bcsConfig = typeof(Launch).Assembly.GetType("DalmeRia.BCSConfig");
        void Start(ConfigFile file)
        {
            // Clearing IsInitialized first lets Initialize bind again to the given file.
            bcsConfig.GetProperty("IsInitialized").SetValue(null, false);
            bcsConfig.GetMethod("Initialize").Invoke(null, new object[] { file });
        }
        object Read(string property) => bcsConfig.GetProperty(property).GetValue(null);
        try
        {
            // saveOnInit is false, so BepInEx does not rewrite the edited file before it is read.
            Start(new ConfigFile(edited, false));
            // The 9 reads back as 4 and the 0 as 1, so both are clamped into their ranges;
            // MaximumTrainSpeed was not edited and keeps its default of 16.
            Assert.Equal(4f, Read("TrainSpeedMultiplier"));
            Assert.Equal(1, Read("MinimumCargoOperationStopTime"));
            Assert.Equal(KeyCode.RightControl, Read("SwitchModifierKey"));
            // The file's AutoCoupling key is read through the AutoCouplingEnabled property.
            Assert.Equal(false, Read("AutoCouplingEnabled"));
            Assert.Equal(16f, Read("MaximumTrainSpeed"));
        }
        finally { Start(config); }
    }

    [Fact]
    public void TranslationFilesReachLocalizationInTheSelectedLanguageOrEnglish()
    {
        World.Load();
        string folder = Path.Combine(World.ConfigPath, "LorviRia-translation");
        string english = Path.Combine(folder, "English.json"), german = Path.Combine(folder, "German.json");
        // English holds both keys and German only the rail track.
        File.WriteAllText(english, "{\"piece_railtrack_bal\": \"Rail track\", \"piece_railtrackStop_bal\": \"Buffer stop\"}");
        File.WriteAllText(german, "{\"piece_railtrack_bal\": \"Schiene\"}");
        try
        {
            // loadJson reads the folder's JSON files into BrivovelTranslator.translations before
            // the boots below pick a language.
            Launch.jsonLoader.loadJson();
            World.Load("German");
            // German leaves the missing key as "$piece_railtrackStop_bal"; English is not used to
            // fill single gaps.
            Assert.Equal("Schiene / $piece_railtrackStop_bal", Localization.instance.Localize("$piece_railtrack_bal / $piece_railtrackStop_bal"));
            // French has no file, so the whole English set is used and the fallback is logged.
            World.Load("French");
            Assert.Equal("Rail track / Buffer stop", Localization.instance.Localize("$piece_railtrack_bal / $piece_railtrackStop_bal"));
            Assert.Contains("LorviRia: Did not find translation file for 'French', loading English", Debug.Lines);
        }
        finally
        {
            // The files are deleted and the static translations cleared, so other tests see
            // neither.
            File.Delete(english);
            File.Delete(german);
            BrivovelTranslator.translations.Clear();
        }
    }

    [Fact]
    public void MalformedTranslationFileIsReportedAndTheOtherFilesStillLoad()
    {
        World.Load();
        string folder = Path.Combine(World.ConfigPath, "LorviRia-translation");
        string broken = Path.Combine(folder, "Broken.json"), german = Path.Combine(folder, "German.json");
        // The JSON ends after the key, so parsing this file fails.
        File.WriteAllText(broken, "{\"piece_railtrack_bal\": ");
        File.WriteAllText(german, "{\"piece_railtrack_bal\": \"Schiene\"}");
        try
        {
            Launch.jsonLoader.loadJson();
            // The failure is logged with the file path, and loading goes on, so German still
            // applies below.
            Assert.Contains("[Error] LorviRia: Loading FAILED file: " + broken, Debug.Lines);
            World.Load("German");
            Assert.Equal("Schiene", Localization.instance.Localize("$piece_railtrack_bal"));
        }
        finally
        {
            File.Delete(broken);
            File.Delete(german);
            BrivovelTranslator.translations.Clear();
        }
    }

    [Fact]
    public void ShaderFixGivesPlaceholderMaterialsTheGamesShaderOnTheFirstSceneBootOnly()
    {
        GameHost host = World.Load();
        Material material = host.Scene.GetPrefab("railtrack4m_bal").transform.Find("model").GetComponent<MeshRenderer>().sharedMaterial;
        // The shader the material must end with: "Custom/Piece" from the mod's shader bundle.
        Shader piece = GameContent.Shaders.LoadAsset<Shader>("Custom/Piece");
        Assert.Same(piece, material.shader);
        try
        {
            // A shader named with the "Brivovel/" prefix is the kind that gets replaced on boot.
            material.shader = new Shader("Brivovel/Glow");
            // Without resetting hasSpawned, a later boot leaves the shader as it is.
            World.Load();
            Assert.Equal("Brivovel/Glow", material.shader.name);
            // Resetting hasSpawned lets replacement run again; "Custom/Glow" is not found, so a
            // warning is logged and the material keeps its placeholder shader.
            Launch.hasSpawned = false;
            World.Load();
            Assert.Equal("Brivovel/Glow", material.shader.name);
            Assert.Contains("[Warning] Shader not found Custom/Glow", Debug.Lines);
            // "Brivovel/Standard Surface" maps to "Particles/Standard Surface2", not to a
            // "Custom/" name.
            material.shader = new Shader("Brivovel/Standard Surface");
            Launch.hasSpawned = false;
            World.Load();
            Assert.Equal("Particles/Standard Surface2", material.shader.name);
        }
        finally
        {
            // The shared material gets its starting name back, and one more boot gives it
            // Custom/Piece again; the assertion after the finally block checks this.
            material.shader = new Shader("Brivovel/Piece");
            Launch.hasSpawned = false;
            World.Load();
        }
        Assert.Same(piece, material.shader);
    }
}
