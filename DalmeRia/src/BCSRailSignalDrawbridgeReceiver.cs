/*
 * Drives a drawbridge rail from named signals, reacting to start and stop requests that emitters
 * send as network RPCs. Each emitter is tracked by its id: while any emitter is active the bridge
 * goes to the opposite of its configured default state, and it returns to the default when none
 * remain. An optional delay postpones that switch. An optional hold time gives every emitter an
 * expiry, and stop requests are ignored until that expiry passes. Update polls hover-gated +/-
 * keys every frame, and about every 0.2 seconds it prunes expired emitters, fires a due delayed
 * event and refreshes the two indicator objects. Signal name, default state and both durations
 * live on the networked ZDO, while the emitter set and timers are local to this instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DalmeRia
{
    /// <summary>
    /// Implements the game's hover, interact and text-input interfaces so a player can read its
    /// settings, toggle the bridge and type a signal name, and IBCSSignalReceiver, through which it
    /// is registered with BCSSignalRegistry.
    /// </summary>
    public class BCSRailSignalDrawbridgeReceiver : MonoBehaviour, Hoverable, Interactable, TextReceiver, IBCSSignalReceiver
    {
        /// <summary>
        /// RPC names must match between their registration in Awake and each InvokeRPC call; the
        /// Zdo keys name values stored on the networked object.
        /// </summary>
        private const string RpcSetSignalName = "RPC_SetSignalName";
        private const string RpcSetDefaultState = "RPC_SetDefaultDrawbridgeState";
        private const string RpcSetEventState = "RPC_SetEventDrawbridgeState";
        private const string RpcSetDuration = "RPC_SetDuration";
        private const string ZdoDelayEventDuration = "hl_signal_delay_event_duration";
        private const string RpcSignalStart = "RPC_SignalStart";
        private const string RpcSignalStop = "RPC_SignalStop";
        private const string ZdoDefaultState = "hl_signal_drawbridge_default_state";
        private const string ZdoEventState = "hl_signal_drawbridge_event_state";

        public string m_name = "Signal Drawbridge Receiver";

        /// <summary>
        /// m_defaultEventDuration is the fallback hold time when the ZDO holds none or the net view
        /// is invalid; 0 means emitters stay until they send a stop.
        /// </summary>
        [Header("Duration")]
        public float m_defaultEventDuration;
        /// <summary>
        /// Added or removed per +/- key press for both delay and hold time; the sum is passed with
        /// m_minDuration and m_maxDuration to BCSConfig.ClampSignalDuration.
        /// </summary>
        public float m_durationStep = 1f;
        public float m_minDuration;
        public float m_maxDuration = 120f;
        public float m_defaultDelayEventDuration;

        [Header("Visuals")]
        public GameObject m_signalConfiguredObject;
        public GameObject m_signalActiveObject;

        /// <summary>
        /// Emitter ids currently driving the event; a non-empty set is what IsEventActive means,
        /// even while the delay is still pending.
        /// </summary>
        private readonly HashSet<string> _activeEmitterIds = new HashSet<string>();
        /// <summary>
        /// Expiry time per emitter id; entries exist only once a hold time is running after the
        /// event fired.
        /// </summary>
        private readonly Dictionary<string, float> _emitterExpireTimes = new Dictionary<string, float>();
        /// <summary>
        /// Reused list of ids to drop in PruneExpiredEmitters, so the dictionary is not changed
        /// while it is being enumerated.
        /// </summary>
        private readonly List<string> _expiredEmitterScratch = new List<string>(8);
        private ZNetView _nview;
        private BCSDrawbridgeRail _drawbridge;
        /// <summary>
        /// Set while the delay counts down toward _delayEventFireTime, which Update checks every
        /// sync interval.
        /// </summary>
        private bool _delayEventPending;
        private float _delayEventFireTime;
        /// <summary>
        /// Updated by GetHoverText; HandleDurationInput reacts to keys only within 0.25 s of it, so
        /// starting far in the past keeps input off until the first hover.
        /// </summary>
        private float _lastHoverTime = -1000f;
        private float _nextVisualSyncTime;
        private const float VisualSyncInterval = 0.2f;
        private bool _visualInitialized;
        /// <summary>
        /// Cached visual inputs, so UpdateVisuals touches the objects only when the signal or
        /// activity flag changes.
        /// </summary>
        private bool _lastHasSignal;
        private bool _lastSignalActive;

        /// <summary>
        /// Disables the component when there is no valid net view or drawbridge rail, which also
        /// keeps Update from running; otherwise registers the RPC handlers and puts the bridge into
        /// its default state at spawn.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _drawbridge = GetComponent<BCSDrawbridgeRail>();
            if (_nview == null || !_nview.IsValid() || _drawbridge == null || !_drawbridge.IsDrawbridgeRail())
            {
                enabled = false;
                return;
            }

            _nview.Register<string>(RpcSetSignalName, RPC_SetSignalName);
            _nview.Register<int>(RpcSetDefaultState, RPC_SetDefaultState);
            _nview.Register<int>(RpcSetEventState, RPC_SetEventState);
            _nview.Register<float>(RpcSetDuration, RPC_SetDuration);
            _nview.Register<string, string>(RpcSignalStart, RPC_SignalStart);
            _nview.Register<string, string>(RpcSignalStop, RPC_SignalStop);

            ApplyDefaultState();
            UpdateVisuals();
        }

        /// <summary>
        /// Re-fetches components because this can run again after a later re-enable; registers with
        /// the registry only when both are valid, then asks the registry to invalidate emitter
        /// caches.
        /// </summary>
        private void OnEnable()
        {
            if (_nview == null)
            {
                _nview = GetComponent<ZNetView>();
            }

            if (_drawbridge == null)
            {
                _drawbridge = GetComponent<BCSDrawbridgeRail>();
            }

            if (_nview == null || !_nview.IsValid() || _drawbridge == null || !_drawbridge.IsDrawbridgeRail())
            {
                return;
            }

            BCSSignalRegistry.RegisterReceiver(this);
            BCSSignalRegistry.InvalidateAllEmitterCaches();
            UpdateVisuals();
        }

        /// <summary>
        /// Leaves the registry and drops all emitters; ClearActiveEmitters does not move the bridge
        /// back to its default state.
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
        /// Keys are checked every frame so a single GetKeyDown press is not missed, while pruning,
        /// delayed events and visuals run at most once per VisualSyncInterval; a delay due at 103.0
        /// s fires on the first sync at or after that, up to about 0.2 s late.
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
            UpdateVisuals();
        }

        /// <summary>
        /// Entry point for emitters; nulls become empty strings so the RPC arguments are never
        /// null, and the handlers drop empty emitter ids.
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
        /// Ignores requests for other signal names, and all requests while this receiver has no
        /// name; re-adding an existing id is harmless because the set ignores duplicates.
        /// </summary>
        private void RPC_SignalStart(long sender, string signalName, string emitterId)
        {
            if (!SignalMatches(signalName) || string.IsNullOrEmpty(emitterId))
            {
                return;
            }

            // Only the first emitter starts the event; later emitters just join the set, so
            // several emitters on the same signal never restart the delay or reapply the event
            // state. A join or a restart while the event is on restarts the hold time from now.
            bool wasIdle = _activeEmitterIds.Count == 0;
            _activeEmitterIds.Add(emitterId);
            // Drops any running expiry for this id; the else branch, or the event firing later,
            // gives it a fresh one.
            _emitterExpireTimes.Remove(emitterId);
            if (wasIdle)
            {
                BeginEventWithOptionalDelay();
            }
            else
            {
                ApplyUpholdDurationToActiveEmitters();
            }

            UpdateVisuals();
        }

        private void RPC_SignalStop(long sender, string signalName, string emitterId)
        {
            if (!SignalMatches(signalName) || string.IsNullOrEmpty(emitterId))
            {
                return;
            }

            // With no active emitter there is no event to end, so a stray stop cannot reapply the
            // default state.
            if (!IsEventActive())
            {
                return;
            }

            // With a hold time set, stop signals are ignored on purpose once the event has
            // started: emitters then leave only when their expiry time passes in
            // PruneExpiredEmitters, so the bridge holds the event state for the full hold time even
            // after the emitter stops. A stop during the delay still cancels the pending event.
            if (GetEventDuration() > 0f && !_delayEventPending)
            {
                return;
            }

            // With hold time 0 a stop removes the emitter at once; the bridge returns to default
            // only when it was the last one.
            RemoveActiveEmitter(emitterId);
        }

        /// <summary>
        /// Shared path for one emitter leaving. The last one to leave cancels a pending delay and
        /// restores the default, so a start and stop inside the delay leave the bridge in its
        /// default state without the event state ever being applied.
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
                ApplyDefaultState();
            }

            UpdateVisuals();
        }

        /// <summary>
        /// Collects expired ids first and removes them afterwards, because changing a Dictionary
        /// while enumerating it throws. With hold 10 s fired at 103 s, the expiry is 113 s; the
        /// first sync at or after 113 s removes the emitter and, if it was the last one, reapplies
        /// the default state.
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

            for (int i = 0; i < _expiredEmitterScratch.Count; i++)
            {
                string id = _expiredEmitterScratch[i];
                _emitterExpireTimes.Remove(id);
                _activeEmitterIds.Remove(id);
            }

            _expiredEmitterScratch.Clear();

            if (_activeEmitterIds.Count == 0)
            {
                CancelPendingDelayedEvent();
                ApplyDefaultState();
            }

            UpdateVisuals();
        }

        private bool IsEventActive()
        {
            return _activeEmitterIds.Count > 0;
        }

        /// <summary>
        /// Empties both collections and cancels the delay without changing the bridge; callers that
        /// need the default state apply it themselves, as RPC_SetSignalName does.
        /// </summary>
        private void ClearActiveEmitters()
        {
            _emitterExpireTimes.Clear();
            _activeEmitterIds.Clear();
            CancelPendingDelayedEvent();
            UpdateVisuals();
        }

        private void ApplyDefaultState()
        {
            ApplyDrawbridgeState(GetDefaultState());
        }

        private void ApplyEventState()
        {
            ApplyDrawbridgeState(GetEventState());
        }

        /// <summary>
        /// Re-fetches the rail if the cached reference is gone and does nothing unless it is a
        /// drawbridge rail; the rail receives the state as a request.
        /// </summary>
        private void ApplyDrawbridgeState(BCSDrawbridgeSignalState state)
        {
            if (_drawbridge == null)
            {
                _drawbridge = GetComponent<BCSDrawbridgeRail>();
            }

            if (_drawbridge == null || !_drawbridge.IsDrawbridgeRail())
            {
                return;
            }

            _drawbridge.RequestSignalState(state);
        }

        public string GetHoverName()
        {
            return m_name;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Also records the hover time that enables the +/- keys. With default Lowered the text
        /// reads "Default: Lowered / passable" and "Event: Raised / blocked"; durations are shown
        /// formatted to whole seconds.
        /// </summary>
        public string GetHoverText()
        {
            _lastHoverTime = Time.time;
            string signal = string.IsNullOrEmpty(GetSignalName()) ? "NULL" : GetSignalName();
            // The configured default and its opposite, whatever state an event or a toggle holds now.
            bool defaultLowered = GetDefaultState() == BCSDrawbridgeSignalState.Lowered;
            string defaultText = defaultLowered ? "Lowered / passable" : "Raised / blocked";
            string eventText = defaultLowered ? "Raised / blocked" : "Lowered / passable";
            StringBuilder sb = new StringBuilder(256);
            sb.Append(m_name);
            sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] Toggle bridge");
            sb.Append("\nDefault: ").Append(defaultText);
            sb.Append("\n[<color=orange><b>Shift+$KEY_Use</b></color>] Signal: ").Append(signal);
            sb.Append("\nEvent: ").Append(eventText).Append(" (opposite)");
            sb.Append("\n[<color=orange><b>Shift + / -</b></color>] Delay: ").Append(GetDelayEventDuration().ToString("0")).Append("s");
            sb.Append("\n[<color=orange><b>Alt + / -</b></color>] Uphold: ").Append(GetEventDuration().ToString("0")).Append("s");
            // Localization expands the $KEY_Use tokens; without an instance the raw text is
            // returned.
            return Localization.instance != null ? Localization.instance.Localize(sb.ToString()) : sb.ToString();
        }

        /// <summary>
        /// Holding the use key does nothing and non-player users are refused. Denied ward access
        /// returns true, consuming the interaction without effect. Shift+use opens the signal-name
        /// prompt, which ends in SetText; a plain use asks the rail for a manual toggle and returns
        /// its result.
        /// </summary>
        public bool Interact(Humanoid human, bool hold, bool alt)
        {
            if (hold)
            {
                return false;
            }

            Player player = human as Player;
            if (player == null)
            {
                return false;
            }

            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                return true;
            }

            if (IsShiftHeld())
            {
                if (TextInput.instance == null)
                {
                    player.Message(MessageHud.MessageType.Center, "Text input unavailable");
                    return true;
                }

                // The prompt accepts at most 32 characters.
                TextInput.instance.RequestText(this, "Signal name", 32);
                return true;
            }

            if (_drawbridge == null)
            {
                _drawbridge = GetComponent<BCSDrawbridgeRail>();
            }

            if (_drawbridge == null)
            {
                player.Message(MessageHud.MessageType.Center, "Drawbridge missing");
                return true;
            }

            return _drawbridge.RequestManualToggle(player);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public string GetText()
        {
            return GetSignalName();
        }

        /// <summary>
        /// Trims input so surrounding spaces cannot make a name that fails SignalMatches' exact
        /// ordinal comparison; null becomes empty, which leaves the receiver unnamed.
        /// </summary>
        public void SetText(string text)
        {
            SetSignalName(text == null ? string.Empty : text.Trim());
        }

        private static bool IsCtrlHeld()
        {
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        }

        /// <summary>
        /// Claims ownership when no peer owns the object, then sends the RPC, whose handler writes
        /// only on the owner; SetDefaultState, SetEventState and SetDuration follow the same
        /// pattern.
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

        private void SetDefaultState(BCSDrawbridgeSignalState state)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.InvokeRPC(RpcSetDefaultState, (int)state);
        }

        private void SetEventState(BCSDrawbridgeSignalState state)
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

            // Passed through the clamp here, again in RPC_SetDuration, and on every read.
            _nview.InvokeRPC(RpcSetDuration, BCSConfig.ClampSignalDuration(duration, m_minDuration, m_maxDuration));
        }

        /// <summary>
        /// Renaming drops all tracked emitters, since they belonged to the old name. It then puts
        /// the bridge back in its default state and asks the registry to invalidate emitter caches.
        /// </summary>
        private void RPC_SetSignalName(long sender, string value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            _nview.GetZDO().Set("hl_signal_name", value ?? string.Empty);
            ClearActiveEmitters();
            ApplyDefaultState();
            UpdateVisuals();
            BCSSignalRegistry.InvalidateAllEmitterCaches();
        }

        /// <summary>
        /// Unknown raw values decode as Lowered. The bridge moves at once only when idle; during an
        /// event it keeps its current state until the last emitter leaves.
        /// </summary>
        private void RPC_SetDefaultState(long sender, int raw)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            BCSDrawbridgeSignalState state = DecodeState(raw);
            _nview.GetZDO().Set(ZdoDefaultState, (int)state);
            if (!IsEventActive())
            {
                ApplyDefaultState();
            }

            UpdateVisuals();
        }

        /// <summary>
        /// Stores the value under ZdoEventState and, during an active event, reapplies
        /// GetEventState to the bridge.
        /// </summary>
        private void RPC_SetEventState(long sender, int raw)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            BCSDrawbridgeSignalState state = DecodeState(raw);
            _nview.GetZDO().Set(ZdoEventState, (int)state);
            if (IsEventActive())
            {
                ApplyEventState();
            }

            UpdateVisuals();
        }

        /// <summary>
        /// A new hold time restarts every active emitter's expiry from now: setting 30 s at 200 s
        /// gives all emitters expiry 230 s, while setting 0 clears all expiries.
        /// </summary>
        private void RPC_SetDuration(long sender, float value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            float clamped = BCSConfig.ClampSignalDuration(value, m_minDuration, m_maxDuration);
            _nview.GetZDO().Set("hl_signal_event_duration", clamped);
            ApplyUpholdDurationToActiveEmitters();
            UpdateVisuals();
        }

        /// <summary>
        /// With a delay above 0 only the timer starts, and ProcessPendingDelayedEvent supplies the
        /// event state and expiries later; a 3 s delay started at 100 s gives fire time 103 s.
        /// </summary>
        private void BeginEventWithOptionalDelay()
        {
            float delay = GetDelayEventDuration();
            if (delay > 0f)
            {
                _delayEventPending = true;
                _delayEventFireTime = Time.time + delay;
                UpdateVisuals();
                return;
            }

            ApplyEventReceiverStateNow();
            ApplyUpholdDurationToActiveEmitters();
        }

        /// <summary>
        /// If every emitter left meanwhile, the delay is dropped and the default restored.
        /// Otherwise, once the fire time passes, the event state is applied and the hold countdown
        /// starts from the firing moment, not from the start signal.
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
                UpdateVisuals();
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
            ApplyEventState();
            UpdateVisuals();
        }

        /// <summary>
        /// Gives every active emitter the same expiry, now plus the hold time; a hold time of 0 or
        /// an empty set clears all expiries, so emitters then leave only through stop requests.
        /// </summary>
        private void ApplyUpholdDurationToActiveEmitters()
        {
            // During a pending delay the expiries wait until the event fires.
            if (_delayEventPending)
            {
                return;
            }

            float dur = GetEventDuration();
            if (dur <= 0f || _activeEmitterIds.Count == 0)
            {
                _emitterExpireTimes.Clear();
                return;
            }

            float expire = Time.time + dur;
            foreach (string id in _activeEmitterIds)
            {
                if (!string.IsNullOrEmpty(id))
                {
                    _emitterExpireTimes[id] = expire;
                }
            }
        }

        /// <summary>
        /// Unlike the other setters, this writes the ZDO directly rather than through an RPC, and
        /// only when this peer holds ownership after the claim attempt.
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

            _nview.GetZDO().Set(ZdoDelayEventDuration, BCSConfig.ClampSignalDuration(duration, m_minDuration, m_maxDuration));
        }

        /// <summary>
        /// Reacts only within 0.25 s of the last hover and with ward access. Shift adjusts the
        /// delay, Alt the hold time, and a bare +/- does nothing. With hold 10 s and step 1,
        /// Alt+minus sends 9 s.
        /// </summary>
        private void HandleDurationInput()
        {
            if (Time.time - _lastHoverTime > 0.25f)
            {
                return;
            }

            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
            {
                return;
            }

            // Equals is the unshifted + key on main keyboards; the keypad keys are accepted too.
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
        /// No name hides both objects, a name with no emitter shows only the configured object, and
        /// any active emitter shows only the active one, even during a pending delay. The first
        /// call always applies; after that it returns early unless hasSignal or signalActive
        /// changed.
        /// </summary>
        private void UpdateVisuals()
        {
            bool hasSignal = !string.IsNullOrEmpty(GetSignalName());
            bool signalActive = hasSignal && IsEventActive();
            if (_visualInitialized && _lastHasSignal == hasSignal && _lastSignalActive == signalActive)
            {
                return;
            }

            _visualInitialized = true;
            _lastHasSignal = hasSignal;
            _lastSignalActive = signalActive;

            bool showConfigured = hasSignal && !signalActive;
            bool showActive = signalActive;

            if (m_signalConfiguredObject != null && m_signalConfiguredObject.activeSelf != showConfigured)
            {
                m_signalConfiguredObject.SetActive(showConfigured);
            }

            if (m_signalActiveObject != null && m_signalActiveObject.activeSelf != showActive)
            {
                m_signalActiveObject.SetActive(showActive);
            }
        }

        /// <summary>
        /// An unnamed receiver matches nothing, and the comparison is case-sensitive ordinal.
        /// </summary>
        private bool SignalMatches(string signalName)
        {
            string current = GetSignalName();
            return !string.IsNullOrEmpty(current) && string.Equals(current, signalName, StringComparison.Ordinal);
        }

        /// <summary>
        /// The empty string means no name is set, and it is also returned when the net view is
        /// invalid.
        /// </summary>
        public string GetSignalName()
        {
            return _nview != null && _nview.IsValid() ? _nview.GetZDO().GetString("hl_signal_name", string.Empty) : string.Empty;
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
        /// Falls back to Lowered when the view is invalid or no value is stored.
        /// </summary>
        public BCSDrawbridgeSignalState GetDefaultState()
        {
            if (_nview == null || !_nview.IsValid())
            {
                return BCSDrawbridgeSignalState.Lowered;
            }

            return DecodeState(_nview.GetZDO().GetInt(ZdoDefaultState, (int)BCSDrawbridgeSignalState.Lowered));
        }

        /// <summary>
        /// Derived as the opposite of the default state.
        /// </summary>
        public BCSDrawbridgeSignalState GetEventState()
        {
            return GetOpposite(GetDefaultState());
        }

        /// <summary>
        /// The stored value is clamped on each read; with an invalid view, m_defaultEventDuration
        /// is returned as is.
        /// </summary>
        public float GetEventDuration()
        {
            return _nview != null && _nview.IsValid() ? BCSConfig.ClampSignalDuration(_nview.GetZDO().GetFloat("hl_signal_event_duration", m_defaultEventDuration), m_minDuration, m_maxDuration) : m_defaultEventDuration;
        }

        public float GetDelayEventDuration()
        {
            return _nview != null && _nview.IsValid() && _nview.GetZDO() != null
                ? BCSConfig.ClampSignalDuration(_nview.GetZDO().GetFloat(ZdoDelayEventDuration, m_defaultDelayEventDuration), m_minDuration, m_maxDuration)
                : m_defaultDelayEventDuration;
        }

        /// <summary>
        /// Same toggle path as a plain Interact but without the ward check or Shift handling;
        /// returns true after showing a message when the rail is missing.
        /// </summary>
        public bool RequestManualToggleFromCart(Player player)
        {
            if (player == null)
            {
                return false;
            }

            if (_drawbridge == null)
            {
                _drawbridge = GetComponent<BCSDrawbridgeRail>();
            }

            if (_drawbridge == null)
            {
                player.Message(MessageHud.MessageType.Center, "Drawbridge missing");
                return true;
            }

            return _drawbridge.RequestManualToggle(player);
        }

        /// <summary>
        /// Any value other than Raised, including unknown ones, decodes as Lowered.
        /// </summary>
        private static BCSDrawbridgeSignalState DecodeState(int raw)
        {
            return raw == (int)BCSDrawbridgeSignalState.Raised ? BCSDrawbridgeSignalState.Raised : BCSDrawbridgeSignalState.Lowered;
        }

        private static BCSDrawbridgeSignalState GetOpposite(BCSDrawbridgeSignalState state)
        {
            return state == BCSDrawbridgeSignalState.Raised ? BCSDrawbridgeSignalState.Lowered : BCSDrawbridgeSignalState.Raised;
        }

        private static string GetStateText(BCSDrawbridgeSignalState state)
        {
            return state == BCSDrawbridgeSignalState.Lowered ? "Lowered / passable" : "Raised / blocked";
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
