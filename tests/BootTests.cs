/*
 * Boots the host once and checks that both plugins came up. The airship plugin must be registered
 * and have logged its start line, and the hammer's build table must hold a LorviRia rail and the
 * airship piece. The rail parts item must exist, and a placed airship piece must carry the flight
 * component.
 */
using System.Linq;
using Xunit;

public class BootTests
{
    [Fact]
    public void BootingTheHostRegistersLorviRiaContentAndTheAirshipPiece()
    {
        GameHost host = World.Load();

        Assert.Contains(GameHost.Plugins, p => p is AirshipMod.AirshipMod);
        Assert.Contains(UnityEngine.Debug.Lines, l => l.Contains("[Info   :Airship Mod] [AirshipMod] Starter"));
        PieceTable hammer = host.ObjectDB.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        Assert.Contains(hammer.m_pieces, p => p.name == "railtrack4m_bal");
        Assert.Contains(hammer.m_pieces, p => p.name == "Airship_Piece");
        Assert.NotNull(host.ObjectDB.GetItemPrefab("RailPartsBundle_bal"));
        Assert.NotNull(host.Place("Airship_Piece", new UnityEngine.Vector3(0f, 30f, 10f)).GetComponent<AirshipMod.AirshipFlight>());
    }
}
