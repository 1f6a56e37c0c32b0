/*
 * Tests the steam boat's boiler and engine as driven by the local player at the helm, reading the
 * boat's ZDO keys steam_throttle (the gear) and fuel. Board places a boat or takes a given one,
 * finds its SteamBoiler child and interacts with the rudder to take the helm. Interacting with the
 * boiler loads one coal, and W, S and Space change the gear of the boat being steered. The tests
 * cover hover text, loading and burning fuel, the gear range, thrust in both directions, leaving
 * the helm, another player's boat and the debug key block.
 */
using UnityEngine;
using Xunit;

/// <summary>The steam boat from the host: placed on the water, the local player at its helm.</summary>
public class SteamBoatTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test loads its own world.
    /// </summary>
    private readonly GameHost host = World.Load();
    private GameObject boat, boiler;
    private ZDO Zdo => boat.GetComponent<ZNetView>().GetZDO();
    private int Gear => Zdo.GetInt("steam_throttle");
    private float Fuel => Zdo.GetFloat("fuel");

    /// <summary>Takes the helm of the boat (a new one at the water level when none is given).</summary>
    private void Board(GameObject placed = null)
    {
        boat = placed ?? host.Place("SteamBoat_Piece", new Vector3(0f, 30f, 0f));
        boiler = boat.transform.Find("SteamBoiler").gameObject;
        Assert.True(host.Interact(boat.transform.Find("rudder").gameObject));
        host.Step();
    }

    private void Press(KeyCode key, int times = 1) { for (int i = 0; i < times; i++) host.Press(key); }

    [Fact]
    public void BoilerHoverShowsFuelAndGear()
    {
        Board();
        host.Hovered = boiler;
        host.Step();
        Assert.Contains("Kul: <color=red>TOM!</color>", host.HoverText);
        Assert.Contains("Gear: Stop", host.HoverText);

        host.Give("Coal", 1);
        host.Interact(boiler);
        // After one coal, two W presses set gear 2 of 4.
        Press(KeyCode.W, 2);
        host.Step();
        // One coal adds 20 of the 100 fuel.
        Assert.Contains("Kul: 20/100", host.HoverText);
        Assert.Contains("Gear: Frem 2/4", host.HoverText);
    }

    [Fact]
    public void CoalOnTheBoilerAddsTwentyFuelUpToFull()
    {
        Board();
        Assert.False(host.Interact(boiler));
        Assert.Equal("Du skal have kul i dit inventar.", host.LastMessage);

        ItemDrop.ItemData coal = host.Give("Coal", 7);
        Assert.True(host.Interact(boiler));
        // Each load takes one coal from the stack and adds 20 fuel.
        Assert.Equal(6, coal.m_stack);
        Assert.Equal(20f, Fuel);
        for (int i = 0; i < 4; i++) Assert.True(host.Interact(boiler));
        Assert.Equal(100f, Fuel);
        // Five loads reach 100; a sixth is refused and takes no coal, leaving 2 of the 7.
        Assert.False(host.Interact(boiler));
        Assert.Equal("Dampbåden er allerede fuld af kul.", host.LastMessage);
        Assert.Equal(2, coal.m_stack);
    }

    [Fact]
    public void WAndSStepTheGearWithinRangeAndSpaceStops()
    {
        Board();
        // Without fuel, W leaves the gear at 0.
        Press(KeyCode.W);
        Assert.Equal(0, Gear);
        Assert.StartsWith("Dampmotoren har ikke kul", host.LastMessage);

        host.Give("Coal", 1);
        host.Interact(boiler);
        // Five W presses stop at the top gear, 4; seven S presses from there stop at −2.
        Press(KeyCode.W, 5);
        Assert.Equal(4, Gear);
        Press(KeyCode.S, 7);
        Assert.Equal(-2, Gear);
        Press(KeyCode.Space);
        Assert.Equal(0, Gear);
        Assert.Equal("Dampmotor stoppet.", host.LastMessage);
    }

    [Fact]
    public void EnginePushesForwardAndBackAtHalfForce()
    {
        // The second boat is placed first so both hulls settle during the same 5 s.
        var second = host.Place("SteamBoat_Piece", new Vector3(20f, 30f, 0f));
        Board();
        host.Give("Coal", 2);
        host.Interact(boiler);
        host.StepSeconds(5f); // both hulls settle on the water
        float start = boat.transform.position.z;
        Press(KeyCode.W, 2);
        host.StepSeconds(1f);
        float forward = boat.transform.position.z - start;

        host.Player.AttachStop();
        Board(second);
        // The second coal fuels the second boat.
        host.Interact(boiler);
        start = boat.transform.position.z;
        Press(KeyCode.S, 2);
        host.StepSeconds(1f);
        float back = boat.transform.position.z - start;

        Assert.True(forward > 0.5f, $"forward {forward}");
        // Gear −2 moves the boat back half as far as gear 2 moves it forward, within 0.01.
        Assert.Equal(-0.5f * forward, back, 0.01f);
    }

    [Fact]
    public void OwnerBurnsOneCoalPerIntervalAndStopsWhenEmpty()
    {
        Board();
        host.Give("Coal", 1);
        host.Interact(boiler);
        Press(KeyCode.W, 4);
        host.StepSeconds(2f);
        // Within 2 s at gear 4 one unit burns: 20 → 19.
        Assert.Equal(19f, Fuel);
        Assert.StartsWith("Dampmotor brugte 1 kul. Kul tilbage: 19", host.LastMessage);

        host.StepSeconds(40f);
        // Within 40 s more the rest burns, and running empty drops the gear to 0.
        Assert.Equal(0f, Fuel);
        Assert.Equal(0, Gear);
        Assert.Equal("Dampmotoren stoppede. Ikke mere kul.", host.LastMessage);
    }

    [Fact]
    public void LeavingTheHelmDropsTheGear()
    {
        Board();
        host.Give("Coal", 1);
        host.Interact(boiler);
        Press(KeyCode.W, 3);
        Assert.Equal(3, Gear);
        host.Player.AttachStop();
        host.Step();
        Assert.Equal(0, Gear);
    }

    [Fact]
    public void KeysAtAnotherHelmLeaveTheBoatSomeoneElseSteers()
    {
        Board();
        ZDO theirs = Zdo;
        host.Give("Coal", 2);
        host.Interact(boiler);
        host.Player.AttachStop();
        // A second player with ID 2 takes the first boat's helm, and the boat's ZDO is handed to
        // that ID.
        Player other = new GameObject("Other").AddComponent<Player>();
        other.SetPlayerID(2L);
        Assert.True(boat.transform.Find("rudder").GetComponent<ShipControlls>().Interact(other, false, false));
        theirs.SetOwner(2L);

        Board(host.Place("SteamBoat_Piece", new Vector3(20f, 30f, 0f)));
        host.Interact(boiler);
        // The keys change only the boat at the local helm; the other boat keeps gear 0 and its
        // owner.
        Press(KeyCode.W, 2);
        Assert.Equal(2, Gear);
        Assert.Equal(0, theirs.GetInt("steam_throttle"));
        Assert.False(theirs.IsOwner());
    }

    [Fact]
    public void CtrlShiftDShowsTheDebugBlock()
    {
        Board();
        // Ctrl+Shift+D reports gear, fuel and pilot flags.
        host.Hold(KeyCode.LeftControl);
        host.Hold(KeyCode.LeftShift);
        host.Press(KeyCode.D);
        host.Release(KeyCode.LeftShift);
        host.Release(KeyCode.LeftControl);
        Assert.StartsWith("=== DAMPMOTOR DEBUG ===\nThrottle: 0\nKul: 0/100\nHasPilot: True\nIsLocalPlayerPilot: True", host.LastMessage);
    }
}
