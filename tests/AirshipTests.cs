/*
 * Checks the airship mod against a loaded game host. Each spawn prefab and hammer piece made from
 * Karve must be registered exactly once, and a missing Karve must register nothing. A pilot at the
 * helm must climb, sink, move forward and turn through key input, and an unpiloted ship must fall
 * passively.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

/// <summary>The airship from the host: registered through Jotunn, flown from the helm.</summary>
public class AirshipTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test calls World.Load once.
    /// </summary>
    private readonly GameHost host = World.Load();

    private PieceTable HammerTable => host.ObjectDB.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

    [Fact]
    public void KarveClonesAreRegisteredOnceAsSpawnPrefabAndHammerPiece()
    {
        GameObject spawn = host.Scene.GetPrefab("Airship");
        Assert.NotNull(spawn.GetComponent<AirshipMod.AirshipFlight>());
        Assert.Equal(0f, spawn.GetComponent<Ship>().m_sailForceFactor);
        Assert.False(spawn.activeInHierarchy);

        GameObject piecePrefab = host.Scene.GetPrefab("Airship_Piece");
        Assert.Same(piecePrefab, HammerTable.m_pieces.Single(p => p.name == "Airship_Piece"));
        Assert.NotNull(piecePrefab.GetComponent<AirshipMod.AirshipFlight>());
        Piece piece = piecePrefab.GetComponent<Piece>();
        Assert.Equal("Luftskib", piece.m_name);
        Assert.Equal(Piece.PieceCategory.Misc, piece.m_category);
        Assert.Equal(new[] { "FineWood:30:True", "BronzeNails:80:True", "DeerHide:10:True" },
            piece.m_resources.Select(r => $"{r.m_resItem.name}:{r.m_amount}:{r.m_recover}"));

        // The log position is recorded first, so that only lines written by the second scene awake
        // are checked.
        int lines = Debug.Lines.Count;
        PrefabManager.Instance.OnZNetSceneAwake(host.Scene);
        // Running the awake a second time must leave a single Airship prefab and a single hammer
        // piece, with no duplicate or error log lines.
        Assert.Single(host.Scene.m_prefabs, p => p.name == "Airship");
        Assert.Single(HammerTable.m_pieces, p => p.name == "Airship_Piece");
        Assert.DoesNotContain(Debug.Lines.Skip(lines), l => l.Contains("already added") || l.Contains("Fejl"));
    }

    [Fact]
    public void MissingKarveLogsTheErrorAndRegistersNothing()
    {
        int prefabs = host.Scene.m_prefabs.Count, pieces = HammerTable.m_pieces.Count, lines = Debug.Lines.Count;
        // Karve is removed by its stable hash, since that is the key of m_namedPrefabs. The awake
        // that follows then cannot find the source prefab.
        host.Scene.m_namedPrefabs.Remove("Karve".GetStableHashCode());
        PrefabManager.Instance.OnZNetSceneAwake(host.Scene);
        Assert.Contains(Debug.Lines.Skip(lines), l => l.Contains("[AirshipMod] Kunne ikke finde source prefab: Karve"));
        Assert.Equal(prefabs, host.Scene.m_prefabs.Count);
        Assert.Equal(pieces, HammerTable.m_pieces.Count);
    }

    [Fact]
    public void PilotFliesWithTapsHeldKeysAndTurns()
    {
        GameObject ship = host.Place("Airship", new Vector3(0f, 30f, 0f));
        Rigidbody body = ship.GetComponent<Rigidbody>();
        ZDO zdo = ship.GetComponent<ZNetView>().GetZDO();
        Assert.True(host.Interact(ship.transform.Find("rudder").gameObject));
        Assert.Equal(host.Player.GetPlayerID(), zdo.GetLong("user"));
        // Ownership is handed to another peer id here. The test then expects a key press to make
        // the local peer the owner again.
        zdo.SetOwner(2L);

        float vy = body.velocity.y;
        host.Press(KeyCode.T);
        Assert.Equal("Airship op", host.LastMessage);
        Assert.True(zdo.IsOwner());
        // A single tap of T is expected to raise the vertical speed by between 6 and 6.3.
        Assert.InRange(body.velocity.y - vy, 6f, 6.3f);
        host.Press(KeyCode.G);
        Assert.Equal("Airship ned", host.LastMessage);

        float y = ship.transform.position.y;
        host.Hold(KeyCode.T);
        host.Step(50);
        host.Release(KeyCode.T);
        Assert.True(ship.transform.position.y > y + 3f, $"rose to {ship.transform.position.y}");
        y = ship.transform.position.y;
        host.Hold(KeyCode.G);
        host.Step(50);
        host.Release(KeyCode.G);
        Assert.True(body.velocity.y < -10f, $"sinking at {body.velocity.y}");

        float z = ship.transform.position.z;
        host.Hold(KeyCode.W);
        host.Step(50);
        host.Release(KeyCode.W);
        Assert.True(ship.transform.position.z > z + 2f, $"forward to {ship.transform.position.z}");

        float yaw = ship.transform.eulerAngles.y;
        host.Hold(KeyCode.D);
        host.Step(50);
        host.Release(KeyCode.D);
        // Holding D for 50 steps should turn the ship by 55 degrees, give or take 0.5. DeltaAngle
        // keeps the result correct when the yaw wraps past 360.
        Assert.Equal(55f, Mathf.DeltaAngle(yaw, ship.transform.eulerAngles.y), 0.5f);
    }

    [Fact]
    public void WithoutPilotThePassiveFallStopsWithinHoverRangeOverTheWater()
    {
        Rigidbody high = host.Place("Airship", new Vector3(0f, 40f, 0f)).GetComponent<Rigidbody>();
        Rigidbody low = host.Place("Airship", new Vector3(20f, 31f, 0f)).GetComponent<Rigidbody>();
        host.Step(5);
        // Both fall under gravity and drag; only the high one gets the extra 0.15 m/s² for 0.1 s.
        Assert.Equal(-0.15f * 0.1f, high.velocity.y - low.velocity.y, 0.001f);
    }
}
