/*
 * Tracks which emitter ids are currently driving one receiver, with an optional expiry time for
 * each id. The host interface supplies the signal name and duration, and it receives callbacks to
 * apply state, refresh visuals and report changes. HandleSignalStart adds ids, and
 * HandleSignalStop and RemoveActiveEmitter take them out. Prune, meant to be called repeatedly,
 * drops expired ids and ids the registry no longer sees as alive. The host switches to its event
 * state when the first id arrives and back to its default state when the set empties.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    /// <summary>
    /// Tracks active emitter ids for a receiver with timed-event stacking support.
    ///
    /// Important:
    /// Infinite duration must be stored as an active emitter id indefinitely.
    /// Do not use negative values as a fake expire time, because pruning can remove
    /// an active babbler/day-night/multi-emitter forever.
    /// </summary>
    public class BCSSignalReceiverRuntime
    {
        private readonly IBCSSignalReceiverHost _host;
        /// <summary>
        /// Every key in _emitterExpireTimes is also in this set, because each method that adds or
        /// removes ids updates both collections together. Ids with no expiry stay until they are
        /// stopped, cleared or pruned as dead.
        /// </summary>
        private readonly HashSet<string> _activeEmitterIds = new HashSet<string>();
        private readonly Dictionary<string, float> _emitterExpireTimes = new Dictionary<string, float>();
        /// <summary>
        /// A reused buffer that collects ids to delete after enumeration, since a collection cannot
        /// be changed while it is being enumerated.
        /// </summary>
        private readonly List<string> _removeScratch = new List<string>(8);

        public BCSSignalReceiverRuntime(IBCSSignalReceiverHost host)
        {
            _host = host;
        }

        public bool IsActive
        {
            get { return _activeEmitterIds.Count > 0; }
        }

        public int ActiveEmitterCount
        {
            get { return _activeEmitterIds.Count; }
        }

        public bool HandleSignalStart(string signalName, string emitterId)
        {
            if (_host == null)
                return false;

            string safeEmitterId = BCSSignalUtility.SafeEmitterId(emitterId);
            if (string.IsNullOrEmpty(safeEmitterId))
                return false;

            if (!BCSSignalUtility.SignalMatches(_host.GetSignalName(), signalName))
                return false;

            // Captured before Add so that the event state is applied only when the set goes from
            // zero ids to one. A second emitter, or a repeated start from the same id, does not
            // apply it again.
            bool wasInactive = _activeEmitterIds.Count == 0;

            _activeEmitterIds.Add(safeEmitterId);

            // For example, a 5 s duration at Time.time 100 sets the expiry to 105. A repeated
            // start from the same id at 103 moves it to 108.
            float duration = Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(_host.GetEventDuration(), 0f));

            if (duration > 0f)
                _emitterExpireTimes[safeEmitterId] = Time.time + duration;
            else
                _emitterExpireTimes.Remove(safeEmitterId);

            if (wasInactive && _host.CanApplySignalState())
                _host.ApplyEventSignalState();

            // Visuals and the change notification run on every accepted start, repeated starts
            // included.
            _host.RefreshSignalVisuals();
            _host.OnSignalReceiverRuntimeChanged();
            return true;
        }

        public bool HandleSignalStop(string signalName, string emitterId)
        {
            if (_host == null)
                return false;

            string safeEmitterId = BCSSignalUtility.SafeEmitterId(emitterId);
            if (string.IsNullOrEmpty(safeEmitterId))
                return false;

            if (!BCSSignalUtility.SignalMatches(_host.GetSignalName(), signalName))
                return false;

            // With nothing active there is nothing to stop, so the method returns false without
            // calling the host.
            if (_activeEmitterIds.Count == 0)
                return false;

            float duration = Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(_host.GetEventDuration(), 0f));
            
            // Timed receivers ignore manual/gradual stop calls.
            if (duration > 0f)
                return false;

            // Passes applyState true, so removing the last id restores the default state.
            return RemoveActiveEmitter(safeEmitterId, true);
        }

        public bool RemoveActiveEmitter(string emitterId, bool applyState)
        {
            string safeEmitterId = BCSSignalUtility.SafeEmitterId(emitterId);
            if (string.IsNullOrEmpty(safeEmitterId))
                return false;

            bool removed = _activeEmitterIds.Remove(safeEmitterId);
            // The expiry is removed even when the id was not in the set, which keeps the two
            // collections aligned.
            _emitterExpireTimes.Remove(safeEmitterId);

            if (!removed)
                return false;

            ApplyAfterEmitterSetChanged(applyState);
            return true;
        }

        /// <summary>
        /// Works in two passes: first it removes ids whose expiry has passed, then ids that
        /// BCSSignalRegistry no longer reports as alive. State and callbacks run once at the end,
        /// and only if either pass changed the set. Timed ids also go through the liveness check.
        /// </summary>
        public bool Prune()
        {
            bool changed = false;

            if (_emitterExpireTimes.Count > 0)
            {
                _removeScratch.Clear();
                float now = Time.time;

                foreach (KeyValuePair<string, float> kvp in _emitterExpireTimes)
                {
                    if (kvp.Value <= now)
                        _removeScratch.Add(kvp.Key);
                }

                for (int i = 0; i < _removeScratch.Count; i++)
                {
                    string emitterId = _removeScratch[i];
                    _emitterExpireTimes.Remove(emitterId);
                    if (_activeEmitterIds.Remove(emitterId))
                        changed = true;
                }

                _removeScratch.Clear();
            }

            if (_activeEmitterIds.Count > 0)
            {
                _removeScratch.Clear();

                foreach (string emitterId in _activeEmitterIds)
                {
                    if (!BCSSignalRegistry.IsEmitterStillAlive(emitterId))
                        _removeScratch.Add(emitterId);
                }

                for (int i = 0; i < _removeScratch.Count; i++)
                {
                    string emitterId = _removeScratch[i];
                    _emitterExpireTimes.Remove(emitterId);
                    if (_activeEmitterIds.Remove(emitterId))
                        changed = true;
                }

                _removeScratch.Clear();
            }

            if (changed)
                ApplyAfterEmitterSetChanged(true);

            return changed;
        }

        /// <summary>
        /// Gives every active id the same new deadline counted from now. For example, three ids and
        /// 10 s at time 50 all expire at 60. A zero duration leaves them all untimed.
        /// </summary>
        public void SetDurationForActiveEmitters(float duration)
        {
            float safeDuration = Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(duration, 0f));

            _emitterExpireTimes.Clear();

            if (safeDuration <= 0f || _activeEmitterIds.Count == 0)
                return;

            float expireAt = Time.time + safeDuration;

            foreach (string emitterId in _activeEmitterIds)
            {
                if (!string.IsNullOrEmpty(emitterId))
                    _emitterExpireTimes[emitterId] = expireAt;
            }
        }

        public void Clear(bool applyDefaultState)
        {
            // Computed before clearing, so the change notification fires only when something was
            // actually removed. Visuals are refreshed in every case.
            bool hadActive = _activeEmitterIds.Count > 0 || _emitterExpireTimes.Count > 0;

            _activeEmitterIds.Clear();
            _emitterExpireTimes.Clear();
            _removeScratch.Clear();

            if (applyDefaultState && _host != null && _host.CanApplySignalState())
                _host.ApplyDefaultSignalState();

            if (_host != null)
            {
                _host.RefreshSignalVisuals();
                if (hadActive)
                    _host.OnSignalReceiverRuntimeChanged();
            }
        }

        private void ApplyAfterEmitterSetChanged(bool applyState)
        {
            if (_host == null)
                return;

            // The state follows the resulting set: an empty set applies the default state, and any
            // remaining id keeps the event state.
            if (applyState && _host.CanApplySignalState())
            {
                if (_activeEmitterIds.Count == 0)
                    _host.ApplyDefaultSignalState();
                else
                    _host.ApplyEventSignalState();
            }

            _host.RefreshSignalVisuals();
            _host.OnSignalReceiverRuntimeChanged();
        }
    }
}
