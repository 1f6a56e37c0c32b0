/*
 * Tests for the rail system. Each test loads a fresh world through World.Load, places rail prefabs
 * with the host, and steps the host before reading any state. They then drive the rails with
 * interactions, held keys, item use and typed answers, and check the results through the host's
 * messages and hover text and through the rail components' getters. PlaceAt and PlaceAfter join
 * pieces end to end the way the tests expect a player to snap them. Id and Neighbour turn the
 * links between pieces into rail id strings so the tests can compare them.
 */
using System.Collections.Generic;
using System.Linq;
using DalmeRia;
using UnityEngine;
using Xunit;

/// <summary>Issue 9: placed rails link, switch, stop, time, spawn, align and flip carts.</summary>
public class TrackTests
{
    /// <summary>
    /// Used on both placed objects and prefabs from host.Scene, so node offsets can be read before
    /// anything is placed.
    /// </summary>
    internal static BCSRailPiece Rail(GameObject go) => go.GetComponent<BCSRailPiece>();
    internal static string Id(GameObject go) => Rail(go).GetRailId();
    /// <summary>
    /// An open end reads as an empty string, as the first piece's A side shows below.
    /// </summary>
    internal static string Neighbour(GameObject go, BCSRailNodeSide side) => Rail(go).GetNeighborRailId(side);

    /// <summary>Places a piece as a player snaps it on: its A end on the node, heading along the node's level forward.</summary>
    internal static GameObject PlaceAt(GameHost host, string name, Vector3 at, Vector3 forward)
    {
        // Dropping y means the piece is rotated about the vertical axis only: a piece placed after
        // a ramp's sloped end node still comes out level.
        forward.y = 0f;
        Quaternion rot = Quaternion.LookRotation(forward.normalized, Vector3.up);
        // The A node's offset is taken from the prefab and rotated. Subtracting it from the target
        // puts the placed piece's A node exactly on the target point. For example, with an
        // identity rotation, an A offset of (0,0,-2) and a target of (0,0,2), the piece goes to
        // (0,0,4).
        Vector3 localA = Rail(host.Scene.GetPrefab(name)).m_nodeA.localPosition;
        return host.Place(name, at - rot * localA, rot);
    }
    internal static GameObject PlaceAfter(GameHost host, string name, Transform node) => PlaceAt(host, name, node.position, node.forward);

