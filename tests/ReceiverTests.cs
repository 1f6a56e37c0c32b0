/*
 * Tests each signal receiver piece against a day/night emitter named "go": a day fraction of 0.9
 * makes the emitter signal and 0.5 ends the signal. Each test loads a world through Signalled,
 * places receivers a few metres away and names them "go" with Shift+E and the text prompt. It then
 * drives time with Night, Day and StepSeconds and reads lamp colours, ZDO state, component states
 * and hover text. The modifier held through With picks the setting: Shift for the signal name and
 * delay, Alt for the event state and uphold, changed with the +/- keys on the hovered piece.
 */
using System.Linq;
using DalmeRia;
using UnityEngine;
using Xunit;

/// <summary>Issue 14: the signal receivers, each signalled by a day/night emitter of the same name in range.</summary>
public class ReceiverTests
{
    /// <summary>A world at midday with a day/night emitter named "go": it signals from night until day.</summary>
    private static GameHost Signalled(out GameObject emitter)
    {
        GameHost host = World.Load();
        // Midday (0.5) keeps the emitter silent until Night moves the fraction to 0.9.
        EnvMan.instance.SetDayFraction(0.5f);
        emitter = host.Place("daycycleSignalEmitter_bal", Vector3.zero);
        EmitterTests.Name(host, emitter, "go");
        return host;
    }

    /// <summary>
    /// Each change of day fraction is followed by 0.6 s of steps so the receivers react; that 0.6 s
    /// also counts toward any delay or uphold, and the timings traced below include it.
    /// </summary>
    private static void Night(GameHost host) { EnvMan.instance.SetDayFraction(0.9f); host.StepSeconds(0.6f); }
    private static void Day(GameHost host) { EnvMan.instance.SetDayFraction(0.5f); host.StepSeconds(0.6f); }

    /// <summary>
    /// Holds the modifier only around the action, so presses and interactions after it count as
    /// plain ones.
    /// </summary>
    private static void With(GameHost host, KeyCode modifier, System.Action action)
    {
        host.Hold(modifier);
        action();
        host.Release(modifier);
    }

    /// <summary>
    /// The true argument makes the search include inactive children, since the indicator being
    /// checked may be hidden; First throws if no child has that name.
    /// </summary>
    private static bool Shown(GameObject piece, string child) => piece.GetComponentsInChildren<Transform>(true).First(t => t.name == child).gameObject.activeSelf;

