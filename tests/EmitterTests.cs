/*
 * Checks the rail, presence and day/night signal emitters by whether a receiver lamp under the
 * same signal name turns green. Helpers place and set up lamps, name pieces and send modifier+E
 * presses; Drive moves an object frame by frame and records where the lamp changed, and Changes
 * compares those places within 0.6 m. Held Shift, Alt or Ctrl picks which setting E cycles, and
 * range keys act only while a piece is hovered. The registry test shows that signals reach only
 * lamps with the same name within range.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Issue 13: the three signal emitters and the registry, each checked against a lamp.</summary>
public class EmitterTests
{
    /// <summary>The lamp's shown state: the active child of its `states`.</summary>
    internal static string Lamp(GameObject lamp)
    {
        Transform states = lamp.transform.Find("states");
        // The names of the active children, joined by commas: one active child gives "green" or
        // "off", and none gives an empty string.
        return string.Join(",", Enumerable.Range(0, states.childCount).Select(states.GetChild)
            .Where(t => t.gameObject.activeSelf).Select(t => t.name));
    }

    /// <summary>A lamp named like the signal, showing "green" on a signal ("off" otherwise).</summary>
    internal static GameObject PlaceLamp(GameHost host, Vector3 at, string signal)
    {
        GameObject lamp = host.Place("railtrackLampReciver_bal", at);
        // Shift+E opens the name prompt, then two Alt+E presses step the lamp's display setting.
        host.Hold(KeyCode.LeftShift);
        host.Interact(lamp);
        host.Release(KeyCode.LeftShift);
        host.AnswerText(signal);
        host.Hold(KeyCode.LeftAlt);
        host.Interact(lamp);
        host.Interact(lamp);
        host.Release(KeyCode.LeftAlt);
        host.StepSeconds(2.1f); // the event-state preview ends
        return lamp;
    }

    internal static void Name(GameHost host, GameObject piece, string signal)
    {
        // Plain E opens the name prompt, which is answered with the signal name.
        host.Interact(piece);
        host.AnswerText(signal);
    }

    private static void ShiftE(GameHost host, GameObject piece, KeyCode modifier = KeyCode.LeftShift)
    {
        host.Hold(modifier);
        host.Interact(piece);
        host.Release(modifier);
    }

    /// <summary>Steps frame by frame, moving the object; returns the lamp's changes with where they happened.</summary>
    private static List<(string State, float Z)> Drive(GameHost host, Transform mover, GameObject lamp, float toZ, float seconds)
    {
        var changes = new List<(string, float)>();
        string shown = Lamp(lamp);
        Vector3 from = mover.position;
        // frames = ceil(seconds / FrameTime), so at least the requested time is stepped. The lerp
        // fraction i/frames ends exactly at toZ, and only z moves; four frames from z 0 to 20 pass
        // 5, 10, 15 and 20.
        int frames = Mathf.CeilToInt(seconds / GameHost.FrameTime);
        for (int i = 1; i <= frames; i++)
        {
            mover.position = Vector3.Lerp(from, new Vector3(from.x, from.y, toZ), (float)i / frames);
            host.Step();
            // Only transitions are recorded, each with the z at which the frame first showed it.
            if (Lamp(lamp) != shown) changes.Add((shown = Lamp(lamp), mover.position.z));
        }
        return changes;
    }

    /// <summary>The lamp changed to these states at these places, give or take a few frames.</summary>
    private static void Changes(IEnumerable<(string State, float Z)> actual, params (string State, float Z)[] expected)
    {
        // The states must match in order and count; then each z must lie within 0.6 m, so an
        // expected 8.5 accepts 7.9 to 9.1.
        Assert.Equal(expected.Select(e => e.State), actual.Select(a => a.State));
        foreach (var (e, a) in expected.Zip(actual)) Assert.InRange(a.Z, e.Z - 0.6f, e.Z + 0.6f);
    }

    [Fact]
    public void EmitterAsksForItsNameCyclesItsSettingsAndTakesRangeKeysWhileHovered()
    {
        GameHost host = World.Load();
        GameObject dayNight = host.Place("daycycleSignalEmitter_bal", new Vector3(0f, 0f, 5f));
        host.Step();

        host.Interact(dayNight);
        Assert.Equal("Signal name", TextInput.instance.m_topic);
        // The padded name shows as "yard" in the hover, so it is trimmed.
        host.AnswerText("  yard ");
        ShiftE(host, dayNight);
        Assert.Equal("Signal mode: Daylight", host.LastMessage);

        // Range keys act only while the emitter is hovered: 80 presses of KeypadPlus stop at 100,
        // the same number as the DayNightSignalMaximumRange default, and after unhovering Minus
        // changes nothing.
        host.Hovered = dayNight;
        host.Press(KeyCode.Equals);
        host.Press(KeyCode.Minus);
        host.Press(KeyCode.Minus);
        Assert.Contains("Signal: yard\n", host.HoverText);
        Assert.Contains("Mode: Daylight", host.HoverText);
        Assert.Contains("Range: 24/100m", host.Hover(dayNight));
        for (int i = 0; i < 80; i++) host.Press(KeyCode.KeypadPlus);
        Assert.Contains("Range: 100/100m", host.Hover(dayNight));
        host.Hovered = null;
        host.StepSeconds(0.3f);
        host.Press(KeyCode.Minus);
        Assert.Contains("Range: 100/100m", host.Hover(dayNight));

        GameObject presence = host.Place("pressenceSignalEmitter_bal", new Vector3(0f, 0f, 20f));
        host.Step();
        ShiftE(host, presence);
        ShiftE(host, presence, KeyCode.LeftAlt);
        ShiftE(host, presence, KeyCode.LeftControl);
        // Skip(1) drops the earlier day/night "Signal mode" message; on the presence emitter,
        // Shift cycles the target, Alt the event and Ctrl the shape.
        Assert.Equal(new[] { "Target: Monsters", "Event: Entered", "Shape: Directional" }, host.Player.m_messages.Skip(1));
        string hover = host.Hover(presence);
        Assert.Contains("Target: Monsters", hover);
        Assert.Contains("Event: Entered", hover);
        Assert.Contains("Shape: Directional", hover);
        Assert.Contains("Range: 5m", hover);

        GameObject rail = host.Place("railtrackSignalEmitter_bal", new Vector3(0f, 0f, 30f));
        host.Step();
        ShiftE(host, rail);
        Assert.Equal("Signal mode: TrainEntered", host.LastMessage);
        // The rail emitter starts at 5 m of a 50 m maximum, matching the SignalMaximumRange
        // default.
        Assert.Contains("Range: 5/50m", host.Hover(rail));
    }

    [Fact]
    public void RailEmitterAttachesToItsRailAndSignalsPerModeAsACartPasses()
    {
        GameHost host = World.Load();
        host.Place("railtrack4m_bal", new Vector3(0f, 0f, 10f));
        GameObject emitter = host.Place("railtrackSignalEmitter_bal", new Vector3(1.2f, 0f, 10f));
        GameObject loose = host.Place("railtrackSignalEmitter_bal", new Vector3(8f, 0f, 10f));
        host.StepSeconds(0.5f);
        // The emitter 1.2 m beside the rail reports Connected, and the one 8 m away does not.
        Assert.StartsWith("Cart Signal Emitter (Connected)", host.Hover(emitter));
        Assert.StartsWith("Cart Signal Emitter (Disconnected)", host.Hover(loose));
        Name(host, emitter, "rail");
        GameObject lamp = PlaceLamp(host, new Vector3(3f, 0f, 10f), "rail");
        Transform cart = host.Place("RailCargoWagon_bal", new Vector3(0f, 0.2f, 0f)).transform;
        // With a 1.4 m cart centred on its recorded z, its front meets the box edge at 8.75 when z
        // is 8.05 and its rear clears 11.25 at 11.95, each within 0.6 m of the expected 8.5 and
        // 12.1.
        host.Step();

        // On sensor: lit while the cart is in the detector box (z 8.75..11.25, the cart 1.4 m long).
        Changes(Drive(host, cart, lamp, 20f, 4f), ("green", 8.5f), ("off", 12.1f));
        ShiftE(host, emitter); // entered: a pulse as it comes in (from the far side now)
        // Coming from z 20, the lamp lights as the cart enters and goes off about 0.3 m later.
        Changes(Drive(host, cart, lamp, 10f, 4f), ("green", 11.95f), ("off", 11.65f));
        ShiftE(host, emitter); // exited: a pulse as it leaves
        // Driving back to 0 gives a short pulse as the cart leaves the box.
        Changes(Drive(host, cart, lamp, 0f, 4f), ("green", 7.75f), ("off", 7.45f));
        ShiftE(host, emitter); // stopped: lit once it stands in the box half a second
        // Two seconds of driving to z 10 change nothing while it moves; after half a second
        // standing there the lamp lights, and it goes off as soon as the cart moves off.
        Assert.Empty(Drive(host, cart, lamp, 10f, 2f));
        Changes(Drive(host, cart, lamp, 10f, 1f), ("green", 10f));
        Changes(Drive(host, cart, lamp, 20f, 2f), ("off", 10.1f));
        ShiftE(host, emitter); // moving: lit while it moves in the box
        // The two drives are joined so the lamp lights on the way in (around 11.3) and goes off
        // once the cart stands at 10.
        Changes(Drive(host, cart, lamp, 10f, 2f).Concat(Drive(host, cart, lamp, 10f, 1f)), ("green", 11.3f), ("off", 10f));

        ShiftE(host, emitter); // on sensor again; taking the emitter down ends its signal
        host.StepSeconds(0.5f);
        Assert.Equal("green", Lamp(lamp));
        // Destroying the signalling emitter turns the lamp off within one frame.
        ZNetScene.instance.Destroy(emitter);
        host.Step();
        Assert.Equal("off", Lamp(lamp));
    }

    [Fact]
    public void RailEmitterPulsesOnEnterAndExitAlsoWhenItsTriggerReportsTheCartBetweenTicks()
    {
        GameHost host = World.Load();
        host.Place("railtrack4m_bal", new Vector3(0f, 0f, 10f));
        GameObject emitter = host.Place("railtrackSignalEmitter_bal", new Vector3(1.2f, 0f, 10f));
        host.StepSeconds(0.5f);
        Name(host, emitter, "rail");
        GameObject lamp = PlaceLamp(host, new Vector3(3f, 0f, 10f), "rail");
        Transform cart = host.Place("RailCargoWagon_bal", new Vector3(0f, 0.2f, 0f)).transform;
        // This pulse ends around z 9, while the exit pulse matches the one seen without a body.
        cart.gameObject.AddComponent<Rigidbody>().isKinematic = true; // the detector's trigger hears a moving body
        host.Step();

        ShiftE(host, emitter); // entered
        Changes(Drive(host, cart, lamp, 20f, 4f), ("green", 8.5f), ("off", 9f));
        ShiftE(host, emitter); // exited
        Changes(Drive(host, cart, lamp, 0f, 4f), ("green", 7.75f), ("off", 7.45f));
    }

    [Fact]
    public void RailEmitterShrunkWhileSignallingStillStopsTheLampNowOutOfRange()
    {
        GameHost host = World.Load();
        host.Place("railtrack4m_bal", new Vector3(0f, 0f, 10f));
        GameObject emitter = host.Place("railtrackSignalEmitter_bal", new Vector3(1.2f, 0f, 10f));
        host.StepSeconds(0.5f);
        Name(host, emitter, "rail");
        GameObject lamp = PlaceLamp(host, new Vector3(5f, 0f, 10f), "rail");
        Transform cart = host.Place("RailCargoWagon_bal", new Vector3(0f, 0.2f, 10f)).transform;
        // The cart is placed right in the box, so the lamp is green after half a second.
        host.StepSeconds(0.5f);
        Assert.Equal("green", Lamp(lamp));

        host.Hovered = emitter;
        host.Press(KeyCode.Minus);
        host.Press(KeyCode.Minus); // range 3 m: the lamp, 3.8 m away, is out of it now
        // The lamp has left the receiver list, yet moving the cart out still turns it off, so the
        // stop reaches the lamp that got the start.
        Assert.Contains("Receivers: 0", host.Hover(emitter));
        host.Hovered = null;
        cart.position = new Vector3(0f, 0.2f, 0f);
        host.StepSeconds(0.5f);
        Assert.Equal("off", Lamp(lamp));
    }

    [Fact]
    public void PresenceEmitterSignalsForItsTargetInItsShapePerEvent()
    {
        GameHost host = World.Load();
        GameObject emitter = host.Place("pressenceSignalEmitter_bal", new Vector3(0f, 0f, 20f));
        host.Step();
        Name(host, emitter, "hall");
        GameObject lamp = PlaceLamp(host, new Vector3(3f, 0f, 20f), "hall");
        Transform player = host.Player.transform;

        // Players, zone, present: lit while the player is within range.
        Changes(Drive(host, player, lamp, 20f, 2f), ("green", 16f));
        Changes(Drive(host, player, lamp, 30f, 2f), ("off", 26f));

        // Monsters: the player is ignored, a creature with an AI counts; Tamed: only once tamed.
        ShiftE(host, emitter);
        // A creature built by hand: the character layer, a collider raised 1 m, MonsterAI and
        // Character. In Monsters mode the player is ignored, and the troll lights the lamp around
        // z 22.4.
        var troll = new GameObject("Troll");
        troll.layer = LayerMask.NameToLayer("character");
        troll.transform.position = new Vector3(0f, 0f, 40f);
        troll.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
        troll.AddComponent<MonsterAI>();
        Character creature = troll.AddComponent<Character>();
        Assert.Empty(Drive(host, player, lamp, 20f, 2f));
        Changes(Drive(host, troll.transform, lamp, 20f, 2f), ("green", 22.4f));
        // Tamed mode shows off until m_tamed is set, then green within a second.
        ShiftE(host, emitter);
        host.StepSeconds(1f);
        Assert.Equal("off", Lamp(lamp));
        creature.m_tamed = true;
        host.StepSeconds(1f);
        Assert.Equal("green", Lamp(lamp));
        ShiftE(host, emitter); // everything
        ShiftE(host, emitter); // players
        // Both are moved out to z 40 so the event modes below start with the zone empty.
        Drive(host, troll.transform, lamp, 40f, 1f);
        Drive(host, player, lamp, 40f, 1f);

        // Events with the player: entered and exited give a short pulse, stopped and moving follow the walk.
        ShiftE(host, emitter, KeyCode.LeftAlt);
        // Entered gives green at about 21.6; the second drive holds the player at 20 long enough
        // for the pulse to end.
        Changes(Drive(host, player, lamp, 20f, 2f).Concat(Drive(host, player, lamp, 20f, 1.5f)), ("green", 21.6f), ("off", 20f));
        ShiftE(host, emitter, KeyCode.LeftAlt);
        // Exited pulses as the player walks out toward 40.
        Changes(Drive(host, player, lamp, 40f, 2f), ("green", 26.2f), ("off", 33.8f));
        ShiftE(host, emitter, KeyCode.LeftAlt);
        // Stopped gives nothing while walking in and green once the player stands at 20.
        Drive(host, player, lamp, 20f, 2f);
        Changes(Drive(host, player, lamp, 20f, 2f), ("green", 20f));
        ShiftE(host, emitter, KeyCode.LeftAlt);
        // Moving shows off after standing 1.6 s, green while walking to 22 and off again on
        // stopping there.
        host.StepSeconds(1.6f);
        Assert.Equal("off", Lamp(lamp));
        Changes(Drive(host, player, lamp, 22f, 1f).Concat(Drive(host, player, lamp, 22f, 2f)), ("green", 21.24f), ("off", 22f));

        // Directional: only the box in front of it (local +Z, 6 m) counts, whatever the range.
        ShiftE(host, emitter, KeyCode.LeftAlt); // present
        // Ctrl+E makes the shape directional: at z 17, behind the emitter at 20, the lamp stays
        // off, and walking forward lights it around 21.13.
        ShiftE(host, emitter, KeyCode.LeftControl);
        Drive(host, player, lamp, 17f, 1f);
        Assert.Equal("off", Lamp(lamp));
        Changes(Drive(host, player, lamp, 24f, 2f), ("green", 21.13f));
    }

    [Fact]
    public void DayNightEmitterSignalsPerModeAsTheDayTurnsAndTurnsItsDial()
    {
        GameHost host = World.Load();
        GameObject emitter = host.Place("daycycleSignalEmitter_bal", new Vector3(0f, 0f, 5f));
        Name(host, emitter, "dusk");
        GameObject lamp = PlaceLamp(host, new Vector3(3f, 0f, 5f), "dusk");
        Transform dial = emitter.transform.Find("day_cycle_visual");

        // The dial's y angle is the day fraction times 360: 0.5 gives 180°, 0.9 gives 324° and 0.3
        // gives 108°.
        EnvMan.instance.SetDayFraction(0.5f);
        host.StepSeconds(1f);
        Assert.Equal("off", Lamp(lamp));
        Assert.Equal(180f, dial.localEulerAngles.y, 0);
        EnvMan.instance.SetDayFraction(0.9f);
        host.StepSeconds(1f);
        // The default mode signals at 0.9 but not at 0.5, and the "signal" child shows while it is
        // active.
        Assert.Equal("green", Lamp(lamp));
        Assert.Equal(324f, dial.localEulerAngles.y, 0);
        Assert.True(emitter.transform.Find("signal").gameObject.activeSelf);

        // Shift+E switches to daylight, which reverses this: off at 0.9, green at 0.3.
        host.Hold(KeyCode.LeftShift);
        host.Interact(emitter); // daylight
        host.Release(KeyCode.LeftShift);
        host.StepSeconds(1f);
        Assert.Equal("off", Lamp(lamp));
        EnvMan.instance.SetDayFraction(0.3f);
        host.StepSeconds(1f);
        Assert.Equal("green", Lamp(lamp));
        Assert.Equal(108f, dial.localEulerAngles.y, 0);
    }

    [Fact]
    public void RegistryHandsChangesToSameNamedReceiversInRangeAndADestroyedEmitterStopsThem()
    {
        GameHost host = World.Load();
        // At a day fraction of 0.5 the emitter does not signal when placed.
        EnvMan.instance.SetDayFraction(0.5f);
        GameObject emitter = host.Place("daycycleSignalEmitter_bal", new Vector3(0f, 0f, 5f));
        Name(host, emitter, "yard");
        // Lamps at 20 m and 30 m share the name, one 3 m away has another name, and held is 3 m
        // away on the other side.
        GameObject near = PlaceLamp(host, new Vector3(20f, 0f, 5f), "yard");
        GameObject far = PlaceLamp(host, new Vector3(30f, 0f, 5f), "yard");
        GameObject other = PlaceLamp(host, new Vector3(3f, 0f, 5f), "barn");
        GameObject held = PlaceLamp(host, new Vector3(-3f, 0f, 5f), "yard");
        host.Hovered = held;
        host.Hold(KeyCode.LeftAlt);
        // Alt+Equals while hovering sets the held lamp to uphold a start for 1 s.
        host.Press(KeyCode.Equals); // uphold 1 s: a start sent again would hold it longer
        host.Release(KeyCode.LeftAlt);
        host.Hovered = null;

        EnvMan.instance.SetDayFraction(0.9f);
        host.StepSeconds(0.6f);
        // After 0.6 s the near lamp is green, the far one is out of range, the other name is
        // ignored, and held is still green.
        Assert.Equal(new[] { "green", "off", "off", "green" }, new[] { near, far, other, held }.Select(Lamp));
        host.StepSeconds(2f);
        // Two seconds later near is still green but held is off, since the emitter sent its start
        // only once.
        Assert.Equal(new[] { "green", "off" }, new[] { near, held }.Select(Lamp));

        host.Place("railtrackLampReciver_bal", new Vector3(-20f, 0f, 5f)); // emitters look their receivers up again
        // Destroying the emitter turns the near lamp off within one frame.
        ZNetScene.instance.Destroy(emitter);
        host.Step();
        Assert.Equal("off", Lamp(near));
    }
}
