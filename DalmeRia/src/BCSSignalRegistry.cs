/*
 * A process-wide static registry of emitter and receiver objects, plus a timestamp table of
 * emitter ids that are currently broadcasting. Emitters keep their own receiver caches.
 * Registering a new receiver invalidates every cache, and unregistering a receiver removes it from
 * each cache. Entries whose network view is no longer valid are pruned at most once every 5 s by
 * the register, find and invalidate paths, and at once by the count queries. An emitter id counts
 * as alive for 3 s after its last MarkEmitterActive call, so active emitters must mark themselves
 * again within that window.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    public static class BCSSignalRegistry
    {
        /// <summary>
        /// The comparison is inclusive. An id seen at time 10 is alive through 13.0 and dead at
        /// 13.01.
        /// </summary>
        public const float ActiveEmitterGraceSeconds = 3f;

        private static readonly List<IBCSSignalEmitterCacheOwner> Emitters = new List<IBCSSignalEmitterCacheOwner>(128);
        private static readonly List<IBCSSignalReceiver> Receivers = new List<IBCSSignalReceiver>(128);
        private static readonly Dictionary<string, float> ActiveEmitterSeenTime = new Dictionary<string, float>(128);
        /// <summary>
        /// Kept in step with ActiveEmitterSeenTime, since every write or removal touches both
        /// dictionaries.
        /// </summary>
        private static readonly Dictionary<string, string> ActiveEmitterSignalName = new Dictionary<string, string>(128);
        private static readonly List<string> RemoveEmitterScratch = new List<string>(64);

        /// <summary>
        /// Starts at 0, so the first throttled call always runs a cleanup.
        /// </summary>
        private static float _nextCleanupTime;
        private const float CleanupInterval = 5f;

        public static void RegisterEmitter(IBCSSignalEmitterCacheOwner emitter)
        {
            CleanupInvalidReferencesIfNeeded();

            if (emitter == null)
                return;

            // The Contains check keeps the list free of duplicates, at the cost of a linear
            // search.
            if (!Emitters.Contains(emitter))
                Emitters.Add(emitter);
        }

        public static void RegisterEmitter(BCSSignalEmitter emitter)
        {
            // The typed overloads all forward to the interface version, so a single list holds
            // every kind of emitter.
            RegisterEmitter((IBCSSignalEmitterCacheOwner)emitter);
        }

        public static void RegisterPresenceEmitter(BCSPresenceSignalEmitter emitter)
        {
            RegisterEmitter((IBCSSignalEmitterCacheOwner)emitter);
        }

        public static void RegisterDayNightEmitter(BCSDayNightSignalEmitter emitter)
        {
            RegisterEmitter((IBCSSignalEmitterCacheOwner)emitter);
        }

        public static void UnregisterEmitter(IBCSSignalEmitterCacheOwner emitter)
        {
            if (emitter == null)
                return;

            Emitters.Remove(emitter);
        }

        public static void UnregisterEmitter(BCSSignalEmitter emitter)
        {
            UnregisterEmitter((IBCSSignalEmitterCacheOwner)emitter);
        }

        public static void UnregisterPresenceEmitter(BCSPresenceSignalEmitter emitter)
        {
            UnregisterEmitter((IBCSSignalEmitterCacheOwner)emitter);
        }

        public static void UnregisterDayNightEmitter(BCSDayNightSignalEmitter emitter)
        {
            UnregisterEmitter((IBCSSignalEmitterCacheOwner)emitter);
        }

        public static void MarkEmitterActive(string emitterId, string signalName)
        {
            if (string.IsNullOrEmpty(emitterId))
                return;

            ActiveEmitterSeenTime[emitterId] = Time.time;
            // Calling this again refreshes the timestamp. A null signal name is stored as an empty
            // string.
            ActiveEmitterSignalName[emitterId] = signalName ?? string.Empty;
        }

        public static void MarkEmitterStopped(string emitterId)
        {
            if (string.IsNullOrEmpty(emitterId))
                return;

            ActiveEmitterSeenTime.Remove(emitterId);
            ActiveEmitterSignalName.Remove(emitterId);
        }

        public static bool IsEmitterStillAlive(string emitterId)
        {
            if (string.IsNullOrEmpty(emitterId))
                return false;

            float seenAt;
            if (!ActiveEmitterSeenTime.TryGetValue(emitterId, out seenAt))
                return false;

            return Time.time - seenAt <= ActiveEmitterGraceSeconds;
        }

        public static void CleanupDeadActiveEmitters()
        {
            if (ActiveEmitterSeenTime.Count == 0)
                return;

            RemoveEmitterScratch.Clear();
            float now = Time.time;

            foreach (KeyValuePair<string, float> kvp in ActiveEmitterSeenTime)
            {
                if (now - kvp.Value > ActiveEmitterGraceSeconds)
                    RemoveEmitterScratch.Add(kvp.Key);
            }

            for (int i = 0; i < RemoveEmitterScratch.Count; i++)
            {
                string emitterId = RemoveEmitterScratch[i];
                ActiveEmitterSeenTime.Remove(emitterId);
                ActiveEmitterSignalName.Remove(emitterId);
            }

            RemoveEmitterScratch.Clear();
        }

        public static void RegisterReceiver(IBCSSignalReceiver receiver)
        {
            CleanupInvalidReferencesIfNeeded();

            if (receiver == null)
                return;

            // A receiver whose transform or network view is not yet valid is silently not
            // registered.
            if (!IsValidReceiver(receiver))
                return;

            if (!Receivers.Contains(receiver))
            {
                Receivers.Add(receiver);
                // Caches are invalidated only when a receiver is actually added, not on a
                // duplicate registration.
                InvalidateAllEmitterCaches();
            }
        }

        public static void UnregisterReceiver(IBCSSignalReceiver receiver)
        {
            if (receiver == null)
                return;

            Receivers.Remove(receiver);
            // Unregistering removes the receiver from each emitter cache instead of invalidating
            // every cache.
            RemoveReceiverFromAllEmitters(receiver);
        }

        public static void FindReceivers(string signalName, Vector3 origin, float range, List<IBCSSignalReceiver> result)
        {
            if (result == null)
                return;

            result.Clear();

            if (string.IsNullOrEmpty(signalName))
                return;

            CleanupInvalidReferencesIfNeeded();

            // Squared distances avoid a square root. For example, a range of 10 gives 100, so a
            // receiver 9.9 away (98.01) is included. A negative or zero range matches only
            // receivers exactly at the origin.
            float safeRange = Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(range, 0f));
            float rangeSq = safeRange * safeRange;

            for (int i = 0; i < Receivers.Count; i++)
            {
                IBCSSignalReceiver receiver = Receivers[i];
                if (!IsValidReceiver(receiver))
                    continue;

                // The match is exact and case-sensitive (ordinal), unlike the
                // BCSSignalUtility.SignalMatches check used by BCSSignalReceiverRuntime.
                if (!string.Equals(receiver.GetSignalName(), signalName, System.StringComparison.Ordinal))
                    continue;

                Transform receiverTransform = receiver.GetSignalTransform();
                if (receiverTransform == null)
                    continue;

                if ((receiverTransform.position - origin).sqrMagnitude > rangeSq)
                    continue;

                result.Add(receiver);
            }
        }

        public static void InvalidateAllEmitterCaches()
        {
            CleanupInvalidReferencesIfNeeded();

            for (int i = 0; i < Emitters.Count; i++)
            {
                IBCSSignalEmitterCacheOwner emitter = Emitters[i];
                if (emitter != null)
                    emitter.InvalidateReceiverCache();
            }
        }

        public static void RemoveReceiverFromAllEmitters(IBCSSignalReceiver receiver)
        {
            for (int i = 0; i < Emitters.Count; i++)
            {
                IBCSSignalEmitterCacheOwner emitter = Emitters[i];
                if (emitter != null)
                    emitter.RemoveCachedReceiver(receiver);
            }
        }

        public static bool IsValidReceiver(IBCSSignalReceiver receiver)
        {
            if (receiver == null)
                return false;

            // Any exception thrown by the receiver's accessors counts as invalid instead of
            // propagating to the caller.
            try
            {
                Transform t = receiver.GetSignalTransform();
                ZNetView view = receiver.GetSignalNetView();
                // A receiver is valid only when it has a transform, a valid net view and a ZDO.
                return t != null && view != null && view.IsValid() && view.GetZDO() != null;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsValidEmitter(IBCSSignalEmitterCacheOwner emitter)
        {
            if (emitter == null)
                return false;

            try
            {
                ZNetView view = emitter.GetSignalEmitterNetView();
                return view != null && view.IsValid() && view.GetZDO() != null;
            }
            catch
            {
                return false;
            }
        }

        public static void CleanupInvalidReferencesIfNeeded()
        {
            // Throttles the full cleanup to once per CleanupInterval.
            if (Time.time < _nextCleanupTime)
                return;

            _nextCleanupTime = Time.time + CleanupInterval;
            CleanupInvalidReferences();
        }

        public static void CleanupInvalidReferences()
        {
            // Iterates in reverse so that RemoveAt does not shift entries that have not been
            // checked yet.
            for (int i = Receivers.Count - 1; i >= 0; i--)
            {
                if (!IsValidReceiver(Receivers[i]))
                    Receivers.RemoveAt(i);
            }

            for (int i = Emitters.Count - 1; i >= 0; i--)
            {
                if (!IsValidEmitter(Emitters[i]))
                    Emitters.RemoveAt(i);
            }

            CleanupDeadActiveEmitters();
        }

        public static int GetEmitterCount()
        {
            // The count queries run the cleanup without throttling, so the counts exclude entries
            // that are invalid at the moment of the query.
            CleanupInvalidReferences();
            return Emitters.Count;
        }

        public static int GetPresenceEmitterCount()
        {
            CleanupInvalidReferences();
            int count = 0;
            for (int i = 0; i < Emitters.Count; i++)
            {
                // Counts by testing for the concrete presence-emitter type among all registered
                // emitters.
                if (Emitters[i] is BCSPresenceSignalEmitter)
                    count++;
            }
            return count;
        }

        public static int GetReceiverCount()
        {
            CleanupInvalidReferences();
            return Receivers.Count;
        }

        public static int GetActiveEmitterCount()
        {
            // Only the active-emitter table is pruned here, so the count covers ids seen within
            // the grace window.
            CleanupDeadActiveEmitters();
            return ActiveEmitterSeenTime.Count;
        }
    }
}
