/*
 * Runs rail carts end to end in a loaded host. Rails are laid with Straight or by hand, wagons are
 * placed with Wagon so their snap onto the track runs, and trains are driven by the engine switch
 * and stepped frame by frame. The tests cover snapping and facing on placement, coupler links and
 * their link object, and engine start, stop and hand-over between two engines. They also cover
 * speed on different rail kinds, the ways a train halts, run damage to a creature on the track,
 * the three wagon kinds, and the seated driver's controls. Config overrides go through Config,
 * whose returned object restores the old value when disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using DalmeRia;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>Carts and trains (issue 10): wagons placed on rails end to end, run from the host.</summary>
public class CartTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test and clears keys
    /// that an earlier test left held on the static Input.
    /// </summary>
    public CartTests() => Input.ReleaseAll();

    // ---------------------------------------------------------------- helpers

    /// <summary>4 m rails along +Z, centred at z = 0, 4, 8, ... (track from -2 on).</summary>
    private static List<BCSRailPiece> Straight(GameHost host, int count)
    {
        var rails = new List<BCSRailPiece>();
        // Rail i is centred at z = 4i and spans 4i - 2 to 4i + 2, so a count of 3 covers z from -2
        // to 10.
        for (int i = 0; i < count; i++) rails.Add(host.Place("railtrack4m_bal", new Vector3(0f, 0f, 4f * i)).GetComponent<BCSRailPiece>());
        host.Step();
        return rails;
    }

    /// <summary>Places a wagon above the track and lets its placement snap run.</summary>
    private static BCSCartRoot Wagon(GameHost host, string prefab, float z, float yaw = 0f)
    {
        // The wagon is placed 0.5 above the track, and the quarter second of steps gives the
        // placement snap time to pull it onto the rail.
        GameObject go = host.Place(prefab, new Vector3(0f, 0.5f, z), Quaternion.Euler(0f, yaw, 0f));
        host.StepSeconds(0.25f);
        return go.GetComponent<BCSCartRoot>();
    }

    /// <summary>Sets one LorviRia config value for the test; disposing restores it.</summary>
    private static IDisposable Config<T>(string section, string key, T value)
    {
        // Looks up the LorviRia plugin's config; TryGetEntry fails the test if no entry with that
        // section, key and type T is bound.
        ConfigFile file = GameHost.Plugins.OfType<Launch>().First().Config;
        Assert.True(file.TryGetEntry(section, key, out ConfigEntry<T> entry));
        T old = entry.Value;
        entry.Value = value;
        // The lambda captures the entry and its old value, so disposing sets it back, even when a
        // using block exits by an exception.
        return new Restore(() => entry.Value = old);
    }

    private sealed class Restore : IDisposable
    {
        private readonly Action _undo;
        public Restore(Action undo) { _undo = undo; }
        public void Dispose() => _undo();
    }

    private static void StepUntil(GameHost host, Func<bool> done, float maxSeconds)
    {
        // Steps at most maxSeconds / FrameTime frames and stops as soon as done is true; the final
        // assert reports the time limit if it never was.
        for (int i = 0; i < maxSeconds / GameHost.FrameTime && !done(); i++) host.Step();
        Assert.True(done(), "condition not reached in " + maxSeconds + " s");
    }

    /// <summary>
    /// Coupling link objects are found by their name prefix among every transform in the scene.
    /// </summary>
    private static List<Transform> LinkObjects() =>
        Object.FindObjectsOfType<Transform>().Where(t => t.name.StartsWith("vfx_cartconnector_bal_")).ToList();

    // ---------------------------------------------------------------- 1. placement

    [Fact]
    public void PlacedWagonSnapsOntoTheRailWhereItWasSetAndRegisters()
    {
        GameHost host = World.Load();
        List<BCSRailPiece> rails = Straight(host, 2);

        // The wagon is set 0.4 off the track line, 0.6 up, at z 4.2 and yawed 10 degrees, which
        // puts it over the second rail (spanning 2 to 6).
        GameObject go = host.Place("RailCargoWagon_bal", new Vector3(0.4f, 0.6f, 4.2f), Quaternion.Euler(0f, 10f, 0f));
        host.StepSeconds(0.25f);
        BCSCartRoot cart = go.GetComponent<BCSCartRoot>();

        // Onto the track line at the spot it was set, facing along the rail.
        Assert.Equal(rails[1].GetRailId(), cart.GetCurrentRailId());
        // The wagon keeps its z along the rail but is pulled to x 0 and to a ride height of 0.2
        // above rails at y 0.
        Assert.InRange(go.transform.position.z, 4.1f, 4.3f);
        Assert.Equal(0f, go.transform.position.x, 3);
        Assert.Equal(0.2f, go.transform.position.y, 3);
        // The 10 degree yaw is dropped: forward lines up with +Z to within a dot product of 0.999.
        Assert.True(Vector3.Dot(go.transform.forward, Vector3.forward) > 0.999f);
        // Cart ids are 32 lowercase hex characters, and the registry returns the same cart object
        // by id.
        Assert.Matches("^[0-9a-f]{32}$", cart.GetCartId());
        Assert.Same(cart, BCSCartRegistry.FindById(cart.GetCartId()));

        // A second wagon set on the same spot, facing back, keeps the spacing along the rail.
        BCSCartRoot second = Wagon(host, "RailCargoWagon_bal", 4.2f, 180f);
        // Yaw 180 makes the second wagon reversed on the rail and facing -Z, and a distance of at
        // least 1.74 from the first shows it was moved off the shared spot.
        Assert.True(second.IsReversedOnRail());
        Assert.True(Vector3.Dot(second.transform.forward, Vector3.back) > 0.999f);
        Assert.True(Vector3.Distance(second.transform.position, go.transform.position) >= 1.74f);
    }

    [Fact]
    public void WagonSetNearTheEndOfACurveFacesTheWayItWasHeadedThere()
    {
        GameHost host = World.Load();
        BCSRailPiece curve = host.Place("railtrackTurnRight45_bal", Vector3.zero).GetComponent<BCSRailPiece>();
        host.Step();
        // Assert.True requires GetPose to succeed at 85% of the curve's length, giving the track
        // position and rotation there.
        Assert.True(curve.GetPose(curve.GetLength() * 0.85f, out Vector3 pos, out Quaternion rot));

        // Headed 80 degrees off the track there: along it, though against the curve's start.
        GameObject go = host.Place("RailCargoWagon_bal", pos + Vector3.up * 0.3f, Quaternion.Euler(0f, rot.eulerAngles.y + 80f, 0f));
        host.StepSeconds(0.25f);
        Assert.Equal(curve.GetRailId(), go.GetComponent<BCSCartRoot>().GetCurrentRailId());
        // Headed 80 degrees off, the wagon is not reversed, and a dot product above 0.9 shows its
        // forward matches the track direction at that point.
        Assert.False(go.GetComponent<BCSCartRoot>().IsReversedOnRail());
        Assert.True(Vector3.Dot(go.transform.forward, rot * Vector3.forward) > 0.9f);
    }

    // ---------------------------------------------------------------- 2. coupling

    [Fact]
    public void CouplerClicksLinkTwoCartsWithALinkObjectAndUnlinkFreesBoth()
    {
        GameHost host = World.Load();
        Straight(host, 3);
        // At z 0.5 and z 5 the wagons are not linked on placement, so the scene starts with no
        // link objects.
        BCSCartRoot a = Wagon(host, "RailCargoWagon_bal", 0.5f);
        BCSCartRoot b = Wagon(host, "RailCargoWagon_bal", 5f);
        Assert.Empty(LinkObjects());

        // Linking takes two clicks: a's front coupler starts it, b's back coupler completes it,
        // and each cart then stores the other's id on the facing side.
        host.Interact(a.m_frontCouplerSwitch.gameObject);
        Assert.Equal("Link started", host.LastMessage);
        host.Interact(b.m_backCouplerSwitch.gameObject);
        Assert.Equal("Link requested", host.LastMessage);
        Assert.Equal(b.GetCartId(), a.GetFrontCartId());
        Assert.Equal(a.GetCartId(), b.GetBackCartId());
        // Once linked, a's front coupler offers unlinking in its hover.
        Assert.Contains("Unlink cart", host.Hover(a.m_frontCouplerSwitch.gameObject));

        // One link object, from one coupler to the other, stretched over the gap.
        host.Step();
        // The link object exists after a step. It is scaled along local z to the gap between the
        // coupler points and anchored at one of them.
        Transform link = Assert.Single(LinkObjects());
        float gap = Vector3.Distance(a.m_frontCouplerPoint.position, b.m_backCouplerPoint.position);
        Assert.Equal(gap, link.localScale.z, 3);
        Assert.True(Vector3.Distance(link.position, a.m_frontCouplerPoint.position) < 0.01f
            || Vector3.Distance(link.position, b.m_backCouplerPoint.position) < 0.01f);

        // Clicking a coupler of a linked pair requests the unlink; both ids go back to empty
        // strings, and the link object is gone after the next step.
        host.Interact(b.m_backCouplerSwitch.gameObject);
        Assert.Equal("Cart unlink requested", host.LastMessage);
        Assert.Equal("", a.GetFrontCartId());
        Assert.Equal("", b.GetBackCartId());
        host.Step();
        Assert.Empty(LinkObjects());
    }

    [Fact]
    public void WagonsPlacedCouplerToCouplerLinkThemselvesUnlessTheConfigSaysNo()
    {
        GameHost host = World.Load();
        Straight(host, 3);
        // With a at z 2 and b at z 0.2, b sits 1.8 behind a, and they link on placement with b as
        // a's back cart.
        BCSCartRoot a = Wagon(host, "RailCargoWagon_bal", 2f);
        BCSCartRoot b = Wagon(host, "RailCargoWagon_bal", 0.2f);
        Assert.Equal(b.GetCartId(), a.GetBackCartId());
        Assert.Equal(a.GetCartId(), b.GetFrontCartId());

        // With AutoCoupling off, c at 6 and d at 7.8 stand the same 1.8 apart but stay unlinked;
        // leaving the using block turns the setting back on.
        using (Config("Coupling", "AutoCoupling", false))
        {
            BCSCartRoot c = Wagon(host, "RailCargoWagon_bal", 6f);
            BCSCartRoot d = Wagon(host, "RailCargoWagon_bal", 7.8f);
            Assert.Equal("", c.GetFrontCartId());
            Assert.Equal("", d.GetBackCartId());
        }
    }

    // ---------------------------------------------------------------- 3. engine

    [Fact]
    public void EngineSwitchStartsStopsAndHandsTheTrainToTheOtherEnd()
    {
        GameHost host = World.Load();
        Straight(host, 6);
        // A top speed of 6 bounds the per-frame speed check below and the distance covered in 25
        // frames.
        using (Config("Train", "MaximumTrainSpeed", 6f))
        {
            // Power wagons at 4 and 0.2 with a cargo wagon at 2.1 between them link into one train
            // of three, each pair 1.9 apart.
            BCSCartRoot front = Wagon(host, "RailPowerWagon_bal", 4f);
            BCSCartRoot cargo = Wagon(host, "RailCargoWagon_bal", 2.1f);
            BCSCartRoot back = Wagon(host, "RailPowerWagon_bal", 0.2f);
            GameObject frontSwitch = front.m_engineSwitch.gameObject, backSwitch = back.m_engineSwitch.gameObject;
            Assert.Contains("Direction: Front", host.Hover(frontSwitch));

            // Starting from the front engine drives the train toward +Z; over 25 frames it moves
            // 2.5 to 3.05 and the carts keep their 1.9 spacing.
            host.Interact(frontSwitch);
            Assert.Equal("Train started", host.LastMessage);
            float z0 = front.transform.position.z;
            for (int i = 0; i < 25; i++)
            {
                host.Step();
                Assert.True(front.GetComponent<BCSTrainRuntime>().m_currentSpeed <= 6f);
            }
            Assert.InRange(front.transform.position.z - z0, 2.5f, 3.05f);
            Assert.Equal(1.9f, front.transform.position.z - cargo.transform.position.z, 2);
            Assert.Equal(1.9f, cargo.transform.position.z - back.transform.position.z, 2);

            // Using the back engine's switch while the train runs hands control to that engine:
            // the cargo wagon names it as active, and the front moves back more than 1 in half a
            // second.
            host.Interact(backSwitch);
            Assert.Equal("Engine switched", host.LastMessage);
            Assert.Equal(back.GetCartId(), cargo.GetActiveEngineId());
            float z1 = front.transform.position.z;
            host.StepSeconds(0.5f);
            Assert.True(front.transform.position.z < z1 - 1f);
            Assert.Equal(1.9f, front.transform.position.z - cargo.transform.position.z, 2);

            // A second use of the same switch stops the whole train: no cart runs, and the front
            // stays put over half a second.
            host.Interact(backSwitch);
            Assert.Equal("Train stopped", host.LastMessage);
            float z2 = front.transform.position.z;
            host.StepSeconds(0.5f);
            Assert.False(front.IsRunning() || cargo.IsRunning() || back.IsRunning());
            Assert.Equal(z2, front.transform.position.z, 3);
        }
    }

    [Fact]
    public void WheelsKeepTurningWhileTheTrainRunsAtASteadySpeed()
    {
        GameHost host = World.Load();
        // Four 8 m rails centred at 0, 8, 16 and 24 give track from z -4 to 28.
        for (int i = 0; i < 4; i++) host.Place("railtrack8m_bal", new Vector3(0f, 0f, 8f * i));
        host.Step();
        using (Config("Train", "MaximumTrainSpeed", 6f))
        {
            BCSCartRoot power = Wagon(host, "RailPowerWagon_bal", 0.3f);
            host.Interact(power.m_engineSwitch.gameObject);
            // After 0.2 s of acceleration, every one of the next 100 frames must turn the first
            // wheel by more than 10 degrees.
            host.StepSeconds(0.2f);
            Transform wheel = power.m_wheelAnimators[0];
            for (int i = 0; i < 100; i++)
            {
                Quaternion before = wheel.localRotation;
                host.Step();
                Assert.True(Quaternion.Angle(before, wheel.localRotation) > 10f, "frame " + i);
            }
        }
    }

    [Fact]
    public void TrainRunsFasterOnStraightsAndSpeedRailsSlowerUphillAndOverSwitchCrossingAndJump()
    {
        GameHost host = World.Load();
        List<BCSRailPiece> rails = Straight(host, 4);
        // Maps each rail id to a label, so the per-frame check can group speeds by the rail the
        // engine is on.
        var kinds = new Dictionary<string, string>();
        foreach (BCSRailPiece r in rails) kinds[r.GetRailId()] = "straight";
        void Rail(string prefab, string kind, float y, float z) =>
            kinds[host.Place(prefab, new Vector3(0f, y, z)).GetComponent<BCSRailPiece>().GetRailId()] = kind;
        // The ramp starting the run at z 16 lifts the track to y 2, and every later piece is
        // placed at that height.
        Rail("railtrackRamp_bal", "ramp", 0f, 16f);
        Rail("railtrack4m_bal", "top", 2f, 20f);
        Rail("railtrackSpeed_bal", "speed", 2f, 24f);
        Rail("railtrack4m_bal", "after speed", 2f, 28f);
        Rail("railtrackSwitchLeft_bal", "switch", 2f, 32f);
        Rail("railtrack4m_bal", "after switch", 2f, 36f);
        Rail("railtrackCross_bal", "cross", 2f, 40f);
        Rail("railtrack4m_bal", "after cross", 2f, 44f);
        // The jump rail sits at 50 with a 6 m step to the end rail at 56, unlike the 4 m steps
        // before it.
        Rail("railtrackJump4m_bal", "jump", 2f, 50f);
        Rail("railtrack4m_bal", "end", 2f, 56f);
        host.Step();
        BCSCartRoot power = Wagon(host, "RailPowerWagon_bal", 0.3f);
        // The cargo wagon at -1.6 stands 1.9 behind the power wagon at 0.3, so the two couple.
        BCSCartRoot cargo = Wagon(host, "RailCargoWagon_bal", -1.6f);
        BCSTrainRuntime runtime = power.GetComponent<BCSTrainRuntime>();

        host.Interact(power.m_engineSwitch.gameObject);
        var top = new Dictionary<string, float>();
        var low = new Dictionary<string, float>();
        float maxY = 0f;
        StepUntil(host, () =>
        {
            // Records the highest and lowest speed seen on each kind of rail; 99 is the starting
            // minimum that the first reading is compared with.
            string kind = kinds[power.GetCurrentRailId()];
            top[kind] = Mathf.Max(top.TryGetValue(kind, out float t) ? t : 0f, runtime.m_currentSpeed);
            low[kind] = Mathf.Min(low.TryGetValue(kind, out float l) ? l : 99f, runtime.m_currentSpeed);
            if (kind == "jump") maxY = Mathf.Max(maxY, power.transform.position.y);
            // The 1.9 spacing is checked only past z 2, off the jump, and while both carts stand
            // level.
            if (power.transform.position.z > 2f && kind != "jump" && power.transform.up == Vector3.up && cargo.transform.up == Vector3.up)
                Assert.Equal(1.9f, Vector3.Distance(power.transform.position, cargo.transform.position), 2);
            // The loop ends once the engine reaches the end rail, and StepUntil fails the test if
            // that takes more than 12 s.
            return kind == "end";
        }, 12f);

        // Straights must exceed 8.5 without passing 16, the speed rail must beat the straight top
        // by more than 4, and the ramp must vary by more than 0.5. The jump must lift the engine
        // above 2.4, more than 0.2 over its 2.2 ride height on the raised track.
        Assert.True(top["straight"] > 8.5f && top["straight"] <= 16f);
        Assert.True(low["ramp"] < top["ramp"] - 0.5f);
        Assert.True(top["speed"] > top["straight"] + 4f);
        Assert.True(maxY > 2.4f);
        // The train is still running at the end rail and is back at ride height 2.2.
        Assert.True(power.IsRunning());
        Assert.Equal(2.2f, power.transform.position.y, 2);
    }

    // ---------------------------------------------------------------- 4. stopping

    [Fact]
    public void TrainStopsMidStopRailPerModeAndSideWaitsTheTimerThenGoesOnAndWithTimerZeroStays()
    {
        GameHost host = World.Load();
        Straight(host, 8);
        // Control rails at 32, 36 and 40 are set by Alt presses: one press gives Stop: Both, and
        // the other two rails get three and two presses, named for the side each stops from.
        var both = host.Place("railtrackControl_bal", new Vector3(0f, 0f, 32f));
        var sideB = host.Place("railtrackControl_bal", new Vector3(0f, 0f, 36f));
        var sideA = host.Place("railtrackControl_bal", new Vector3(0f, 0f, 40f));
        host.Place("railtrack4m_bal", new Vector3(0f, 0f, 44f));
        host.Step();
        void Alt(GameObject rail, int presses) { host.Hold(KeyCode.LeftAlt); for (int i = 0; i < presses; i++) host.Interact(rail); host.Release(KeyCode.LeftAlt); }
        Alt(both, 1);
        Assert.Equal("Stop: Both", host.LastMessage);
        Alt(sideB, 3);
        Alt(sideA, 2);
        // Ctrl+use on the Both rail opens a text prompt, answered with 2 as its wait timer.
        host.Hold(KeyCode.LeftControl);
        host.Interact(both);
        host.Release(KeyCode.LeftControl);
        host.AnswerText("2");

        // The engine at 24.3, with the cargo wagon 1.9 behind it at 22.4, heads toward the stop
        // rails.
        BCSCartRoot power = Wagon(host, "RailPowerWagon_bal", 24.3f);
        BCSCartRoot cargo = Wagon(host, "RailCargoWagon_bal", 22.4f);
        host.Interact(power.m_engineSwitch.gameObject);
        // The train first brakes (IsHalting), then stops with the engine exactly on the rail
        // centre at 32 and the cargo wagon at 30.1.
        StepUntil(host, () => power.IsHalting(), 2f);
        StepUntil(host, () => !power.IsRunning(), 2f);
        Assert.Equal(32f, power.transform.position.z, 2);
        Assert.Equal(30.1f, cargo.transform.position.z, 2);

        // Still stopped after 1.8 s, it must start again within the next 0.5 s, matching the timer
        // of 2.
        host.StepSeconds(1.8f);
        Assert.False(power.IsRunning());
        StepUntil(host, () => power.IsRunning(), 0.5f);

        // Side B does not stop a train coming in from A; side A does, and with timer 0 it stays.
        StepUntil(host, () => !power.IsRunning(), 3f);
        Assert.Equal(40f, power.transform.position.z, 2);
        host.StepSeconds(5f);
        Assert.False(power.IsRunning());
        Assert.Equal(40f, power.transform.position.z, 2);
    }

    [Fact]
    public void SignalStopRailSetToNoneWhileATrainBrakesForItLetsTheTrainGoOn()
    {
        GameHost host = World.Load();
        Straight(host, 4);
        GameObject signal = host.Place("railtrackSignalStopReceiver_bal", new Vector3(0f, 0f, 16f));
        for (int i = 5; i < 9; i++) host.Place("railtrack4m_bal", new Vector3(0f, 0f, 4f * i));
        host.Step();
        // The first use of the signal receiver rail gives it default stop Both; three more uses
        // later cycle it to None.
        host.Interact(signal);
        Assert.Equal("Default stop: Both", host.LastMessage);
        BCSCartRoot power = Wagon(host, "RailPowerWagon_bal", 8.3f);

        host.Interact(power.m_engineSwitch.gameObject);
        // The mode is changed only once the engine is braking and two more frames have run, so the
        // change lands mid-brake.
        StepUntil(host, () => power.IsHalting(), 3f);
        host.Step(2);
        for (int i = 0; i < 3; i++) host.Interact(signal);
        Assert.Equal("Default stop: None", host.LastMessage);
        // Setting None mid-brake does not cancel the stop already under way: the train halts at
        // 16, then starts again within half a second.
        Assert.True(power.IsRunning());
        StepUntil(host, () => !power.IsRunning(), 1f);
        Assert.Equal(16f, power.transform.position.z, 2);
        StepUntil(host, () => power.IsRunning(), 0.5f);
    }

    [Fact]
    public void TrainStartedRightAfterAStopShowsMovingAgainNotHalting()
    {
        GameHost host = World.Load();
        Straight(host, 4);
        GameObject stop = host.Place("railtrackControl_bal", new Vector3(0f, 0f, 16f));
        for (int i = 5; i < 9; i++) host.Place("railtrack4m_bal", new Vector3(0f, 0f, 4f * i));
        host.Step();
        host.Hold(KeyCode.LeftAlt);
        host.Interact(stop);
        host.Release(KeyCode.LeftAlt);
        BCSCartRoot power = Wagon(host, "RailPowerWagon_bal", 8.3f);

        host.Interact(power.m_engineSwitch.gameObject);
        StepUntil(host, () => !power.IsRunning(), 3f);
        // After a stop rail halts the train, the halting indicator is on; restarting must show the
        // moving indicator within 1.5 s and hide the halting one.
        Assert.True(power.m_isHaltingObject.activeSelf);
        host.Interact(power.m_engineSwitch.gameObject);
        host.StepSeconds(1.5f);
        Assert.True(power.IsRunning());
        Assert.True(power.m_isMovingObject.activeSelf);
        Assert.False(power.m_isHaltingObject.activeSelf);
    }

    [Fact]
    public void TrainStopsForAnObstacleAnotherTrainAndARaisedDrawbridgeAndGoesOnWhenItIsDown()
    {
        GameHost host = World.Load();
        Straight(host, 6);
        // The 10 m drawbridge centred at 27 spans 22 to 32, right after the 4 m rails, which end
        // at 22; two more rails follow at 34 and 38.
        BCSDrawbridgeRail bridge = host.Place("railtrackDrawbridge10m_bal", new Vector3(0f, 0f, 27f)).GetComponent<BCSDrawbridgeRail>();
        host.Place("railtrack4m_bal", new Vector3(0f, 0f, 34f));
        host.Place("railtrack4m_bal", new Vector3(0f, 0f, 38f));
        host.Step();
        // A stop buffer at 9.3 and another cargo wagon at 17.9 are the first two obstacles for the
        // engine starting at 0.3.
        GameObject buffer = host.Place("railtrackStop_bal", new Vector3(0f, 0f, 9.3f));
        BCSCartRoot other = Wagon(host, "RailCargoWagon_bal", 17.9f);
        BCSCartRoot power = Wagon(host, "RailPowerWagon_bal", 0.3f);
        GameObject engine = power.m_engineSwitch.gameObject;

        host.Interact(engine);
        StepUntil(host, () => !power.IsRunning(), 3f);
        // The engine halts at 8 before the buffer; once the buffer's network object is destroyed,
        // it runs on and halts at 16, leaving the other wagon at 17.9.
        Assert.Equal(8f, power.transform.position.z, 2);

        buffer.GetComponent<ZNetView>().Destroy();
        host.Step();
        host.Interact(engine);
        StepUntil(host, () => !power.IsRunning(), 3f);
        Assert.Equal(16f, power.transform.position.z, 2);
        Assert.Equal(17.9f, other.transform.position.z, 1);

        // With the other wagon gone, the bridge is toggled by hand and given 3.5 s; it is then not
        // passable, and the engine stops at 22.05, just before the bridge starts at 22.
        other.GetNetView().Destroy();
        host.Step();
        Assert.True(bridge.RequestManualToggle(host.Player));
        host.StepSeconds(3.5f);
        Assert.False(bridge.IsPassableForTrain());
        host.Interact(engine);
        StepUntil(host, () => !power.IsRunning(), 3f);
        Assert.Equal(22.05f, power.transform.position.z, 2);

        // Toggling the bridge back lets the waiting train start on its own within 4 s and pass 32
        // within the next 1.5 s.
        Assert.True(bridge.RequestManualToggle(host.Player));
        StepUntil(host, () => power.IsRunning(), 4f);
        host.StepSeconds(1.5f);
        Assert.True(power.transform.position.z > 32f);
    }

    [Fact]
    public void EngineStandingOnASignalStopRailStaysPutUntilStarted()
    {
        GameHost host = World.Load();
        Straight(host, 1);
        host.Place("railtrackSignalStopReceiver_bal", new Vector3(0f, 0f, 4f));
        host.Place("railtrack4m_bal", new Vector3(0f, 0f, 8f));
        host.Step();
        // An engine placed on the signal stop receiver rail, which spans 2 to 6, neither starts
        // nor moves by itself over a second.
        BCSCartRoot power = Wagon(host, "RailPowerWagon_bal", 3f);
        host.StepSeconds(1f);
        Assert.False(power.IsRunning());
        Assert.Equal(3f, power.transform.position.z, 1);

        // Started and stopped again by the player on that rail, it stays stopped.
        host.Interact(power.m_engineSwitch.gameObject);
        // Started and stopped again within 0.1 s, the engine holds its position exactly for the
        // next second.
        host.StepSeconds(0.1f);
        host.Interact(power.m_engineSwitch.gameObject);
        Assert.Equal("Train stopped", host.LastMessage);
        float z = power.transform.position.z;
        host.StepSeconds(1f);
        Assert.False(power.IsRunning());
        Assert.Equal(z, power.transform.position.z, 3);
    }

    // ---------------------------------------------------------------- 5. run damage

    /// <summary>A creature standing on the track at z; returns it after a train from z=0 has passed.</summary>
    private static Character RunInto(float creatureZ, params (string section, string key, object value)[] config)
    {
        GameHost host = World.Load();
        var undo = new List<IDisposable>();
        try
        {
            // Each override is applied through Config as bool when its value is bool, and cast to
            // float otherwise.
            foreach (var c in config)
                undo.Add(c.value is bool b ? Config(c.section, c.key, b) : Config(c.section, c.key, (float)c.value));
            Straight(host, 5);
            // A bare creature with a capsule on the character layer stands on the track at
            // creatureZ, with gravity turned off.
            var go = new GameObject("Boar") { layer = LayerMask.NameToLayer("character") };
            go.transform.position = new Vector3(0f, 0.2f, creatureZ);
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.5f, 0f);
            capsule.radius = 0.4f;
            capsule.height = 1f;
            go.AddComponent<Rigidbody>().useGravity = false;
            Character boar = go.AddComponent<Character>();
            // A power wagon at 0.3 pulls one coupled cargo wagon, and 1.5 s of running carries it
            // past the creature.
            BCSCartRoot power = Wagon(host, "RailPowerWagon_bal", 0.3f);
            Wagon(host, "RailCargoWagon_bal", -1.6f);
            host.Interact(power.m_engineSwitch.gameObject);
            host.StepSeconds(1.5f);
            return boar;
        }
        finally { undo.ForEach(u => u.Dispose()); }
    }

    [Fact]
    public void RunningEngineHitsAndPushesACreatureScaledBySpeedCartsAndConfigOnlyAboveThreshold()
    {
        // Speed 8 of 6..16 gives 1.0, one coupled cart 1.25, the multiplier 2: 20 blunt becomes 50;
        // the push 40 x 1.4 x 1.35 x 0.5.
        Character boar = RunInto(6f, ("Train", "StraightRunAcceleration", false), ("Train Damage", "RunDamageMultiplier", 2f),
            ("Train Damage", "RunKnockbackMultiplier", 0.5f));
        // Exactly one hit lands, with blunt damage 50 and push 40 x 1.4 x 1.35 x 0.5 = 37.8, aimed
        // along +Z.
        HitData hit = Assert.Single(boar.GetHits());
        Assert.Equal(50f, hit.m_damage.m_blunt, 2);
        Assert.Equal(37.8f, hit.m_pushForce, 2);
        Assert.True(Vector3.Dot(hit.m_dir, Vector3.forward) > 0.99f);
        // The push leaves the creature's rigidbody moving along +Z faster than 30.
        Assert.True(boar.GetComponent<Rigidbody>().velocity.z > 30f);

        // There is no hit when the top speed is capped at 5, below the 6 where the speed scale
        // starts, nor when run damage is switched off.
        Assert.Empty(RunInto(6f, ("Train", "MaximumTrainSpeed", 5f)).GetHits());
        Assert.Empty(RunInto(6f, ("Train Damage", "EnableRunDamage", false)).GetHits());
    }

    // ---------------------------------------------------------------- 6. wagons

    [Fact]
    public void CargoWagonCyclesItsLooksAndItsContainerOpensOnTheCart()
    {
        GameHost host = World.Load();
        Straight(host, 1);
        BCSCartRoot cart = Wagon(host, "RailCargoWagon_bal", 0f);
        Transform states = cart.transform.Find("container_states");
        // Joins the names of the active children of container_states, so the result names only the
        // variant being shown.
        string Shown() => string.Join(",", Enumerable.Range(0, states.childCount).Select(states.GetChild).Where(t => t.gameObject.activeSelf).Select(t => t.name));
        Assert.EndsWith("Variant: crates", host.Hover(cart.gameObject));

        // Each use advances the variant from crates to barrels, then sacks, then back to crates.
        foreach (string variant in new[] { "barrels", "sacks", "crates" })
        {
            host.Interact(cart.gameObject);
            Assert.Equal(variant, Shown());
            Assert.Equal("Cargo variant: " + variant, host.LastMessage);
        }

        Container container = cart.m_container;
        Assert.True(host.Interact(container.gameObject));
        Assert.Same(container, Container.s_openContainer);
        // The wood is cloned into the container, and the cart's network object then holds it in
        // its saved items string.
        ItemDrop.ItemData wood = host.Give("Wood", 5);
        container.GetInventory().AddItem(wood.Clone());
        Assert.Contains("Wood", cart.GetNetView().GetZDO().GetString("items"));
    }

    [Fact]
    public void TableWagonStationWorksOnRailsThroughTheCartsNetworkObject()
    {
        GameHost host = World.Load();
        Straight(host, 1);
        BCSCartRoot cart = Wagon(host, "RailTableWagon_bal", 0f);
        CraftingStation station = cart.GetComponentInChildren<CraftingStation>();
        // The wagon's station needs neither roof nor fire and shares the cart's network view, and
        // a search from 2 to the side with a range of 5 finds it.
        Assert.False(station.m_craftRequireRoof || station.m_craftRequireFire);
        Assert.Same(cart.GetNetView(), station.m_nview);
        Assert.Same(station, CraftingStation.FindClosestStationInRange(station.m_name, cart.transform.position + Vector3.right * 2f, 5f));
    }

    [Fact]
    public void PassengerSeatedInThePassengerWagonRidesAlong()
    {
        GameHost host = World.Load();
        Straight(host, 4);
        BCSCartRoot power = Wagon(host, "RailPowerWagon_bal", 2f);
        // The coach at 0.1 behind the engine at 2 couples on placement as the engine's back cart.
        BCSCartRoot coach = Wagon(host, "RailPersonelWagon_bal", 0.1f);
        Assert.Equal(coach.GetCartId(), power.GetBackCartId());
        Chair seat = coach.transform.Find("seat_back").GetComponent<Chair>();
        host.Player.transform.position = coach.transform.position + Vector3.right;
        Assert.True(host.Interact(seat.gameObject));

        host.Interact(power.m_engineSwitch.gameObject);
        host.StepSeconds(1f);
        // After 1 s the coach has moved past 6, and the player is still attached within 0.01 of
        // the seat's attach point.
        Assert.True(coach.transform.position.z > 6f);
        Assert.True(host.Player.IsAttached());
        Assert.True(Vector3.Distance(host.Player.transform.position, seat.m_attachPoint.position) < 0.01f);
    }

    // ---------------------------------------------------------------- 7. driver controls

    [Fact]
    public void SeatedDriverFlipsTheSwitchAheadAndCyclesTheCameraModes()
    {
        GameHost host = World.Load();
        Straight(host, 2);
        BCSRailPiece junction = host.Place("railtrackSwitchLeft_bal", new Vector3(0f, 0f, 8f)).GetComponent<BCSRailPiece>();
        host.Step();
        BCSCartRoot power = Wagon(host, "RailPowerWagon_bal", 2f);
        GameObject engine = power.m_engineSwitch.gameObject;
        Chair seat = power.m_chair;

        // Shift+use on the engine without sitting is refused with a prompt to sit in the cart.
        host.Hold(KeyCode.LeftShift);
        host.Interact(engine);
        Assert.Equal("Sit in cart to use controls", host.LastMessage);
        host.Release(KeyCode.LeftShift);

        host.Player.transform.position = power.transform.position + Vector3.right;
        Assert.True(host.Interact(seat.gameObject));
        // Seated, the engine's hover offers Shift+E to toggle the switch or bridge ahead and Alt+E
        // for the camera, whose mode is Off.
        string hover = host.Hover(engine);
        Assert.Contains("[<color=orange><b>Shift+E</b></color>] Toggle switch/bridge ahead", hover);
        Assert.Contains("[<color=orange><b>Alt+E</b></color>] Camera: Off", hover);

        BCSRailSwitchDirection before = junction.GetSwitchDirection();
        // Shift+use while seated flips the switch rail ahead without starting the train.
        host.Hold(KeyCode.LeftShift);
        host.Interact(engine);
        host.Release(KeyCode.LeftShift);
        Assert.Equal("Switch manual override", host.LastMessage);
        Assert.NotEqual(before, junction.GetSwitchDirection());
        Assert.False(power.IsRunning());

        Transform camera = GameCamera.instance.transform;
        Transform eye = host.Player.m_eye;
        // With the camera mode Off, the camera sits 4 from the player's eye after two steps.
        host.Step(2);
        Assert.Equal(4f, Vector3.Distance(camera.position, eye.position), 2);
        var seen = new List<string>();
        host.Hold(KeyCode.LeftAlt);
        // Five Alt+uses cycle FirstPerson, ShoulderRight, ShoulderLeft, CloseFollow and back to
        // Off; after the first, the camera must be within 0.2 of the eye.
        for (int i = 0; i < 5; i++)
        {
            host.Interact(engine);
            seen.Add(host.LastMessage);
            if (i == 0)
            {
                host.StepSeconds(0.25f);
                Assert.True(Vector3.Distance(camera.position, eye.position) < 0.2f);
            }
        }
        host.Release(KeyCode.LeftAlt);
        Assert.Equal(new[] { "Camera: FirstPerson", "Camera: ShoulderRight", "Camera: ShoulderLeft", "Camera: CloseFollow", "Camera: Off" }, seen);
        // Back on Off, two steps return the camera to 4 from the eye.
        host.Step(2);
        Assert.Equal(4f, Vector3.Distance(camera.position, eye.position), 2);
    }
}
