/*
 * Drives a lift gate from named signals. Emitters call RequestSignalStart and RequestSignalStop,
 * which are forwarded as RPCs, and the handlers keep a set of emitter ids currently holding the
 * signal. The first id to arrive starts the event, moving the gate to the stored event state,
 * optionally after a delay. When the set empties through stops or uphold expiry, the gate is sent
 * to the opposite state. Signal name, event state and uphold duration are written to the ZDO by
 * owner-only RPCs, the delay is written directly by the owner, and Update polls duration keys
 * while hovered and every 0.2 s prunes expiries, fires a due delay and refreshes the indicator
 * objects.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DalmeRia
{
    public class BCSSignalLiftGateReceiver : MonoBehaviour, TextReceiver, IBCSSignalReceiver
    {
        public string m_name = "Signal Lift Gate Receiver";
        /// <summary>
        /// Maps each emitter id to the absolute Time.time at which its uphold ends. It is filled
        /// only while the uphold duration is above zero and no delay is pending, and it is read by
        /// PruneExpiredEmitters.
        /// </summary>
        private readonly Dictionary<string, float> _emitterExpireTimes = new Dictionary<string, float>();
        /// <summary>
        /// Reused buffer for expired keys, since the dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<string> _expiredEmitterScratch = new List<string>(8);
        [Header("Duration")]
        public float m_defaultEventDuration = 0f;
        public float m_durationStep = 1f;
        public float m_minDuration = 0f;
        public float m_maxDuration = 120f;
        public float m_defaultDelayEventDuration = 0f;
        /// <summary>
        /// Ids currently holding the event; a non-empty set is what IsEventActive means. Repeated
        /// starts from one id count once.
        /// </summary>
        private readonly HashSet<string> _activeEmitterIds = new HashSet<string>();
        /// <summary>
        /// Refreshed whenever hover text is built; HandleDurationInput reads keys only within 0.25
        /// s of it, so key input works only while the piece is hovered.
        /// </summary>
        public float m_lastHoverTime = -1000f;

        private const string RpcSetSignalName = "RPC_SetSignalName";
        private const string RpcSetEventState = "RPC_SetEventState";
        private const string RpcSetDuration = "RPC_SetDuration";
        private const string ZdoDelayEventDuration = "hl_signal_delay_event_duration";

        private const string RpcSignalStart = "RPC_SignalStart";
        private const string RpcSignalStop = "RPC_SignalStop";

        private const string ZdoSignalName = "BCS_SignalName";
        private const string ZdoLiftGateEventState = "BCS_LiftGateEventState";
        private const string ZdoSignalEventDuration = "BCS_SignalEventDuration";
        /// <summary>
        /// True from a first start with a positive delay until the delay fires or is cancelled;
        /// _delayEventFireTime holds the absolute Time.time to fire at.
        /// </summary>
        private bool _delayEventPending;
        private float _delayEventFireTime;
        private float _nextVisualSyncTime;
        private const float VisualSyncInterval = 0.2f;
        private bool _visualInitialized;
        /// <summary>
        /// Last shown visual inputs, so UpdateSignalConfiguredVisual can skip calls where nothing
        /// changed.
        /// </summary>
        private bool _lastHasSignal;
        private bool _lastSignalActive;

        [Header("Signal Visual")]
        public GameObject m_signalConfiguredObject;
        public GameObject m_signalActiveObject;

        private ZNetView _nview;
        private BrivovelLiftGate _gate;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _gate = GetComponent<BrivovelLiftGate>();
            // The gate may sit on a child object, so children are searched too, inactive ones
            // included.
            if (_gate == null)
                _gate = GetComponentInChildren<BrivovelLiftGate>(true);

            // Without a valid net view and a gate the component disables itself and no RPCs are
            // registered.
            if (_nview == null || !_nview.IsValid() || _gate == null)
            {
                enabled = false;
                return;
            }

            _nview.Register<string>(RpcSetSignalName, RPC_SetSignalName);
            _nview.Register<int>(RpcSetEventState, RPC_SetEventState);
            _nview.Register<float>(RpcSetDuration, RPC_SetDuration);
            _nview.Register<string, string>(RpcSignalStart, RPC_SignalStart);
            _nview.Register<string, string>(RpcSignalStop, RPC_SignalStop);
            UpdateSignalConfiguredVisual();
        }

        /// <summary>
        /// Resolves references again if missing, then registers with the registry and invalidates
        /// every emitter cache so emitters include this receiver on their next lookup.
        /// </summary>
        private void OnEnable()
        {
            if (_nview == null)
                _nview = GetComponent<ZNetView>();
            if (_gate == null)
            {
                _gate = GetComponent<BrivovelLiftGate>();
                if (_gate == null)
                    _gate = GetComponentInChildren<BrivovelLiftGate>(true);
            }

            if (_nview == null || !_nview.IsValid() || _gate == null)
                return;

            BCSSignalRegistry.RegisterReceiver(this);
            BCSSignalRegistry.InvalidateAllEmitterCaches();
            UpdateSignalConfiguredVisual();
        }

        /// <summary>
        /// Leaving the scene drops all held emitters and any pending delay without moving the gate,
        /// which stays in whatever state it is in.
        /// </summary>
        private void OnDisable()
        {
            BCSSignalRegistry.UnregisterReceiver(this);
            ClearActiveEmitters();
        }

        private void OnDestroy()
        {
            BCSSignalRegistry.UnregisterReceiver(this);
            ClearActiveEmitters();
        }

        /// <summary>
        /// Duration keys are checked every frame; the rest runs at most every VisualSyncInterval.
        /// For example, a pass at 10.05 sets the next pass to 10.25.
        /// </summary>
        private void Update()
        {
            HandleDurationInput();

            if (Time.time < _nextVisualSyncTime)
                return;

            _nextVisualSyncTime = Time.time + VisualSyncInterval;
            PruneExpiredEmitters();
            ProcessPendingDelayedEvent();
            UpdateSignalConfiguredVisual();
        }

        /// <summary>
        /// Null arguments are sent as empty strings; nothing is sent without a valid net view.
        /// </summary>
        public void RequestSignalStart(string signalName, string emitterId)
        {
            if (_nview != null && _nview.IsValid())
            {
                _nview.InvokeRPC(RpcSignalStart, signalName ?? string.Empty, emitterId ?? string.Empty);
            }
        }

        public void RequestSignalStop(string signalName, string emitterId)
        {
            if (_nview != null && _nview.IsValid())
            {
                _nview.InvokeRPC(RpcSignalStop, signalName ?? string.Empty, emitterId ?? string.Empty);
            }
        }

        /// <summary>
        /// Ignored unless the name matches the configured one exactly and the id is non-empty.
        /// </summary>
        private void RPC_SignalStart(long sender, string signalName, string emitterId)
        {
            if (!SignalMatches(signalName) || string.IsNullOrEmpty(emitterId))
                return;

            // Read before the Add, so only the change from zero emitters begins the event; later
            // arrivals only restart the uphold.
            bool wasInactive = _activeEmitterIds.Count == 0;
            _activeEmitterIds.Add(emitterId);
            // A restarted or joining emitter restarts the uphold from now while the event is on;
            // during the delay the uphold is applied when the event fires.
            _emitterExpireTimes.Remove(emitterId);

            if (wasInactive)
                BeginEventWithOptionalDelay();
            else
                ApplyUpholdDurationToActiveEmitters();

            UpdateSignalConfiguredVisual();
        }

        /// <summary>
        /// Acts only while some emitter is held. With a positive uphold and no pending delay the
        /// stop is dropped (see below); otherwise the id is removed, and removing the last one
        /// cancels the delay and ends the event.
        /// </summary>
        private void RPC_SignalStop(long sender, string signalName, string emitterId)
        {
            if (!SignalMatches(signalName) || string.IsNullOrEmpty(emitterId))
                return;

            if (!IsEventActive())
                return;

            // With uphold duration enabled, individual emitter Stop is intentionally ignored once
            // the event has fired. The event will stay active until the uphold timer expires.
            if (GetEventDuration() > 0.0f && !_delayEventPending)
                return;

            RemoveActiveEmitter(emitterId);
        }

        /// <summary>
        /// Shared removal path: the last id leaving cancels any pending delay and returns the gate
        /// to the opposite state.
        /// </summary>
        private void RemoveActiveEmitter(string emitterId)
        {
            if (string.IsNullOrEmpty(emitterId))
                return;

            _emitterExpireTimes.Remove(emitterId);
            _activeEmitterIds.Remove(emitterId);

            if (_activeEmitterIds.Count == 0)
            {
                CancelPendingDelayedEvent();
                EndEvent();
            }

            UpdateSignalConfiguredVisual();
        }

        /// <summary>
        /// Example: uphold 5 s applied at Time 20 gives expiry 25; the first pass at or after 25
        /// drops that id, and if it was the last, the event ends.
        /// </summary>
        private void PruneExpiredEmitters()
        {
            if (_emitterExpireTimes.Count == 0)
                return;

            _expiredEmitterScratch.Clear();

            float now = Time.time;
            foreach (KeyValuePair<string, float> pair in _emitterExpireTimes)
            {
                if (pair.Value <= now)
                    _expiredEmitterScratch.Add(pair.Key);
            }

            if (_expiredEmitterScratch.Count == 0)
                return;

            for (int i = 0; i < _expiredEmitterScratch.Count; i++)
            {
                string emitterId = _expiredEmitterScratch[i];
                _emitterExpireTimes.Remove(emitterId);
                _activeEmitterIds.Remove(emitterId);
            }

            _expiredEmitterScratch.Clear();

            if (_activeEmitterIds.Count == 0)
            {
                CancelPendingDelayedEvent();
                EndEvent();
            }

            UpdateSignalConfiguredVisual();
        }
        private bool IsEventActive()
        {
            return _activeEmitterIds.Count > 0;
        }

        /// <summary>
        /// Empties the held set and cancels the delay without calling EndEvent, so the gate is not
        /// moved.
        /// </summary>
        private void ClearActiveEmitters()
        {
            _emitterExpireTimes.Clear();
            _activeEmitterIds.Clear();
            CancelPendingDelayedEvent();
            UpdateSignalConfiguredVisual();
        }

        /// <summary>
        /// Sends the gate to the opposite of the stored event state, e.g. event state Open leads to
        /// RequestClose. It runs even when a delay was cancelled before the gate ever moved.
        /// </summary>
        private void EndEvent()
        {
            ApplyGateState(GetOppositeState(GetEventState()));
        }

        /// <summary>
        /// Any state other than Open results in a close request.
        /// </summary>
        private void ApplyGateState(BCSLiftGateSignalState state)
        {
            if (_gate == null)
                return;

            if (state == BCSLiftGateSignalState.Open)
                _gate.RequestOpen();
            else
                _gate.RequestClose();
        }

        public void RequestSetSignalNameFromUser()
        {
            if (TextInput.instance != null)
            {
                // The entered text, up to 32 characters, comes back through SetText.
                TextInput.instance.RequestText(this, "Signal name", 32);
            }
        }

        public void ToggleEventStateFromUser()
        {
            var next = GetEventState() == BCSLiftGateSignalState.Open
                ? BCSLiftGateSignalState.Closed
                : BCSLiftGateSignalState.Open;

            SetEventState(next);
        }

        /// <summary>
        /// Default and Event are derived from the gate's live open state, not from the stored event
        /// state: a gate currently open or opening shows Default Open and Event Closed.
        /// </summary>
        public string GetExtraHoverText()
        {
            m_lastHoverTime = Time.time;

            string signalName = string.IsNullOrEmpty(GetSignalName()) ? "NULL" : GetSignalName();
            bool gateOpenOrOpening = _gate != null && _gate.IsOpenOrOpening();
            BCSLiftGateSignalState defaultState = gateOpenOrOpening
                ? BCSLiftGateSignalState.Open
                : BCSLiftGateSignalState.Closed;
            BCSLiftGateSignalState eventState = gateOpenOrOpening
                ? BCSLiftGateSignalState.Closed
                : BCSLiftGateSignalState.Open;

            var sb = new StringBuilder(192);
            sb.Append("\nDefault: ").Append(defaultState);
            sb.Append("\n[<color=orange><b>Shift+$KEY_Use</b></color>] Signal: ").Append(signalName);
            sb.Append("\nEvent: ").Append(eventState).Append(" (opposite)");
            sb.Append("\n[<color=orange><b>Shift + / -</b></color>] Delay: ").Append(GetDelayEventDuration().ToString("0")).Append("s");
            sb.Append("\n[<color=orange><b>Alt + / -</b></color>] Uphold: ").Append(GetEventDuration().ToString("0")).Append("s");
            return sb.ToString();
        }

        public string GetText()
        {
            return GetSignalName();
        }

        public void SetText(string text)
        {
            // The text is trimmed and null becomes empty; an empty name makes SignalMatches reject
            // every signal.
            SetSignalName(text == null ? string.Empty : text.Trim());
        }

        private void SetSignalName(string signalName)
        {
            if (_nview == null || !_nview.IsValid())
                return;

            // Ownership is claimed only when nobody owns the object; the handler writes only on
            // the owning peer.
            if (!_nview.HasOwner())
                _nview.ClaimOwnership();

            _nview.InvokeRPC(RpcSetSignalName, signalName ?? string.Empty);
        }

        private void SetEventState(BCSLiftGateSignalState state)
        {
            if (_nview == null || !_nview.IsValid())
                return;

            if (!_nview.HasOwner())
                _nview.ClaimOwnership();

            _nview.InvokeRPC(RpcSetEventState, (int)state);
        }

        private void SetDuration(float duration)
        {
            if (_nview == null || !_nview.IsValid())
                return;

            if (!_nview.HasOwner())
                _nview.ClaimOwnership();

            // The value is clamped here and again in the handler.
            _nview.InvokeRPC(RpcSetDuration, BCSConfig.ClampSignalDuration(duration, m_minDuration, m_maxDuration));
        }

        private void RPC_SetSignalName(long sender, string value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
                return;

            _nview.GetZDO().Set(ZdoSignalName, value ?? string.Empty);
            // Renaming drops every held emitter, leaving the gate as it is, and invalidates
            // emitter caches so emitters look up receivers again under the new name.
            ClearActiveEmitters();
            BCSSignalRegistry.InvalidateAllEmitterCaches();
            UpdateSignalConfiguredVisual();
        }

        private void RPC_SetEventState(long sender, int value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
                return;

            // Values outside the range between the Closed and Open values are clamped into it
            // before storing.
            value = Mathf.Clamp(value, (int)BCSLiftGateSignalState.Closed, (int)BCSLiftGateSignalState.Open);
            _nview.GetZDO().Set(ZdoLiftGateEventState, value);
        }

        private void RPC_SetDuration(long sender, float value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
                return;

            float clamped = BCSConfig.ClampSignalDuration(value, m_minDuration, m_maxDuration);
            _nview.GetZDO().Set(ZdoSignalEventDuration, clamped);
            // The new uphold restarts from now for every held emitter, unless a delay is pending;
            // a zero value clears all expiries.
            ApplyUpholdDurationToActiveEmitters();
            UpdateSignalConfiguredVisual();
        }

        /// <summary>
        /// The configured object shows when a name is set but no emitter is held; the active object
        /// shows while emitters are held, including during a pending delay. With no name both are
        /// hidden.
        /// </summary>
        private void UpdateSignalConfiguredVisual()
        {
            bool hasSignal = !string.IsNullOrEmpty(GetSignalName());
            bool signalActive = hasSignal && IsEventActive();
            bool configuredVisible = hasSignal && !signalActive;
            bool activeVisible = signalActive;

            if (_visualInitialized &&
                _lastHasSignal == hasSignal &&
                _lastSignalActive == signalActive)
                return;

            _visualInitialized = true;
            _lastHasSignal = hasSignal;
            _lastSignalActive = signalActive;

            if (m_signalConfiguredObject != null && m_signalConfiguredObject.activeSelf != configuredVisible)
                m_signalConfiguredObject.SetActive(configuredVisible);
            if (m_signalActiveObject != null && m_signalActiveObject.activeSelf != activeVisible)
                m_signalActiveObject.SetActive(activeVisible);
        }
        private void BeginEventWithOptionalDelay()
        {
            // With a positive delay the gate is untouched until ProcessPendingDelayedEvent fires
            // it. For example, delay 3 s at Time 40 fires on the first throttled pass at or after
            // 43, so up to 0.2 s late.
            float delay = GetDelayEventDuration();
            if (delay > 0.0f)
            {
                _delayEventPending = true;
                _delayEventFireTime = Time.time + delay;
                UpdateSignalConfiguredVisual();
            }
            else
            {
                ApplyEventReceiverStateNow();
                ApplyUpholdDurationToActiveEmitters();
            }
        }

        private void ProcessPendingDelayedEvent()
        {
            if (!_delayEventPending)
                return;

            // All emitters disconnected during delay window: cancel.
            if (_activeEmitterIds.Count == 0)
            {
                CancelPendingDelayedEvent();
                EndEvent();
                UpdateSignalConfiguredVisual();
                return;
            }

            if (Time.time < _delayEventFireTime)
                return;

            // The flag is cleared first because ApplyUpholdDurationToActiveEmitters returns early
            // while a delay is pending.
            _delayEventPending = false;
            ApplyEventReceiverStateNow();
            ApplyUpholdDurationToActiveEmitters();
        }

        private void CancelPendingDelayedEvent()
        {
            _delayEventPending = false;
            _delayEventFireTime = 0.0f;
        }

        private void ApplyEventReceiverStateNow()
        {
            ApplyGateState(GetEventState());
            UpdateSignalConfiguredVisual();
        }
        /// <summary>
        /// Every held emitter gets one shared expiry measured from now, so a late joiner extends
        /// all of them: uphold 10 s, A at 0 expires at 10, B joining at 4 moves both to 14.
        /// </summary>
        private void ApplyUpholdDurationToActiveEmitters()
        {
            // During a pending delay the expiries wait until the event fires.
            if (_delayEventPending)
                return;

            float upholdDuration = GetEventDuration();
            
            // If duration <= 0, don't track expiration times at all
            if (upholdDuration <= 0.0f || _activeEmitterIds.Count == 0)
            {
                _emitterExpireTimes.Clear();
                return;
            }
            
            float absoluteExpireTime = Time.time + upholdDuration;
            foreach (string emitterId in _activeEmitterIds)
            {
                if (string.IsNullOrEmpty(emitterId))
                    continue;

                _emitterExpireTimes[emitterId] = absoluteExpireTime;
            }
        }

        /// <summary>
        /// Written straight to the ZDO instead of through an RPC, so it takes effect only when this
        /// peer owns the object after any claim. A delay already pending keeps its original fire
        /// time.
        /// </summary>
        private void SetDelayDuration(float duration)
        {
            if (_nview == null || !_nview.IsValid())
                return;

            if (!_nview.HasOwner())
                _nview.ClaimOwnership();
            if (!_nview.IsOwner() || _nview.GetZDO() == null)
                return;

            _nview.GetZDO().Set(
                ZdoDelayEventDuration,
                BCSConfig.ClampSignalDuration(duration, m_minDuration, m_maxDuration));
        }

        /// <summary>
        /// Without a valid ZDO the unclamped default is returned.
        /// </summary>
        public float GetDelayEventDuration()
        {
            if (_nview == null || !_nview.IsValid() || _nview.GetZDO() == null)
                return m_defaultDelayEventDuration;

            float raw = _nview.GetZDO().GetFloat(ZdoDelayEventDuration, m_defaultDelayEventDuration);
            return BCSConfig.ClampSignalDuration(raw, m_minDuration, m_maxDuration);
        }
        /// <summary>
        /// Each key press moves a value by m_durationStep, with Shift taking precedence over Alt.
        /// For example, uphold 5 s, step 1 and Alt with the equals key sends 6, clamped to at most
        /// m_maxDuration.
        /// </summary>
        private void HandleDurationInput()
        {
            if (Time.time - m_lastHoverTime > 0.25f)
                return;

            // Adjustments also need access under the private area check at this position.
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
                return;

            bool inc = Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus);
            bool dec = Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus);

            if (!inc && !dec)
                return;

            float delta = inc ? m_durationStep : -m_durationStep;
            if (IsShiftHeld())
            {
                // Pre-event delay
                SetDelayDuration(GetDelayEventDuration() + delta);
            }
            else if (IsAltHeld())
            {
                // Uphold duration
                SetDuration(GetEventDuration() + delta);
            }
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive; an unnamed receiver matches no signal at
        /// all.
        /// </summary>
        private bool SignalMatches(string signalName)
        {
            string current = GetSignalName();
            if (string.IsNullOrEmpty(current))
                return false;

            return string.Equals(current, signalName, System.StringComparison.Ordinal);
        }

        public string GetSignalName()
        {
            return _nview != null && _nview.IsValid()
                ? _nview.GetZDO().GetString(ZdoSignalName, string.Empty)
                : string.Empty;
        }

        public Transform GetSignalTransform()
        {
            return transform;
        }

        public ZNetView GetSignalNetView()
        {
            return _nview;
        }

        /// <summary>
        /// With no valid net view or no stored value the state reads as Open, and any stored value
        /// other than Open reads as Closed.
        /// </summary>
        public BCSLiftGateSignalState GetEventState()
        {
            int raw = _nview != null && _nview.IsValid()
                ? _nview.GetZDO().GetInt(ZdoLiftGateEventState, (int)BCSLiftGateSignalState.Open)
                : (int)BCSLiftGateSignalState.Open;

            return raw == (int)BCSLiftGateSignalState.Open
                ? BCSLiftGateSignalState.Open
                : BCSLiftGateSignalState.Closed;
        }

        /// <summary>
        /// The stored uphold is clamped on every read; without a valid net view the unclamped
        /// default is used.
        /// </summary>
        public float GetEventDuration()
        {
            return _nview != null && _nview.IsValid()
                ? BCSConfig.ClampSignalDuration(
                    _nview.GetZDO().GetFloat(ZdoSignalEventDuration, m_defaultEventDuration),
                    m_minDuration,
                    m_maxDuration)
                : m_defaultEventDuration;
        }

        private static BCSLiftGateSignalState GetOppositeState(BCSLiftGateSignalState state)
        {
            return state == BCSLiftGateSignalState.Open
                ? BCSLiftGateSignalState.Closed
                : BCSLiftGateSignalState.Open;
        }

        private static bool IsShiftHeld()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        private static bool IsAltHeld()
        {
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        }
    }
}