    [Fact]
    public void RailsPlacedEndToEndLinkOnTheirSidesAndARemovedRailUnregisters()
    {
        GameHost host = World.Load();
        string[] chain =
        {
            "railtrack1m_bal", "railtrack_bal", "railtrack4m_bal", "railtrack8m_bal", "railtrackRamp_bal",
            "railtrackRamp26short_bal", "railtrackRamp45_bal", "railtrackRamp45short_bal", "railtrackRamp64_bal",
            "railtrackTurnRight15_bal", "railtrackTurnLeft15_bal", "railtrackTurnLeft30_bal", "railtrackTurnRight30_bal",
            "railtrackTurnRight45_bal", "railtrackTurnLeft45_bal", "railtrackSwitchLeft_bal", "railtrackSwitchRight_bal",
            "railtrackSwitchMid_bal", "railtrackCross_bal", "railtrackJump4m_bal", "railtrackJump6m_bal",
            "railtrackJump8m_bal", "railtrackDrop8m_bal", "railtrackControl_bal", "railtrackSpeed_bal",
            "railtrackDrawbridge10m_bal", "railtrack4m_bal",
        };
        // The first piece sits at the origin. Each later one is snapped onto the previous piece's
        // B node. The second railtrack4m_bal at the end gives the drawbridge a piece on its B
        // side.
        var pieces = new List<GameObject> { host.Place(chain[0], Vector3.zero) };
        foreach (string name in chain.Skip(1)) pieces.Add(PlaceAfter(host, name, Rail(pieces.Last()).m_nodeB));
        // IndexOf returns the first match. That is safe here only because the switch and crossing
        // names occur once in the chain.
        GameObject sw = pieces[chain.ToList().IndexOf("railtrackSwitchLeft_bal")];
        GameObject cross = pieces[chain.ToList().IndexOf("railtrackCross_bal")];
        GameObject branch = PlaceAfter(host, "railtrack4m_bal", Rail(sw).m_nodeC);
        // Placed on the C node but facing against its forward, so the new piece's A end meets the
        // crossing from outside.
        GameObject crossC = PlaceAt(host, "railtrack4m_bal", Rail(cross).m_nodeC.position, -Rail(cross).m_nodeC.forward);
        // Snapped to m_curvePoint, which the assertions below treat as the crossing's D end.
        GameObject crossD = PlaceAfter(host, "railtrack4m_bal", Rail(cross).m_curvePoint);
        host.Step(2);

        // The registry must hand back the same component instance, not just an object with a
        // matching id.
        Assert.All(pieces, p => Assert.Same(Rail(p), BCSRailRegistry.FindById(Id(p))));
        Assert.Equal(pieces.Count, pieces.Select(Id).Distinct().Count());
        // Links are checked both ways for each joint. The message names the pair so a failure
        // points at the shape that broke the chain.
        for (int i = 0; i + 1 < pieces.Count; i++)
        {
            Assert.True(Id(pieces[i + 1]) == Neighbour(pieces[i], BCSRailNodeSide.B), chain[i] + " B -> " + chain[i + 1]);
            Assert.True(Id(pieces[i]) == Neighbour(pieces[i + 1], BCSRailNodeSide.A), chain[i + 1] + " A -> " + chain[i]);
        }
        Assert.Equal("", Neighbour(pieces[0], BCSRailNodeSide.A));
        Assert.Equal(Id(branch), Neighbour(sw, BCSRailNodeSide.C));
        Assert.Equal(Id(sw), Neighbour(branch, BCSRailNodeSide.A));
        Assert.Equal(Id(crossC), Neighbour(cross, BCSRailNodeSide.C));
        Assert.Equal(Id(crossD), Neighbour(cross, BCSRailNodeSide.D));
        Assert.Equal(Id(cross), Neighbour(crossD, BCSRailNodeSide.A));

        // The id is read before Destroy, since the component is gone afterwards. Unity runs
        // Destroy at the end of the frame, so the host is stepped before the lookup.
        string removed = Id(pieces[2]);
        Object.Destroy(pieces[2]);
        host.Step();
        Assert.Null(BCSRailRegistry.FindById(removed));
    }