    [Fact]
    public void ReceiverSettingsByKeysShowInHoverAndIndicators()
    {
        GameHost host = Signalled(out _);
        GameObject lamp = host.Place("railtrackLampReciver_bal", new Vector3(3f, 0f, 0f));
        host.Step();
        // Shift+E opens the text prompt for the signal name, which AnswerText then fills.
        With(host, KeyCode.LeftShift, () => host.Interact(lamp));
        Assert.Equal("Signal name", TextInput.instance.m_topic);
        host.AnswerText("go");
        // Plain E cycles the default state; one press from the placed state gives red.
        host.Interact(lamp);
        Assert.Equal("Default state: red", host.LastMessage);
        // Two Alt+E presses step the event state to green.
        With(host, KeyCode.LeftAlt, () => { host.Interact(lamp); host.Interact(lamp); });
        Assert.Equal("Event state: green", host.LastMessage);
        Assert.Equal("green", EmitterTests.Lamp(lamp)); // the event state is previewed for 2 s
        // 2.1 s is just past the preview, so the lamp falls back to its default red.
        host.StepSeconds(2.1f);
        Assert.Equal("red", EmitterTests.Lamp(lamp));

        host.Hovered = lamp;
        // On the hovered lamp, Shift with Equals and Shift with KeypadPlus each add a second of
        // delay: 0 + 1 + 1 = 2 s.
        With(host, KeyCode.LeftShift, () => { host.Press(KeyCode.Equals); host.Press(KeyCode.KeypadPlus); });
        // Alt with four Equals and then Minus sets the uphold to 4 − 1 = 3 s.
        With(host, KeyCode.LeftAlt, () => { for (int i = 0; i < 4; i++) host.Press(KeyCode.Equals); host.Press(KeyCode.Minus); });
        host.Press(KeyCode.Equals); // neither held: nothing
        host.Step();
        // The plain E action is shown in yellow and the modified ones in orange, and the preview
        // is reported as enabled.
        Assert.Equal("Signal Light Receiver\n[<color=yellow><b>E</b></color>] Default State: red\n"
            + "[<color=orange><b>Shift+E</b></color>] Signal: go\n[<color=orange><b>Alt+E</b></color>] Event State: green\n"
            + "[<color=orange><b>Shift + / -</b></color>] Delay: 2s\n[<color=orange><b>Alt + / -</b></color>] Uphold: 3s\nPreview: enabled",
            host.HoverText);
        host.Hovered = null;

        // The door shows its indicators: named and idle, then signalled.
        GameObject door = host.Place("railSignalDoor_bal", new Vector3(0f, 0f, 3f));
        host.Step();
        Assert.False(Shown(door, "signal_configured") || Shown(door, "signal_recived"));
        With(host, KeyCode.LeftShift, () => host.Interact(door));
        host.AnswerText("go");
        host.StepSeconds(0.3f);
        // Once the door is named and unsignalled, only signal_configured is active.
        Assert.True(Shown(door, "signal_configured") && !Shown(door, "signal_recived"));

        // Delay 2 s, then the event state held 3 s although the signal goes on.
        Night(host);
        // After Night's 0.6 s the door already shows signal_recived, but the lamp is still red
        // inside its 2 s delay.
        Assert.Equal("red", EmitterTests.Lamp(lamp));
        Assert.True(!Shown(door, "signal_configured") && Shown(door, "signal_recived"));
        host.StepSeconds(2.2f);
        // At about 2.8 s the delay has run out and the lamp shows its event state.
        Assert.Equal("green", EmitterTests.Lamp(lamp));
        host.StepSeconds(2.1f);
        // At about 4.9 s the event, begun near 2 s, is still inside its 3 s uphold.
        Assert.Equal("green", EmitterTests.Lamp(lamp));
        host.StepSeconds(1.1f);
        // At about 6 s the uphold has ended, so the lamp returns to red while the emitter still
        // signals.
        Assert.Equal("red", EmitterTests.Lamp(lamp));
    }

    [Fact]
    public void LampShowsItsEventStateWhileSignalledAndItsDefaultOtherwise()
    {
        GameHost host = Signalled(out _);
        // The asserts below show this lamp's default as off and its event state as green.
        GameObject lamp = EmitterTests.PlaceLamp(host, new Vector3(3f, 0f, 0f), "go");
        Assert.Equal("off", EmitterTests.Lamp(lamp));
        Night(host);
        Assert.Equal("green", EmitterTests.Lamp(lamp));
        Day(host);
        // With no delay or uphold set, daylight returns the lamp to off within Day's 0.6 s.
        Assert.Equal("off", EmitterTests.Lamp(lamp));
    }

