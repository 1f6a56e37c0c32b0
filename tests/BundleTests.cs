/*
 * Boots the host and checks the mod resource loader's prefab lists: their sizes, and that each
 * loaded prefab is the same object the scene returns by name. Every rail prefab must carry a rail
 * piece and no smelter, and every wagon must carry a cart root. The first boot must have logged no
 * warning or error that names a loaded prefab.
 */
using System.Linq;
using DalmeRia;
using UnityEngine;
using Xunit;

public class BundleTests
{
    /// <summary>
    /// Every rail prefab name expected in the bundle; each one must resolve to a prefab with a
    /// BCSRailPiece.
    /// </summary>
    private static readonly string[] Rails =
    {
        "railtrackControl_bal", "railtrackSignalStopReceiver_bal", "railtrackContainer_bal", "railtrackUnload_bal", "railtrackSpeed_bal",
        "railtrack_bal", "railtrack1m_bal", "railtrack4m_bal", "railtrack8m_bal", "railtrackRamp_bal", "railtrackRamp26short_bal",
        "railtrackRamp45_bal", "railtrackRamp45short_bal", "railtrackRamp64_bal", "railtrackCross_bal", "railtrackSwitchLeft_bal",
        "railtrackSwitchMid_bal", "railtrackSwitchRight_bal", "railtrackTurnRight15_bal", "railtrackTurnRight30_bal", "railtrackTurnRight45_bal",
        "railtrackTurnLeft15_bal", "railtrackTurnLeft30_bal", "railtrackTurnLeft45_bal", "railtrackJump4m_bal", "railtrackJump6m_bal",
        "railtrackJump8m_bal", "railtrackDrop8m_bal", "railtrackDrawbridge10m_bal",
    };
    private static readonly string[] Wagons = { "RailCargoWagon_bal", "RailPowerWagon_bal", "RailTableWagon_bal", "RailPersonelWagon_bal" };

    [Fact]
    public void BootRegistersAll53PrefabsConfiguredWithoutMissingPartWarnings()
    {
        GameHost host = World.Load();
        ModResourceLoader loaded = Launch.modResourceLoader;

        // The three lists add up to 53 (41 build, 9 item, 3 vfx), the total named in the test.
        Assert.Equal(41, loaded.buildPrefabs.Count);
        Assert.Equal(9, loaded.itemPrefabs.Count);
        Assert.Equal(3, loaded.vfxPrefabs.Count);
        var all = loaded.buildPrefabs.Concat(loaded.itemPrefabs).Concat(loaded.vfxPrefabs).ToList();
        foreach (GameObject prefab in all) Assert.Same(prefab, host.Scene.GetPrefab(prefab.name));
        foreach (string name in Rails)
        {
            Assert.NotNull(host.Scene.GetPrefab(name).GetComponent<BCSRailPiece>());
            Assert.Null(host.Scene.GetPrefab(name).GetComponent<Smelter>());
        }
        // The third argument is decimal precision, so the 4 m rail's length must equal 4 when
        // rounded to three places.
        Assert.Equal(4f, host.Scene.GetPrefab("railtrack4m_bal").GetComponent<BCSRailPiece>().GetLength(), 3);
        foreach (string name in Wagons) Assert.NotNull(host.Scene.GetPrefab(name).GetComponent<BCSCartRoot>());

        // The first boot: from the loader's start to the first world loaded.
        var firstBoot = Debug.Lines.TakeWhile(l => l != "[Host] World loaded");
        // A line counts only if it starts with a warning or error tag and contains the name of a
        // loaded prefab, so unrelated warnings during boot do not fail the test.
        var warnings = firstBoot.Where(l => (l.StartsWith("[Warning]") || l.StartsWith("[Error]")) && all.Any(p => l.Contains(p.name)));
        Assert.Empty(warnings);
    }
}