    [Fact]
    public void PosesFollowEachShapeAndAMoveCrossesLinkedPiecesUntilAnOpenEnd()
    {
        GameHost host = World.Load();
        GameObject straight = host.Place("railtrack4m_bal", Vector3.zero);
        GameObject turn = PlaceAfter(host, "railtrackTurnRight30_bal", Rail(straight).m_nodeB);
        GameObject jump = PlaceAfter(host, "railtrackJump4m_bal", Rail(turn).m_nodeB);
        GameObject cross = host.Place("railtrackCross_bal", new Vector3(20f, 0f, 0f));
        GameObject west = PlaceAt(host, "railtrack4m_bal", Rail(cross).m_nodeC.position, Vector3.left);
        GameObject east = PlaceAfter(host, "railtrack4m_bal", Rail(cross).m_curvePoint);
        host.Step(2);

        // On a 4 m piece at the origin, distance 1 lands at z = -1. The path therefore starts at z
        // = -2 and runs along +z at a height of 0.2.
        Assert.True(Rail(straight).GetPose(1f, out Vector3 pos, out Quaternion rot));
        Assert.Equal(new Vector3(0f, 0.2f, -1f), pos);
        Assert.Equal(Vector3.forward, rot * Vector3.forward);

        BCSRailPiece t = Rail(turn);
        Vector3 a = t.m_pointA.position, c = t.m_curvePoint.position, b = t.m_pointB.position;
        // The turn's length is the sum of its two legs A to curve point to B, matched to 3
        // decimals.
        Assert.Equal(Vector3.Distance(a, c) + Vector3.Distance(c, b), t.GetLength(), 3);
        t.GetNormalizedPose(0.5f, out pos, out _);
        // The halfway pose equals a quadratic Bezier at t = 0.5: 0.25 A + 0.5 C + 0.25 B.
        Assert.True(Vector3.Distance(0.25f * a + 0.5f * c + 0.25f * b, pos) < 0.001f);
        t.GetNormalizedPose(1f, out pos, out rot);
        Assert.True(Vector3.Distance(b, pos) < 0.001f && Vector3.Angle(t.m_pointB.forward, rot * Vector3.forward) < 0.5f);

        BCSRailPiece j = Rail(jump);
        j.GetNormalizedPose(0.5f, out pos, out _);
        // The midpoint must rise more than 0.5 above the start, while the end still lands on B.
        Assert.True(pos.y > j.m_pointA.position.y + 0.5f, "the jump arcs up: " + pos.y);
        j.GetNormalizedPose(1f, out pos, out _);
        Assert.True(Vector3.Distance(j.m_pointB.position, pos) < 0.001f);

        string railId = Id(straight);
        float distance = 3f;
        bool reversed = false;
        // Starting 3 m into the 4 m straight, 1 m finishes the straight, the full turn length is
        // used up, and 0.5 m is left on the jump.
        Assert.True(BCSRailTraversalUtility.TryMoveAlongRail(ref railId, ref distance, 1.5f + t.GetLength(), ref reversed));
        Assert.Equal(Id(jump), railId);
        Assert.Equal(0.5f, distance, 3);
        // From 0.5 m in, a full jump length runs past the jump's B end, which has no neighbour, so
        // the move fails.
        Assert.False(BCSRailTraversalUtility.TryMoveAlongRail(ref railId, ref distance, j.GetLength(), ref reversed));

        // From the west piece into the crossing through C: the crossing runs C to D and hands on to the east piece.
        railId = Id(west);
        // The west piece's A end sits on the crossing's C node. Moving reversed 2 m from distance
        // 1 uses 1 m to reach A and carries the other metre into the crossing.
        distance = 1f;
        reversed = true;
        Assert.True(BCSRailTraversalUtility.TryMoveAlongRail(ref railId, ref distance, 2f, ref reversed));
        Assert.Equal(Id(cross), railId);
        Rail(cross).GetPose(distance, out pos, out _);
        // That remaining metre places the cart at x = 19 on a crossing placed at x = 20.
        Assert.True(Vector3.Distance(new Vector3(19f, 0.2f, 0f), pos) < 0.001f, pos.ToString());
        Assert.True(BCSRailTraversalUtility.TryMoveAlongRail(ref railId, ref distance, 4f, ref reversed));
        // From distance 1 on the crossing, a 4 m move ends 1 m into east. Entering east at its A
        // end turns reversed back to false.
        Assert.Equal((Id(east), 1f, false), (railId, distance, reversed));
    }

