/*
 * Checks that the drawbridge's animation audio goes to the host's ambient mixer group, both on the
 * registered prefab and on every AudioSource of a placed copy. It also checks that the
 * debug-logging entry in the plugin config drives AudioRoutingService.DebugLogging and makes a
 * fresh world load log the routing line.
 */
using System.Linq;
using BepInEx.Configuration;
using Brivovel.Shared;
using UnityEngine;
using Xunit;

public class AudioRoutingTests
{
    [Fact]
    public void LorviRiaSoundsPlayThroughTheGamesAmbientMixerGroup()
    {
        GameHost host = World.Load();
        GameObject drawbridge = host.Scene.GetPrefab("railtrackDrawbridge10m_bal");
        AudioSource prefabSound = drawbridge.transform.Find("drawbridge_animation_audio").GetComponent<AudioSource>();
        // Asserting the mixer is non-null first stops the Assert.Same below from passing when both
        // sides are null.
        Assert.NotNull(AudioMan.instance.m_ambientMixer);
        Assert.Same(AudioMan.instance.m_ambientMixer, prefabSound.outputAudioMixerGroup);

        GameObject placed = host.Place("railtrackDrawbridge10m_bal", new Vector3(0f, 0f, 10f));
        // Passing true includes inactive children, so disabled audio objects in the placed
        // drawbridge are checked as well.
        Assert.All(placed.GetComponentsInChildren<AudioSource>(true), s => Assert.Same(AudioMan.instance.m_ambientMixer, s.outputAudioMixerGroup));
    }

    [Fact]
    public void DebugLoggingFollowsItsConfigEntry()
    {
        World.Load();
        ConfigFile config = GameHost.Plugins.OfType<DalmeRia.Launch>().Single().Config;
        Assert.True(config.TryGetEntry("Debug", "EnableAudioRoutingDebugLogging", out ConfigEntry<bool> entry));
        try
        {
            entry.Value = true;
            Assert.True(AudioRoutingService.DebugLogging);
            // Noting the log length before the second load limits the search to lines written by
            // that load, so output from the first load cannot satisfy the check.
            int from = Debug.Lines.Count;
            World.Load();
            Assert.Contains(Debug.Lines.Skip(from), l => l.Contains("[AudioRouting] Routed drawbridge_animation_audio to Ambient"));
        }
        finally { entry.Value = false; }
        // Once the finally block has reset the entry, the service flag must follow it back to
        // false, so the flag tracks the entry in both directions.
        Assert.False(AudioRoutingService.DebugLogging);
    }
}
