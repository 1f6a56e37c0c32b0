/*
 * Runs on every client and watches the game's day/night state. Only the owner of the networked
 * object starts a named signal when the chosen condition becomes true, and stops it when the
 * condition becomes false. Signal name, mode, range, emitter id and the active flag all live in
 * the object's ZDO. Edits from any client travel as RPCs that only the owner applies, so every
 * peer reads the same settings. Each frame, Update handles range keys while the object is hovered,
 * redraws visuals when the stored values change, ticks the runtime heartbeat, and runs the state
 * check at a clamped interval. Emission and receiver caching are handed to a
 * BCSSignalEmitterRuntime that uses this component as its host.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    public class BCSDayNightSignalEmitter : MonoBehaviour, Hoverable, Interactable, TextReceiver, IBCSSignalEmitterHost, IBCSSignalEmitterCacheOwner
    {
        /// <summary>
        /// Every clamp in this class uses this cap, which BCSConfig derives from the prefab's
        /// m_maxRange. A stored range above the current cap is never rewritten; it is only clamped
        /// when read.
        /// </summary>
        private float GetConfiguredMaxRange()
        {
            return BCSConfig.GetEffectiveDayNightSignalMaxRange(m_maxRange);
        }

        /// <summary>
        /// These names must match exactly between the Register calls in Awake and the InvokeRPC
        /// calls in the setters.
        /// </summary>
        private const string RpcSetSignalName = "RPC_SetSignalName";

        private const string RpcSetMode = "RPC_SetMode";

        private const string RpcSetRange = "RPC_SetRange";

        /// <summary>
        /// ZDO keys shared by all peers; values stored under a key name that is later changed are
        /// no longer read.
        /// </summary>
        private const string ZdoEmitterId = "bcs_daynight_emitter_id";

        private const string ZdoSignalName = "bcs_daynight_signal_name";

        private const string ZdoMode = "bcs_daynight_mode";

        private const string ZdoRange = "bcs_daynight_range";

        private const string ZdoActive = "bcs_daynight_active";

        public string m_name = "Day/Night Signal Emitter";

        [Header("Signal")]
        public float m_defaultRange = 25f;

        public float m_minRange = 1f;

        public float m_maxRange = 100f;

        public float m_rangeStep = 1f;

        [Header("Detection")]
        public float m_checkInterval = 0.5f;

        [Header("State Visuals")]
        public GameObject m_disabledObject;

        public GameObject m_enabledObject;

        public GameObject m_signalObject;

        [Header("Range Visual")]
        public CircleProjector m_areaMarker;

        private readonly List<IBCSSignalReceiver> _receiverCache = new List<IBCSSignalReceiver>(32);

        private ZNetView _nview;

        private BCSSignalEmitterRuntime _signalRuntime;

        private bool _receiverCacheValid;

        /// <summary>
        /// Condition result from the owner's previous check. Start and stop happen only when it
        /// changes, so settings changes reset it to false to let the next check start the signal
        /// again.
        /// </summary>
        private bool _previousCondition;

        private string _activeSignalName = string.Empty;

        /// <summary>
        /// Accumulates frame time until the check interval is reached.
        /// </summary>
        private float _stateTimer;

        /// <summary>
        /// Starts far in the past so the area marker stays hidden and range keys are ignored until
        /// the first hover.
        /// </summary>
        private float _lastHoverTime = -1000f;

        private bool _areaMarkerVisible;

        /// <summary>
        /// Cached visibility of the three state objects; until this is set, the first
        /// UpdateEmitterVisualState call always applies its result.
        /// </summary>
        private bool _visualInitialized;

        private bool _lastShowDisabled;

        private bool _lastShowEnabled;

        private bool _lastShowSignal;

        /// <summary>
        /// Snapshot of the ZDO values last drawn. Null differs from the empty-string fallback of
        /// GetSignalName, so the first comparison always triggers a redraw.
        /// </summary>
        private string _lastObservedSignalName = null;

        private bool _lastObservedEmitterActive;

        /// <summary>
        /// -1 sits below the default minimum range of 1, so the first comparison redraws.
        /// </summary>
        private float _lastObservedRange = -1f;

        /// <summary>
        /// Without a valid net view the component disables itself, so Update never runs and
        /// _signalRuntime stays null. OnDestroy then takes its registry fallback path. The id is
        /// ensured before the runtime and registry receive this host.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (_nview == null || !_nview.IsValid())
            {
                enabled = false;
                return;
            }

            _nview.Register<string>(RpcSetSignalName, RPC_SetSignalName);
            _nview.Register<int>(RpcSetMode, RPC_SetMode);
            _nview.Register<float>(RpcSetRange, RPC_SetRange);

            EnsureEmitterId();
            _signalRuntime = new BCSSignalEmitterRuntime(this);
            BCSSignalRegistry.RegisterDayNightEmitter(this);
            UpdateAreaMarker();
            // The marker starts hidden and visuals are first drawn as inactive.
            // UpdateNetworkVisualState then redraws from the stored active flag, because the name
            // snapshot is still null.
            SetAreaMarkerVisible(false);
            UpdateEmitterVisualState(false);
            UpdateNetworkVisualState();
            if (_signalRuntime != null)
            {
                _signalRuntime.UpdateSignalHeartbeat();
            }
        }

        /// <summary>
        /// Stops emission under the last active name before the runtime clears its state, then
        /// resets local edge tracking and leaves the registry.
        /// </summary>
        private void OnDestroy()
        {
            if (_signalRuntime != null)
            {
                _signalRuntime.StopSignalEmission(_activeSignalName);
                _activeSignalName = _signalRuntime.ActiveSignalName;
                _signalRuntime.ClearRuntimeOnly();
            }
            else
            {
                // With no runtime, the registry is told by id alone; GetEmitterId falls back to
                // the instance id when there is no ZDO.
                BCSSignalRegistry.MarkEmitterStopped(GetEmitterId());
            }

            ResetRuntimeOnly();
            SetAreaMarkerVisible(false);
            BCSSignalRegistry.UnregisterDayNightEmitter(this);
        }

        private void ResetRuntimeOnly()
        {
            _receiverCache.Clear();
            _receiverCacheValid = false;
            _previousCondition = false;
            _activeSignalName = string.Empty;
            _stateTimer = 0f;
        }

        /// <summary>
        /// Order per frame: range keys, visuals mirrored from the ZDO, heartbeat, the timed
        /// owner-only check, then marker hiding.
        /// </summary>
        private void Update()
        {
            HandleRangeInput();
            UpdateNetworkVisualState();
            if (_signalRuntime != null)
            {
                _signalRuntime.UpdateSignalHeartbeat();
            }

            _stateTimer += Time.deltaTime;
            // The configured interval is sanitized with a 0.5 s fallback and then clamped, so the
            // check never runs more often than every 0.1 s or less often than every 5 s.
            var checkInterval = Mathf.Clamp(BCSCommonUtility.SanitizeFloat(m_checkInterval, 0.5f), 0.1f, 5f);
            if (_stateTimer >= checkInterval)
            {
                // Reset to zero rather than reduced by the interval, so one long frame never
                // causes several checks in a row.
                _stateTimer = 0f;
                // Only the owner evaluates and emits; other peers only mirror the ZDO through
                // UpdateNetworkVisualState.
                if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                {
                    UpdateSignalState();
                }
            }

            UpdateAreaMarkerVisibility();
        }

        /// <summary>
        /// Runs on every client. Comparing against the snapshot avoids touching GameObjects each
        /// frame, and the 0.001 tolerance keeps float noise from triggering redraws.
        /// </summary>
        private void UpdateNetworkVisualState()
        {
            if (_nview == null || !_nview.IsValid() || _nview.GetZDO() == null)
            {
                return;
            }

            var signalName = GetSignalName();
            var emitterActive = GetEmitterActive();
            var emitterRange = GetRange();
            if (_lastObservedSignalName == signalName
                && _lastObservedEmitterActive == emitterActive
                && Mathf.Abs(_lastObservedRange - emitterRange) <= 0.001f)
            {
                return;
            }

            _lastObservedSignalName = signalName;
            _lastObservedEmitterActive = emitterActive;
            _lastObservedRange = emitterRange;
            UpdateEmitterVisualState(emitterActive);
            UpdateAreaMarker();
        }

        /// <summary>
        /// Edge-triggered. In Night mode, dusk turns the condition from false to true and
        /// StartSignal runs once. It stays true with no further calls, and dawn flips it back so
        /// StopSignal runs once.
        /// </summary>
        private void UpdateSignalState()
        {
            var signalName = GetSignalName();
            var hasSignal = !string.IsNullOrEmpty(signalName);

            if (!hasSignal)
            {
                // With the name cleared, the stop uses _activeSignalName, because the stored name
                // is now empty. The shared flag also counts, covering a signal left active from an
                // earlier owner.
                if (_previousCondition || GetEmitterActive())
                {
                    StopSignal(_activeSignalName);
                }
                _previousCondition = false;
                return;
            }

            var condition = EvaluateCondition();
            if (!_previousCondition && condition)
            {
                StartSignal(signalName);
            }
            else if (_previousCondition && !condition)
            {
                StopSignal(signalName);
            }

            _previousCondition = condition;
        }

        /// <summary>
        /// Without EnvMan this returns false, so a running signal is stopped at the next check.
        /// GetMode already decodes to one of three values, so the default branch handles Day.
        /// </summary>
        private bool EvaluateCondition()
        {
            if (EnvMan.instance == null)
            {
                return false;
            }

            switch (GetMode())
            {
                case BCSDayNightSignalMode.Night:
                    return EnvMan.IsNight();
                case BCSDayNightSignalMode.Daylight:
                    return EnvMan.IsDaylight();
                default:
                    return EnvMan.IsDay();
            }
        }

        private bool GetEmitterActive()
        {
            // The shared active flag; it reads false when there is no net view or ZDO.
            return _nview != null && _nview.IsValid() && _nview.GetZDO() != null && _nview.GetZDO().GetBool(ZdoActive, false);
        }

        /// <summary>
        /// Only the owner writes the flag, and only when it differs. The visual state and snapshot
        /// are updated here too, so UpdateNetworkVisualState does not redraw the same change next
        /// frame.
        /// </summary>
        private void SetEmitterActive(bool active)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            var zdo = _nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            if (zdo.GetBool(ZdoActive, false) != active)
            {
                zdo.Set(ZdoActive, active);
            }

            UpdateEmitterVisualState(active);
            _lastObservedEmitterActive = active;
            _lastObservedSignalName = GetSignalName();
        }

        /// <summary>
        /// Creates the runtime on demand if it is missing. The active name is read back because the
        /// runtime decides which name is actually emitting.
        /// </summary>
        private void StartSignal(string signalName)
        {
            if (_signalRuntime == null)
            {
                _signalRuntime = new BCSSignalEmitterRuntime(this);
            }

            _signalRuntime.StartSignalEmission(signalName);
            _activeSignalName = _signalRuntime.ActiveSignalName;
        }

        private void StopSignal(string signalName)
        {
            if (_signalRuntime == null)
            {
                _signalRuntime = new BCSSignalEmitterRuntime(this);
            }

            _signalRuntime.StopSignalEmission(signalName);
            _activeSignalName = _signalRuntime.ActiveSignalName;
        }

        /// <summary>
        /// Makes sure a runtime exists so a refresh requested through the host interface always
        /// reaches a cache.
        /// </summary>
        public void RefreshReceiverCache()
        {
            if (_signalRuntime == null)
            {
                _signalRuntime = new BCSSignalEmitterRuntime(this);
            }

            _signalRuntime.RefreshReceiverCache();
        }

        /// <summary>
        /// Does nothing while no runtime exists; there is no cache to invalidate yet.
        /// </summary>
        public void InvalidateReceiverCache()
        {
            if (_signalRuntime != null)
            {
                _signalRuntime.InvalidateReceiverCache();
            }
        }

        public void RemoveCachedReceiver(IBCSSignalReceiver receiver)
        {
            if (_signalRuntime != null)
            {
                _signalRuntime.RemoveCachedReceiver(receiver);
            }
        }

        private List<IBCSSignalReceiver> GetReceiverCache()
        {
            if (_signalRuntime == null)
            {
                _signalRuntime = new BCSSignalEmitterRuntime(this);
            }

            return _signalRuntime.GetReceiverCache();
        }

        /// <summary>
        /// Three mutually exclusive states: no name shows the disabled object, a name but inactive
        /// shows the enabled object, and a name and active shows the signal object. For example,
        /// name "gate" with signalActive false shows only m_enabledObject. The activeSelf checks
        /// skip redundant SetActive calls.
        /// </summary>
        private void UpdateEmitterVisualState(bool signalActive)
        {
            var hasSignal = !string.IsNullOrEmpty(GetSignalName());
            var showDisabled = !hasSignal;
            var showEnabled = hasSignal && !signalActive;
            var showSignal = hasSignal && signalActive;

            if (_visualInitialized
                && _lastShowDisabled == showDisabled
                && _lastShowEnabled == showEnabled
                && _lastShowSignal == showSignal)
            {
                return;
            }

            _visualInitialized = true;
            _lastShowDisabled = showDisabled;
            _lastShowEnabled = showEnabled;
            _lastShowSignal = showSignal;

            if (m_disabledObject != null && m_disabledObject.activeSelf != showDisabled)
            {
                m_disabledObject.SetActive(showDisabled);
            }

            if (m_enabledObject != null && m_enabledObject.activeSelf != showEnabled)
            {
                m_enabledObject.SetActive(showEnabled);
            }

            if (m_signalObject != null && m_signalObject.activeSelf != showSignal)
            {
                m_signalObject.SetActive(showSignal);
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
        /// Called while the object is hovered. Each call stamps the hover time, which keeps range
        /// keys and the area marker live for 0.25 s.
        /// </summary>
        public string GetHoverText()
        {
            _lastHoverTime = Time.time;
            ShowAreaMarker();

            var signalName = string.IsNullOrEmpty(GetSignalName()) ? "<empty>" : GetSignalName();
            var range = Mathf.RoundToInt(GetRange());
            var maxRange = Mathf.RoundToInt(GetConfiguredMaxRange());
            var text = new System.Text.StringBuilder(256);
            text.Append(m_name);
            text.Append("\n[<color=yellow><b>$KEY_Use</b></color>] Signal: ").Append(signalName);
            text.Append("\n[<color=orange><b>Shift+$KEY_Use</b></color>] Mode: ").Append(GetMode());
            text.Append("\n[<color=blue><b>Alt+$KEY_Use</b></color>] Refresh receivers");
            text.Append("\n[<color=orange><b>+ / -</b></color>] Range: ").Append(range).Append("/").Append(maxRange).Append("m");
            // This condition is computed locally from this client's environment, not read from the
            // shared active flag.
            text.Append("\nActive: ").Append(EvaluateCondition() ? "True" : "False");
            // Receiver count comes from the runtime's cache; GetReceiverCache creates the runtime
            // first if needed.
            text.Append("\nReceivers: ").Append(GetReceiverCache().Count);
            // Localization turns the $KEY_Use tokens into displayed key text when available;
            // otherwise the raw text is shown.
            return Localization.instance != null ? Localization.instance.Localize(text.ToString()) : text.ToString();
        }

        /// <summary>
        /// Hold repeats are ignored and only players can interact. A denied ward check returns true
        /// so the input is consumed without changes. Shift cycles the mode, Alt refreshes
        /// receivers, and a plain use opens a 32-character name prompt that answers through
        /// SetText.
        /// </summary>
        public bool Interact(Humanoid human, bool hold, bool alt)
        {
            if (hold)
            {
                return false;
            }

            if (!(human is Player player))
            {
                return false;
            }

            if (!PrivateArea.CheckAccess(transform.position))
            {
                return true;
            }

            if (IsShiftHeld())
            {
                var nextMode = GetNextMode(GetMode());
                SetMode(nextMode);
                player.Message(MessageHud.MessageType.Center, "Signal mode: " + nextMode);
                return true;
            }

            if (IsAltHeld())
            {
                RefreshReceiverCache();
                player.Message(MessageHud.MessageType.Center, "Receivers: " + GetReceiverCache().Count);
                return true;
            }

            if (TextInput.instance == null)
            {
                player.Message(MessageHud.MessageType.Center, "Text input unavailable");
                return true;
            }

            TextInput.instance.RequestText(this, "Signal name", 32);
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
            // Null becomes empty and whitespace is trimmed; an empty name turns the emitter off
            // and shows the disabled object.
            SetSignalName((text ?? string.Empty).Trim());
        }

        /// <summary>
        /// Claims ownership only when nobody owns the object. The RPC then goes to the owner, whose
        /// handler ignores the call on any non-owner.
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

        private void SetMode(BCSDayNightSignalMode mode)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.InvokeRPC(RpcSetMode, (int)mode);
        }

        private void SetRange(float range)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            // Clamped before sending. The handler clamps again against its own configured cap.
            _nview.InvokeRPC(RpcSetRange, Mathf.Clamp(range, m_minRange, GetConfiguredMaxRange()));
        }

        /// <summary>
        /// Stops the signal under the old name before overwriting it, because the stop needs that
        /// name. Edge tracking is then reset so the next check can start the new name if the
        /// condition holds. Clearing the name snapshot forces a full redraw.
        /// </summary>
        private void RPC_SetSignalName(long sender, string value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            var previousSignalName = GetSignalName();
            if ((_previousCondition || GetEmitterActive()) && !string.IsNullOrEmpty(previousSignalName))
            {
                StopSignal(previousSignalName);
            }

            var zdo = _nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            zdo.Set(ZdoSignalName, value ?? string.Empty);
            _previousCondition = false;
            _activeSignalName = string.Empty;
            InvalidateReceiverCache();
            SetEmitterActive(false);
            _lastObservedSignalName = null;
            UpdateNetworkVisualState();
        }

        /// <summary>
        /// A mode change always stops the signal and resets edge state. For example, switching from
        /// Night to Daylight during the day stops at once, and the next check sees true and starts
        /// again.
        /// </summary>
        private void RPC_SetMode(long sender, int value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            if (_previousCondition || GetEmitterActive())
            {
                StopSignal(_activeSignalName);
            }

            var zdo = _nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            // Any unknown raw value is normalized through DecodeMode before it is stored.
            zdo.Set(ZdoMode, (int)DecodeMode(value));
            _previousCondition = false;
            _activeSignalName = string.Empty;
            SetEmitterActive(false);
        }

        /// <summary>
        /// A range change keeps the signal running but invalidates the receiver cache, since
        /// receivers inside the range may differ. The -1 range snapshot forces a redraw.
        /// </summary>
        private void RPC_SetRange(long sender, float value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            var zdo = _nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            var range = Mathf.Clamp(value, m_minRange, GetConfiguredMaxRange());
            zdo.Set(ZdoRange, range);
            UpdateAreaMarker();
            InvalidateReceiverCache();
            _lastObservedRange = -1f;
            UpdateNetworkVisualState();
        }

        public string GetSignalName()
        {
            var zdo = GetZdo();
            return zdo != null ? zdo.GetString(ZdoSignalName, string.Empty) : string.Empty;
        }

        /// <summary>
        /// Clamped on read with 25 m as the default when unset. A stored 150 with a 100 cap reads
        /// as 100.
        /// </summary>
        public float GetRange()
        {
            var zdo = GetZdo();
            return zdo != null ? Mathf.Clamp(zdo.GetFloat(ZdoRange, m_defaultRange), m_minRange, GetConfiguredMaxRange()) : Mathf.Clamp(m_defaultRange, m_minRange, GetConfiguredMaxRange());
        }

        /// <summary>
        /// Reads Night when no mode is stored or there is no ZDO.
        /// </summary>
        public BCSDayNightSignalMode GetMode()
        {
            var zdo = GetZdo();
            return zdo != null ? DecodeMode(zdo.GetInt(ZdoMode, (int)BCSDayNightSignalMode.Night)) : BCSDayNightSignalMode.Night;
        }

        /// <summary>
        /// Returns empty when a ZDO exists but no owner has written an id yet.
        /// </summary>
        private string GetEmitterId()
        {
            var zdo = GetZdo();
            return zdo != null ? zdo.GetString(ZdoEmitterId, string.Empty) : gameObject.GetInstanceID().ToString();
        }

        /// <summary>
        /// Writes a new GUID only when the id is empty, and only if this peer owns or can claim the
        /// object. Other peers write nothing.
        /// </summary>
        private void EnsureEmitterId()
        {
            var zdo = GetZdo();
            if (zdo == null)
            {
                return;
            }

            var currentId = zdo.GetString(ZdoEmitterId, string.Empty);
            if (!string.IsNullOrEmpty(currentId))
            {
                return;
            }

            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            if (_nview.IsOwner())
            {
                zdo.Set(ZdoEmitterId, Guid.NewGuid().ToString("N"));
            }
        }

        private ZDO GetZdo()
        {
            if (_nview == null || !_nview.IsValid())
            {
                return null;
            }

            return _nview.GetZDO();
        }

        /// <summary>
        /// Raw 0 decodes to Day and 2 to Daylight; every other value, including out-of-range ones,
        /// decodes to Night.
        /// </summary>
        private static BCSDayNightSignalMode DecodeMode(int raw)
        {
            switch (raw)
            {
                case 0:
                    return BCSDayNightSignalMode.Day;
                case 2:
                    return BCSDayNightSignalMode.Daylight;
                default:
                    return BCSDayNightSignalMode.Night;
            }
        }

        /// <summary>
        /// Cycles Day, then Night, then Daylight, then back to Day.
        /// </summary>
        private static BCSDayNightSignalMode GetNextMode(BCSDayNightSignalMode mode)
        {
            switch (mode)
            {
                case BCSDayNightSignalMode.Day:
                    return BCSDayNightSignalMode.Night;
                case BCSDayNightSignalMode.Night:
                    return BCSDayNightSignalMode.Daylight;
                default:
                    return BCSDayNightSignalMode.Day;
            }
        }

        /// <summary>
        /// Keys work only within 0.25 s of the last hover, and GetKeyDown gives one step per press.
        /// With range 25 and step 1, pressing + sends 26; at the 100 cap, + sends 101, which is
        /// clamped to 100.
        /// </summary>
        private void HandleRangeInput()
        {
            if (Time.time - _lastHoverTime > 0.25f)
            {
                return;
            }

            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus))
            {
                SetRange(GetRange() + m_rangeStep);
            }

            if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus))
            {
                SetRange(GetRange() - m_rangeStep);
            }
        }

        private void ShowAreaMarker()
        {
            if (m_areaMarker == null)
            {
                return;
            }

            UpdateAreaMarker();
            SetAreaMarkerVisible(true);
        }

        /// <summary>
        /// Hides the marker once hovering stops for 0.25 s; GetHoverText shows it again.
        /// </summary>
        private void UpdateAreaMarkerVisibility()
        {
            if (Time.time - _lastHoverTime > 0.25f)
            {
                SetAreaMarkerVisible(false);
            }
        }

        private void SetAreaMarkerVisible(bool visible)
        {
            if (m_areaMarker == null)
            {
                _areaMarkerVisible = false;
                return;
            }

            // Also compares activeSelf, so the marker is corrected if something else toggled its
            // object.
            if (_areaMarkerVisible == visible && m_areaMarker.gameObject.activeSelf == visible)
            {
                return;
            }

            _areaMarkerVisible = visible;
            m_areaMarker.gameObject.SetActive(visible);
        }

        private void UpdateAreaMarker()
        {
            // The marker radius follows the clamped range.
            if (m_areaMarker != null)
            {
                m_areaMarker.m_radius = GetRange();
            }
        }

        private static bool IsShiftHeld()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        private static bool IsAltHeld()
        {
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        }

        /// <summary>
        /// Host-interface adapters that forward to the internal ZDO-backed getters and setters.
        /// </summary>
        public string GetSignalEmitterId()
        {
            return GetEmitterId();
        }

        public Vector3 GetSignalPosition()
        {
            return transform.position;
        }

        public float GetSignalRange()
        {
            return GetRange();
        }

        public bool IsSignalEmitterActive()
        {
            return GetEmitterActive();
        }

        public void SetSignalEmitterActive(bool active)
        {
            SetEmitterActive(active);
        }

        public ZNetView GetSignalNetView()
        {
            return _nview;
        }

        /// <summary>
        /// Returns the same view as GetSignalNetView.
        /// </summary>
        public ZNetView GetSignalEmitterNetView()
        {
            return _nview;
        }
    }
}