    [Fact]
    public void ESwitchesTheSwitchAndACartComingFromABranchSetsIt()
    {
        GameHost host = World.Load();
        GameObject approach = host.Place("railtrack4m_bal", Vector3.zero);
        GameObject sw = PlaceAfter(host, "railtrackSwitchLeft_bal", Rail(approach).m_nodeB);
        GameObject straight = PlaceAfter(host, "railtrack4m_bal", Rail(sw).m_nodeB);
        GameObject branch = PlaceAfter(host, "railtrack4m_bal", Rail(sw).m_nodeC);
        host.Step(2);
        BCSRailPiece s = Rail(sw);
        // A freshly placed switch starts on Left.
        Assert.Equal(BCSRailSwitchDirection.Left, s.GetSwitchDirection());

        // E flips Left to Right, reported as the branch. Only the matching indicator object stays
        // active.
        Assert.True(host.Interact(sw));
        Assert.Equal("Default switch: Branch", host.LastMessage);
        Assert.Equal(BCSRailSwitchDirection.Right, s.GetSwitchDirection());
        Assert.True(s.m_switchRightObject.activeSelf && !s.m_switchLeftObject.activeSelf);
        // Only the active exit resolves: C gives the branch and B reads empty while set to Right.
        Assert.Equal((Id(branch), ""), (s.GetResolvedNeighborRailId(BCSRailNodeSide.C), s.GetResolvedNeighborRailId(BCSRailNodeSide.B)));
        string railId = Id(approach);
        float distance = 2f;
        // This overload takes the reversed flag by value. Going 2 m to the end of the approach,
        // across the switch, then 1 m further ends on the branch.
        Assert.True(BCSRailTraversalUtility.TryMoveAlongRail(ref railId, ref distance, 2f + s.GetLength() + 1f, false));
        Assert.Equal(Id(branch), railId);

        // A cart coming back from the straight side sets the switch to straight on its way in.
        railId = Id(straight);
        distance = 1f;
        // Entering the switch from its B side, moving backwards, flips it to Left before the cart
        // stops on it.
        Assert.True(BCSRailTraversalUtility.TryMoveAlongRail(ref railId, ref distance, 2f, true));
        Assert.Equal((Id(sw), BCSRailSwitchDirection.Left), (railId, s.GetSwitchDirection()));
        Assert.True(s.m_switchLeftObject.activeSelf && !s.m_switchRightObject.activeSelf);
        railId = Id(branch);
        distance = 1f;
        // Coming in from the branch side sets it back to Right.
        Assert.True(BCSRailTraversalUtility.TryMoveAlongRail(ref railId, ref distance, 2f, true));
        Assert.Equal(BCSRailSwitchDirection.Right, s.GetSwitchDirection());
    }

    [Fact]
    public void AltECyclesTheStopModeCtrlESetsTheTimerAndTheHoverTextShowsThem()
    {
        GameHost host = World.Load();
        GameObject control = host.Place("railtrackControl_bal", Vector3.zero);
        BCSRailPiece rail = Rail(control);
        host.Step(2);

        // With Alt held, four presses cycle None to Both to Side A to Side B and back to None.
        // Each mode shows only its own indicator, and None shows none.
        host.Hold(KeyCode.LeftAlt);
        var seen = new List<(string, BCSRailStopMode, bool, bool, bool)>();
        for (int i = 0; i < 4; i++)
        {
            host.Interact(control);
            seen.Add((host.LastMessage, rail.GetStopMode(), rail.m_stopRailObject.activeSelf, rail.m_stopSideAObject.activeSelf, rail.m_stopSideBObject.activeSelf));
        }
        host.Release(KeyCode.LeftAlt);
        Assert.Equal(new[]
        {
            ("Stop: Both", BCSRailStopMode.Both, true, false, false),
            ("Stop: Side A", BCSRailStopMode.SideA, false, true, false),
            ("Stop: Side B", BCSRailStopMode.SideB, false, false, true),
            ("Stop: None", BCSRailStopMode.None, false, false, false),
        }, seen);

        host.Hold(KeyCode.LeftControl);
        host.Interact(control);
        host.Release(KeyCode.LeftControl);
        Assert.Equal("Stop timer seconds", TextInput.instance.m_topic);
        host.AnswerText("12s");
        // A non-numeric answer such as "12s" is not parsed and leaves the timer at 0.
        Assert.Equal(0, rail.GetStopTimerSeconds());
        host.Hold(KeyCode.LeftControl);
        host.Interact(control);
        host.Release(KeyCode.LeftControl);
        host.AnswerText("12");
        Assert.Equal(12, rail.GetStopTimerSeconds());

        // One more Alt press moves None to Both. The step lets the hover text refresh before it is
        // read.
        host.Hold(KeyCode.LeftAlt);
        host.Interact(control);
        host.Release(KeyCode.LeftAlt);
        host.Step();
        Assert.Contains("Set Timer (12s)", host.HoverText);
        Assert.Contains("Stop: Both", host.HoverText);
        Assert.Contains("[<color=orange><b>1-8</b></color>] Spawn Cart", host.HoverText);
    }

