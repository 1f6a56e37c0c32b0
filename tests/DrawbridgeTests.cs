/*
 * Drives the drawbridge rail piece through a simulated GameHost: plain E raises or lowers it,
 * Shift+E from a seated driver toggles the bridge ahead, and a named signal raises it while
 * active. The tests step simulated time and read the bridge state, the pivot and gear rotations,
 * and the animation object with its audio. Line lays a control rail, the bridge and track beyond
 * using TrackTests' placement helpers, then spawns a power wagon; both train tests depend on it.
 */
using System.Linq;
using DalmeRia;
using UnityEngine;
using Xunit;

/// <summary>Issue 12: the drawbridge rail raises and lowers, animates and holds trains.</summary>
public class DrawbridgeTests
{
    [Fact]
    public void ERaisesAndLowersTheBridgeOverItsAnimationAndIsRefusedWhileItMoves()
    {
        GameHost host = World.Load();
        GameObject go = host.Place("railtrackDrawbridge10m_bal", Vector3.zero);
        BCSDrawbridgeRail bridge = go.GetComponent<BCSDrawbridgeRail>();
        AudioSource audio = bridge.m_animationActiveObject.GetComponent<AudioSource>();
        host.Step();
        // A placed bridge starts Lowered, with its animation object off until it moves.
        Assert.Equal(BCSDrawbridgeState.Lowered, bridge.GetState());
        Assert.False(bridge.m_animationActiveObject.activeSelf);

        Assert.True(host.Interact(go));
        Assert.Equal(BCSDrawbridgeState.Raising, bridge.GetState());
        // 1.5 s into the raise it is still Raising, the left pivot at 30–40° of its final 70° and
        // the gear already at 120–160°, so the gear turns several times faster than the pivot.
        host.StepSeconds(1.5f);
        Assert.Equal(BCSDrawbridgeState.Raising, bridge.GetState());
        Assert.InRange(Quaternion.Angle(Quaternion.identity, bridge.m_leftPivotC.localRotation), 30f, 40f);
        Assert.InRange(Quaternion.Angle(Quaternion.identity, bridge.m_gearCBridge.Find("gear-pivot").localRotation), 120f, 160f);
        Assert.True(bridge.m_animationActiveObject.activeSelf && audio.isPlaying);
        // E during a move changes nothing and only shows a message.
        host.Interact(go);
        Assert.Equal("Bridge is moving", host.LastMessage);

        // The raise ends within 3.1 s in total; the right pivot stands at 70° to one decimal, and
        // the animation and sound stop.
        host.StepSeconds(1.6f);
        Assert.Equal(BCSDrawbridgeState.Raised, bridge.GetState());
        Assert.Equal(70f, Quaternion.Angle(Quaternion.identity, bridge.m_rightPivotD.localRotation), 1);
        Assert.False(bridge.m_animationActiveObject.activeSelf || audio.isPlaying);

        host.Interact(go);
        Assert.Equal(BCSDrawbridgeState.Lowering, bridge.GetState());
        // Lowering also ends within 3.1 s, with the pivot back at 0°.
        host.StepSeconds(3.1f);
        Assert.Equal(BCSDrawbridgeState.Lowered, bridge.GetState());
        Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, bridge.m_leftPivotC.localRotation), 1);
    }

    /// <summary>A control rail, the bridge ahead of it and track beyond, with a power wagon spawned on the control rail.</summary>
    private static (GameObject bridge, BCSCartRoot engine, GameObject beyond) Line(GameHost host)
    {
        GameObject control = host.Place("railtrackControl_bal", Vector3.zero);
        // Each piece is placed at the previous rail's m_nodeB, so the pieces join end to end.
        GameObject bridge = TrackTests.PlaceAfter(host, "railtrackDrawbridge10m_bal", TrackTests.Rail(control).m_nodeB);
        GameObject beyond = TrackTests.PlaceAfter(host, "railtrack8m_bal", TrackTests.Rail(bridge).m_nodeB);
        TrackTests.PlaceAfter(host, "railtrack8m_bal", TrackTests.Rail(beyond).m_nodeB);
        host.Step();
        // Using the power wagon bundle on the control rail spawns the engine; FindObjectOfType
        // assumes it is the only cart in the scene.
        host.UseItem(control, host.Give("WagonBundlePower_bal"));
        host.Step();
        return (bridge, Object.FindObjectOfType<BCSCartRoot>(), beyond);
    }

    [Fact]
    public void TheDriversShiftETogglesTheBridgeAhead()
    {
        GameHost host = World.Load();
        (GameObject go, BCSCartRoot engine, _) = Line(host);
        // The player stands 1 m beside the engine so the seat can be used; sitting makes the
        // player the driver.
        host.Player.transform.position = engine.transform.position + Vector3.right;
        Assert.True(host.Interact(engine.transform.Find("seat").gameObject));
        host.Step();
        // Holding Shift on the engine switch toggles the bridge ahead instead of starting the
        // train.
        host.Hold(KeyCode.LeftShift);
        host.Interact(engine.transform.Find("engine_switch").gameObject);
        host.Release(KeyCode.LeftShift);
        Assert.Equal(("Bridge toggled", BCSDrawbridgeState.Raising), (host.LastMessage, go.GetComponent<BCSDrawbridgeRail>().GetState()));
    }

    /// <summary>Also the refusal of E while a train is on the span (job 1).</summary>
    [Fact]
    public void ATrainWaitsBeforeABridgeThatIsNotLoweredAndGoesOnOnceItIs()
    {
        GameHost host = World.Load();
        (GameObject go, BCSCartRoot engine, GameObject beyond) = Line(host);
        BCSDrawbridgeRail bridge = go.GetComponent<BCSDrawbridgeRail>();
        host.Interact(go);
        // The bridge is fully raised before the train starts.
        host.StepSeconds(3.1f);
        host.Interact(engine.transform.Find("engine_switch").gameObject);
        Assert.Equal("Train started", host.LastMessage);
        host.StepSeconds(2f);
        // The same position a second later means the train is standing: it is on the bridge rail
        // but short of the span, and the stop rail object is shown.
        Vector3 waiting = engine.transform.position;
        host.StepSeconds(1f);
        Assert.Equal(waiting, engine.transform.position);
        Assert.Equal(TrackTests.Id(go), engine.GetCurrentRailId());
        Assert.False(bridge.IsDistanceOnBridgeSpan(engine.GetDistanceOnRail()));
        Assert.True(TrackTests.Rail(go).m_stopRailObject.activeSelf);

        host.Interact(go);
        host.StepSeconds(3.1f);
        Assert.Equal(BCSDrawbridgeState.Lowered, bridge.GetState());
        // Steps up to 100 frames until the engine is on the span; the bound keeps a stalled train
        // from looping forever.
        for (int i = 0; i < 100 && !bridge.IsDistanceOnBridgeSpan(engine.GetDistanceOnRail()); i++) host.Step();
        // E with a train on the span is refused and the bridge stays Lowered.
        host.Interact(go);
        Assert.Equal(("Train is on bridge", BCSDrawbridgeState.Lowered), (host.LastMessage, bridge.GetState()));
        host.StepSeconds(1.5f);
        // 1.5 s later the engine has crossed onto the rail beyond, and the stop rail object is
        // hidden again.
        Assert.Equal(TrackTests.Id(beyond), engine.GetCurrentRailId());
        Assert.False(TrackTests.Rail(go).m_stopRailObject.activeSelf);
    }

    [Fact]
    public void ASignalRaisesTheBridgeAndItsEndLowersIt()
    {
        GameHost host = World.Load();
        GameObject go = host.Place("railtrackDrawbridge10m_bal", Vector3.zero);
        BCSDrawbridgeRail bridge = go.GetComponent<BCSDrawbridgeRail>();
        BCSRailSignalDrawbridgeReceiver receiver = go.GetComponent<BCSRailSignalDrawbridgeReceiver>();
        host.Step();
        // Shift+E on the bridge opens the name prompt, answered with "river".
        host.Hold(KeyCode.LeftShift);
        host.Interact(go);
        host.Release(KeyCode.LeftShift);
        host.AnswerText("river");

        // A start under that name from "emitter1" begins the raise at once, and a stop from the
        // same emitter begins lowering.
        receiver.RequestSignalStart("river", "emitter1");
        Assert.Equal(BCSDrawbridgeState.Raising, bridge.GetState());
        host.StepSeconds(3.1f);
        Assert.Equal(BCSDrawbridgeState.Raised, bridge.GetState());
        receiver.RequestSignalStop("river", "emitter1");
        Assert.Equal(BCSDrawbridgeState.Lowering, bridge.GetState());
        host.StepSeconds(3.1f);
        Assert.Equal(BCSDrawbridgeState.Lowered, bridge.GetState());
    }
}