    [Fact]
    public void DoorOpensOnASignalAndTakesItsNameAndEventStateThroughTheDoorKeys()
    {
        GameHost host = Signalled(out _);
        GameObject door = host.Place("railSignalDoor_bal", new Vector3(0f, 0f, 3f));
        host.Step();
        With(host, KeyCode.LeftShift, () => Assert.True(host.Interact(door)));
        Assert.Equal("Signal name", TextInput.instance.m_topic);
        host.AnswerText("go");
        ZDO zdo = door.GetComponent<ZNetView>().GetZDO();
        Transform leaf = door.transform.Find("door");
        string hover = host.Hover(door);
        // The hover gives the plain E action, the default Closed, and the event as the opposite of
        // that default.
        Assert.Contains("[E] Open\nDefault: Closed\n", hover);
        Assert.Contains("Signal: go\nEvent: Open (opposite)", hover);

        Night(host);
        // s_state 1 is open, and the leaf's local Y angle reaches 90 degrees within the 0.6 s.
        Assert.Equal(1, zdo.GetInt(ZDOVars.s_state));
        Assert.Equal(90f, leaf.localEulerAngles.y, 1);
        Day(host);
        Assert.Equal(0, zdo.GetInt(ZDOVars.s_state));

        // Alt+E: the signal closes it; E alone still works the door by hand.
        With(host, KeyCode.LeftAlt, () => host.Interact(door));
        Assert.Equal(0, zdo.GetInt(ZDOVars.s_state));
        // Plain E still toggles the door by hand, after which the hover reports the default as
        // Open.
        host.Interact(door);
        Assert.NotEqual(0, zdo.GetInt(ZDOVars.s_state));
        Assert.Contains("Default: Open\n", host.Hover(door));
        Night(host);
        // With an open default the signal closes the door (state 0, leaf back at 0 degrees) and
        // daylight opens it again.
        Assert.Equal(0, zdo.GetInt(ZDOVars.s_state));
        Assert.Equal(0f, leaf.localEulerAngles.y, 1);
        Day(host);
        Assert.Equal(1, zdo.GetInt(ZDOVars.s_state));
    }

    [Fact]
    public void LiftGateArmSwingsWithTheSignalAndByHand()
    {
        GameHost host = Signalled(out _);
        GameObject gate = host.Place("railSignalLiftGate_bal", new Vector3(0f, 0f, -3f));
        host.Step();
        var lift = gate.GetComponent<BrivovelLiftGate>();
        Transform arm = gate.transform.Find("gate_pivot");
        Transform gear = gate.transform.Find("gear_static/gear-pivot");
        With(host, KeyCode.LeftShift, () => host.Interact(gate));
        host.AnswerText("go");
        Assert.StartsWith("Lift Gate State: Closed\n[<color=yellow><b>E</b></color>] Open\nDefault: Closed", host.Hover(gate));

        // The fraction is set and 1.5 s stepped directly, so the gate is caught mid-swing.
        EnvMan.instance.SetDayFraction(0.9f);
        host.StepSeconds(1.5f);
        Assert.Equal(BrivovelLiftGateState.Opening, lift.GetState());
        // Part way through its travel the arm lies between 20 and 65 degrees and the gear has
        // turned away from 0.
        Assert.InRange(arm.localEulerAngles.x, 20f, 65f);
        Assert.InRange(gear.localEulerAngles.x, 1f, 359f);
        host.StepSeconds(1.5f);
        Assert.Equal(BrivovelLiftGateState.Open, lift.GetState());
        // After 3 s in all the arm rests at 85 degrees.
        Assert.Equal(85f, arm.localEulerAngles.x, 1);
        Day(host);
        // Day's 0.6 s plus 2 s brings the arm back to 0 and the state to Closed.
        host.StepSeconds(2f);
        Assert.Equal(BrivovelLiftGateState.Closed, lift.GetState());
        Assert.Equal(0f, arm.localEulerAngles.x, 1);

        // Plain E opens and closes the gate by hand, each swing done within 2.1 s, and the hover's
        // action label follows the state.
        host.Interact(gate);
        host.StepSeconds(2.1f);
        Assert.Equal(BrivovelLiftGateState.Open, lift.GetState());
        Assert.Contains("State: Open\n[<color=yellow><b>E</b></color>] Close", host.Hover(gate));
        host.Interact(gate);
        host.StepSeconds(2.1f);
        Assert.Equal(BrivovelLiftGateState.Closed, lift.GetState());
    }

