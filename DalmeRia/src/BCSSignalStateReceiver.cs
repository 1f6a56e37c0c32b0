/*
 * Switches a set of child state objects between a default state and an event state in response to
 * named signals from emitters. The signal name, both state indices and the uphold and delay
 * durations are stored in the net view's ZDO. Emitters call RequestSignalStart and
 * RequestSignalStop, which go through RPCs into a set of active emitter ids, and the event is on
 * while that set is non-empty. A first start either applies the event state at once or arms a
 * delay that Update fires later. A positive uphold gives each emitter an expiry that Update
 * prunes. Interaction, hover text and the +/- keys edit the settings, and two marker objects show
 * whether a name is set and whether the event is on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DalmeRia
{
    public class BCSSignalStateReceiver : MonoBehaviour, Hoverable, Interactable, TextReceiver, IBCSSignalReceiver
    {
        private const string RpcSetSignalName = "RPC_SetSignalName";
        private const string RpcSetDefaultState = "RPC_SetDefaultState";
        private const string RpcSetEventState = "RPC_SetEventState";
        private const string RpcSetDuration = "RPC_SetDuration";
        /// <summary>
        /// ZDO key for the delay. The other settings use inline keys: hl_signal_name,
        /// hl_signal_default_state, hl_signal_event_state and hl_signal_event_duration.
        /// </summary>
        private const string ZdoDelayEventDuration = "hl_signal_delay_event_duration";

        /// <summary>
        /// Marker shown only while a signal name is set and at least one emitter is active, which
        /// includes a pending delay.
        /// </summary>
        public GameObject m_signalActiveObject;
        /// <summary>
        /// Marker shown while a signal name is set but no emitter is active. Both markers are
        /// hidden when the name is empty.
        /// </summary>
        public GameObject m_signalConfiguredObject;
        public string m_name = "Signal Receiver";

        [Header("Duration")]
        public float m_defaultEventDuration = 0f;
        /// <summary>
        /// Amount that one +/- key press adds to or subtracts from the delay or the uphold.
        /// </summary>
        public float m_durationStep = 1f;
        public float m_minDuration = 0f;
        public float m_maxDuration = 120f;
        public float m_defaultDelayEventDuration = 0f;

        [Header("Preview")]
        public bool m_enableCtrlPreview = true;
        public bool m_showEventStatePreview = true;
        /// <summary>
        /// Preview length in seconds. When a preview runs, it is sanitized with a fallback of 4 and
        /// clamped to 0.25..10.
        /// </summary>
        public float m_previewSeconds = 4f;

        private const string RpcSignalStart = "RPC_SignalStart";
        private const string RpcSignalStop = "RPC_SignalStop";
        /// <summary>
        /// Direct children of the states root, in child order. A stored state index is a position
        /// in this list.
        /// </summary>
        private readonly List<GameObject> _states = new List<GameObject>();
        /// <summary>
        /// Ids of the emitters currently holding the event on. Because it is a set, repeated starts
        /// from one emitter count once. The event is active exactly while this set is non-empty.
        /// </summary>
        private readonly HashSet<string> _activeEmitterIds = new HashSet<string>();
        /// <summary>
        /// Expiry per emitter, in Time.time seconds. It is filled only in uphold mode after the
        /// event has fired, and it is cleared in durationless mode.
        /// </summary>
        private readonly Dictionary<string, float> _emitterExpireTimes = new Dictionary<string, float>();
        /// <summary>
        /// Reused buffer for expired ids, because entries cannot be removed from the dictionary
        /// while it is being enumerated.
        /// </summary>
        private readonly List<string> _expiredEmitterScratch = new List<string>(8);
        private ZNetView _nview;
        private Transform _statesRoot;
        private Coroutine _previewRoutine;
        private bool _delayEventPending;
        /// <summary>
        /// Time.time at which a pending delayed event fires. It only has meaning while
        /// _delayEventPending is true.
        /// </summary>
        private float _delayEventFireTime;
        /// <summary>
        /// Set by GetHoverText. It starts far in the past, so the +/- keys do nothing until the
        /// receiver has been hovered.
        /// </summary>
        private float _lastHoverTime = -1000f;
        private float _nextVisualSyncTime;
        private const float VisualSyncInterval = 0.20f;
        /// <summary>
        /// Together with the two cached flags below, this lets UpdateSignalConfiguredVisual skip
        /// work when nothing it shows has changed. The first call always applies.
        /// </summary>
        private bool _visualInitialized;
        private bool _lastHasSignal;
        private bool _lastSignalActive;

        private void Awake()
        {
            // Without a valid net view there is nowhere to store settings or route RPCs, so the
            // component turns itself off.
            _nview = GetComponent<ZNetView>();
            if (_nview == null || !_nview.IsValid())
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
            // States must be cached first, because ApplyDefaultState activates only the child at
            // the stored default index and hides the rest.
            CacheStates();
            ApplyDefaultState();
        }

        private void OnEnable()
        {
            if (_nview == null)
            {
                _nview = GetComponent<ZNetView>();
            }

            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            // States are re-read only when the cache is empty.
            if (_states.Count == 0)
            {
                CacheStates();
            }

            // InvalidateAllEmitterCaches follows every registration here, and it also follows
            // every signal-name change in RPC_SetSignalName.
            BCSSignalRegistry.RegisterReceiver(this);
            BCSSignalRegistry.InvalidateAllEmitterCaches();

            // OnDisable clears the emitter set, so after a disable/enable cycle this branch
            // applies the default state unless a start has arrived in between.
            if (IsEventActive())
            {
                ApplyEventState();
            }
            else
            {
                ApplyDefaultState();
            }
        }

        private void OnDisable()
        {
            // Clearing the emitters here means an event never outlives the component being turned
            // off. Emitters must send a new start.
            BCSSignalRegistry.UnregisterReceiver(this);
            ClearActiveEmitters();
            if (_previewRoutine != null)
            {
                StopCoroutine(_previewRoutine);
                _previewRoutine = null;
            }
        }

        private void OnDestroy()
        {
            BCSSignalRegistry.UnregisterReceiver(this);
            ClearActiveEmitters();
            if (_previewRoutine != null)
            {
                StopCoroutine(_previewRoutine);
                _previewRoutine = null;
            }
        }

        private void Update()
        {
            // Keys are read every frame because GetKeyDown is true only on the frame the key goes
            // down. Everything after the throttle check runs less often.
            HandleDurationInput();

            if (Time.time < _nextVisualSyncTime)
            {
                return;
            }
            // Expiry, delayed firing and marker updates run at most every 0.2 s, so an uphold or
            // delay can finish up to about 0.2 s late. Pruning runs before the delay check in each
            // tick.
            _nextVisualSyncTime = Time.time + VisualSyncInterval;
            PruneExpiredEmitters();
            ProcessPendingDelayedEvent();
            UpdateSignalConfiguredVisual();
        }

        private void CacheStates()
        {
            // Looks for a child named "states" and then for one named "States". With neither, the
            // list stays empty and ApplyState does nothing.
            _states.Clear();
            _statesRoot = null; 
            Transform states = transform.Find("states");
            if (states == null)
            {
                states = transform.Find("States");
            }
            _statesRoot = states;   
            if (_statesRoot == null)
            {
                return;
            }

            // Every direct child counts as a state. For example, children A, B and C give indices
            // 0, 1 and 2.
            for (int i = 0; i < _statesRoot.childCount; i++)
            {
                GameObject child = _statesRoot.GetChild(i).gameObject;
                _states.Add(child);
            }
        }

        /// <summary>
        /// drives both the idle "configured" marker
        /// and the event-state indicator.
        /// 
        /// Throttled (see Update) and edge-triggered: we only touch Unity
        /// objects when the visible inputs actually change, not every
        /// frame.
        /// </summary>
        private void UpdateSignalConfiguredVisual()
        {
            bool hasSignal = !string.IsNullOrEmpty(GetSignalName());
            bool signalActive = hasSignal && IsEventActive();

            // Without a signal name, both markers are hidden. With a name and no emitters, the
            // configured marker shows. With a name and emitters, the active marker shows.
            bool showConfigured = hasSignal && !signalActive;
            bool showActive = signalActive;

            // Only the two inputs are compared, so if something else toggles a marker object, it
            // is not corrected until an input changes.
            if (_visualInitialized
                && _lastHasSignal == hasSignal
                && _lastSignalActive == signalActive)
            {
                return;
            }

            _visualInitialized = true;
            _lastHasSignal = hasSignal;
            _lastSignalActive = signalActive;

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
        /// Null arguments become empty strings before sending. The handler then drops an empty
        /// emitter id, and SignalMatches never accepts a name on a receiver whose own name is
        /// empty.
        /// </summary>
        public void RequestSignalStart(string signalName, string emitterId)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSignalStart, signalName ?? string.Empty, emitterId ?? string.Empty);
        }

        /// <summary>
        /// Same null handling as RequestSignalStart. Without a valid net view, nothing is sent.
        /// </summary>
        public void RequestSignalStop(string signalName, string emitterId)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcSignalStop, signalName ?? string.Empty, emitterId ?? string.Empty);
        }

        private void RPC_SignalStart(long sender, string signalName, string emitterId)
        {
            // Ignores starts for other signal names and any start that has no emitter id.
            if (!SignalMatches(signalName) || string.IsNullOrEmpty(emitterId))
                return;

            // Only the change from no emitters to one begins the event. Later starts only refresh
            // the expiry timers.
            bool wasEmpty = _activeEmitterIds.Count == 0;
            _activeEmitterIds.Add(emitterId);
            // A (re)starting emitter restarts the uphold timers from now while the event is on;
            // during the delay they are set when the event fires.
            _emitterExpireTimes.Remove(emitterId);

            if (wasEmpty)
            {
                BeginEventWithOptionalDelay();
            }
            else
            {
                // Every active emitter gets the same fresh expiry. For example, with an uphold of
                // 10 s, A starts at t=100 and B starts at t=106, so both A and B now expire at
                // 116.
                ApplyUpholdDurationToActiveEmitters();
            }

            UpdateSignalConfiguredVisual();
        }

        private void RPC_SignalStop(long sender, string signalName, string emitterId)
        {
            if (!SignalMatches(signalName) || string.IsNullOrEmpty(emitterId))
                return;

            // A stop with no active emitters has nothing to remove.
            if (!IsEventActive())
            {
                return;
            }

            // With an uphold time, stop signals are ignored once the event has fired and only
            // expiry removes emitters. A stop never cuts the hold short, but one during the delay
            // cancels the pending event.
            if (GetEventDuration() > 0f && !_delayEventPending)
            {
                // Duration-limited signal: let the uphold time run its full
                // course. The expiry scan will take care of the cleanup.
                return;
            }

            // Reached in durationless mode, or in either mode while a delay is pending.
            RemoveActiveEmitter(emitterId);
        }
        private void RemoveActiveEmitter(string emitterId)
        {
            if (string.IsNullOrEmpty(emitterId))
                return;

            _emitterExpireTimes.Remove(emitterId);
            _activeEmitterIds.Remove(emitterId);

            // Only the last emitter leaving ends the event. If that happens during a pending
            // delay, the delay is cancelled too, so the event state never appears.
            if (_activeEmitterIds.Count == 0)
            {
                CancelPendingDelayedEvent();
                EndEvent();
            }

            UpdateSignalConfiguredVisual();
        }

        // Expiry
        // Only the timed-uphold path uses this. Durationless receivers
        // end through stop signals instead.

        /// <summary>Scan for expired emitter windows and end the event if the set is empty.</summary>
        private void PruneExpiredEmitters()
        {
            // For example, an uphold of 10 s that fired at t=103 gives an expiry of 113. The first
            // tick with Time.time at or past 113 removes the emitter, and if none remain, the
            // default state returns.
            if (_emitterExpireTimes.Count == 0)
                return;

            _expiredEmitterScratch.Clear();
            float now = Time.time;
            foreach (KeyValuePair<string, float> kv in _emitterExpireTimes)
            {
                if (kv.Value <= now)
                    _expiredEmitterScratch.Add(kv.Key);
            }

            if (_expiredEmitterScratch.Count == 0)
                return;

            for (int i = 0; i < _expiredEmitterScratch.Count; i++)
            {
                string id = _expiredEmitterScratch[i];
                _emitterExpireTimes.Remove(id);
                // The id is also removed from the active set, so an expired emitter must send a
                // new start to hold the event again.
                _activeEmitterIds.Remove(id);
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
        /// Drops every emitter and any pending delay without applying a state. Callers apply
        /// whatever state they need.
        /// </summary>
        private void ClearActiveEmitters()
        {
            _emitterExpireTimes.Clear();
            _activeEmitterIds.Clear();
            CancelPendingDelayedEvent();
            UpdateSignalConfiguredVisual();
        }

        private void EndEvent()
        {
            // Active object will be switched off through the
            // UpdateSignalConfiguredVisual call in the callers.
            ApplyDefaultState();
        }

        private void ApplyDefaultState()
        {
            ApplyState(GetDefaultStateIndex());
        }

        private void ApplyEventState()
        {
            ApplyState(GetEventStateIndex());
        }

        /// <summary>
        /// Activates only the child at index and deactivates the rest. An index outside the list
        /// hides every state, and null children are skipped.
        /// </summary>
        private void ApplyState(int index)
        {
            if (_states.Count == 0)
            {
                CacheStates();
            }

            for (int i = 0; i < _states.Count; i++)
            {
                if (_states[i] != null)
                {
                    _states[i].SetActive(i == index);
                }
            }
        }

        public string GetHoverName()
        {
            return m_name;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            // Hovering reopens the short window in which HandleDurationInput accepts the +/- keys.
            _lastHoverTime = Time.time;

            // An unconfigured receiver shows the literal NULL as its signal name.
            string signalName = string.IsNullOrEmpty(GetSignalName()) ? "NULL" : GetSignalName();
            string defaultState = GetStateName(GetDefaultStateIndex());
            string eventState = GetStateName(GetEventStateIndex());

            StringBuilder sb = new StringBuilder(256);
            sb.Append(m_name);
            sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] Default State: ").Append(defaultState);
            sb.Append("\n[<color=orange><b>Shift+$KEY_Use</b></color>] Signal: ").Append(signalName);
            sb.Append("\n[<color=orange><b>Alt+$KEY_Use</b></color>] Event State: ").Append(eventState);
            sb.Append("\n[<color=orange><b>Shift + / -</b></color>] Delay: ").Append(GetDelayEventDuration().ToString("0")).Append("s");
            sb.Append("\n[<color=orange><b>Alt + / -</b></color>] Uphold: ").Append(GetEventDuration().ToString("0")).Append("s");

            if (m_showEventStatePreview)
            {
                sb.Append("\nPreview: enabled");
            }
            else
            {
                sb.Append("\n<color=grey>Preview: disabled</color>");
            }

            // The text goes through Localization when an instance exists, so the $KEY_Use tokens
            // are localized. Otherwise the raw text is returned.
            return Localization.instance != null ? Localization.instance.Localize(sb.ToString()) : sb.ToString();
        }

        public bool Interact(Humanoid human, bool hold, bool alt)
        {
            // Hold-repeat interaction is not handled.
            if (hold)
            {
                return false;
            }

            Player player = human as Player;
            if (player == null)
            {
                return false;
            }

            // Without access at this position, the interaction is consumed (it returns true) but
            // changes nothing.
            if (!PrivateArea.CheckAccess(transform.position))
            {
                return true;
            }

            // Shift opens text input for the signal name, Alt cycles the event state, and no
            // modifier cycles the default state. Shift is checked first, so Shift+Alt edits the
            // name.
            if (IsShiftHeld())
            {
                if (TextInput.instance == null)
                {
                    player.Message(MessageHud.MessageType.Center, "Text input unavailable");
                    return true;
                }

                // SetText receives the entered text, limited to 32 characters.
                TextInput.instance.RequestText(this, "Signal name", 32);
                return true;
            }
            else if (IsAltHeld() == true)
            {
                // Cycles with wrap-around; for example, with 3 states, index 2 becomes 0. The
                // message uses this local index instead of re-reading the ZDO.
                int next = GetNextStateIndex(GetEventStateIndex());
                SetEventState(next);

                if (m_showEventStatePreview)
                {
                    PreviewEventState();
                }

                player.Message(MessageHud.MessageType.Center, "Event state: " + GetStateName(next));
                return true;
            }
            else
            {
                int next = GetNextStateIndex(GetDefaultStateIndex());
                SetDefaultState(next);
                player.Message(MessageHud.MessageType.Center, "Default state: " + GetStateName(next));
                return true;
            }
        }

        private void PreviewEventState()
        {
            if ( !m_showEventStatePreview)
            {
                return;
            }

            // Only one preview runs at a time, so starting a new one restarts the timer.
            if (_previewRoutine != null)
            {
                StopCoroutine(_previewRoutine);
                _previewRoutine = null;
            }

            _previewRoutine = StartCoroutine(PreviewEventStateRoutine());
        }

        private System.Collections.IEnumerator PreviewEventStateRoutine()
        {
            ApplyEventState();

            // For example, m_previewSeconds of 30 gives a 10 s preview and 0.1 gives 0.25 s.
            // SanitizeFloat is given 4 as its fallback.
            float seconds = Mathf.Clamp(BCSCommonUtility.SanitizeFloat(m_previewSeconds, 4f), 0.25f, 10f);
            yield return new WaitForSeconds(seconds);

            // The routine clears its own handle before restoring, so RPC handlers that wait for
            // _previewRoutine to be null go back to applying states.
            _previewRoutine = null;

            // Restores whatever state the current emitter set calls for, since emitters or
            // settings may have changed during the preview.
            if (IsEventActive())
            {
                ApplyEventState();
            }
            else
            {
                ApplyDefaultState();
            }

            UpdateSignalConfiguredVisual();
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public string GetText()
        {
            return GetSignalName();
        }

        public void SetText(string text)
        {
            // Trimming makes " door " and "door" the same signal. Null becomes empty, which
            // unconfigures the receiver.
            SetSignalName(text == null ? string.Empty : text.Trim());
        }

        private void SetSignalName(string signalName)
        {
            // Ownership is claimed only when nobody owns the object. The actual write happens in
            // the RPC handler, which applies it only on the owner.
            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.InvokeRPC(RpcSetSignalName, signalName ?? string.Empty);
        }

        private void SetDefaultState(int state)
        {
            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.InvokeRPC(RpcSetDefaultState, state);
        }

        private void SetEventState(int state)
        {
            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.InvokeRPC(RpcSetEventState, state);
        }

        private void SetDuration(float duration)
        {
            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            // The value is clamped before sending and clamped again in RPC_SetDuration.
            _nview.InvokeRPC(RpcSetDuration, BCSConfig.ClampSignalDuration(duration, m_minDuration, m_maxDuration));
        }

        private void RPC_SetSignalName(long sender, string value)
        {
            // Every setting RPC writes the ZDO only on the owner of the net view.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            _nview.GetZDO().Set("hl_signal_name", value ?? string.Empty);
            // Changing the name drops all emitters, which were started under the old name, along
            // with any pending delay.
            ClearActiveEmitters();

            // A running preview is left alone, because it restores the proper state when it ends.
            if (_previewRoutine == null)
            {
                ApplyDefaultState();
            }

            // Invalidates the registry's emitter caches after the name change, just as OnEnable
            // does after registering.
            BCSSignalRegistry.InvalidateAllEmitterCaches();
        }

        private void RPC_SetDefaultState(long sender, int value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            _nview.GetZDO().Set("hl_signal_default_state", ClampStateIndex(value));

            // The new default is shown only while idle and not previewing. Otherwise it appears
            // when the event or the preview ends.
            if (!IsEventActive() && _previewRoutine == null)
            {
                ApplyDefaultState();
            }

            UpdateSignalConfiguredVisual();
        }

        private void RPC_SetEventState(long sender, int value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            _nview.GetZDO().Set("hl_signal_event_state", ClampStateIndex(value));

            // Likewise, the new event state is shown only during an active event with no preview
            // running.
            if (IsEventActive() && _previewRoutine == null)
            {
                ApplyEventState();
            }

            UpdateSignalConfiguredVisual();
        }

        private void RPC_SetDuration(long sender, float value)
        {
            if (!_nview.IsOwner())
            {
                return;
            }

            float clamped = BCSConfig.ClampSignalDuration(value, m_minDuration, m_maxDuration);
            _nview.GetZDO().Set("hl_signal_event_duration", clamped);
            // A changed uphold restarts every active emitter's timer from now with the new length.
            // Switching to 0 removes all timers.
            ApplyUpholdDurationToActiveEmitters();
            UpdateSignalConfiguredVisual();
        }

        // Delay helpers

        /// <summary>Start an event, optionally waiting for the configured delay first.</summary>
        private void BeginEventWithOptionalDelay()
        {
            // For example, a delay of 3 s starting at t=100 arms firing at 103. The state objects
            // keep the default until then, while the active marker already shows because the
            // emitter set is non-empty.
            float delay = GetDelayEventDuration();
            if (delay > 0f)
            {
                _delayEventPending = true;
                _delayEventFireTime = Time.time + delay;
                // Do NOT change receiver visual yet.
                UpdateSignalConfiguredVisual();
            }
            else
            {
                ApplyEventReceiverStateNow();
                ApplyUpholdDurationToActiveEmitters();
            }
        }

        /// <summary>
        /// Called from Update. Fires the delayed event state once the moment
        /// is reached, provided the event is still active.
        /// </summary>
        private void ProcessPendingDelayedEvent()
        {
            if (!_delayEventPending) return;

            // If all emitters are gone before the fire time, the delay is dropped and the idle
            // state is reapplied.
            if (_activeEmitterIds.Count == 0)
            {
                // Everyone turned off during the delay - cancel cleanly.
                CancelPendingDelayedEvent();
                ApplyDefaultState();                 // ensure idle visual
                UpdateSignalConfiguredVisual();
                return;
            }

            // Fires on the first throttled tick at or after the fire time. The uphold timers then
            // count from this moment, not from the start signal.
            if (Time.time < _delayEventFireTime) return;

            _delayEventPending = false;
            ApplyEventReceiverStateNow();
            ApplyUpholdDurationToActiveEmitters();
        }

        private void CancelPendingDelayedEvent()
        {
            _delayEventPending = false;
            _delayEventFireTime = 0f;
        }

        /// <summary>Show the event-state object immediately (no-delay path).</summary>
        private void ApplyEventReceiverStateNow()
        {
            ApplyEventState();
            UpdateSignalConfiguredVisual();
        }

        // Uphold helpers

        /// <summary>
        /// (Re)apply the uphold duration to every currently active emitter.
        /// 
        /// Each emitter gets a fresh expire time of Time.time + duration, so
        /// the configured duration works as an inactivity timeout per emitter.
        ///
        /// Duration <= 0 : durationless mode. Every emitter is kept active
        /// until it explicitly stops.
        /// </summary>
        private void ApplyUpholdDurationToActiveEmitters()
        {
            // During a pending delay the expiries wait until the event fires.
            if (_delayEventPending)
            {
                // Expiries set now would start counting before the event is visible.
                // ProcessPendingDelayedEvent applies them when the event fires.
                return;
            }

            float duration = GetEventDuration();
            if (duration <= 0f || _activeEmitterIds.Count == 0)
            {
                // Durationless mode must have no timer entries.
                _emitterExpireTimes.Clear();
                return;
            }

            // All emitters share one expiry; for example, an uphold of 8 s at t=50 gives every
            // active emitter 58.
            float expire = Time.time + duration;
            foreach (string id in _activeEmitterIds)
            {
                if (!string.IsNullOrEmpty(id))
                {
                    _emitterExpireTimes[id] = expire;
                }
            }
        }

        private void SetDelayDuration(float duration)
        {
            // Unlike the other setters, this writes the ZDO directly instead of through an RPC. It
            // only takes effect when this client owns the object or can claim it.
            if (_nview == null || !_nview.IsValid()) return;
            if (!_nview.HasOwner()) _nview.ClaimOwnership();
            if (!_nview.IsOwner()) return;
            if (_nview.GetZDO() == null) return;

            _nview.GetZDO().Set(
                ZdoDelayEventDuration,
                BCSConfig.ClampSignalDuration(duration, m_minDuration, m_maxDuration));
        }

        public float GetDelayEventDuration()
        {
            if (_nview != null && _nview.IsValid() && _nview.GetZDO() != null)
            {
                // Stored values pass through the same ClampSignalDuration call used when writing.
                return BCSConfig.ClampSignalDuration(
                    _nview.GetZDO().GetFloat(ZdoDelayEventDuration, m_defaultDelayEventDuration),
                    m_minDuration, m_maxDuration);
            }
            return m_defaultDelayEventDuration;
        }

        private void HandleDurationInput()
        {
            // Keys are accepted only within 0.25 s of the last GetHoverText call, that is, while
            // hover text for this receiver is being requested.
            if (Time.time - _lastHoverTime > 0.25f)
            {
                return;
            }

            // A failed access check silently ignores the key.
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
            {
                return;
            }

            bool increase = Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus);
            bool decrease = Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus);

            if (increase == false && decrease == false)
            {
                return;
            }

            // Shift adjusts the delay and Alt adjusts the uphold; without either modifier the key
            // press does nothing. For example, an uphold of 5 with a step of 1, plus Alt and =,
            // gives SetDuration(6).
            float delta = increase ? m_durationStep : -m_durationStep;
            if (IsShiftHeld())
            {
                SetDelayDuration(GetDelayEventDuration() + delta);
            }
            else if (IsAltHeld() == true)
            {
                SetDuration(GetEventDuration() + delta);
            }
        }

        private bool SignalMatches(string signalName)
        {
            string mine = GetSignalName();
            // The match is ordinal and case-sensitive. An unnamed receiver matches nothing, so it
            // never starts an event.
            return !string.IsNullOrEmpty(mine) && string.Equals(mine, signalName, StringComparison.Ordinal);
        }

        private int GetNextStateIndex(int current)
        {
            if (_states.Count == 0)
            {
                CacheStates();
            }

            if (_states.Count <= 0)
            {
                return 0;
            }

            // Wraps with modulo. With no states, the index stays 0.
            return (current + 1) % _states.Count;
        }

        private int ClampStateIndex(int value)
        {
            if (_states.Count == 0)
            {
                CacheStates();
            }

            if (_states.Count <= 0)
            {
                return 0;
            }

            // For example, with 3 states, 7 becomes 2 and -1 becomes 0. With no states, every
            // value becomes 0.
            return Mathf.Clamp(value, 0, _states.Count - 1);
        }

        private string GetStateName(int index)
        {
            if (_states.Count == 0)
            {
                CacheStates();
            }

            if (index < 0 || index >= _states.Count || _states[index] == null)
            {
                return "<none>";
            }

            return _states[index].name;
        }

        /// <summary>
        /// Read fresh from the ZDO on every call rather than cached. Without a valid net view, the
        /// name is empty.
        /// </summary>
        public string GetSignalName()
        {
            return _nview != null && _nview.IsValid()
                ? _nview.GetZDO().GetString("hl_signal_name", string.Empty)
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

        public int GetDefaultStateIndex()
        {
            // Stored indices are clamped on read too, so a value saved when there were more states
            // still maps to an existing child.
            return _nview != null && _nview.IsValid()
                ? ClampStateIndex(_nview.GetZDO().GetInt("hl_signal_default_state", 0))
                : 0;
        }

        public int GetEventStateIndex()
        {
            return _nview != null && _nview.IsValid()
                ? ClampStateIndex(_nview.GetZDO().GetInt("hl_signal_event_state", 0))
                : 0;
        }

        public float GetEventDuration()
        {
            // Without a valid net view, the inspector default is returned without clamping.
            return _nview != null && _nview.IsValid()
                ? BCSConfig.ClampSignalDuration(_nview.GetZDO().GetFloat("hl_signal_event_duration", m_defaultEventDuration), m_minDuration, m_maxDuration)
                : m_defaultEventDuration;
        }

        private static bool IsShiftHeld()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        private static bool IsAltHeld()
        {
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        }

        private static bool IsCtrlHeld()
        {
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        }
    }
}
