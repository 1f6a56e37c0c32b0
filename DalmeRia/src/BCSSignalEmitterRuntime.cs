using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    /// <summary>
    /// Per-emitter state: a lazily rebuilt list of receivers in range and the name currently being
    /// emitted.
    /// </summary>
    public class BCSSignalEmitterRuntime
    {
        private readonly IBCSSignalEmitterHost _host;

        private bool _receiverCacheValid;
        private readonly List<IBCSSignalReceiver> _receiverCache = new List<IBCSSignalReceiver>(32);
        private readonly List<IBCSSignalReceiver> _previousReceivers = new List<IBCSSignalReceiver>(32);

        private string _activeSignalName = string.Empty;
        private string _activeEmitterId = string.Empty;

        public BCSSignalEmitterRuntime(IBCSSignalEmitterHost host)
        {
            _host = host;
        }

        public string ActiveSignalName
        {
            get { return _activeSignalName; }
        }

        public List<IBCSSignalReceiver> GetReceiverCache()
        {
            if (!_receiverCacheValid)
                RefreshReceiverCache();

            return _receiverCache;
        }

        public int GetReceiverCount()
        {
            var receivers = GetReceiverCache();
            return receivers != null ? receivers.Count : 0;
        }

        public void RefreshReceiverCache()
        {
            // While a signal runs, the receivers its start went to are kept aside, so those the new
            // lookup no longer finds (e.g. once the range shrank) still get its stop below.
            _previousReceivers.Clear();
            if (!string.IsNullOrEmpty(_activeSignalName)) _previousReceivers.AddRange(_receiverCache);
            _receiverCache.Clear();

            // With no host the cache is marked valid but empty, so later calls return zero
            // receivers instead of retrying every time.
            if (_host == null)
            {
                _receiverCacheValid = true;
                return;
            }

            // Cleanup runs before the lookup so the cache is never filled with references the
            // registry already knows are dead.
            BCSSignalRegistry.CleanupInvalidReferences();
            BCSSignalRegistry.FindReceivers(
                _host.GetSignalName(),
                _host.GetSignalPosition(),
                _host.GetSignalRange(),
                _receiverCache);

            _receiverCacheValid = true;

            for (int i = 0; i < _previousReceivers.Count; i++)
            {
                var receiver = _previousReceivers[i];
                if (!_receiverCache.Contains(receiver) && BCSSignalRegistry.IsValidReceiver(receiver))
                    receiver.RequestSignalStop(_activeSignalName, _activeEmitterId);
            }
        }

        public void InvalidateReceiverCache()
        {
            _receiverCacheValid = false;
        }

        public void RemoveCachedReceiver(IBCSSignalReceiver receiver)
        {
            if (receiver == null)
                return;

            _receiverCache.Remove(receiver);
        }

        /// <summary>
        /// Resets only in-memory state; it does not call the host or the registry, so no stop is
        /// broadcast.
        /// </summary>
        public void ClearRuntimeOnly()
        {
            _receiverCache.Clear();
            _receiverCacheValid = false;
            _activeSignalName = string.Empty;
        }

        public void StartSignalEmission(string signalName)
        {
            if (_host == null)
                return;

            string safeName = BCSSignalUtility.SafeSignalName(signalName);
            if (string.IsNullOrEmpty(safeName))
            {
                // A name that sanitizes to empty is treated as a stop, so the emitter is marked
                // inactive and the previous active name gets its stop and is cleared.
                StopSignalEmission(_activeSignalName);
                return;
            }

            _activeSignalName = safeName;

            _host.SetSignalEmitterActive(true);

            var emitterId = _host.GetSignalEmitterId();
            _activeEmitterId = emitterId;
            BCSSignalRegistry.MarkEmitterActive(emitterId, _activeSignalName);

            BroadcastSignalStart(_activeSignalName, emitterId);
        }

        public void StopSignalEmission(string signalName)
        {
            if (_host == null)
                return;

            // An empty argument falls back to the last started name, so receivers still hear a
            // stop for the signal they were given, under the id the start carried (the host's id
            // may already read differently, e.g. once its net view is gone on destroy).
            var name = !string.IsNullOrEmpty(signalName) ? signalName : _activeSignalName;
            var emitterId = !string.IsNullOrEmpty(_activeEmitterId) ? _activeEmitterId : _host.GetSignalEmitterId();

            _host.SetSignalEmitterActive(false);
            BCSSignalRegistry.MarkEmitterStopped(emitterId);

            if (!string.IsNullOrEmpty(name))
            {
                BroadcastSignalStop(name, emitterId);
            }

            _activeSignalName = string.Empty;
            _activeEmitterId = string.Empty;
        }

        public void UpdateSignalHeartbeat()
        {
            if (_host == null || !_host.IsSignalEmitterActive())
                return;

            // Falls back to the host's configured name when no start has set an active name but
            // the host still reports itself active.
            var name = !string.IsNullOrEmpty(_activeSignalName) ? _activeSignalName : _host.GetSignalName();
            if (string.IsNullOrEmpty(name))
                return;

            BCSSignalRegistry.MarkEmitterActive(_host.GetSignalEmitterId(), name);
        }

        private void BroadcastSignalStart(string signalName, string emitterId)
        {
            var receivers = GetReceiverCache();

            // Iterates backwards so RemoveAt on an invalid receiver does not skip the next entry;
            // each valid receiver gets exactly one start request.
            for (int i = receivers.Count - 1; i >= 0; i--)
            {
                var receiver = receivers[i];
                if (!BCSSignalRegistry.IsValidReceiver(receiver))
                {
                    receivers.RemoveAt(i);
                    continue;
                }

                receiver.RequestSignalStart(signalName, emitterId);
            }
        }

        private void BroadcastSignalStop(string signalName, string emitterId)
        {
            // The stop goes to the receivers the start went to, not to a new lookup, which may no
            // longer read the host's name (e.g. once its net view is gone on destroy).
            var receivers = _receiverCache;

            // Same backward walk as the start broadcast, so stale receivers are dropped from the
            // cache while the stop goes out to the rest.
            for (int i = receivers.Count - 1; i >= 0; i--)
            {
                var receiver = receivers[i];
                if (!BCSSignalRegistry.IsValidReceiver(receiver))
                {
                    receivers.RemoveAt(i);
                    continue;
                }

                receiver.RequestSignalStop(signalName, emitterId);
            }
        }
    }
}
