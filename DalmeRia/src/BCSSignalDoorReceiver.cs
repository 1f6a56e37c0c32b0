/*
 * Drives a Door from named signals. Emitters reach it through BCSSignalRegistry and the
 * IBCSSignalReceiver calls, which forward start and stop as RPCs on the door's ZNetView. The first
 * emitter to start a matching signal moves the door to the configured event state, optionally
 * after a delay. The door returns to the opposite (default) state once the set of active emitters
 * is empty, whether by explicit stops or by per-emitter uphold expiries. Signal name, event state
 * and both durations live in the ZDO, while the emitter set, expiries and pending delay are local
 * fields. Update polls the hover-gated +/- keys every frame and, every 0.2 s, prunes expiries,
 * fires a due delay and refreshes the two indicator objects.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DalmeRia
{
    /// <summary>
    /// Implements TextReceiver so the text input dialog can read and edit the signal name through
    /// GetText and SetText.
    /// </summary>
    public class BCSSignalDoorReceiver : MonoBehaviour, TextReceiver, IBCSSignalReceiver
    {
        public string m_name = "Signal Door Receiver";
        /// <summary>
        /// Uphold seconds used when the ZDO holds no value; 0 means the event holds until every
        /// emitter has stopped.
        /// </summary>
        public float m_defaultEventDuration = 0.0f;
        /// <summary>
        /// Amount added or removed per +/- key press; for example, uphold 5 with Alt and = requests
        /// 6 before clamping.
        /// </summary>
        public float m_durationStep = 1.0f;
        public float m_minDuration = 0.0f;
        /// <summary>
        /// Bounds passed to BCSConfig.ClampSignalDuration on every read and write of both
        /// durations.
        /// </summary>
        public float m_maxDuration = 120.0f;
        public float m_defaultDelayEventDuration = 0.0f;

        private ZNetView _nview;
        private Door _door;
        /// <summary>
        /// Emitters currently driving the event; the event counts as active whenever this set is
        /// non-empty, including while a delay is pending.
        /// </summary>
        private readonly HashSet<string> _activeEmitterIds = new HashSet<string>();
        /// <summary>
        /// Expiry time per emitter in Time.time seconds; filled only while an uphold is set and no
        /// delay is pending.
        /// </summary>
        private readonly Dictionary<string, float> _emitterExpireTimes = new Dictionary<string, float>();
        /// <summary>
        /// Reused buffer so that expired keys are collected first and removed afterwards, since
        /// removing from the dictionary inside its foreach would throw.
        /// </summary>
        private readonly List<string> _expiredEmitterScratch = new List<string>(8);
        /// <summary>
        /// Set by GetExtraHoverText; HandleDurationInput reacts to keys only within 0.25 s of it,
        /// so only the hovered door takes input.
        /// </summary>
        public float m_lastHoverTime = -1000.0f;

        [Header("Signal Visual")]
        public GameObject m_signalConfiguredObject;
        public GameObject m_signalActiveObject;

        /// <summary>
        /// True from the first start with a delay set until the event fires or is cancelled.
        /// </summary>
        private bool _delayEventPending;
        private float _delayEventFireTime;

        /// <summary>
        /// The registrations in Awake only match the InvokeRPC calls if these names are identical
        /// on every peer.
        /// </summary>
        private const string RpcSetSignalName = "RPC_SetSignalName";
        private const string RpcSetEventState = "RPC_SetEventState";
        private const string RpcSetDuration = "RPC_SetDuration";
        private const string ZdoDelayEventDuration = "hl_signal_delay_event_duration";
        private const string RpcSignalStart = "RPC_SignalStart";
        private const string RpcSignalStop = "RPC_SignalStop";


        /// <summary>
        /// Next Time.time at which the throttled part of Update runs.
        /// </summary>
        private float _nextVisualSyncTime;
        private const float VisualSyncInterval = 0.2f;
        /// <summary>
        /// Cache of the last applied visual inputs; while _visualInitialized is false, the next
        /// call always applies.
        /// </summary>
        private bool _visualInitialized;
        private bool _lastHasSignal;
        private bool _lastSignalActive;
        /// <summary>
        /// Disables the component when the net view is missing or invalid or no Door sits on the
        /// same object, so Update never runs without them. RPC handlers are registered here once,
        /// before any call can arrive.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _door = GetComponent<Door>();

            if (_nview == null || !_nview.IsValid() || _door == null)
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
        /// Fetches the components again if they are not yet set, and joins the registry only when
        /// all are valid. It then invalidates all emitter caches, as RPC_SetSignalName also does
        /// after a name change.
        /// </summary>
        private void OnEnable()
        {
            if (_nview == null)
            {
                _nview = GetComponent<ZNetView>();
            }

            if (_door == null)
            {
                _door = GetComponent<Door>();
            }

            if (_nview == null || !_nview.IsValid() || _door == null)
            {
                return;
            }

            BCSSignalRegistry.RegisterReceiver(this);
            BCSSignalRegistry.InvalidateAllEmitterCaches();
            UpdateSignalConfiguredVisual();
        }

        /// <summary>
        /// Leaving the registry drops the local emitter set and any pending delay without touching
        /// the door's ZDO state.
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
        /// Key polling must run every frame because GetKeyDown is true only on the press frame. The
        /// rest runs every 0.2 s, so expiries and delays can act up to about 0.2 s late.
        /// </summary>
        private void Update()
        {
            HandleDurationInput();
            if (Time.time < _nextVisualSyncTime)
            {
                return;
            }
            _nextVisualSyncTime = Time.time + VisualSyncInterval;
            PruneExpiredEmitters();
            ProcessPendingDelayedEvent();
            UpdateSignalConfiguredVisual();
        }

        /// <summary>
        /// Null arguments become empty strings; the handler then ignores an empty emitter id.
        /// </summary>
        public void RequestSignalStart(string signalName, string emitterId)
        {
            if (_nview != null && _nview.IsValid())
            {
                _nview.InvokeRPC(RpcSignalStart,
                    signalName ?? string.Empty,
                    emitterId ?? string.Empty);
            }
        }

        public void RequestSignalStop(string signalName, string emitterId)
        {
            if (_nview != null && _nview.IsValid())
            {
                _nview.InvokeRPC(RpcSignalStop,
                    signalName ?? string.Empty,
                    emitterId ?? string.Empty);
            }
        }

        /// <summary>
        /// Ignores non-matching names and empty ids. A repeated start from the same emitter leaves
        /// the set unchanged but still refreshes expiries. Example with uphold 10: A starts at t=0
        /// and expires at 10; B starts at t=4, and both now expire at 14.
        /// </summary>
        private void RPC_SignalStart(long sender, string signalName, string emitterId)
        {
            if (!SignalMatches(signalName) || string.IsNullOrEmpty(emitterId))
            {
                return;
            }

            bool wasInactive = _activeEmitterIds.Count == 0;
            _activeEmitterIds.Add(emitterId);
            _emitterExpireTimes.Remove(emitterId);
            if (wasInactive)
            {
                BeginEventWithOptionalDelay();
            }
            else
            {
                ApplyUpholdDurationToActiveEmitters();
            }
            UpdateSignalConfiguredVisual();
        }

        /// <summary>
        /// With an uphold set and no delay pending, stops are ignored and the expiries end the
        /// event instead. During a pending delay a stop is honoured, so a signal that ends early
        /// can cancel the delay.
        /// </summary>
        private void RPC_SignalStop(long sender, string signalName, string emitterId)
        {
            if (!SignalMatches(signalName) || string.IsNullOrEmpty(emitterId))
            {
                return;
            }

            if (!IsEventActive())
            {
                return;
            }

            if (GetEventDuration() > 0.0f && !_delayEventPending)
            {
                return;
            }

            RemoveActiveEmitter(emitterId);
        }

        /// <summary>
        /// Removing the last emitter cancels any pending delay and returns the door to its default
        /// state.
        /// </summary>
        private void RemoveActiveEmitter(string emitterId)
        {
            if (string.IsNullOrEmpty(emitterId))
            {
                return;
            }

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
        /// Works in two passes: it collects keys due at or before now, then removes them from both
        /// collections. As in RemoveActiveEmitter, emptying the set ends the event.
        /// </summary>
        private void PruneExpiredEmitters()
        {
            if (_emitterExpireTimes.Count == 0)
            {
                return;
            }

            _expiredEmitterScratch.Clear();
            float now = Time.time;
            foreach (KeyValuePair<string, float> kv in _emitterExpireTimes)
            {
                if (kv.Value <= now)
                {
                    _expiredEmitterScratch.Add(kv.Key);
                }
            }

            if (_expiredEmitterScratch.Count == 0)
            {
                return;
            }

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
        /// Unlike RemoveActiveEmitter, this does not call EndEvent, so the door keeps whatever
        /// state it has.
        /// </summary>
        private void ClearActiveEmitters()
        {
            _emitterExpireTimes.Clear();
            _activeEmitterIds.Clear();
            CancelPendingDelayedEvent();
            UpdateSignalConfiguredVisual();
        }



        /// <summary>
        /// The default state is the opposite of the configured event state.
        /// </summary>
        private void EndEvent()
        {
            ApplyDoorState(GetOppositeState(GetEventState()));
        }

        /// <summary>
        /// Claims ownership when nobody holds it and writes only as owner. State 0 is closed and
        /// any non-zero value counts as open, so a door already open either way is left alone when
        /// asked to open. For example, current -1 with desired 1 fails the first test, while
        /// current -1 with desired 0 closes the door.
        /// </summary>
        private void ApplyDoorState(BCSSignalDoorState state)
        {
            if (_door == null || _nview == null || !_nview.IsValid())
            {
                return;
            }

            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            if (!_nview.IsOwner())
            {
                return;
            }

            ZDO zdo = _nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            int currentState = zdo.GetInt(ZDOVars.s_state);
            int desiredState = state == BCSSignalDoorState.Open ? 1 : 0;

            if ((currentState == 0 || desiredState == 0) && currentState != desiredState)
            {
                zdo.Set(ZDOVars.s_state, desiredState);
                _door.UpdateState();
            }
        }

        /// <summary>
        /// Opens the text dialog with a 32-character limit; the result comes back through SetText.
        /// </summary>
        public void RequestSetSignalNameFromUser()
        {
            if (TextInput.instance != null)
            {
                TextInput.instance.RequestText(this, "Signal name", 32);
            }
        }

        public void ToggleEventStateFromUser()
        {
            BCSSignalDoorState newState = GetEventState() == BCSSignalDoorState.Open
                ? BCSSignalDoorState.Closed
                : BCSSignalDoorState.Open;
            SetEventState(newState);
        }

        /// <summary>
        /// Also stamps m_lastHoverTime, which enables the duration keys. Default shows the state
        /// the door returns to, which is the opposite of Event.
        /// </summary>
        public string GetExtraHoverText()
        {
            m_lastHoverTime = Time.time;
            string signal = string.IsNullOrEmpty(GetSignalName()) ? "NULL" : GetSignalName();

            BCSSignalDoorState eventState = GetEventState();
            BCSSignalDoorState doorState = GetOppositeState(eventState);

            var sb = new StringBuilder(192);
            sb.Append("\nDefault: ").Append(doorState);
            sb.Append("\n[<color=orange><b>Shift+$KEY_Use</b></color>] Signal: ").Append(signal);
            sb.Append("\nEvent: ").Append(eventState).Append(" (opposite)");
            sb.Append("\n[<color=orange><b>Shift + / -</b></color>] Delay: ")
              .Append(GetDelayEventDuration().ToString("0"))
              .Append("s");
            sb.Append("\n[<color=orange><b>Alt + / -</b></color>] Uphold: ")
              .Append(GetEventDuration().ToString("0"))
              .Append("s");

            return sb.ToString();
        }

        public string GetText()
        {
            return GetSignalName();
        }

        /// <summary>
        /// Trims the input; an empty result clears the name, after which SignalMatches rejects
        /// every signal.
        /// </summary>
        public void SetText(string text)
        {
            SetSignalName(text == null ? string.Empty : text.Trim());
        }

        /// <summary>
        /// Each of these setters claims ownership if it is free and sends an RPC; the handlers
        /// write the ZDO only on the owner.
        /// </summary>
        private void SetSignalName(string signalName)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.InvokeRPC(RpcSetSignalName, signalName ?? string.Empty);
        }

        private void SetEventState(BCSSignalDoorState state)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.InvokeRPC(RpcSetEventState, (int)state);
        }

        private void SetDuration(float duration)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            // The value is clamped here before sending and clamped again in the handler.
            _nview.InvokeRPC(RpcSetDuration, BCSConfig.ClampSignalDuration(duration, m_minDuration, m_maxDuration));
        }

        /// <summary>
        /// A new name drops every current emitter, since they were matched against the old name.
        /// </summary>
        private void RPC_SetSignalName(long sender, string value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            _nview.GetZDO().Set("hl_signal_name", value ?? string.Empty);
            ClearActiveEmitters();
            BCSSignalRegistry.InvalidateAllEmitterCaches();
            UpdateSignalConfiguredVisual();
        }

        private void RPC_SetEventState(long sender, int value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            // Any value is forced into 0..1; GetEventState reads 1 as Open and anything else as
            // Closed.
            value = Mathf.Clamp(value, 0, 1);
            _nview.GetZDO().Set("hl_signal_door_event_state", value);
        }

        private void RPC_SetDuration(long sender, float value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            float clamped = BCSConfig.ClampSignalDuration(value, m_minDuration, m_maxDuration);
            _nview.GetZDO().Set("hl_signal_event_duration", clamped);
            // Restarts the expiries of active emitters from now with the new uphold; an uphold of
            // 0 clears them.
            ApplyUpholdDurationToActiveEmitters();
            UpdateSignalConfiguredVisual();
        }

        /// <summary>
        /// The configured indicator shows while a name is set and no emitter is active. The active
        /// indicator shows while a name is set and any emitter is active, even during a delay.
        /// Neither shows without a name. Exits early when both inputs match the last applied call.
        /// </summary>
        private void UpdateSignalConfiguredVisual()
        {
            bool hasSignal = !string.IsNullOrEmpty(GetSignalName());
            bool signalActive = hasSignal && IsEventActive();
            bool configuredActive = hasSignal && !signalActive;
            bool activeActive = signalActive;

            if (_visualInitialized
                && _lastHasSignal == hasSignal
                && _lastSignalActive == signalActive)
            {
                return;
            }

            _visualInitialized = true;
            _lastHasSignal = hasSignal;
            _lastSignalActive = signalActive;

            if (m_signalConfiguredObject != null
                && m_signalConfiguredObject.activeSelf != configuredActive)
            {
                m_signalConfiguredObject.SetActive(configuredActive);
            }

            if (m_signalActiveObject != null
                && m_signalActiveObject.activeSelf != activeActive)
            {
                m_signalActiveObject.SetActive(activeActive);
            }
        }

        /// <summary>
        /// Example: delay 3 at t=0 sets the fire time to 3, and ProcessPendingDelayedEvent applies
        /// the event on the first throttled Update at or after 3. Without a delay, the door moves
        /// now and the expiries start.
        /// </summary>
        private void BeginEventWithOptionalDelay()
        {
            float delay = GetDelayEventDuration();
            if (delay > 0.0f)
            {
                _delayEventPending = true;
                _delayEventFireTime = Time.time + delay;
                UpdateSignalConfiguredVisual();
                return;
            }

            ApplyEventReceiverStateNow();
            ApplyUpholdDurationToActiveEmitters();
        }

        /// <summary>
        /// If every emitter left while waiting, the delay is cancelled and the default state is
        /// reapplied. Otherwise, at the fire time the event state is applied and expiries start
        /// from that moment.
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
                EndEvent();
                UpdateSignalConfiguredVisual();
                return;
            }

            if (Time.time < _delayEventFireTime)
            {
                return;
            }

            _delayEventPending = false;
            ApplyEventReceiverStateNow();
            ApplyUpholdDurationToActiveEmitters();
        }

        private void CancelPendingDelayedEvent()
        {
            _delayEventPending = false;
            _delayEventFireTime = 0f;
        }

        private void ApplyEventReceiverStateNow()
        {
            ApplyDoorState(GetEventState());
            UpdateSignalConfiguredVisual();
        }

        /// <summary>
        /// Every active emitter gets the same expiry, now plus uphold. An uphold of 0 or an empty
        /// set clears all expiries, so the event lasts until explicit stops.
        /// </summary>
        private void ApplyUpholdDurationToActiveEmitters()
        {
            // During a pending delay the expiries wait until the event fires.
            if (_delayEventPending)
            {
                return;
            }

            float uphold = GetEventDuration();
            if (uphold <= 0.0f || _activeEmitterIds.Count == 0)
            {
                _emitterExpireTimes.Clear();
                return;
            }

            float expireAt = Time.time + uphold;
            foreach (string emitterId in _activeEmitterIds)
            {
                if (!string.IsNullOrEmpty(emitterId))
                {
                    _emitterExpireTimes[emitterId] = expireAt;
                }
            }
        }

        /// <summary>
        /// Unlike the other setters, this writes the ZDO directly and takes effect only when this
        /// peer is or becomes the owner.
        /// </summary>
        private void SetDelayDuration(float duration)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            if (!_nview.IsOwner() || _nview.GetZDO() == null)
            {
                return;
            }

            _nview.GetZDO().Set(
                ZdoDelayEventDuration,
                BCSConfig.ClampSignalDuration(duration, m_minDuration, m_maxDuration));
        }

        public float GetDelayEventDuration()
        {
            if (_nview != null && _nview.IsValid() && _nview.GetZDO() != null)
            {
                return BCSConfig.ClampSignalDuration(
                    _nview.GetZDO().GetFloat(ZdoDelayEventDuration, m_defaultDelayEventDuration),
                    m_minDuration,
                    m_maxDuration);
            }
            return m_defaultDelayEventDuration;
        }

        /// <summary>
        /// Shift with +/- adjusts the delay and Alt adjusts the uphold; Shift wins when both are
        /// held, and with neither held a press does nothing. It requires a hover within 0.25 s and
        /// a passing PrivateArea.CheckAccess at the door position.
        /// </summary>
        private void HandleDurationInput()
        {
            if (Time.time - m_lastHoverTime > 0.25f)
            {
                return;
            }

            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
            {
                return;
            }

            bool increase = Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus);
            bool decrease = Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus);
            if (!increase && !decrease)
            {
                return;
            }

            float delta = increase ? m_durationStep : -m_durationStep;
            if (IsShiftHeld())
            {
                SetDelayDuration(GetDelayEventDuration() + delta);
            }
            else if (IsAltHeld())
            {
                SetDuration(GetEventDuration() + delta);
            }
        }

        /// <summary>
        /// The comparison is ordinal, so it is case-sensitive; an empty local name never matches.
        /// </summary>
        private bool SignalMatches(string signalName)
        {
            string localSignal = GetSignalName();
            return !string.IsNullOrEmpty(localSignal) && string.Equals(localSignal, signalName, StringComparison.Ordinal);
        }

        public string GetSignalName()
        {
            if (_nview != null && _nview.IsValid())
            {
                return _nview.GetZDO().GetString("hl_signal_name", string.Empty);
            }
            return string.Empty;
        }

        public Transform GetSignalTransform()
        {
            return transform;
        }

        public ZNetView GetSignalNetView()
        {
            return _nview;
        }

        public BCSSignalDoorState GetEventState()
        {
            int state = 0;
            if (_nview != null && _nview.IsValid())
            {
                // A door not yet set opens on a signal, as its hover says and as the lift gate does.
                state = _nview.GetZDO().GetInt("hl_signal_door_event_state", 1);
            }

            return state == 1 ? BCSSignalDoorState.Open : BCSSignalDoorState.Closed;
        }

        /// <summary>
        /// Returns the clamped ZDO value, or the default when no valid net view exists; 0 disables
        /// the uphold.
        /// </summary>
        public float GetEventDuration()
        {
            if (_nview != null && _nview.IsValid())
            {
                return BCSConfig.ClampSignalDuration(
                    _nview.GetZDO().GetFloat("hl_signal_event_duration", m_defaultEventDuration),
                    m_minDuration,
                    m_maxDuration);
            }
            return m_defaultEventDuration;
        }

        private static BCSSignalDoorState GetOppositeState(BCSSignalDoorState state)
        {
            return state == BCSSignalDoorState.Open ? BCSSignalDoorState.Closed : BCSSignalDoorState.Open;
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