    [Fact]
    public void AWagonItemOnAControlRailSpawnsItsCartAtTheMiddleOnce()
    {
        GameHost host = World.Load();
        // Each pair matches an item bundle suffix to the cart prefab name it should spawn.
        var kinds = new[] { ("Power", "RailPowerWagon_bal"), ("Cargo", "RailCargoWagon_bal"), ("Table", "RailTableWagon_bal"), ("Personel", "RailPersonelWagon_bal") };
        for (int i = 0; i < kinds.Length; i++)
        {
            GameObject control = host.Place("railtrackControl_bal", new Vector3(5f * i, 0f, 0f), Quaternion.Euler(0f, 90f, 0f));
            host.Step();
            // Two items are given: one is spent on the spawn, and the other checks that a refused
            // second use costs nothing.
            ItemDrop.ItemData item = host.Give("WagonBundle" + kinds[i].Item1 + "_bal", 2);
            Assert.True(host.UseItem(control, item));
            host.Step();

            // Single also checks that exactly one cart reports this rail as its current one.
            BCSCartRoot cart = Object.FindObjectsOfType<BCSCartRoot>().Single(c => c.GetCurrentRailId() == Id(control));
            Assert.StartsWith(kinds[i].Item2, cart.name);
            // The cart must sit at the halfway pose and face along the rail.
            Rail(control).GetNormalizedPose(0.5f, out Vector3 middle, out Quaternion along);
            Assert.True(Vector3.Distance(middle, cart.transform.position) < 0.01f, cart.transform.position.ToString());
            Assert.True(Quaternion.Angle(along, cart.transform.rotation) < 1f);
            Assert.Equal(1, item.m_stack);

            // With a cart already on the rail, the spawn is refused and the stack stays at 1.
            host.UseItem(control, item);
            Assert.Equal(("Rail occupied", 1), (host.LastMessage, item.m_stack));
        }
        GameObject empty = host.Place("railtrackControl_bal", new Vector3(0f, 0f, 10f));
        host.Step();
        // Items that are not wagon bundles are rejected with the generic message.
        host.UseItem(empty, host.Give("Wood", 1));
        Assert.Equal("You can't use that item on Rail", host.LastMessage);
    }

    [Fact]
    public void EAlignsTheOneCartOnAControlRailAndShiftEFlipsIt()
    {
        GameHost host = World.Load();
        GameObject control = host.Place("railtrackControl_bal", Vector3.zero);
        host.Step();
        host.Interact(control);
        Assert.Equal("No cart on this rail", host.LastMessage);

        host.UseItem(control, host.Give("WagonBundleCargo_bal"));
        host.Step();
        BCSCartRoot cart = Object.FindObjectOfType<BCSCartRoot>();
        Rail(control).GetNormalizedPose(0.5f, out Vector3 middle, out Quaternion along);
        // The cart is knocked off its pose by about half a metre and turned 40 degrees. E then
        // snaps it back to the middle pose.
        cart.transform.SetPositionAndRotation(middle + new Vector3(0.3f, 0.2f, 0.4f), Quaternion.Euler(0f, 40f, 0f));
        host.Interact(control);
        Assert.Equal("Cart aligned", host.LastMessage);
        Assert.True(Vector3.Distance(middle, cart.transform.position) < 0.01f && Quaternion.Angle(along, cart.transform.rotation) < 1f);

        // Shift+E flips the cart. On this unrotated piece, the flipped cart faces -z.
        host.Hold(KeyCode.LeftShift);
        host.Interact(control);
        host.Release(KeyCode.LeftShift);
        host.Step();
        Assert.True(Vector3.Angle(Vector3.back, cart.transform.forward) < 1f, cart.transform.forward.ToString());

        // A second wagon is dropped just beside the middle. Half a second of steps lets it be
        // counted on the rail, after which alignment is refused.
        host.Place("RailTableWagon_bal", new Vector3(0f, 0.3f, 1.5f));
        host.StepSeconds(0.5f);
        Assert.Equal(2, Rail(control).CountCartsOnThisRail());
        host.Interact(control);
        Assert.Equal("More than one cart is on this rail", host.LastMessage);
    }

