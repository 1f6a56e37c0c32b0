using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DalmeRia
{
    /// <summary>
    /// Ties a rail piece's stop mode to named signals: while at least one emitter holds a matching
    /// signal, the rail gets the event stop mode, and otherwise it gets the default stop mode. An
    /// optional delay postpones the event, and an optional uphold timer keeps it on after emitters
    /// stop. Settings live in the ZDO of the attached net view, while the set of active emitters is
    /// kept only locally.
    /// </summary>
    public class BCSRailSignalStopReceiver : MonoBehaviour, Hoverable, Interactable, TextReceiver, IBCSSignalReceiver
    {
        /// <summary>
        /// Shown as the hover name and as the first line of the hover text.
        /// </summary>
        public string m_name = "Signal Stop Rail Receiver";

        [Header("Visuals")]
        public GameObject m_signalConfiguredObject;
        public GameObject m_signalActiveObject;
        /// <summary>
        /// Despite its name, this object is shown only for the Both mode, while SideA and SideB get
        /// their own objects below.
        /// </summary>
        public GameObject m_stopActiveObject;
        public GameObject m_stopInactiveObject;

        public GameObject m_stopSideAObject;
        public GameObject m_stopSideBObject;

        [Header("Duration")]
        public float m_defaultEventDuration = 0f;
        /// <summary>
        /// Amount added or removed per key press in HandleDurationInput, for both delay and uphold.
        /// </summary>
        public float m_durationStep = 1f;
        /// <summary>
        /// Min and max bound delay and uphold both when they are written and when they are read,
        /// through BCSConfig.ClampSignalDuration.
        /// </summary>
        public float m_minDuration = 0f;
        public float m_maxDuration = 120f;
        /// <summary>
        /// Delay used when the ZDO holds no value; 0 means the event applies as soon as the first
        /// emitter starts.
        /// </summary>
        public float m_defaultDelayEventDuration = 0f;

        /// <summary>
        /// RPC names must be identical in Awake's Register calls and in every InvokeRPC, or calls
        /// will not reach their handlers.
        /// </summary>
        private const string RpcSetSignalName = "RPC_SetSignalName";
        private const string RpcSetDefaultStopMode = "RPC_SetDefaultStopMode";
        private const string RpcSetEventStopMode = "RPC_SetEventStopMode";
        private const string RpcSetDuration = "RPC_SetDuration";
        /// <summary>
        /// Written straight to the ZDO by SetDelayDuration instead of through an RPC.
        /// </summary>
        private const string ZdoDelayEventDuration = "hl_signal_delay_event_duration";
        private const string RpcSignalStart = "RPC_SignalStart";
        private const string RpcSignalStop = "RPC_SignalStop";
        /// <summary>
        /// Both stop-mode keys store the enum as an int and are clamped on every read.
        /// </summary>
        private const string ZdoDefaultStopMode = "hl_signal_rail_stop_default_mode";
        private const string ZdoEventStopMode = "hl_signal_rail_stop_event_mode";

        private ZNetView _nview;
        private BCSRailPiece _rail;
        /// <summary>
        /// Set by GetHoverText; the start value keeps HandleDurationInput from acting on keys
        /// before the first hover.
        /// </summary>
        private float _lastHoverTime = -1000f;

        /// <summary>
        /// Emitter ids that currently hold the event on; the event counts as active whenever this
        /// set is non-empty, including while a delay is pending.
        /// </summary>
        private readonly HashSet<string> _activeEmitterIds = new HashSet<string>();
        /// <summary>
        /// Uphold expiry per emitter; filled only when the uphold is above 0 and no delay is
        /// pending.
        /// </summary>
        private readonly Dictionary<string, float> _emitterExpireTimes = new Dictionary<string, float>();
        /// <summary>
        /// Reused buffer that lets PruneExpiredEmitters collect expired ids first, since the
        /// dictionary cannot be changed while it is enumerated.
        /// </summary>
        private readonly List<string> _expiredEmitterScratch = new List<string>(8);
        private bool _delayEventPending;
        private float _delayEventFireTime;
        /// <summary>
        /// Update does its pruning, delay and visual work only after this time has passed.
        /// </summary>
        private float _nextVisualSyncTime;
        private const float VisualSyncInterval = 0.2f; // performance: avoid visual scans every frame on large base builds.
        /// <summary>
        /// Last flags applied to the visual objects; ApplyVisualState compares against them to skip
        /// redundant work.
        /// </summary>
        private bool _visualInitialized;
        private bool _lastHasSignal;
        private bool _lastSignalActive;
        private bool _lastStopActive;

        /// <summary>
        /// Mode last passed to ApplyVisualState; Update re-applies visuals only when its computed
        /// mode differs from this.
        /// </summary>
        private BCSRailStopMode _lastAppliedMode = (BCSRailStopMode)(-1);
        private BCSRailStopMode _lastVisualMode = (BCSRailStopMode)(-1);
        /// <summary>
        /// Mode shown for a short time after an Alt interaction, in place of the rail's actual
        /// mode.
        /// </summary>
        private BCSRailStopMode _previewStopMode = BCSRailStopMode.None;
        private float _previewStopModeUntil;

        /// <summary>
        /// Without a valid net view and rail the component disables itself before registering
        /// handlers. The handlers must be registered before any RPC can reach this object.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _rail = GetComponent<BCSRailPiece>();

            if (_nview == null || !_nview.IsValid() || _rail == null)
            {
                enabled = false;
                return;
            }

            _nview.Register<string>(RpcSetSignalName, RPC_SetSignalName);
            _nview.Register<int>(RpcSetDefaultStopMode, RPC_SetDefaultStopMode);
            _nview.Register<int>(RpcSetEventStopMode, RPC_SetEventStopMode);
            _nview.Register<float>(RpcSetDuration, RPC_SetDuration);
            _nview.Register<string, string>(RpcSignalStart, RPC_SignalStart);
            _nview.Register<string, string>(RpcSignalStop, RPC_SignalStop);

            // The emitter set is still empty here, so this writes the default stop mode to the
            // rail.
            ApplyCurrentState();
        }

        /// <summary>
        /// Components are fetched again because Awake may have returned early; registration with
        /// the registry happens only when both are usable.
        /// </summary>
        private void OnEnable()
        {
            if (_nview == null)
            {
                _nview = GetComponent<ZNetView>();
            }

            if (_rail == null)
            {
                _rail = GetComponent<BCSRailPiece>();
            }

            if (_nview == null || !_nview.IsValid() || _rail == null)
            {
                return;
            }

            BCSSignalRegistry.RegisterReceiver(this);
            BCSSignalRegistry.InvalidateAllEmitterCaches();
            ApplyVisualState(GetCurrentStopMode());
        }

        /// <summary>
        /// Local event state is dropped on disable and destroy, since emitters stop reaching this
        /// receiver once it is unregistered.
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
        /// Key input is read every frame so that GetKeyDown presses are not missed; the rest runs
        /// at most about five times a second (0.2 s interval).
        /// </summary>
        private void Update()
        {
            HandleDurationInput();

            if (Time.time < _nextVisualSyncTime)
            {
                return;
            }

            _nextVisualSyncTime = Time.time + VisualSyncInterval;
            // Pruning runs first, so an event whose last uphold just ran out ends before delay and
            // visual checks.
            PruneExpiredEmitters();

            // A pending delay can run out without another RPC arriving, so it is processed here.
            ProcessPendingDelayedEvent();

            // Within 4 s after an Alt interaction the previewed event mode is shown; after that it
            // falls back to the rail's mode.
            BCSRailStopMode mode = Time.time < _previewStopModeUntil ? _previewStopMode : GetCurrentStopMode();
            if (mode != _lastAppliedMode)
            {
                ApplyVisualState(mode);
            }
        }

        /// <summary>
        /// Null name and id become empty strings; an empty id is then rejected by the handler.
        /// </summary>
        public void RequestSignalStart(string signalName, string emitterId)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            _nview.InvokeRPC(RpcSignalStart, signalName ?? string.Empty, emitterId ?? string.Empty);
        }

        public void RequestSignalStop(string signalName, string emitterId)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            _nview.InvokeRPC(RpcSignalStop, signalName ?? string.Empty, emitterId ?? string.Empty);
        }

        /// <summary>
        /// The first emitter begins the event, with a delay if one is set. Later emitters refresh
        /// the uphold for all emitters. For example, with uphold 10 s, emitter A at t=0 expires at
        /// 10; emitter B at t=4 moves both A and B to 14. A repeated start from A is a no-op in the
        /// set but still refreshes the expiries.
        /// </summary>
        private void RPC_SignalStart(long sender, string signalName, string emitterId)
        {
            if (!SignalMatches(signalName) || string.IsNullOrEmpty(emitterId))
            {
                return;
            }

            // Read before the Add so that the first emitter can be told apart from joiners.
            bool wasEventActive = _activeEmitterIds.Count > 0;
            _activeEmitterIds.Add(emitterId);
            // A restart from an emitter that was counting down on the uphold timer, or a joining
            // emitter, restarts the uphold from now while the event is on.
            _emitterExpireTimes.Remove(emitterId);

            if (!wasEventActive)
            {
                BeginEventWithOptionalDelay();
            }
            else
            {
                ApplyUpholdDurationToActiveEmitters();
            }

            ApplyVisualState(GetCurrentStopMode());
        }

        /// <summary>
        /// With uphold 0, a stop removes the emitter at once. With uphold 5 s after the event
        /// fired, the stop is ignored and the emitter leaves about 5 s after the last refresh.
        /// </summary>
        private void RPC_SignalStop(long sender, string signalName, string emitterId)
        {
            if (!SignalMatches(signalName) || string.IsNullOrEmpty(emitterId))
            {
                return;
            }

            // A stop that arrives while no event is on has nothing to end.
            if (!IsEventActive())
            {
                return;
            }

            // With an uphold duration set, a stop signal is ignored once the event has fired and
            // the emitter is removed only when its expiry time passes in PruneExpiredEmitters; a
            // stop during the delay cancels the pending event.
            if (GetEventDuration() > 0f && !_delayEventPending)
            {
                // The uphold timer remains the authority for timed events.
                return;
            }

            RemoveActiveEmitter(emitterId);
        }

        /// <summary>
        /// When the last emitter leaves, any pending delay is cancelled and the default mode is
        /// written back to the rail; otherwise the event mode stays.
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
            else
            {
                ApplyVisualState(GetCurrentStopMode());
            }

            if (_rail != null)
            {
                _rail.RefreshVisualStateFromReceiver();
            }
        }

        /// <summary>
        /// An expiry equal to the current time counts as expired. Ids leave both collections
        /// together, so the set and the dictionary stay consistent.
        /// </summary>
        private void PruneExpiredEmitters()
        {
            if (_emitterExpireTimes.Count == 0)
            {
                return;
            }

            _expiredEmitterScratch.Clear();
            float now = Time.time;

            foreach (KeyValuePair<string, float> kvp in _emitterExpireTimes)
            {
                if (kvp.Value <= now)
                {
                    _expiredEmitterScratch.Add(kvp.Key);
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

            // Same end-of-event handling as RemoveActiveEmitter: the last emitter out restores the
            // default mode.
            if (_activeEmitterIds.Count == 0)
            {
                CancelPendingDelayedEvent();
                ApplyDefaultState();
            }
            else
            {
                ApplyVisualState(GetCurrentStopMode());
            }

            if (_rail != null)
            {
                _rail.RefreshVisualStateFromReceiver();
            }
        }

        private bool IsEventActive()
        {
            return _activeEmitterIds.Count > 0;
        }

        /// <summary>
        /// Resets local event state and refreshes visuals from the rail's current mode.
        /// </summary>
        private void ClearActiveEmitters()
        {
            _emitterExpireTimes.Clear();
            _activeEmitterIds.Clear();
            CancelPendingDelayedEvent();
            ApplyVisualState(GetCurrentStopMode());

            if (_rail != null)
            {
                _rail.RefreshVisualStateFromReceiver();
            }
        }

        /// <summary>
        /// Both Apply methods write through SetCurrentStopModeOwned, which pushes the mode to the
        /// rail and then updates visuals.
        /// </summary>
        private void ApplyDefaultState()
        {
            SetCurrentStopModeOwned(GetDefaultStopMode());
        }

        private void ApplyEventState()
        {
            SetCurrentStopModeOwned(GetEventStopMode());
        }

        /// <summary>
        /// Picks event or default mode from whether any emitter is active, then refreshes visuals
        /// from the mode the rail reports.
        /// </summary>
        private void ApplyCurrentState()
        {
            if (IsEventActive())
            {
                ApplyEventState();
            }
            else
            {
                ApplyDefaultState();
            }

            ApplyVisualState(GetCurrentStopMode());
        }

        /// <summary>
        /// The mode is clamped, so the rail only ever receives None, Both, SideA or SideB; the rail
        /// is fetched again if it was missing.
        /// </summary>
        private void SetCurrentStopModeOwned(BCSRailStopMode mode)
        {
            mode = ClampStopMode(mode);

            if (_rail == null)
            {
                _rail = GetComponent<BCSRailPiece>();
            }

            if (_rail != null)
            {
                _rail.SetStopModeFromReceiver(mode);
            }

            ApplyVisualState(mode);
        }

        /// <summary>
        /// Returns false when there is no rail; otherwise the rail decides for the given entry
        /// side.
        /// </summary>
        public bool ShouldStopForEntrySide(BCSRailNodeSide entrySide)
        {
            if (_rail == null)
            {
                _rail = GetComponent<BCSRailPiece>();
            }

            return _rail != null && _rail.ShouldStopForEntrySide(entrySide);
        }

        public bool IsStopActive()
        {
            return GetCurrentStopMode() != BCSRailStopMode.None;
        }

        /// <summary>
        /// The rail's stop mode is the current state; the stored default is used only when no rail
        /// is attached.
        /// </summary>
        public BCSRailStopMode GetCurrentStopMode()
        {
            if (_rail != null)
            {
                return _rail.GetStopMode();
            }

            return GetDefaultStopMode();
        }

        /// <summary>
        /// Example: SideA with a signal name set and no emitters turns on the configured object and
        /// the SideA object, and turns off the signal-active, Both, inactive and SideB objects.
        /// </summary>
        private void ApplyVisualState(BCSRailStopMode mode)
        {
            mode = ClampStopMode(mode);
            // Recorded before the early return so that Update's comparison stays correct even when
            // nothing changes on screen.
            _lastAppliedMode = mode;

            bool hasSignal = !string.IsNullOrEmpty(GetSignalName());
            bool signalActive = hasSignal && IsEventActive();
            bool stopActive = mode != BCSRailStopMode.None;

            // This is called repeatedly by Update during active timers. Avoid resetting the
            // same active objects every visual tick, because large bases can have many receivers.
            bool unchanged =
                _visualInitialized &&
                _lastVisualMode == mode &&
                _lastHasSignal == hasSignal &&
                _lastSignalActive == signalActive &&
                _lastStopActive == stopActive;

            if (unchanged)
            {
                return;
            }

            _visualInitialized = true;
            _lastVisualMode = mode;
            _lastHasSignal = hasSignal;
            _lastSignalActive = signalActive;
            _lastStopActive = stopActive;

            // Configured means a name is set but no emitter currently holds the event.
            bool configured = hasSignal && !signalActive;
            bool stopBoth = stopActive && mode == BCSRailStopMode.Both;
            bool stopNone = !stopActive;
            bool stopA = stopActive && mode == BCSRailStopMode.SideA;
            bool stopB = stopActive && mode == BCSRailStopMode.SideB;

            if (m_signalConfiguredObject != null && m_signalConfiguredObject.activeSelf != configured) m_signalConfiguredObject.SetActive(configured);
            if (m_signalActiveObject != null && m_signalActiveObject.activeSelf != signalActive) m_signalActiveObject.SetActive(signalActive);
            if (m_stopActiveObject != null && m_stopActiveObject.activeSelf != stopBoth) m_stopActiveObject.SetActive(stopBoth);
            if (m_stopInactiveObject != null && m_stopInactiveObject.activeSelf != stopNone) m_stopInactiveObject.SetActive(stopNone);
            if (m_stopSideAObject != null && m_stopSideAObject.activeSelf != stopA) m_stopSideAObject.SetActive(stopA);
            if (m_stopSideBObject != null && m_stopSideBObject.activeSelf != stopB) m_stopSideBObject.SetActive(stopB);

            if (_rail != null)
            {
                _rail.RefreshVisualStateFromReceiver();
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

        /// <summary>
        /// Storing the hover time enables the tuning keys in HandleDurationInput for 0.25 s after
        /// each hover. An empty name is shown as NULL.
        /// </summary>
        public string GetHoverText()
        {
            _lastHoverTime = Time.time;

            string signalName = string.IsNullOrEmpty(GetSignalName()) ? "NULL" : GetSignalName();
            StringBuilder sb = new StringBuilder(256);
            sb.Append(m_name);
            sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] Default Stop: ").Append(GetStopModeText(GetDefaultStopMode()));
            sb.Append("\n[<color=orange><b>Shift+$KEY_Use</b></color>] Signal: ").Append(signalName);
            sb.Append("\n[<color=orange><b>Alt+$KEY_Use</b></color>] Event Stop: ").Append(GetStopModeText(GetEventStopMode()));
            sb.Append("\n[<color=orange><b>Shift + / -</b></color>] Delay: ").Append(GetDelayEventDuration().ToString("0")).Append("s");
            sb.Append("\n[<color=orange><b>Alt + / -</b></color>] Uphold: ").Append(GetEventDuration().ToString("0")).Append("s");

            // Key placeholders such as $KEY_Use are left unresolved when no localization instance
            // exists.
            return Localization.instance != null ? Localization.instance.Localize(sb.ToString()) : sb.ToString();
        }

        /// <summary>
        /// Hold presses and non-player users are ignored. Failing the area access check returns
        /// true, so the press is consumed without changing anything. Shift opens name input, Alt
        /// cycles the event mode, and a plain press cycles the default mode through None, Both,
        /// SideA, SideB and back to None.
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

                // Names are limited to 32 characters; the entered text returns through SetText.
                TextInput.instance.RequestText(this, "Signal name", 32);
                return true;
            }

            if (IsAltHeld())
            {
                BCSRailStopMode next = GetNextStopMode(GetEventStopMode());
                SetEventStopMode(next);
                // The mode change reaches the rail only through the owner's RPC and only while an
                // event is on, so the preview gives the player 4 s of local feedback.
                PreviewEventStopMode(next);
                player.Message(MessageHud.MessageType.Center, "Event stop: " + GetStopModeText(next));
                return true;
            }

            BCSRailStopMode defaultNext = GetNextStopMode(GetDefaultStopMode());
            SetDefaultStopMode(defaultNext);
            player.Message(MessageHud.MessageType.Center, "Default stop: " + GetStopModeText(defaultNext));

            return true;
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
        /// Trimmed before storing; null or empty clears the name, so SignalMatches then rejects
        /// every signal.
        /// </summary>
        public void SetText(string text)
        {
            SetSignalName(text == null ? string.Empty : text.Trim());
        }

        private void PreviewEventStopMode(BCSRailStopMode mode)
        {
            // Optimistic UI preview for immediate feedback. Authority re-syncs via ZDO.
            // Keep this preview time-bounded so it can switch back to Default Stop after release.
            _previewStopMode = ClampStopMode(mode);
            _previewStopModeUntil = Time.time + 4f;
            ApplyVisualState(_previewStopMode);
        }

        /// <summary>
        /// Each setter claims ownership if the object is unowned and then sends an RPC; the handler
        /// writes the ZDO only on the owner.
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

        private void SetDefaultStopMode(BCSRailStopMode mode)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.InvokeRPC(RpcSetDefaultStopMode, (int)ClampStopMode(mode));
        }

        private void SetEventStopMode(BCSRailStopMode mode)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.InvokeRPC(RpcSetEventStopMode, (int)ClampStopMode(mode));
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

            // The value is clamped here and again in RPC_SetDuration.
            _nview.InvokeRPC(RpcSetDuration, BCSConfig.ClampSignalDuration(duration, m_minDuration, m_maxDuration));
        }

        /// <summary>
        /// Changing the name drops all emitters and restores the default mode, since existing
        /// emitters were holding the old name.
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
            BCSSignalRegistry.InvalidateAllEmitterCaches();
        }

        /// <summary>
        /// While an event is on, the new default is only stored and reaches the rail when the event
        /// ends.
        /// </summary>
        private void RPC_SetDefaultStopMode(long sender, int rawMode)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            BCSRailStopMode mode = ClampStopMode((BCSRailStopMode)rawMode);
            _nview.GetZDO().Set(ZdoDefaultStopMode, (int)mode);

            if (!IsEventActive())
            {
                ApplyDefaultState();
            }
        }

        /// <summary>
        /// While no event is on, the new event mode is only stored and reaches the rail when the
        /// next event begins.
        /// </summary>
        private void RPC_SetEventStopMode(long sender, int rawMode)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            BCSRailStopMode mode = ClampStopMode((BCSRailStopMode)rawMode);
            _nview.GetZDO().Set(ZdoEventStopMode, (int)mode);

            if (IsEventActive())
            {
                ApplyEventState();
            }
        }

        /// <summary>
        /// A new uphold restarts the expiry of every active emitter from now; 0 clears all
        /// expiries, so emitters then stay until they stop.
        /// </summary>
        private void RPC_SetDuration(long sender, float value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            float duration = BCSConfig.ClampSignalDuration(value, m_minDuration, m_maxDuration);
            _nview.GetZDO().Set("hl_signal_event_duration", duration);
            ApplyUpholdDurationToActiveEmitters();
            ApplyVisualState(GetCurrentStopMode());
        }

        /// <summary>
        /// Example: a 3 s delay starting at t=10 fires at t=13. Because Update is throttled, the
        /// event can apply up to about 0.2 s late.
        /// </summary>
        private void BeginEventWithOptionalDelay()
        {
            float delay = GetDelayEventDuration();

            if (delay > 0f)
            {
                _delayEventPending = true;
                _delayEventFireTime = Time.time + delay;
                ApplyVisualState(GetCurrentStopMode());
                return;
            }

            ApplyEventReceiverStateNow();
            ApplyUpholdDurationToActiveEmitters();
        }

        /// <summary>
        /// When the delay fires, the rail gets the event mode and uphold timing starts from that
        /// moment, not from the signal start.
        /// </summary>
        private void ProcessPendingDelayedEvent()
        {
            if (!_delayEventPending)
            {
                return;
            }

            // Delayed uphold must not activate if the emitter turns off before the delay expires.
            if (_activeEmitterIds.Count == 0)
            {
                CancelPendingDelayedEvent();
                ApplyDefaultState();
                ApplyVisualState(GetCurrentStopMode());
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
            ApplyVisualState(GetCurrentStopMode());
        }

        /// <summary>
        /// All active emitters share one expiry time, computed once from the current time.
        /// </summary>
        private void ApplyUpholdDurationToActiveEmitters()
        {
            // During a pending delay the expiries wait until the event fires.
            if (_delayEventPending)
            {
                return;
            }

            float duration = GetEventDuration();

            if (duration <= 0f || _activeEmitterIds.Count == 0)
            {
                _emitterExpireTimes.Clear();
                return;
            }

            float expireTime = Time.time + duration;
            foreach (string emitterId in _activeEmitterIds)
            {
                if (!string.IsNullOrEmpty(emitterId))
                {
                    _emitterExpireTimes[emitterId] = expireTime;
                }
            }
        }

        /// <summary>
        /// Unlike the other setters, this one writes the ZDO directly and only when this client is
        /// owner after the claim attempt.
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

            if (!_nview.IsOwner())
            {
                return;
            }

            if (_nview.GetZDO() == null)
            {
                return;
            }

            _nview.GetZDO().Set(
                ZdoDelayEventDuration,
                BCSConfig.ClampSignalDuration(duration, m_minDuration, m_maxDuration));
        }

        /// <summary>
        /// The clamp is applied on read as well, so stored values outside the min/max range never
        /// take effect.
        /// </summary>
        public float GetDelayEventDuration()
        {
            return _nview != null && _nview.IsValid() && _nview.GetZDO() != null
                ? BCSConfig.ClampSignalDuration(
                    _nview.GetZDO().GetFloat(ZdoDelayEventDuration, m_defaultDelayEventDuration),
                    m_minDuration,
                    m_maxDuration)
                : m_defaultDelayEventDuration;
        }

        /// <summary>
        /// Shift adjusts the delay and Alt adjusts the uphold; Shift is checked first, so Shift+Alt
        /// changes the delay. Example: with step 1 and uphold 5, Alt with = requests 6.
        /// </summary>
        private void HandleDurationInput()
        {
            // Tuning keys only apply shortly after this receiver was hovered.
            if (Time.time - _lastHoverTime > 0.25f)
            {
                return;
            }

            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
            {
                return;
            }

            bool increase = Input.GetKeyDown(KeyCode.KeypadPlus) || Input.GetKeyDown(KeyCode.Equals);
            bool decrease = Input.GetKeyDown(KeyCode.KeypadMinus) || Input.GetKeyDown(KeyCode.Minus);
            if (!increase && !decrease)
            {
                return;
            }

            float delta = increase ? m_durationStep : -m_durationStep;

            if (IsShiftHeld())
            {
                SetDelayDuration(GetDelayEventDuration() + delta);
                return;
            }

            if (IsAltHeld())
            {
                SetDuration(GetEventDuration() + delta);
            }
        }

        /// <summary>
        /// Case-sensitive ordinal comparison; a receiver without a name matches no signal.
        /// </summary>
        private bool SignalMatches(string signalName)
        {
            string mine = GetSignalName();
            return !string.IsNullOrEmpty(mine) && string.Equals(mine, signalName, StringComparison.Ordinal);
        }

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

        /// <summary>
        /// Unset or unknown stored values read as None for the default mode and as Both for the
        /// event mode.
        /// </summary>
        public BCSRailStopMode GetDefaultStopMode()
        {
            return _nview != null && _nview.IsValid()
                ? ClampStopMode((BCSRailStopMode)_nview.GetZDO().GetInt(ZdoDefaultStopMode, (int)BCSRailStopMode.None))
                : BCSRailStopMode.None;
        }

        public BCSRailStopMode GetEventStopMode()
        {
            return _nview != null && _nview.IsValid()
                ? ClampStopMode((BCSRailStopMode)_nview.GetZDO().GetInt(ZdoEventStopMode, (int)BCSRailStopMode.Both))
                : BCSRailStopMode.Both;
        }

        public float GetEventDuration()
        {
            return _nview != null && _nview.IsValid()
                ? BCSConfig.ClampSignalDuration(
                    _nview.GetZDO().GetFloat("hl_signal_event_duration", m_defaultEventDuration),
                    m_minDuration,
                    m_maxDuration)
                : m_defaultEventDuration;
        }

        private static BCSRailStopMode GetNextStopMode(BCSRailStopMode current)
        {
            switch (current)
            {
                case BCSRailStopMode.None:
                    return BCSRailStopMode.Both;
                case BCSRailStopMode.Both:
                    return BCSRailStopMode.SideA;
                case BCSRailStopMode.SideA:
                    return BCSRailStopMode.SideB;
                default:
                    return BCSRailStopMode.None;
            }
        }

        /// <summary>
        /// Any integer outside the four known modes maps to None, including values received over
        /// RPC.
        /// </summary>
        private static BCSRailStopMode ClampStopMode(BCSRailStopMode mode)
        {
            switch (mode)
            {
                case BCSRailStopMode.Both:
                    return BCSRailStopMode.Both;
                case BCSRailStopMode.SideA:
                    return BCSRailStopMode.SideA;
                case BCSRailStopMode.SideB:
                    return BCSRailStopMode.SideB;
                default:
                    return BCSRailStopMode.None;
            }
        }

        private static string GetStopModeText(BCSRailStopMode mode)
        {
            switch (mode)
            {
                case BCSRailStopMode.Both:
                    return "Both";
                case BCSRailStopMode.SideA:
                    return "Side A";
                case BCSRailStopMode.SideB:
                    return "Side B";
                default:
                    return "None";
            }
        }

        /// <summary>
        /// Either the left or the right key counts.
        /// </summary>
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
