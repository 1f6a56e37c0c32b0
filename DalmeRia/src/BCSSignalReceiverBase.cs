/*
 * Base receiver for named signals on a networked object. Emitters call RequestSignalStart and
 * RequestSignalStop with an emitter id; these arrive as RPCs and, when the signal name stored in
 * the object's ZDO matches, add or remove that id in a local active set. The first id starts the
 * event, optionally after a configured delay, and the last one leaving ends it. With a hold
 * duration set, ids instead expire a fixed time after the event starts, checked in Update. Each
 * transition writes the default or event state into a shared ZDO flag, which only the owner
 * writes, and subclasses hook OnSignalStarted and OnSignalStopped.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    /// <summary>
    /// A second receiver on the same object would use the same RPC names and ZDO keys; the
    /// attribute prevents adding one.
    /// </summary>
    [DisallowMultipleComponent]
    public class BCSSignalReceiverBase : MonoBehaviour, IBCSSignalReceiver
    {
        /// <summary>
        /// RPCs are matched by these strings, so each name must be the same at Register and at
        /// InvokeRPC.
        /// </summary>
        private const string RpcSetSignalName = "RPC_SetSignalName";
        private const string RpcSetDuration = "RPC_SetDuration";
        /// <summary>
        /// ZDO keys: values stored under them persist with the object, so renaming a key orphans
        /// values already saved. The signal name, event duration and active flag keys are written
        /// as literals further down.
        /// </summary>
        private const string ZdoDelayEventDuration = "hl_signal_delay_event_duration";
        private const string RpcSetDefaultState = "RPC_SetDefaultState";
        private const string RpcSetEventState = "RPC_SetEventState";
        private const string RpcSignalStart = "RPC_SignalStart";
        private const string RpcSignalStop = "RPC_SignalStop";

        private const string ZdoBaseDefaultState = "BCS_BaseReceiverDefaultState";
        private const string ZdoBaseEventState = "BCS_BaseReceiverEventState";

        protected ZNetView m_nview;

        /// <summary>
        /// Durations are seconds of Time.time. Defaults apply when the ZDO holds no value; when
        /// there is no ZDO they are returned unclamped.
        /// </summary>
        public float m_defaultEventDuration = 0f;
        public float m_minDuration = 0f;
        public float m_maxDuration = 120f;
        public float m_defaultDelayEventDuration = 0f;

        /// <summary>
        /// Per-instance state that is not synced: the ids of emitters holding the signal, and, only
        /// while a hold duration applies, the Time.time at which each id expires. The scratch list
        /// collects expired ids so the dictionary is not changed while it is being enumerated,
        /// which would throw.
        /// </summary>
        private readonly HashSet<string> _activeEmitterIds = new HashSet<string>();
        private readonly Dictionary<string, float> _emitterExpireTimes = new Dictionary<string, float>();
        private readonly List<string> _expiredEmitterScratch = new List<string>(8);
        /// <summary>
        /// While pending is true the event has been triggered but has not started; the fire time is
        /// the Time.time at which it should start.
        /// </summary>
        private bool _delayEventPending;
        private float _delayEventFireTime;
        private float _nextExpireCheckTime;
        private const float ExpireCheckInterval = 0.2f;

        /// <summary>
        /// Without a valid network view the component disables itself before registering any RPC,
        /// so it never reacts to signals. With a valid view it registers every handler and writes
        /// the default state.
        /// </summary>
        protected virtual void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            if (m_nview == null || !m_nview.IsValid())
            {
                enabled = false;
                return;
            }

            m_nview.Register<string>(RpcSetSignalName, RPC_SetSignalName);
            m_nview.Register<float>(RpcSetDuration, RPC_SetDuration);
            m_nview.Register<bool>(RpcSetDefaultState, RPC_SetDefaultState);
            m_nview.Register<bool>(RpcSetEventState, RPC_SetEventState);
            m_nview.Register<string, string>(RpcSignalStart, RPC_SignalStart);
            m_nview.Register<string, string>(RpcSignalStop, RPC_SignalStop);

            ApplyDefaultState();
        }

        /// <summary>
        /// Fetches the view again if Awake did not set it, joins the registry and asks it to
        /// invalidate all emitter caches. It then writes the state matching whatever sources
        /// remain; after a disable there are none, since OnDisable clears them.
        /// </summary>
        protected virtual void OnEnable()
        {
            if (m_nview == null)
            {
                m_nview = GetComponent<ZNetView>();
            }

            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            BCSSignalRegistry.RegisterReceiver(this);
            BCSSignalRegistry.InvalidateAllEmitterCaches();

            if (HasActiveSignalSources())
            {
                ApplyEventState();
            }
            else
            {
                ApplyDefaultState();
            }
        }

        /// <summary>
        /// Leaving the registry also clears local sources and writes the default state, without
        /// calling OnSignalStopped.
        /// </summary>
        protected virtual void OnDisable()
        {
            BCSSignalRegistry.UnregisterReceiver(this);
            ClearActiveSignalSources();
        }

        /// <summary>
        /// Runs the same clearing as OnDisable; if both run, the second call repeats it with no
        /// further effect on sources.
        /// </summary>
        protected virtual void OnDestroy()
        {
            BCSSignalRegistry.UnregisterReceiver(this);
            ClearActiveSignalSources();
        }

        /// <summary>
        /// Expiry and delayed starts are checked at most every ExpireCheckInterval, so a hold or
        /// delay can overshoot by up to about 0.2 s. For example, a 3 s delay started at t=10.05
        /// fires at the first check at or after 13.05.
        /// </summary>
        protected virtual void Update()
        {
            if (Time.time < _nextExpireCheckTime)
            {
                return;
            }

            _nextExpireCheckTime = Time.time + ExpireCheckInterval;
            PruneExpiredEmitters();
            ProcessPendingDelayedEvent();
        }

        /// <summary>
        /// A null name or id becomes empty before sending, and the handler then drops an empty id;
        /// nothing is sent without a valid view.
        /// </summary>
        public void RequestSignalStart(string signalName, string emitterId)
        {
            if (m_nview != null && m_nview.IsValid())
            {
                m_nview.InvokeRPC(RpcSignalStart, signalName ?? string.Empty, emitterId ?? string.Empty);
            }
        }

        public void RequestSignalStop(string signalName, string emitterId)
        {
            if (m_nview != null && m_nview.IsValid())
            {
                m_nview.InvokeRPC(RpcSignalStop, signalName ?? string.Empty, emitterId ?? string.Empty);
            }
        }

        /// <summary>
        /// A name that does not match is ignored, and so is every name while this receiver's own
        /// name is empty. Adding an id that is already active leaves the set unchanged.
        /// </summary>
        private void RPC_SignalStart(long sender, string signalName, string emitterId)
        {
            if (!SignalMatches(signalName) || string.IsNullOrEmpty(emitterId))
            {
                return;
            }

            bool wasInactive = !HasActiveSignalSources();
            _activeEmitterIds.Add(emitterId);
            _emitterExpireTimes.Remove(emitterId);

            // Only the first emitter starts the event; later emitters join the active set, and a
            // join or a fresh start while the event is on restarts the hold expiries from now.
            if (wasInactive)
            {
                BeginEventWithOptionalDelay(signalName);
            }
            else
            {
                ApplyUpholdDurationToActiveEmitters();
            }
        }

        private void RPC_SignalStop(long sender, string signalName, string emitterId)
        {
            if (!SignalMatches(signalName) || string.IsNullOrEmpty(emitterId))
            {
                return;
            }

            // A stop when no source is active, such as a late stop after expiry, does nothing, so
            // OnSignalStopped is not raised twice.
            if (!HasActiveSignalSources())
            {
                return;
            }

            // With a hold time set, stop messages are ignored once the event has started and only
            // expiry removes emitters; for example, a hold of 10 keeps the event on until 10 s
            // after it started, whenever the stop arrives. A stop during the delay still counts.
            float holdDuration = GetEventDuration();
            if (holdDuration > 0f && !_delayEventPending)
            {
                return;
            }

            RemoveActiveEmitter(signalName, emitterId);
        }

        /// <summary>
        /// If other sources remain, the event state is written again; the last removal ends the
        /// event and raises OnSignalStopped.
        /// </summary>
        private void RemoveActiveEmitter(string signalName, string emitterId)
        {
            if (string.IsNullOrEmpty(emitterId))
            {
                return;
            }

            _emitterExpireTimes.Remove(emitterId);
            _activeEmitterIds.Remove(emitterId);

            // While the delay is pending the event has not started: ProcessPendingDelayedEvent
            // drops it if no emitter is left.
            if (_delayEventPending)
            {
                return;
            }

            if (HasActiveSignalSources())
            {
                ApplyEventState();
            }
            else
            {
                EndEvent(signalName);
            }
        }

        /// <summary>
        /// Since ApplyUpholdDurationToActiveEmitters gives every active id the same expiry, they
        /// usually expire together and end the event at once. Example: a 10 s hold on an event
        /// starting at t=40 gives each id 50, and the first check at or after 50 removes them all
        /// and calls OnSignalStopped.
        /// </summary>
        private void PruneExpiredEmitters()
        {
            if (_emitterExpireTimes.Count == 0)
            {
                return;
            }

            _expiredEmitterScratch.Clear();
            float now = Time.time;
            foreach (KeyValuePair<string, float> pair in _emitterExpireTimes)
            {
                if (pair.Value <= now)
                {
                    _expiredEmitterScratch.Add(pair.Key);
                }
            }

            if (_expiredEmitterScratch.Count == 0)
            {
                return;
            }

            // The name is read back from the ZDO because the stored ids do not keep the name they
            // arrived with.
            string signalName = GetSignalName();
            for (int i = 0; i < _expiredEmitterScratch.Count; i++)
            {
                string emitterId = _expiredEmitterScratch[i];
                _emitterExpireTimes.Remove(emitterId);
                _activeEmitterIds.Remove(emitterId);
            }

            _expiredEmitterScratch.Clear();

            if (HasActiveSignalSources())
            {
                ApplyEventState();
            }
            else
            {
                EndEvent(signalName);
            }
        }

        /// <summary>
        /// With a delay, only the pending flag and fire time are set: no state change, no expiries
        /// and no OnSignalStarted until ProcessPendingDelayedEvent fires. Example: a 3 s delay at
        /// t=100 fires at the first Update check at or after 103.
        /// </summary>
        private void BeginEventWithOptionalDelay(string signalName)
        {
            float delay = GetDelayEventDuration();
            if (delay > 0f)
            {
                _delayEventPending = true;
                _delayEventFireTime = Time.time + delay;
                return;
            }

            ApplyEventState();
            ApplyUpholdDurationToActiveEmitters();
            OnSignalStarted(signalName);
        }

        /// <summary>
        /// If every emitter left during the delay, the pending start is dropped and the default
        /// state written, with no OnSignalStopped because the event never started. Otherwise, once
        /// the fire time passes, the event starts the same way as an undelayed one.
        /// </summary>
        private void ProcessPendingDelayedEvent()
        {
            if (!_delayEventPending)
            {
                return;
            }

            if (_activeEmitterIds.Count == 0)
            {
                CancelPendingDelayedEvent();
                ApplyDefaultState();
                return;
            }

            if (Time.time < _delayEventFireTime)
            {
                return;
            }

            _delayEventPending = false;
            ApplyEventState();
            ApplyUpholdDurationToActiveEmitters();
            OnSignalStarted(GetSignalName());
        }

        private void CancelPendingDelayedEvent()
        {
            _delayEventPending = false;
            _delayEventFireTime = 0f;
        }

        private void ApplyUpholdDurationToActiveEmitters()
        {
            // During a pending delay the expiries wait until the event fires.
            if (_delayEventPending)
            {
                return;
            }

            // Every active id gets the same expiry of now plus the hold. A zero hold, or no active
            // ids, clears all expiries, so only stop messages end the event.
            float duration = GetEventDuration();
            if (duration <= 0f || _activeEmitterIds.Count == 0)
            {
                _emitterExpireTimes.Clear();
                return;
            }

            float expire = Time.time + duration;
            foreach (string emitterId in _activeEmitterIds)
            {
                if (!string.IsNullOrEmpty(emitterId))
                {
                    _emitterExpireTimes[emitterId] = expire;
                }
            }
        }

        /// <summary>
        /// The stored value goes through BCSConfig.ClampSignalDuration with the min and max;
        /// without a ZDO the default is returned unclamped.
        /// </summary>
        public float GetDelayEventDuration()
        {
            if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null)
            {
                return BCSConfig.ClampSignalDuration(
                    m_nview.GetZDO().GetFloat(ZdoDelayEventDuration, m_defaultDelayEventDuration),
                    m_minDuration,
                    m_maxDuration);
            }

            return m_defaultDelayEventDuration;
        }

        /// <summary>
        /// Unlike the other setters, this writes the ZDO directly instead of through an RPC. It
        /// claims an unowned object, then writes only if this peer is the owner, so on any other
        /// peer the call does nothing. A delay already pending keeps its old fire time.
        /// </summary>
        public void SetDelayEventDuration(float duration)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            if (!m_nview.HasOwner())
            {
                m_nview.ClaimOwnership();
            }

            if (m_nview.IsOwner() && m_nview.GetZDO() != null)
            {
                m_nview.GetZDO().Set(ZdoDelayEventDuration, BCSConfig.ClampSignalDuration(duration, m_minDuration, m_maxDuration));
            }
        }

        protected bool HasActiveSignalSources()
        {
            return _activeEmitterIds.Count > 0;
        }

        /// <summary>
        /// Drops all sources and any pending delay and writes the default state. OnSignalStopped is
        /// not called, so subclasses are not told of this reset.
        /// </summary>
        protected void ClearActiveSignalSources()
        {
            _emitterExpireTimes.Clear();
            _activeEmitterIds.Clear();
            CancelPendingDelayedEvent();
            ApplyDefaultState();
        }

        private void EndEvent(string signalName)
        {
            ApplyDefaultState();
            OnSignalStopped(signalName);
        }

        /// <summary>
        /// Called after the event state is written, once per event start, delayed starts included.
        /// </summary>
        protected virtual void OnSignalStarted(string signalName)
        {
        }

        /// <summary>
        /// Called after the default state is written, when the last source leaves or expires;
        /// resets by ClearActiveSignalSources do not call it.
        /// </summary>
        protected virtual void OnSignalStopped(string signalName)
        {
        }

        private void ApplyDefaultState()
        {
            SetSignalActive(GetDefaultState());
        }

        private void ApplyEventState()
        {
            SetSignalActive(GetEventState());
        }

        /// <summary>
        /// Reads the shared flag written by SetSignalActive, falling back to the configured default
        /// state; returns false without a valid view and ZDO.
        /// </summary>
        public bool IsSignalActive()
        {
            return m_nview != null &&
                   m_nview.IsValid() &&
                   m_nview.GetZDO() != null &&
                   m_nview.GetZDO().GetBool("hl_signal_receiver_active", GetDefaultState());
        }

        /// <summary>
        /// Only the owner writes the flag. An unowned object is claimed first; on a peer that does
        /// not own it the call does nothing, leaving the flag as the owner last set it.
        /// </summary>
        protected void SetSignalActive(bool active)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            if (!m_nview.HasOwner())
            {
                m_nview.ClaimOwnership();
            }

            if (!m_nview.IsOwner())
            {
                return;
            }

            ZDO zdo = m_nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            zdo.Set("hl_signal_receiver_active", active);
        }

        /// <summary>
        /// Unless changed through SetDefaultState and SetEventState, the receiver is off when idle
        /// and on during an event; without a ZDO the same false and true are returned.
        /// </summary>
        public bool GetDefaultState()
        {
            if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null)
            {
                return m_nview.GetZDO().GetBool(ZdoBaseDefaultState, false);
            }

            return false;
        }

        public bool GetEventState()
        {
            if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null)
            {
                return m_nview.GetZDO().GetBool(ZdoBaseEventState, true);
            }

            return true;
        }

        /// <summary>
        /// Claims an unowned object, then sends the RPC; the handler stores the value only on the
        /// owner. SetEventState and SetSignalName follow the same pattern.
        /// </summary>
        public void SetDefaultState(bool state)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            if (!m_nview.HasOwner())
            {
                m_nview.ClaimOwnership();
            }

            m_nview.InvokeRPC(RpcSetDefaultState, state);
        }

        public void SetEventState(bool state)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            if (!m_nview.HasOwner())
            {
                m_nview.ClaimOwnership();
            }

            m_nview.InvokeRPC(RpcSetEventState, state);
        }

        public string GetSignalName()
        {
            if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null)
            {
                return m_nview.GetZDO().GetString("hl_signal_name", string.Empty);
            }

            return string.Empty;
        }

        public void SetSignalName(string signalName)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            if (!m_nview.HasOwner())
            {
                m_nview.ClaimOwnership();
            }

            m_nview.InvokeRPC(RpcSetSignalName, signalName ?? string.Empty);
        }

        public float GetEventDuration()
        {
            if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null)
            {
                return BCSConfig.ClampSignalDuration(
                    m_nview.GetZDO().GetFloat("hl_signal_event_duration", m_defaultEventDuration),
                    m_minDuration,
                    m_maxDuration);
            }

            return m_defaultEventDuration;
        }

        /// <summary>
        /// The duration is clamped before sending and clamped again in the handler.
        /// </summary>
        public void SetEventDuration(float duration)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            if (!m_nview.HasOwner())
            {
                m_nview.ClaimOwnership();
            }

            m_nview.InvokeRPC(RpcSetDuration, BCSConfig.ClampSignalDuration(duration, m_minDuration, m_maxDuration));
        }

        /// <summary>
        /// Changing the name drops every current source and writes the default state, since those
        /// sources were matched under the old name. It also asks the registry to invalidate all
        /// emitter caches.
        /// </summary>
        private void RPC_SetSignalName(long sender, string value)
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return;
            }

            ZDO zdo = m_nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            zdo.Set("hl_signal_name", value ?? string.Empty);
            ClearActiveSignalSources();
            BCSSignalRegistry.InvalidateAllEmitterCaches();
        }

        /// <summary>
        /// A new hold restarts every active id's expiry from now with the new value, or clears
        /// expiries when the hold is 0. During a pending delay nothing changes until the event
        /// fires.
        /// </summary>
        private void RPC_SetDuration(long sender, float value)
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return;
            }

            float clamped = BCSConfig.ClampSignalDuration(value, m_minDuration, m_maxDuration);
            ZDO zdo = m_nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            zdo.Set("hl_signal_event_duration", clamped);
            ApplyUpholdDurationToActiveEmitters();
        }

        private void RPC_SetDefaultState(long sender, bool state)
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return;
            }

            ZDO zdo = m_nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            zdo.Set(ZdoBaseDefaultState, state);

            // A new default is applied at once only when idle; during an event it takes effect
            // when the event ends.
            if (!HasActiveSignalSources())
            {
                ApplyDefaultState();
            }
        }

        private void RPC_SetEventState(long sender, bool state)
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return;
            }

            ZDO zdo = m_nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            zdo.Set(ZdoBaseEventState, state);

            // A new event state is applied at once only during an event; when idle it waits for
            // the next start.
            if (HasActiveSignalSources())
            {
                ApplyEventState();
            }
        }

        /// <summary>
        /// The comparison is exact and ordinal, so "Gate" and "gate" differ, and a receiver with an
        /// empty name matches nothing.
        /// </summary>
        protected bool SignalMatches(string signalName)
        {
            string mine = GetSignalName();
            return !string.IsNullOrEmpty(mine) && string.Equals(mine, signalName, System.StringComparison.Ordinal);
        }

        public Transform GetSignalTransform()
        {
            return transform;
        }

        public ZNetView GetSignalNetView()
        {
            return m_nview;
        }
    }
}