    [Fact]
    public void RailReceiversSwitchStopSpeedAndBridgeOnTheirRailsWithDelayUpholdAndTheDriversOverride()
    {
        GameHost host = Signalled(out _);
        // The rail receivers sit on the X axis, at most 15 m from the emitter at the origin.
        GameObject[] rails =
        {
            host.Place("railtrackSwitchLeft_bal", new Vector3(5f, 0f, 0f)),
            host.Place("railtrackSignalStopReceiver_bal", new Vector3(10f, 0f, 0f)),
            host.Place("railtrackSpeed_bal", new Vector3(-5f, 0f, 0f)),
            host.Place("railtrackDrawbridge10m_bal", new Vector3(-15f, 0f, 0f)),
        };
        host.Step();
        foreach (GameObject rail in rails)
        {
            With(host, KeyCode.LeftShift, () => host.Interact(rail));
            host.AnswerText("go");
        }
        BCSRailPiece switchRail = rails[0].GetComponent<BCSRailPiece>();
        var stop = rails[1].GetComponent<BCSRailSignalStopReceiver>();
        var speed = rails[2].GetComponent<BCSRailSignalSpeedReciver>();
        var bridge = rails[3].GetComponent<BCSDrawbridgeRail>();
        // Packs switch direction, stop mode and activity, speed impulse and bridge state into one
        // string so each check is a single assert.
        string State() => $"{switchRail.GetSwitchDirection()} {stop.GetCurrentStopMode()}:{stop.IsStopActive()} {speed.GetImpulse()} {bridge.GetState()}";
        // Unsignalled defaults: switch Left, no stop, impulse 8, bridge lowered.
        Assert.Equal("Left None:False 8 Lowered", State());

        Night(host);
        // Each receiver takes its event state at once: switch Right, stop mode Both and active,
        // impulse −5, and the bridge starts raising.
        Assert.Equal("Right Both:True -5 Raising", State());
        Assert.True(rails[2].transform.Find("slow").gameObject.activeSelf);
        // The bridge finishes raising within 3 s.
        host.StepSeconds(3f);
        Assert.Equal("Raised", bridge.GetState().ToString());
        Day(host);
        Assert.Equal("Left None:False 8 Lowering", State());
        // The extra 3 s lets the bridge finish lowering before the cart is placed.
        host.StepSeconds(3f);

        // The driver's toggle from a powered cart on the switch holds it 10 s against signals,
        // then the signalled direction returns.
        GameObject cart = host.Place("RailPowerWagon_bal", new Vector3(5f, 0.2f, 0f));
        // The cart settles on the switch rail for 1 s, then the player is moved beside it and
        // takes the seat.
        host.StepSeconds(1f);
        host.Player.transform.position = new Vector3(6f, 0f, 0f);
        host.Interact(cart.transform.Find("seat").gameObject);
        Night(host);
        Assert.Equal(BCSRailSwitchDirection.Right, switchRail.GetSwitchDirection());
        // Shift+E on the cart's engine switch flips the switch under it against the signal.
        With(host, KeyCode.LeftShift, () => host.Interact(cart.transform.Find("engine_switch").gameObject));
        Assert.Equal("Switch manual override", host.LastMessage);
        Assert.Equal(BCSRailSwitchDirection.Left, switchRail.GetSwitchDirection());
        // Day and Night take 1.2 s, and 3 s more makes 4.2 s after the toggle, so the override
        // still holds Left.
        Day(host);
        Night(host);
        host.StepSeconds(3f);
        Assert.Equal(BCSRailSwitchDirection.Left, switchRail.GetSwitchDirection());
        host.StepSeconds(6f);
        // At 10.2 s the 10 s override has lapsed and the signalled Right returns.
        Assert.Equal(BCSRailSwitchDirection.Right, switchRail.GetSwitchDirection());
        Day(host);

        // Delay 1 s and uphold 2 s on the switch.
        host.Hovered = rails[0];
        // Shift + once gives a 1 s delay; Alt + twice gives a 2 s uphold.
        With(host, KeyCode.LeftShift, () => host.Press(KeyCode.Equals));
        With(host, KeyCode.LeftAlt, () => { host.Press(KeyCode.Equals); host.Press(KeyCode.Equals); });
        host.Step();
        Assert.Contains("Delay: 1s", host.HoverText);
        Assert.Contains("Uphold: 2s", host.HoverText);
        host.Hovered = null;
        Night(host);
        Assert.Equal(BCSRailSwitchDirection.Left, switchRail.GetSwitchDirection());
        host.StepSeconds(1.2f);
        // At 1.8 s the 1 s delay has passed and the switch turns Right.
        Assert.Equal(BCSRailSwitchDirection.Right, switchRail.GetSwitchDirection());
        host.StepSeconds(1.1f);
        // At 2.9 s the event, begun near 1 s, is still inside its 2 s uphold.
        Assert.Equal(BCSRailSwitchDirection.Right, switchRail.GetSwitchDirection());
        host.StepSeconds(1.3f);
        // At 4.2 s the uphold has ended and the switch is back to Left while the night signal goes
        // on.
        Assert.Equal(BCSRailSwitchDirection.Left, switchRail.GetSwitchDirection());
    }

