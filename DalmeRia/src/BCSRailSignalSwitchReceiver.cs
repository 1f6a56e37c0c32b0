/*
 * Sets a switch rail's direction from named signals. Emitters send start and stop RPCs. While at
 * least one matching emitter id is held, the switch is set to the opposite of its configured
 * default; otherwise it goes back to the default. The signal name, default direction, delay and
 * uphold seconds are stored on the networked ZDO and written by owner-side RPC handlers, reached
 * through setters that claim ownership when the ZDO has none. Update handles key input, the manual
 * override and direction retries every frame, and runs expiry pruning, the delayed event and a
 * lamp refresh on a 0.2 s grid. A cart can flip the switch for a while; during that override,
 * emitter start, stop and expiry do not move the switch, and on release the event or default state
 * is reapplied.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DalmeRia
{
    /// <summary>
    /// Serves players through hover text, interaction and the text prompt, and serves emitters
    /// through IBCSSignalReceiver. Awake disables it unless a valid ZNetView and a BCSRailPiece
    /// that is a switch rail sit on the same object.
    /// </summary>
    public class BCSRailSignalSwitchReceiver : MonoBehaviour, Hoverable, Interactable, TextReceiver, IBCSSignalReceiver
    {
        // Client/requester RPCs.
        private const string RpcSetSignalName = "RPC_SetSignalName";
        private const string RpcSetDefaultDirection = "RPC_SetDefaultDirection";
        private const string RpcSetEventDirection = "RPC_SetEventDirection";
        private const string RpcSetDuration = "RPC_SetDuration";
        /// <summary>
        /// ZDO key for the delay seconds. The other settings use key strings written inline in
        /// their getters and RPC handlers.
        /// </summary>
        private const string ZdoDelayEventDuration = "hl_signal_delay_event_duration";
        // Emitter RPCs. They apply only when the receiver signal name matches the emitted signal text.
        private const string RpcSignalStart = "RPC_SignalStart";
        private const string RpcSignalStop = "RPC_SignalStop";
        /// <summary>
        /// Carries the override seconds; only the owner acts on it.
        /// </summary>
        private const string RpcManualToggleFromCart = "RPC_ManualToggleFromCart";

        /// <summary>
        /// Set when SetSwitchDirectionFromReceiver did not leave the rail in the wanted direction.
        /// ProcessPendingDirection then retries every PendingApplyInterval until the rail reports
        /// it.
        /// </summary>
        private bool _hasPendingDirection;
        private BCSRailSwitchDirection _pendingDirection;
        private float _nextPendingApplyTime;
        private const float PendingApplyInterval = 0.25f;
        public string m_name = "Signal Switch Rail Receiver";
        public float m_defaultEventDuration = 0f;
        /// <summary>
        /// Seconds added or removed per +/- key press, used for both delay and uphold.
        /// </summary>
        public float m_durationStep = 1f;
        public float m_minDuration = 0f;
        /// <summary>
        /// Bounds passed to BCSConfig.ClampSignalDuration for both delay and uphold, when a value
        /// is written and again when it is read.
        /// </summary>
        public float m_maxDuration = 120f;
        public float m_defaultDelayEventDuration = 0f;
        /// <summary>
        /// Lamp objects. The configured object shows a name is set with no event held; the active
        /// object shows a name is set with an event held.
        /// </summary>
        public GameObject m_signalConfiguredObject;
        public GameObject m_signalActiveObject;

        private ZNetView _nview;
        private BCSRailPiece _rail;
        /// <summary>
        /// Ids of the emitters currently holding the event. IsEventActive is true exactly while
        /// this set is non-empty.
        /// </summary>
        private readonly HashSet<string> _activeEmitterIds = new HashSet<string>();
        // Event-local expiration times.
        // Event is active while at least one emitter id remains here after lazy pruning.
        private readonly Dictionary<string, float> _emitterExpireTimes = new Dictionary<string, float>();
        /// <summary>
        /// Reused buffer, because the dictionary cannot be modified while it is being enumerated,
        /// so expired keys are collected first and removed afterwards.
        /// </summary>
        private readonly List<string> _expiredEmitterScratch = new List<string>(8);
        // Configured Event Direction may be fired after the configured delay while emitters still stand on the rail.
        // This stays event-local and never writes to the default board target.
        private bool _delayEventPending;
        private float _delayEventFireTime;
        /// <summary>
        /// Time of the last hover text query. Starting at -1000 keeps +/- input off until the
        /// player first looks at the receiver.
        /// </summary>
        private float _lastHoverTime = -1000f;
        private float _nextVisualSyncTime;

        private const float VisualSyncInterval = 0.2f;
        /// <summary>
        /// Last lamp state applied, so UpdateVisuals only toggles objects when hasSignal or
        /// signalActive changes. The first call always applies.
        /// </summary>
        private bool _visualInitialized = false;
        private bool _lastHasSignal = false;
        private bool _lastSignalActive = false;
        // Temporary world-only traffic-manual override.
        // This never changes default/event switch config and does nothing unless cart input calls it.
        private bool _manualOverrideActive;
        private float _manualOverrideEndTime;

        /// <summary>
        /// Handlers are registered only on a valid switch rail. The rail then snaps to the default
        /// direction, since no emitter is held yet.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _rail = GetComponent<BCSRailPiece>();
            if (_nview == null || !_nview.IsValid() || _rail == null || !_rail.IsSwitchRail())
            {
                enabled = false;
                return;
            }

            _nview.Register<string>(RpcSetSignalName, RPC_SetSignalName);
            _nview.Register<int>(RpcSetDefaultDirection, RPC_SetDefaultDirection);
            _nview.Register<int>(RpcSetEventDirection, RPC_SetEventDirection);
            _nview.Register<float>(RpcSetDuration, RPC_SetDuration);
            _nview.Register<string, string>(RpcSignalStart, RPC_SignalStart);
            _nview.Register<string, string>(RpcSignalStop, RPC_SignalStop);
            _nview.Register<float>(RpcManualToggleFromCart, RPC_ManualToggleFromCart);

            ApplyDefaultState();
            UpdateVisuals();
        }

        /// <summary>
        /// Joins BCSSignalRegistry and invalidates all emitter caches. This is skipped when the
        /// components do not form a valid switch rail.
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

            if (_nview == null || !_nview.IsValid() || _rail == null || !_rail.IsSwitchRail())
            {
                return;
            }

            BCSSignalRegistry.RegisterReceiver(this);
            BCSSignalRegistry.InvalidateAllEmitterCaches();
            UpdateVisuals();
        }

        /// <summary>
        /// Drops all held emitters and any pending delay without reapplying the default direction.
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

        private void Update()
        {
            HandleDurationInput();
            UpdateManualOverride();
            ProcessPendingDirection();

            // Time-window events still require a cheap periodic expiry check.
            if (Time.time < _nextVisualSyncTime)
            {
                return;
            }

            // Expiry and the delayed event are checked only on this grid, so an uphold or delay
            // can end up to VisualSyncInterval late.
            _nextVisualSyncTime = Time.time + VisualSyncInterval;
            PruneExpiredEmitters();
            ProcessPendingDelayedEvent();
            UpdateManualOverride();
            ProcessPendingDirection();
            UpdateVisuals();
        }

        /// <summary>
        /// A null name or id is sent as empty. An empty id is rejected by the handler, and an empty
        /// name never matches.
        /// </summary>
        public void RequestSignalStart(string signalName, string emitterId)
        {
            // Broadcast intended emitter state.
            if (_nview != null && _nview.IsValid())
            {
                _nview.InvokeRPC(RpcSignalStart, signalName ?? string.Empty, emitterId ?? string.Empty);
            }
        }

        public void RequestSignalStop(string signalName, string emitterId)
        {
            // Broadcast intended emitter stop.
            if (_nview != null && _nview.IsValid())
            {
                _nview.InvokeRPC(RpcSignalStop, signalName ?? string.Empty, emitterId ?? string.Empty);
            }
        }

        public bool RequestManualToggleFromCart()
        {
            return RequestManualToggleFromCart(0f);
        }

        /// <summary>
        /// Returns true once the request is sent, not once the switch has moved. The seconds are
        /// sanitized and floored at 0 before sending.
        /// </summary>
        public bool RequestManualToggleFromCart(float manualOverrideSeconds)
        {
            // Local input never mutates ZDO directly. The owner/server handles the actual world-only manual action.
            if (_nview == null || !_nview.IsValid())
            {
                return false;
            }

            _nview.InvokeRPC(RpcManualToggleFromCart, Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(manualOverrideSeconds, 0f)));
            return true;
        }

        /// <summary>
        /// Runs on the owner only. Seconds above 0 start a timed override; 0 flips the switch once
        /// with no override, so the next emitter change or expiry may flip it back. Example: 5 s
        /// received at Time.time 100 holds until 105, then UpdateManualOverride restores the event
        /// or default direction.
        /// </summary>
        private void RPC_ManualToggleFromCart(long sender, float manualOverrideSeconds)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            if (_rail == null || !_rail.IsSwitchRail())
            {
                return;
            }

            float duration = Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(manualOverrideSeconds, 0f));
            // World-only toggle:
            // - >0 temporarily ignores receiver direction application, then restores resolved default/event state.
            _manualOverrideActive = duration > 0f;
            _manualOverrideEndTime = _manualOverrideActive
                ? Time.time + duration
                : 0f;
            // The cart forces the opposite of the current switch direction without changing the configured directions.
            BCSRailSwitchDirection manualDirection = GetOpposite(_rail.GetSwitchDirection());
            ApplyDirection(manualDirection);
        }

        private void UpdateManualOverride()
        {
            if (!_manualOverrideActive)
            {
                return;
            }

            if (Time.time < _manualOverrideEndTime)
            {
                return;
            }

            // Auto-release to the normal world state at whatever that moment is.
            _manualOverrideActive = false;
            _manualOverrideEndTime = 0f;

            // If an event emitter is still active, resume EVENT. Otherwise listener/default receives DEFAULT.
            if (IsEventActive())
            {
                ApplyEventState();
            }
            else
            {
                ApplyDefaultState();
            }
        }

        private void RPC_SignalStart(long sender, string signalName, string emitterId)
        {
            // Guard against unrelated receiver/emitter pairs, including different signal names.
            if (!SignalMatches(signalName) || string.IsNullOrEmpty(emitterId))
            {
                return;
            }

            // Read before Add, so a repeated start from the only held emitter counts as a refresh
            // rather than a new event. Set semantics make duplicate ids harmless.
            bool wasIdle = _activeEmitterIds.Count == 0;
            _activeEmitterIds.Add(emitterId);
            // A re-sent start or a joining emitter restarts the uphold expiry from now while the
            // event is on; during the delay it is set when the event begins.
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

        /// <summary>
        /// A stop only counts while an event is held. With a positive uphold it only counts during
        /// a pending delay. Example: uphold 10 s, delay 0: a stop 2 s after the start is ignored,
        /// and the switch stays on the event direction until expiry.
        /// </summary>
        private void RPC_SignalStop(long sender, string signalName, string emitterId)
        {
            // Only the matching emitter instance with matching signal name can influence this receiver's gate.

            if (!SignalMatches(signalName) || string.IsNullOrEmpty(emitterId))
            {
                return;
            }

            // A late stop after the receiver has already returned default is ignored
            // so it cannot cancel a new delayed/configured event on a free rail.
            if (!IsEventActive())
            {
                return;
            }

            // When the uphold is positive, stops are ignored once the event has begun and it ends
            // only by expiry in PruneExpiredEmitters; a stop during the delay cancels it.
            if (GetEventDuration() > 0f && !_delayEventPending)
            {
                // Duration owns the event. Discard normal emitter stop/exit noise until the uphold time expires it.
                return;
            }

            // Reached when uphold is 0, or during a pending delay. Removing the last emitter
            // cancels the delay and restores the default.
            RemoveActiveEmitter(emitterId);
        }

        /// <summary>
        /// Shared removal path. The default is restored only when no emitter is left and no manual
        /// override runs; otherwise UpdateManualOverride restores it on release.
        /// </summary>
        private void RemoveActiveEmitter(string emitterId)
        {
            if (string.IsNullOrEmpty(emitterId))
            {
                return;
            }

            _emitterExpireTimes.Remove(emitterId);
            _activeEmitterIds.Remove(emitterId);

            if (_activeEmitterIds.Count == 0 && !_manualOverrideActive)
            {
                CancelPendingDelayedEvent();
                ApplyDefaultState();
            }

            UpdateVisuals();
        }

        /// <summary>
        /// Emitters without an expiry entry (uphold 0, or still in the delay) are never pruned
        /// here. Example: uphold 10 applied at 50 gives expiry 60, and the first throttled check at
        /// Time.time ≥ 60 removes the emitter.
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
                string emitterId = _expiredEmitterScratch[i];
                _emitterExpireTimes.Remove(emitterId);
                _activeEmitterIds.Remove(emitterId);
            }

            _expiredEmitterScratch.Clear();

            // The default is skipped during a manual override; UpdateManualOverride reapplies it
            // on release.
            if (_activeEmitterIds.Count == 0 && !_manualOverrideActive)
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
        /// Does not move the switch. Callers that need the default call ApplyDefaultState
        /// themselves.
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
            ApplyDirection(GetDefaultDirection());
        }

        private void ApplyEventState()
        {
            ApplyDirection(GetEventDirection());
        }

        /// <summary>
        /// Requests the direction and reads it back. If the rail does not report it, the direction
        /// is stored as pending and retried every 0.25 s. A newer call overwrites any earlier
        /// pending direction.
        /// </summary>
        private void ApplyDirection(BCSRailSwitchDirection direction)
        {
            if (_rail == null)
            {
                _rail = GetComponent<BCSRailPiece>();
            }

            if (_rail == null || !_rail.IsSwitchRail())
            {
                _hasPendingDirection = false;
                return;
            }

            _rail.SetSwitchDirectionFromReceiver(direction);

            if (_rail.GetSwitchDirection() == direction)
            {
                _hasPendingDirection = false;
                UpdateVisuals();
                return;
            }

            _pendingDirection = direction;
            _hasPendingDirection = true;
            _nextPendingApplyTime = Time.time + PendingApplyInterval;
            UpdateVisuals();
        }

        private void ProcessPendingDirection()
        {
            if (!_hasPendingDirection)
            {
                return;
            }

            if (Time.time < _nextPendingApplyTime)
            {
                return;
            }

            _nextPendingApplyTime = Time.time + PendingApplyInterval;

            if (_rail == null)
            {
                _rail = GetComponent<BCSRailPiece>();
            }

            if (_rail == null || !_rail.IsSwitchRail())
            {
                _hasPendingDirection = false;
                return;
            }

            // The pending request is dropped once the rail already shows the target, whatever set
            // it.
            if (_rail.GetSwitchDirection() == _pendingDirection)
            {
                _hasPendingDirection = false;
                return;
            }

            _rail.SetSwitchDirectionFromReceiver(_pendingDirection);

            if (_rail.GetSwitchDirection() == _pendingDirection)
            {
                _hasPendingDirection = false;
                UpdateVisuals();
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
        /// Also stamps _lastHoverTime, which gates +/- input in HandleDurationInput. The event
        /// direction shown is the opposite of the default, the same rule GetEventDirection uses.
        /// </summary>
        public string GetHoverText()
        {
            _lastHoverTime = Time.time;

            // NULL is shown when no name is set; the receiver then ignores every emitter.
            string signalText = string.IsNullOrEmpty(GetSignalName()) ? "NULL" : GetSignalName();
            BCSRailSwitchDirection defaultDirection = GetDefaultDirection();
            BCSRailSwitchDirection eventDirection = GetOpposite(defaultDirection);

            StringBuilder sb = new StringBuilder(256);
            sb.Append(m_name);
            sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] Default Direction: ").Append(GetDirectionText(defaultDirection));
            sb.Append("\n[<color=orange><b>Shift+$KEY_Use</b></color>] Signal: ").Append(signalText);
            sb.Append("\nEvent Direction: ").Append(GetDirectionText(eventDirection)).Append(" (opposite)");
            sb.Append("\n[<color=orange><b>Shift + / -</b></color>] Delay: ").Append(GetDelayEventDuration().ToString("0")).Append("s");
            sb.Append("\n[<color=orange><b>Alt + / -</b></color>] Uphold: ").Append(GetEventDuration().ToString("0")).Append("s");

            // Localization expands the $KEY_Use tokens. Raw text is returned when no instance
            // exists.
            return Localization.instance != null ? Localization.instance.Localize(sb.ToString()) : sb.ToString();
        }

        /// <summary>
        /// Held use and non-players are ignored. Without ward access the interaction is consumed
        /// but does nothing. Shift opens a 32-character name prompt whose result arrives through
        /// SetText. Plain use flips the stored default direction.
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

                TextInput.instance.RequestText(this, "Signal name", 32);
                return true;
            }

            BCSRailSwitchDirection newDefaultDirection = GetOpposite(GetDefaultDirection());
            SetDefaultDirection(newDefaultDirection);
            player.Message(MessageHud.MessageType.Center, "Default switch: " + GetDirectionText(newDefaultDirection));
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
        /// The name is trimmed; an empty result leaves the receiver matching no emitter.
        /// </summary>
        public void SetText(string text)
        {
            SetSignalName(text == null ? string.Empty : text.Trim());
        }

        /// <summary>
        /// Requester side. Ownership is claimed only when the ZDO has none, then the RPC is sent.
        /// Its handler acts only on the owner.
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

        private void SetDefaultDirection(BCSRailSwitchDirection direction)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.InvokeRPC(RpcSetDefaultDirection, (int)direction);
        }

        private void SetEventDirection(BCSRailSwitchDirection direction)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.InvokeRPC(RpcSetEventDirection, (int)direction);
        }

        /// <summary>
        /// The duration is clamped before sending, and the handler clamps it again.
        /// </summary>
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

            _nview.InvokeRPC(
                RpcSetDuration,
                BCSConfig.ClampSignalDuration(duration, m_minDuration, m_maxDuration));
        }

        /// <summary>
        /// Renaming drops every held emitter and any pending delay and returns the switch to
        /// default. It then invalidates all emitter caches in BCSSignalRegistry.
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
        /// DecodeDirection reduces the value to Left or Right before storing it. The switch moves
        /// now only when no event is held; otherwise the new default applies when the event ends.
        /// </summary>
        private void RPC_SetDefaultDirection(long sender, int raw)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            BCSRailSwitchDirection direction = DecodeDirection(raw);
            _nview.GetZDO().Set("hl_signal_switch_default_direction", (int)direction);

            if (!IsEventActive())
            {
                ApplyDefaultState();
            }
        }

        /// <summary>
        /// Writes the event-direction key, then reapplies ApplyEventState while an event is held.
        /// </summary>
        private void RPC_SetEventDirection(long sender, int raw)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            BCSRailSwitchDirection direction = DecodeDirection(raw);
            _nview.GetZDO().Set("hl_signal_switch_event_direction", (int)direction);

            if (IsEventActive())
            {
                ApplyEventState();
            }
        }

        /// <summary>
        /// A new uphold restarts the expiry of every held emitter from now, or clears all expiries
        /// when the new value is 0.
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
        /// With a delay above 0, the switch stays put and expiries wait; ProcessPendingDelayedEvent
        /// later applies the event direction and uphold. Example: delay 3, uphold 10, start at 20:
        /// the switch moves near 23 and the event expires near 33.
        /// </summary>
        private void BeginEventWithOptionalDelay()
        {
            // Symmetric with Uphold/hl_signal_event_duration settings number.
            float delaySeconds = GetDelayEventDuration();

            if (delaySeconds > 0f)
            {
                _delayEventPending = true;
                _delayEventFireTime = Time.time + delaySeconds;
                UpdateVisuals();
            }
            else
            {
                ApplyEventReceiverStateNow();
                ApplyUpholdDurationToActiveEmitters();
            }
        }

        /// <summary>
        /// If every emitter left during the delay, the delay is cancelled and the default restored,
        /// unless a manual override runs. Otherwise the event fires once the fire time passes.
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

                if (!_manualOverrideActive)
                {
                    ApplyDefaultState();
                }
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

        /// <summary>
        /// A manual override blocks the direction change, but the event still counts as held for
        /// lamps and expiry.
        /// </summary>
        private void ApplyEventReceiverStateNow()
        {
            if (!_manualOverrideActive)
            {
                ApplyEventState();
            }
            UpdateVisuals();
        }

        /// <summary>
        /// Every held emitter gets the same expiry, now plus uphold. Uphold 0 clears all expiries,
        /// so the event lasts until the last counted stop.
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
        /// Unlike the other setters, this writes the ZDO directly instead of through an RPC. It
        /// writes only if this peer is the owner after the claim; otherwise the press has no
        /// effect.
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

            // Shift +/- uses the same duration bounds and step as Alt Uphold/hl_signal_event_duration. Pending delay is event-local.
            _nview.GetZDO().Set(ZdoDelayEventDuration, BCSConfig.ClampSignalDuration(duration, m_minDuration, m_maxDuration));
        }

        /// <summary>
        /// The value is clamped on read too, so a stored value outside the bounds still comes back
        /// in range.
        /// </summary>
        public float GetDelayEventDuration()
        {
            if (_nview != null && _nview.IsValid() && _nview.GetZDO() != null)
            {
                // Default 0 preserves the old immediate Configured Event Direction behavior for existing receivers.
                return BCSConfig.ClampSignalDuration(_nview.GetZDO().GetFloat(ZdoDelayEventDuration, m_defaultDelayEventDuration), m_minDuration, m_maxDuration);
            }

            // Before ZNet is ready, expose the prefab/default value for UI. RPCs/load can overwrite after connect.
            return m_defaultDelayEventDuration;
        }

        /// <summary>
        /// Acts only within 0.25 s of the last hover text query and with ward access. If both keys
        /// are pressed, increase wins. Shift targets delay and Alt targets uphold; without either,
        /// the press does nothing. Example: uphold 5, step 1, Alt+Minus stores 4.
        /// </summary>
        private void HandleDurationInput()
        {
            const float focusTimeout = 0.25f;
            if (Time.time - _lastHoverTime > focusTimeout)
            {
                return;
            }

            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
            {
                return;
            }

            bool increasePressed = Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus);
            bool decreasePressed = Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus);

            if (!increasePressed && !decreasePressed)
            {
                return;
            }

            // One step per key press.
            float step = increasePressed ? m_durationStep : -m_durationStep;

            if (IsShiftHeld())
            {
                // Delay is adjusted with Shift, uphold with Alt.
                SetDelayDuration(GetDelayEventDuration() + step);
            }
            else if (IsAltHeld())
            {
                SetDuration(GetEventDuration() + step);
            }
        }

        private void UpdateVisuals()
        {
            bool hasSignal = !string.IsNullOrEmpty(GetSignalName());
            bool signalActive = hasSignal && IsEventActive();

            if (_visualInitialized &&
                _lastHasSignal == hasSignal &&
                _lastSignalActive == signalActive)
            {
                return;
            }

            _visualInitialized = true;
            _lastHasSignal = hasSignal;
            _lastSignalActive = signalActive;

            // The active lamp stays lit while a delay is pending, because the emitters are already
            // held.
            bool configuredActive = hasSignal && !signalActive;

            // Keep the lamp active while Event Direction is fired after a delay. Text cancel calls UpdateVisuals()
            // after clearing the pending flag, so force-off happens immediately on cancel/empty receiver text.
            bool activeObjectActive = signalActive;

            if (m_signalConfiguredObject != null && m_signalConfiguredObject.activeSelf != configuredActive)
            {
                m_signalConfiguredObject.SetActive(configuredActive);
            }

            if (m_signalActiveObject != null && m_signalActiveObject.activeSelf != activeObjectActive)
            {
                m_signalActiveObject.SetActive(activeObjectActive);
            }
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison. An empty local name never matches.
        /// </summary>
        private bool SignalMatches(string signalName)
        {
            string localName = GetSignalName();
            return !string.IsNullOrEmpty(localName) && string.Equals(localName, signalName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns empty when the net view is missing or invalid, which disables matching.
        /// </summary>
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

        /// <summary>
        /// Left when the key is unset or the net view is invalid.
        /// </summary>
        public BCSRailSwitchDirection GetDefaultDirection()
        {
            if (_nview != null && _nview.IsValid())
            {
                return DecodeDirection(_nview.GetZDO().GetInt("hl_signal_switch_default_direction", (int)BCSRailSwitchDirection.Left));
            }

            return BCSRailSwitchDirection.Left;
        }

        /// <summary>
        /// Always the opposite of the stored default.
        /// </summary>
        public BCSRailSwitchDirection GetEventDirection()
        {
            return GetOpposite(GetDefaultDirection());
        }

        /// <summary>
        /// Clamped on read. The inspector default is returned before the net view is valid.
        /// </summary>
        public float GetEventDuration()
        {
            if (_nview != null && _nview.IsValid())
            {
                return BCSConfig.ClampSignalDuration(_nview.GetZDO().GetFloat("hl_signal_event_duration", m_defaultEventDuration), m_minDuration, m_maxDuration);
            }

            return m_defaultEventDuration;
        }

        private static BCSRailSwitchDirection DecodeDirection(int raw)
        {
            // Any stored value other than Right decodes to Left, so corrupt or unknown values fall back
            // to Straight.
            return raw == (int)BCSRailSwitchDirection.Right
                ? BCSRailSwitchDirection.Right
                : BCSRailSwitchDirection.Left;
        }

        /// <summary>
        /// Any value other than Left maps to Left.
        /// </summary>
        private static BCSRailSwitchDirection GetOpposite(BCSRailSwitchDirection direction)
        {
            return direction == BCSRailSwitchDirection.Left
                ? BCSRailSwitchDirection.Right
                : BCSRailSwitchDirection.Left;
        }

        /// <summary>
        /// Left is shown as Straight, anything else as Branch.
        /// </summary>
        private static string GetDirectionText(BCSRailSwitchDirection direction)
        {
            return direction == BCSRailSwitchDirection.Left ? "Straight" : "Branch";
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
