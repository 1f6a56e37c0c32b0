/*
 * Turns a rail piece into a speed modifier that switches between a default mode (Boost or Slow)
 * and its opposite while emitters of a matching named signal are active, and gives passing trains
 * cooldown-limited speed impulses based on the current mode. Emitters call RequestSignalStart and
 * RequestSignalStop, which travel as RPCs. The handlers keep a set of active emitter ids, fire the
 * event at once or after a delay, and can hold emitters for an uphold time. Update resolves
 * expiries and delayed events every 0.2 s. Default mode, current mode, signal name and durations
 * live in the networked ZDO, while emitter sets, the delay timer and per-train cooldowns are local
 * runtime state.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DalmeRia
{
    public class BCSRailSignalSpeedReciver : MonoBehaviour, Hoverable, Interactable, TextReceiver, IBCSSignalReceiver
    {
        /// <summary>
        /// Awake registers the handlers under these same names, so senders and handlers must keep
        /// them identical.
        /// </summary>
        private const string RpcSetSignalName = "RPC_SetSignalName";
        private const string RpcSetDefaultMode = "RPC_SetSpeedDefaultMode";
        private const string RpcSetDelayDuration = "RPC_SetSpeedDelayDuration";
        private const string RpcSetUpholdDuration = "RPC_SetSpeedUpholdDuration";
        private const string RpcSignalStart = "RPC_SignalStart";
        private const string RpcSignalStop = "RPC_SignalStop";

        /// <summary>
        /// Per-piece ZDO keys for the two durations; the mode and signal name keys are written
        /// inline further down.
        /// </summary>
        private const string ZdoDelayEventDuration = "hl_signal_speed_delay_event_duration";
        private const string ZdoUpholdEventDuration = "hl_signal_speed_uphold_event_duration";

        [Header("Visuals")]
        public GameObject m_boostObject;
        public GameObject m_slowObject;
        public GameObject m_signalConfiguredObject;
        public GameObject m_signalActiveObject;

        public string m_name = "Signal Speed Rail Receiver";

        [Header("Speed Mode")]
        public BCSRailSpeedModifierMode m_defaultMode = BCSRailSpeedModifierMode.Boost;
        /// <summary>
        /// GetImpulse clamps boost to at least zero and slow to at most zero, so a positive slow
        /// value yields zero and no impulse is given.
        /// </summary>
        public float m_boostImpulse = 8f;
        public float m_slowImpulse = -5f;
        public float m_boostSustainSeconds = 1.25f;
        public float m_slowSustainSeconds = 1f;
        /// <summary>
        /// GetRetriggerCooldown enforces a floor of 0.05 s on this value.
        /// </summary>
        public float m_retriggerCooldown = 0.65f;

        [Header("Duration")]
        public float m_defaultDelayEventDuration = 0f;
        public float m_defaultUpholdEventDuration = 0f;
        /// <summary>
        /// Amount added or removed per +/- key press in HandleDurationInput; the result is clamped
        /// to m_minDuration..m_maxDuration both when sent and when read.
        /// </summary>
        public float m_durationStep = 1f;
        public float m_minDuration = 0f;
        public float m_maxDuration = 120f;

        [Header("Debug")]
        public bool m_debugLogs = false;

        private ZNetView _nview;
        private BCSRailPiece _rail;

        /// <summary>
        /// A non-empty set means the event is either running or waiting out its delay.
        /// </summary>
        private readonly HashSet<string> _activeEmitterIds = new HashSet<string>();
        /// <summary>
        /// Filled only when the uphold is above zero and the event has fired; every entry in one
        /// batch shares the same expiry time.
        /// </summary>
        private readonly Dictionary<string, float> _emitterExpireTimes = new Dictionary<string, float>();
        /// <summary>
        /// Reused buffer so expired ids can be removed after enumerating _emitterExpireTimes, which
        /// cannot be changed during the foreach.
        /// </summary>
        private readonly List<string> _expiredEmitterScratch = new List<string>(8);
        /// <summary>
        /// Per-train time before which TryConsumeSpeedImpulse refuses another impulse.
        /// </summary>
        private readonly Dictionary<string, float> _nextImpulseTimeByTrainId = new Dictionary<string, float>();

        private bool _delayEventPending;
        private float _delayEventFireTime;

        /// <summary>
        /// Starts far in the past so HandleDurationInput ignores keys until GetHoverText has been
        /// called.
        /// </summary>
        private float _lastHoverTime = -1000f;
        private float _nextVisualSyncTime;
        private const float VisualSyncInterval = 0.2f;

        private bool _visualInitialized;
        /// <summary>
        /// Cast of -1 matches neither mode, so the first RefreshSignalVisuals call cannot match
        /// this cached value.
        /// </summary>
        private BCSRailSpeedModifierMode _lastVisualMode = (BCSRailSpeedModifierMode)(-1);
        private bool _lastHasSignal;
        private bool _lastSignalActive;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _rail = GetComponent<BCSRailPiece>();

            // Without a valid network view or the rail component the receiver disables itself and
            // registers no RPCs.
            if (_nview == null || !_nview.IsValid() || _rail == null)
            {
                enabled = false;
                return;
            }

            _nview.Register<string>(RpcSetSignalName, RPC_SetSignalName);
            _nview.Register<int>(RpcSetDefaultMode, RPC_SetDefaultMode);
            _nview.Register<float>(RpcSetDelayDuration, RPC_SetDelayDuration);
            _nview.Register<float>(RpcSetUpholdDuration, RPC_SetUpholdDuration);
            _nview.Register<string, string>(RpcSignalStart, RPC_SignalStart);
            _nview.Register<string, string>(RpcSignalStop, RPC_SignalStop);

            // Normalizes the stored default, then writes the current mode back to the default, so
            // a loaded piece starts idle in its default mode.
            EnsureDefaultsOwnedIfPossible();
            ApplyDefaultSignalState();
            RefreshSignalVisuals();
        }

        private void OnEnable()
        {
            if (_nview == null)
                _nview = GetComponent<ZNetView>();

            if (_rail == null)
                _rail = GetComponent<BCSRailPiece>();

            // Re-fetches components in case they are null, and only registers with
            // BCSSignalRegistry when both are usable.
            if (_nview == null || !_nview.IsValid() || _rail == null)
                return;

            BCSSignalRegistry.RegisterReceiver(this);
            RefreshSignalVisuals();
        }

        private void OnDisable()
        {
            BCSSignalRegistry.UnregisterReceiver(this);
            // Disabling resets the ZDO to default mode, while OnDestroy only clears local state
            // without writing to the ZDO.
            ClearRuntime(true);
        }

        private void OnDestroy()
        {
            BCSSignalRegistry.UnregisterReceiver(this);
            ClearRuntime(false);
        }

        private void Update()
        {
            HandleDurationInput();

            // Key input is read every frame, but expiry, delayed firing and visuals run every 0.2
            // s, so a 3 s delay fires between 3.0 and about 3.2 s after it starts.
            if (Time.time < _nextVisualSyncTime) return;

            _nextVisualSyncTime = Time.time + VisualSyncInterval;
            PruneExpiredEmitters();
            ProcessPendingDelayedEvent();
            RefreshSignalVisuals();
        }

        public void RequestSignalStart(string signalName, string emitterId)
        {
            if (_nview != null && _nview.IsValid())
            {
                // Null arguments are sent as empty strings; the handler drops empty emitter ids.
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

        private void RPC_SignalStart(long sender, string signalName, string emitterId)
        {
            // SignalMatches rejects the call when this receiver has no signal name or the name
            // differs, compared ordinally and case-sensitively.
            if (!SignalMatches(signalName) || string.IsNullOrEmpty(emitterId))
                return;

            // Checked before Add, so a repeated start from the only active emitter is not treated
            // as first and just restamps the uphold.
            bool firstEmitter = _activeEmitterIds.Count == 0;
            _activeEmitterIds.Add(emitterId);
            // A joining or restarted emitter restarts the uphold from now while the event is on;
            // during the delay the uphold is applied when the event fires.
            _emitterExpireTimes.Remove(emitterId);

            if (firstEmitter)
            {
                BeginEventWithOptionalDelay();
            }
            else
            {
                ApplyUpholdDurationToActiveEmitters();
            }

            RefreshSignalVisuals();
        }

        private void RPC_SignalStop(long sender, string signalName, string emitterId)
        {
            if (!SignalMatches(signalName) || string.IsNullOrEmpty(emitterId))
                return;

            // A stop with nothing active is ignored, so no default write happens.
            if (_activeEmitterIds.Count == 0)
            {
                return;
            }

            // With a nonzero uphold the stop is ignored once the event has fired, so emitters
            // leave only when their expiry passes in PruneExpiredEmitters; with zero uphold, or
            // during the delay, a stop removes the emitter at once.
            if (GetUpholdEventDuration() > 0f && !_delayEventPending)
            {
                return;
            }

            RemoveActiveEmitter(emitterId);
        }

        /// <summary>
        /// Removing the last emitter cancels any pending delay and returns the piece to its default
        /// mode.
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
                ApplyDefaultSignalState();
            }

            RefreshSignalVisuals();
        }

        private void PruneExpiredEmitters()
        {
            if (_emitterExpireTimes.Count == 0)
                return;

            _expiredEmitterScratch.Clear();
            float now = Time.time;

            // Expired ids are only collected here and removed in the loop below.
            foreach (KeyValuePair<string, float> pair in _emitterExpireTimes)
            {
                if (pair.Value <= now)
                {
                    _expiredEmitterScratch.Add(pair.Key);
                }
            }

            if (_expiredEmitterScratch.Count == 0)
                return;

            for (int i = 0; i < _expiredEmitterScratch.Count; i++)
            {
                string id = _expiredEmitterScratch[i];
                _emitterExpireTimes.Remove(id);
                _activeEmitterIds.Remove(id);
            }

            _expiredEmitterScratch.Clear();

            // Once the last emitter has expired the event ends as if the last stop had arrived.
            if (_activeEmitterIds.Count == 0)
            {
                CancelPendingDelayedEvent();
                ApplyDefaultSignalState();
            }

            RefreshSignalVisuals();
        }

        /// <summary>
        /// With a delay, the mode stays on default and only the fire time is stored; for example a
        /// 2 s delay started at t=10 fires at t=12 via ProcessPendingDelayedEvent.
        /// </summary>
        private void BeginEventWithOptionalDelay()
        {
            float delay = GetDelayEventDuration();
            if (delay > 0f)
            {
                _delayEventPending = true;
                _delayEventFireTime = Time.time + delay;
                RefreshSignalVisuals();
                return;
            }

            // Without a delay the event mode is applied at once and the uphold expiries are
            // stamped.
            ApplyEventSignalState();
            ApplyUpholdDurationToActiveEmitters();
        }

        private void ProcessPendingDelayedEvent()
        {
            if (!_delayEventPending)
                return;

            // If the emitters were cleared while waiting, the delayed event is dropped instead of
            // firing.
            if (_activeEmitterIds.Count == 0)
            {
                CancelPendingDelayedEvent();
                ApplyDefaultSignalState();
                return;
            }

            if (Time.time < _delayEventFireTime)
                return;

            // The pending flag must be cleared before ApplyUpholdDurationToActiveEmitters, which
            // does nothing while a delay is pending.
            _delayEventPending = false;
            ApplyEventSignalState();
            ApplyUpholdDurationToActiveEmitters();
        }

        private void CancelPendingDelayedEvent()
        {
            _delayEventPending = false;
            _delayEventFireTime = 0f;
        }

        /// <summary>
        /// Gives every active emitter the same expiry of now plus uphold; for example an uphold of
        /// 5 at t=20 makes all expire at t=25, even emitters that started earlier.
        /// </summary>
        private void ApplyUpholdDurationToActiveEmitters()
        {
            // During a pending delay the expiries wait until the event fires.
            if (_delayEventPending) return;

            float uphold = GetUpholdEventDuration();
            if (uphold <= 0f || _activeEmitterIds.Count == 0)
            {
                // With zero uphold no expiries are kept, so emitters stay active until their stop
                // arrives.
                _emitterExpireTimes.Clear();
                return;
            }

            float expireAt = Time.time + uphold;
            foreach (string id in _activeEmitterIds)
            {
                if (!string.IsNullOrEmpty(id))
                {
                    _emitterExpireTimes[id] = expireAt;
                }
            }
        }

        /// <summary>
        /// Drops all runtime tracking, including train cooldowns; applyDefault decides whether the
        /// ZDO is set back to the default mode.
        /// </summary>
        private void ClearRuntime(bool applyDefault)
        {
            _activeEmitterIds.Clear();
            _emitterExpireTimes.Clear();
            _expiredEmitterScratch.Clear();
            _nextImpulseTimeByTrainId.Clear();
            CancelPendingDelayedEvent();

            if (applyDefault)
            {
                ApplyDefaultSignalState();
            }
        }

        /// <summary>
        /// Returns false with zero outputs when the train id is empty, there is no ZDO, the train
        /// is still on cooldown, or the impulse is about zero. For example, with a 0.65 s cooldown
        /// an impulse at now=10 blocks that train until 10.65, so a call at 10.5 fails.
        /// </summary>
        public bool TryConsumeSpeedImpulse(string trainId, float now, out float impulse, out float sustainSeconds)
        {
            impulse = 0f;
            sustainSeconds = 0f;

            if (string.IsNullOrEmpty(trainId))
                return false;

            if (_nview == null || !_nview.IsValid() || GetZdo() == null)
                return false;

            float nextAllowed;
            if (_nextImpulseTimeByTrainId.TryGetValue(trainId, out nextAllowed) && now < nextAllowed)
                return false;

            impulse = GetImpulse();
            if (Mathf.Abs(impulse) <= 0.001f)
                return false;

            sustainSeconds = GetSustainSeconds();
            // The cooldown is recorded only when an impulse is actually given, and it uses the
            // caller's now, not Time.time.
            _nextImpulseTimeByTrainId[trainId] = now + GetRetriggerCooldown();

            if (m_debugLogs)
            {
                Debug.Log("[BCSRailSignalSpeedReciver][" + gameObject.name + "] impulse train=" + trainId
                    + " mode=" + GetCurrentMode().ToString()
                    + " impulse=" + impulse.ToString("0.###")
                    + " sustain=" + sustainSeconds.ToString("0.###"));
            }

            return true;
        }

        private void ApplyDefaultSignalState()
        {
            SetCurrentModeOwned(GetDefaultMode());
        }

        private void ApplyEventSignalState()
        {
            SetCurrentModeOwned(GetEventMode());
        }

        /// <summary>
        /// Claims ownership only when the object has no owner, then writes the mode and refreshes
        /// visuals.
        /// </summary>
        private void SetCurrentModeOwned(BCSRailSpeedModifierMode mode)
        {
            ZDO zdo = GetZdo();
            if (zdo == null)
                return;

            ClaimOwnershipIfNeeded();
            zdo.Set("hl_rail_speed_current_mode", (int)mode);
            RefreshSignalVisuals();
        }

        /// <summary>
        /// Falls back to the default mode when there is no ZDO or the key is unset.
        /// </summary>
        public BCSRailSpeedModifierMode GetCurrentMode()
        {
            ZDO zdo = GetZdo();
            if (zdo == null)
                return GetDefaultMode();

            return NormalizeMode(zdo.GetInt("hl_rail_speed_current_mode", (int)GetDefaultMode()));
        }

        public BCSRailSpeedModifierMode GetDefaultMode()
        {
            ZDO zdo = GetZdo();
            if (zdo == null)
                return m_defaultMode;

            return NormalizeMode(zdo.GetInt("hl_rail_speed_default_mode", (int)m_defaultMode));
        }

        /// <summary>
        /// The event mode is always the opposite of the stored default.
        /// </summary>
        private BCSRailSpeedModifierMode GetEventMode()
        {
            return GetOppositeMode(GetDefaultMode());
        }

        /// <summary>
        /// Sign is forced by mode: boost is never negative and slow never positive; SanitizeFloat
        /// supplies the fallback values.
        /// </summary>
        public float GetImpulse()
        {
            return GetCurrentMode() == BCSRailSpeedModifierMode.Boost
                ? Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(m_boostImpulse, 8f))
                : Mathf.Min(0f, BCSCommonUtility.SanitizeFloat(m_slowImpulse, -5f));
        }

        public float GetSustainSeconds()
        {
            return GetCurrentMode() == BCSRailSpeedModifierMode.Boost
                ? Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(m_boostSustainSeconds, 1.25f))
                : Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(m_slowSustainSeconds, 1f));
        }

        public float GetRetriggerCooldown()
        {
            return Mathf.Max(0.05f, BCSCommonUtility.SanitizeFloat(m_retriggerCooldown, 0.65f));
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
        /// Each call stamps _lastHoverTime, which keeps HandleDurationInput live for 0.25 s;
        /// Localize replaces tokens such as $KEY_Use.
        /// </summary>
        public string GetHoverText()
        {
            _lastHoverTime = Time.time;

            string signalName = string.IsNullOrEmpty(GetSignalName()) ? "NULL" : GetSignalName();
            BCSRailSpeedModifierMode defaultMode = GetDefaultMode();
            BCSRailSpeedModifierMode eventMode = GetEventMode();

            StringBuilder sb = new StringBuilder(256);
            sb.Append(m_name);
            sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] Default Mode: ").Append(GetModeText(defaultMode));
            sb.Append("\n[<color=orange><b>Shift+$KEY_Use</b></color>] Signal: ").Append(signalName);
            sb.Append("\nEvent Mode: ").Append(GetModeText(eventMode)).Append(" (opposite)");
            sb.Append("\n[<color=orange><b>Shift + / -</b></color>] Delay: ").Append(GetDelayEventDuration().ToString("0")).Append("s");
            sb.Append("\n[<color=orange><b>Alt + / -</b></color>] Uphold: ").Append(GetUpholdEventDuration().ToString("0")).Append("s");

            return Localization.instance != null ? Localization.instance.Localize(sb.ToString()) : sb.ToString();
        }

        public bool Interact(Humanoid human, bool hold, bool alt)
        {
            // Hold repeats are ignored, and only a Player can configure the piece.
            if (hold)
                return false;

            Player player = human as Player;
            if (player == null)
                return false;

            // Returning true when access is denied still consumes the interaction.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
                return true;

            if (IsShiftHeld())
            {
                if (TextInput.instance == null)
                {
                    player.Message(MessageHud.MessageType.Center, "Text input unavailable");
                    return true;
                }

                // The text dialog reports back through SetText, with input limited to 32
                // characters.
                TextInput.instance.RequestText(this, "Signal name", 32);
                return true;
            }

            // Plain Use toggles the stored default between Boost and Slow.
            BCSRailSpeedModifierMode next = GetOppositeMode(GetDefaultMode());
            SetDefaultMode(next);
            player.Message(MessageHud.MessageType.Center, "Speed rail: " + GetModeText(next));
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

        public void SetText(string text)
        {
            // The name is trimmed, so surrounding spaces cannot cause mismatches with emitters.
            SetSignalName(text == null ? string.Empty : text.Trim());
        }

        private void SetSignalName(string signalName)
        {
            if (_nview == null || !_nview.IsValid())
                return;

            // Ownership is claimed only if nobody owns the object; the RPC handler then applies
            // the change only on the owner.
            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.InvokeRPC(RpcSetSignalName, signalName ?? string.Empty);
        }

        private void SetDefaultMode(BCSRailSpeedModifierMode mode)
        {
            if (_nview == null || !_nview.IsValid())
                return;

            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.InvokeRPC(RpcSetDefaultMode, (int)mode);
        }

        private void RPC_SetSignalName(long sender, string value)
        {
            if (!IsOwner())
                return;

            ZDO zdo = GetZdo();
            if (zdo == null)
                return;

            zdo.Set("hl_signal_name", value ?? string.Empty);
            // Renaming drops every tracked emitter and resets to default, and the registry's
            // emitter caches are invalidated so matches are found again under the new name.
            ClearRuntime(true);
            BCSSignalRegistry.InvalidateAllEmitterCaches();
            RefreshSignalVisuals();
        }

        private void RPC_SetDefaultMode(long sender, int rawMode)
        {
            if (!IsOwner())
                return;

            ZDO zdo = GetZdo();
            if (zdo == null)
                return;

            BCSRailSpeedModifierMode mode = NormalizeMode(rawMode);
            zdo.Set("hl_rail_speed_default_mode", (int)mode);

            // While an event is running or pending the current mode is left alone; the new default
            // takes effect when the event ends.
            if (_activeEmitterIds.Count == 0 && !_delayEventPending)
            {
                zdo.Set("hl_rail_speed_current_mode", (int)mode);
            }

            RefreshSignalVisuals();
        }

        private void RPC_SetDelayDuration(long sender, float value)
        {
            if (!IsOwner()) return;
            ZDO zdo = GetZdo();
            // The owner clamps again, so values from any sender stay within
            // m_minDuration..m_maxDuration.
            if (zdo != null) zdo.Set(ZdoDelayEventDuration, BCSConfig.ClampSignalDuration(value, m_minDuration, m_maxDuration));
        }

        private void RPC_SetUpholdDuration(long sender, float value)
        {
            if (!IsOwner()) return;
            ZDO zdo = GetZdo();
            if (zdo != null) zdo.Set(ZdoUpholdEventDuration, BCSConfig.ClampSignalDuration(value, m_minDuration, m_maxDuration));
            // Changing the uphold restamps active emitters from now, and setting it to zero clears
            // all expiries.
            ApplyUpholdDurationToActiveEmitters();
        }

        private void HandleDurationInput()
        {
            // Keys count only within 0.25 s of the last hover text and when access is granted; for
            // example with step 1, delay 3 and Shift+= the request is 4, while at 120 it stays
            // 120.
            if (Time.time - _lastHoverTime > 0.25f) return;
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false)) return;

            bool up = Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus);
            bool down = Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus);
            if (!up && !down) return;

            float delta = up ? m_durationStep : -m_durationStep;
            // Shift adjusts the delay and Alt the uphold; with neither held the key press is
            // ignored.
            if (IsShiftHeld()) SetDelayDuration(GetDelayEventDuration() + delta);
            else if (IsAltHeld()) SetUpholdDuration(GetUpholdEventDuration() + delta);
        }

        private void SetDelayDuration(float duration)
        {
            if (_nview == null || !_nview.IsValid()) return;
            if (!_nview.HasOwner()) _nview.ClaimOwnership();
            _nview.InvokeRPC(RpcSetDelayDuration, BCSConfig.ClampSignalDuration(duration, m_minDuration, m_maxDuration));
        }

        private void SetUpholdDuration(float duration)
        {
            if (_nview == null || !_nview.IsValid()) return;
            if (!_nview.HasOwner()) _nview.ClaimOwnership();
            _nview.InvokeRPC(RpcSetUpholdDuration, BCSConfig.ClampSignalDuration(duration, m_minDuration, m_maxDuration));
        }

        /// <summary>
        /// Stored values are clamped on read; without a ZDO the inspector default is returned
        /// unclamped.
        /// </summary>
        public float GetDelayEventDuration()
        {
            ZDO zdo = GetZdo();
            return zdo != null ? BCSConfig.ClampSignalDuration(zdo.GetFloat(ZdoDelayEventDuration, m_defaultDelayEventDuration), m_minDuration, m_maxDuration) : m_defaultDelayEventDuration;
        }

        public float GetUpholdEventDuration()
        {
            ZDO zdo = GetZdo();
            return zdo != null ? BCSConfig.ClampSignalDuration(zdo.GetFloat(ZdoUpholdEventDuration, m_defaultUpholdEventDuration), m_minDuration, m_maxDuration) : m_defaultUpholdEventDuration;
        }

        /// <summary>
        /// Compares against the cached state so SetActive runs only when mode, configured or active
        /// status changes.
        /// </summary>
        private void RefreshSignalVisuals()
        {
            BCSRailSpeedModifierMode mode = GetCurrentMode();
            bool hasSignal = !string.IsNullOrEmpty(GetSignalName());
            // A pending delay already counts as active for the indicators, even though the mode
            // has not switched yet.
            bool signalActive = hasSignal && (_activeEmitterIds.Count > 0 || _delayEventPending);

            if (_visualInitialized
                && _lastVisualMode == mode
                && _lastHasSignal == hasSignal
                && _lastSignalActive == signalActive)
            {
                return;
            }

            _visualInitialized = true;
            _lastVisualMode = mode;
            _lastHasSignal = hasSignal;
            _lastSignalActive = signalActive;

            if (m_boostObject != null && m_boostObject.activeSelf != (mode == BCSRailSpeedModifierMode.Boost))
            {
                m_boostObject.SetActive(mode == BCSRailSpeedModifierMode.Boost);
            }

            if (m_slowObject != null && m_slowObject.activeSelf != (mode == BCSRailSpeedModifierMode.Slow))
            {
                m_slowObject.SetActive(mode == BCSRailSpeedModifierMode.Slow);
            }

            // The configured indicator shows only when a signal name is set and the receiver is
            // idle, so it and the active indicator are never shown together.
            if (m_signalConfiguredObject != null && m_signalConfiguredObject.activeSelf != (hasSignal && !signalActive))
            {
                m_signalConfiguredObject.SetActive(hasSignal && !signalActive);
            }

            if (m_signalActiveObject != null && m_signalActiveObject.activeSelf != signalActive)
            {
                m_signalActiveObject.SetActive(signalActive);
            }
        }

        public string GetSignalName()
        {
            ZDO zdo = GetZdo();
            return zdo != null ? zdo.GetString("hl_signal_name", string.Empty) : string.Empty;
        }

        public Transform GetSignalTransform()
        {
            return transform;
        }

        public ZNetView GetSignalNetView()
        {
            return _nview;
        }

        private bool SignalMatches(string signalName)
        {
            string configured = GetSignalName();
            // An empty configured name never matches, even against an empty signal name.
            return !string.IsNullOrEmpty(configured)
                && string.Equals(configured, signalName, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Only the owner rewrites these keys; a missing current mode is filled from the stored
        /// default.
        /// </summary>
        private void EnsureDefaultsOwnedIfPossible()
        {
            if (!IsOwner())
                return;

            ZDO zdo = GetZdo();
            if (zdo == null)
                return;

            int raw = zdo.GetInt("hl_rail_speed_default_mode", (int)m_defaultMode);
            zdo.Set("hl_rail_speed_default_mode", (int)NormalizeMode(raw));
            zdo.Set("hl_rail_speed_current_mode", zdo.GetInt("hl_rail_speed_current_mode", raw));
        }

        private ZDO GetZdo()
        {
            return _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
        }

        private bool IsOwner()
        {
            return _nview != null && _nview.IsValid() && _nview.IsOwner();
        }

        private void ClaimOwnershipIfNeeded()
        {
            if (_nview != null && _nview.IsValid() && !_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }
        }

        /// <summary>
        /// Any value other than Slow maps to Boost, so unknown ints such as -1 or 7 become Boost.
        /// </summary>
        private static BCSRailSpeedModifierMode NormalizeMode(int raw)
        {
            return raw == (int)BCSRailSpeedModifierMode.Slow
                ? BCSRailSpeedModifierMode.Slow
                : BCSRailSpeedModifierMode.Boost;
        }

        private static BCSRailSpeedModifierMode GetOppositeMode(BCSRailSpeedModifierMode mode)
        {
            return mode == BCSRailSpeedModifierMode.Boost
                ? BCSRailSpeedModifierMode.Slow
                : BCSRailSpeedModifierMode.Boost;
        }

        private static string GetModeText(BCSRailSpeedModifierMode mode)
        {
            return mode == BCSRailSpeedModifierMode.Boost ? "Boost" : "Slow";
        }

        /// <summary>
        /// Reads the keys in the current frame, so holding either Shift key at the moment of Use or
        /// a +/- press changes the action.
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