    [Fact]
    public void AnUpholdEndsTheEventWhenASecondEmitterJoinedIt()
    {
        GameHost host = Signalled(out _);
        // A second emitter named "go", one metre from the first, signals together with it.
        EmitterTests.Name(host, host.Place("daycycleSignalEmitter_bal", new Vector3(0f, 0f, 1f)), "go");
        GameObject[] pieces =
        {
            EmitterTests.PlaceLamp(host, new Vector3(3f, 0f, 0f), "go"),
            host.Place("railSignalDoor_bal", new Vector3(0f, 0f, 3f)),
            host.Place("railSignalLiftGate_bal", new Vector3(0f, 0f, -3f)),
            host.Place("railtrackSwitchLeft_bal", new Vector3(5f, 0f, 0f)),
            host.Place("railtrackSignalStopReceiver_bal", new Vector3(10f, 0f, 0f)),
            host.Place("railtrackSpeed_bal", new Vector3(-5f, 0f, 0f)),
            host.Place("railtrackDrawbridge10m_bal", new Vector3(-15f, 0f, 0f)),
        };
        host.Step();
        foreach (GameObject piece in pieces)
        {
            // The lamp from PlaceLamp already has its name, so only the other pieces go through
            // Shift+E.
            if (piece != pieces[0]) { With(host, KeyCode.LeftShift, () => host.Interact(piece)); host.AnswerText("go"); }
            host.Hovered = piece;
            With(host, KeyCode.LeftAlt, () => { for (int i = 0; i < 4; i++) host.Press(KeyCode.Equals); }); // uphold 4 s, past the bridge's and gate's travel
            host.Hovered = null;
            host.StepSeconds(0.3f); // the keys reach only the piece looked at in the last 0.25 s
        }
        ZDO door = pieces[1].GetComponent<ZNetView>().GetZDO();
        var gate = pieces[2].GetComponent<BrivovelLiftGate>();
        BCSRailPiece switchRail = pieces[3].GetComponent<BCSRailPiece>();
        var stop = pieces[4].GetComponent<BCSRailSignalStopReceiver>();
        var speed = pieces[5].GetComponent<BCSRailSignalSpeedReciver>();
        var bridge = pieces[6].GetComponent<BCSDrawbridgeRail>();
        // Lamp colour, door s_state, gate state, switch direction, stop activity, speed impulse
        // and bridge state, in that order.
        string State() => $"{EmitterTests.Lamp(pieces[0])} {door.GetInt(ZDOVars.s_state)} {gate.GetState()} {switchRail.GetSwitchDirection()} {stop.IsStopActive()} {speed.GetImpulse()} {bridge.GetState()}";

        Night(host);
        // With both emitters signalling, every receiver is in its event state after Night.
        Assert.Equal("green 1 Opening Right True -5 Raising", State());
        // The hover names the configured default and its opposite, not the bridge's state now.
        Assert.Contains("Default: Lowered / passable\n[<color=orange><b>Shift+E</b></color>] Signal: go\nEvent: Raised / blocked", host.Hover(pieces[6]));
        // 4.3 s more makes 4.9 s since night, past the 4 s uphold, so every piece falls back to
        // its default while both emitters still signal.
        host.StepSeconds(4.3f);
        Assert.Equal("off 0 Closing Left False 8 Lowering", State());
    }
}