    [Fact]
    public void ASpeedRailGivesTrainsTheConfiguredMultiplier()
    {
        GameHost host = World.Load();
        BCSRailPiece speed = Rail(host.Place("railtrackSpeed_bal", Vector3.zero));
        BCSRailPiece plain = Rail(host.Place("railtrack4m_bal", new Vector3(0f, 0f, 4f)));
        // The multiplier comes from the plugin's config entry. The default is 1.75 on a speed
        // rail, and a plain rail stays at 1.
        Assert.True(GameHost.Plugins.OfType<Launch>().Single().Config.TryGetEntry("Speed Rails", "SpeedRailMultiplier", out BepInEx.Configuration.ConfigEntry<float> entry));
        Assert.Equal((1.75f, 1f), (speed.GetSpeedMultiplier(), plain.GetSpeedMultiplier()));
        // A new value applies without re-placing the rail. finally restores the default so later
        // tests in the same run see 1.75.
        try
        {
            entry.Value = 2.5f;
            Assert.Equal(2.5f, speed.GetSpeedMultiplier());
        }
        finally { entry.Value = 1.75f; }
    }

    [Fact]
    public void UnloaderAndContainerRailsTakeTheirSettingsFromTheRail()
    {
        GameHost host = World.Load();
        GameObject unload = host.Place("railtrackUnload_bal", Vector3.zero);
        GameObject container = host.Place("railtrackContainer_bal", new Vector3(5f, 0f, 0f));
        BCSRailUnloader unloader = unload.GetComponent<BCSRailUnloader>();
        BCSRailContainerTransfer transfer = container.GetComponent<BCSRailContainerTransfer>();
        host.Step();

        host.Interact(unload);
        // The first E enables unloading and swaps the active and inactive indicators.
        Assert.Equal(("Unloader: Enabled", true), (host.LastMessage, unloader.IsUnloadEnabled()));
        Assert.True(unloader.m_activeObject.activeSelf && !unloader.m_inactiveObject.activeSelf);
        Assert.Equal(3, Rail(unload).GetStopTimerSeconds()); // the configured minimum for cargo stops
        host.Interact(unload);
        Assert.Equal(("Unloader: Disabled", false), (host.LastMessage, unloader.IsUnloadEnabled()));
        // Shift+E cycles the filter, and its first step lands on Materials.
        host.Hold(KeyCode.LeftShift);
        host.Interact(unload);
        host.Release(KeyCode.LeftShift);
        Assert.Equal(("Unload filter: Materials", BCSRailUnloadFilter.Materials), (host.LastMessage, unloader.GetUnloadFilter()));
        // Using an item sets the unique filter to that item's prefab and turns unloading back on,
        // even though it was disabled just before.
        Assert.True(host.UseItem(unload, host.Give("Wood")));
        Assert.Equal(("Unique filter: $item_wood", "Wood", true), (host.LastMessage, unloader.GetUniqueItemPrefabName(), unloader.IsUnloadEnabled()));
        Assert.Contains("Filter: Unique: $item_wood", host.Hover(unload));

        // The container rail's first E selects Unload mode. Shift+E and item use set its filter
        // the same way as on the unloader.
        host.Interact(container);
        Assert.Equal(("Transfer mode: Unload", BCSRailContainerTransferMode.Unload), (host.LastMessage, transfer.GetMode()));
        host.Hold(KeyCode.LeftShift);
        host.Interact(container);
        host.Release(KeyCode.LeftShift);
        Assert.Equal(("Transfer filter: Materials", BCSRailUnloadFilter.Materials), (host.LastMessage, transfer.GetFilter()));
        Assert.True(host.UseItem(container, host.Give("Stone")));
        Assert.Equal(("Unique filter: $item_stone", "Stone"), (host.LastMessage, transfer.GetUniqueItemPrefabName()));
        Assert.Contains("Mode: Unload", host.Hover(container));
    }
}
