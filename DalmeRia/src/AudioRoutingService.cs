using System;
using System.Collections.Generic;
using UnityEngine;

namespace Brivovel.Shared
{
    /// <summary>
    /// Routes the mod's AudioSources to the game's mixer group for sounds (AudioMan.m_ambientMixer), so
    /// the game's volume settings apply to them. Process runs at plug-in start, before the game's
    /// AudioMan exists, and remembers the sources; OnAudioManAwake routes them once the AudioMan is
    /// awake. Instances placed later are copies of the routed prefabs and keep the group.
    /// </summary>
    public static class AudioRoutingService
    {
        public static bool DebugLogging = false;
        private static Action<string> logDebug = message => Debug.Log(message);
        private static Action<string> logWarning = message => Debug.LogWarning(message);
        private static Action<string> logError = message => Debug.LogError(message);
        private static readonly List<AudioSource> sources = new List<AudioSource>();

        public static void ConfigureLogging(Action<string> debug, Action<string> warning, Action<string> error)
        {
            logDebug = debug ?? logDebug;
            logWarning = warning ?? logWarning;
            logError = error ?? logError;
        }

        public static void Process(IEnumerable<GameObject> prefabs)
        {
            if (prefabs == null)
            {
                logError("[AudioRouting] No prefabs to process.");
                return;
            }
            foreach (GameObject prefab in prefabs)
            {
                // Inactive children are included: cart, drawbridge and gate sounds sit under
                // inactive objects.
                foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
                {
                    if (sources.Contains(source)) continue;
                    sources.Add(source);
                    if (DebugLogging) logDebug($"[AudioRouting] Found AudioSource on {prefab.name}/{source.name}");
                }
            }
            if (DebugLogging) logDebug($"[AudioRouting] {sources.Count} AudioSources remembered.");
        }

        public static void OnAudioManAwake(AudioMan audioMan)
        {
            if (audioMan == null)
            {
                logWarning("[AudioRouting] AudioMan missing; sounds keep their own output.");
                return;
            }
            if (audioMan.m_ambientMixer == null)
            {
                logWarning("[AudioRouting] AudioMan has no ambient mixer group; sounds keep their own output.");
                return;
            }
            sources.RemoveAll(source => source == null);
            foreach (AudioSource source in sources)
            {
                source.outputAudioMixerGroup = audioMan.m_ambientMixer;
                if (DebugLogging) logDebug($"[AudioRouting] Routed {source.name} to {audioMan.m_ambientMixer.name}");
            }
        }
    }
}
