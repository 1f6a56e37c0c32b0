/*
 * A Valheim placeable that tracks which Characters stand inside its zone or directional trigger
 * volume and turns that occupancy into a named signal. Every client keeps its own presence
 * records, built from relay trigger callbacks and from periodic physics overlap queries. Only the
 * ZNetView owner turns those records into a per-event condition and starts or stops emission
 * through BCSSignalEmitterRuntime, then writes the active flag to the ZDO. Configuration lives in
 * ZDO keys, is changed through RPCs that only the owner applies, and each change rebuilds the
 * receiver cache and the signal runtime. Visuals and the range marker are repainted from
 * replicated ZDO values on every client.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DalmeRia
{
    // ------------------------------------------------------------
    // Presence Signal Emitter
    // ------------------------------------------------------------
    //
    // Multiplayer-safe requirements for this file:
    // 1. Emitter DETECTION still runs on every client, because each client owns local trigger/hover state.
    // 2. Signal TRANSITIONS must only run on the owning client. The owner writes only the emitter state.
    // 3. This file never calls ZDO.Save(); Valheim owns ZDO saving.
    public class BCSPresenceSignalEmitter : MonoBehaviour, Hoverable, Interactable, TextReceiver, IBCSSignalEmitterHost, IBCSSignalEmitterCacheOwner
    {
        /// <summary>
        /// RPC names shared by the Register calls in Awake and the InvokeRPC calls in the setters,
        /// so both sides must use the same string.
        /// </summary>
        private const string RpcSetSignalName = "RPC_SetSignalName";
        private const string RpcSetTarget = "RPC_SetTarget";
        private const string RpcSetShape = "RPC_SetShape";
        private const string RpcSetEvent = "RPC_SetEvent";
        private const string RpcSetRange = "RPC_SetRange";

        /// <summary>
        /// One static buffer shared by every emitter instance. NonAlloc queries return at most 128
        /// colliders, so any overlaps beyond that are not seen in that pass.
        /// </summary>
        private static readonly Collider[] PresenceOverlapBuffer = new Collider[128];

        /// <summary>
        /// Time at which Update next forces an overlap reconcile. It starts at 0, so the first
        /// Update always runs one.
        /// </summary>
        private float _nextForcedOverlapRefreshTime;
        /// <summary>
        /// With Time.time at 10.0 the next forced reconcile is scheduled for 10.25.
        /// </summary>
        private const float ForcedOverlapRefreshInterval = 0.25f;

        public string m_name = "Presence Signal Emitter";

        [Header("Signal")]
        public float m_defaultRange = 3f;
        public float m_minRange = 1f;
        public float m_maxRange = 50f;
        /// <summary>
        /// Amount added or removed by each +/- key press in HandleRangeInput.
        /// </summary>
        public float m_rangeStep = 1f;

        [Header("Defaults")]
        public BCSPresenceSignalTarget m_defaultTarget = BCSPresenceSignalTarget.Players;
        public BCSPresenceSignalShape m_defaultShape = BCSPresenceSignalShape.Zone;
        public BCSPresenceSignalEvent m_defaultEvent = BCSPresenceSignalEvent.Present;

        [Header("Detection")]
        public float m_stateCheckInterval = 0.2f;
        /// <summary>
        /// Stopped mode fires once still time reaches this value. With a 0.2 interval and 0.5 here,
        /// the still passes accumulate 0.2, 0.4, 0.6, so the condition turns true on the third
        /// still pass.
        /// </summary>
        public float m_stopConfirmTime = 0.5f;
        /// <summary>
        /// Metres a character must move between two movement checks to count as moving. It is
        /// floored at 0.001.
        /// </summary>
        public float m_moveDistanceThreshold = 0.03f;
        /// <summary>
        /// Length of an Entered/Exited pulse, floored at 0.1 seconds when it is applied.
        /// </summary>
        public float m_edgeEventPulseSeconds = 0.5f;

        [Header("Debug")]
        public bool m_debugLogs = false;

        // Last observed networked state. Visuals are only refreshed when this state
        // actually changes.
        private string _lastObservedSignalName = null;
        /// <summary>
        /// The initial null and -1 can never equal what GetSignalName and GetRange return, so the
        /// first UpdateNetworkVisualState call always repaints.
        /// </summary>
        private float _lastObservedRange = -1f;

        /// <summary>
        /// Shape-specific hover markers, switched by SetAreaMarkerVisible so that at most one of
        /// them is shown.
        /// </summary>
        public GameObject m_zoneMarkerObject;
        public GameObject m_directionMarkerObject;

        [Header("Trigger Roots")]
        public GameObject m_zoneTriggerObject;
        public GameObject m_directionalTriggerObject;

        [Header("Visuals")]
        public GameObject m_disabledObject;
        public GameObject m_enabledObject;
        public GameObject m_signalObject;
        /// <summary>
        /// Its radius is set from GetRange and it is shown only while the emitter is hovered.
        /// </summary>
        public CircleProjector m_areaMarker;

        // Avoid resetting child indicator objects on every network/update pass when
        // the effective visual state has not changed. Updating these every frame made
        // the signal visuals look erratic while occupied.
        private bool _visualInitialized = false;
        private bool _lastShowDisabled = false;
        private bool _lastShowEnabled = false;
        private bool _lastShowSignal = false;
        /// <summary>
        /// Last replicated active flag that has been painted. SetEmitterActive also updates it, so
        /// the per-frame check does not repaint a second time.
        /// </summary>
        private bool _lastObservedEmitterActive = false;

        /// <summary>
        /// Characters currently counted as present. A non-empty dictionary means occupied, and each
        /// record stays until its contact key set is empty.
        /// </summary>
        private readonly Dictionary<Character, PresenceRecord> _records = new Dictionary<Character, PresenceRecord>();
        /// <summary>
        /// Keys are collected here first because the dictionary cannot be modified while it is
        /// being enumerated.
        /// </summary>
        private readonly List<Character> _removeBuffer = new List<Character>();
        private readonly List<IBCSSignalReceiver> _receiverCache = new List<IBCSSignalReceiver>();
        /// <summary>
        /// Characters found by the current overlap pass. It is cleared at the start and end of each
        /// reconcile.
        /// </summary>
        private readonly HashSet<Character> _overlapCharactersScratch = new HashSet<Character>();

        private ZNetView _nview;
        private BCSSignalEmitterRuntime _signalRuntime;
        /// <summary>
        /// Mirrors the runtime's ActiveSignalName after every start or stop, so a later stop can
        /// name what is actually running.
        /// </summary>
        private string _activeSignalName = string.Empty;

        /// <summary>
        /// Synthetic contact key for overlap-detected presence. Relay keys have the form "id:id",
        /// so they can never collide with it.
        /// </summary>
        private const string OverlapContactKey = "__bcs_presence_overlap_scan";
        /// <summary>
        /// Occupancy and condition from the previous owner pass. Edge events and start/stop
        /// transitions compare against these values.
        /// </summary>
        private bool _previousOccupied = false;
        private bool _previousCondition = false;
        private bool _receiverCacheValid = false;

        private bool _areaMarkerVisible = false;
        /// <summary>
        /// Starts far in the past, so the marker is hidden and range keys are ignored until the
        /// first hover.
        /// </summary>
        private float _lastHoverTime = -1000f;

        private float _stateTimer = 0f;
        private float _occupiedStillTime = 0f;

        // Edge events (Entered/Exited) are one-shot pulses of configurable length.
        private bool _edgePulseActive = false;
        private float _edgePulseEndTime = 0f;
        private string _edgePulseSignalName = string.Empty;

        /// <summary>
        /// Per-character presence state. The last position feeds movement detection, and the
        /// contact keys keep the record alive.
        /// </summary>
        private sealed class PresenceRecord
        {
            public Character Character;
            public Vector3 LastPosition;
            /// <summary>
            /// False makes the next movement check count the character as moving and re-seed its
            /// position.
            /// </summary>
            public bool HasLastPosition;
            // Local trigger facts for this specific character. Keys are relay/collider based,
            // so one character can fire multiple child colliders without adding the emitter multiple times.
            public readonly HashSet<string> ContactKeys = new HashSet<string>();
        }

        /// <summary>
        /// Upper bound used by every range clamp in this class. It is derived from the prefab's
        /// m_maxRange.
        /// </summary>
        private float GetConfiguredMaxRange()
        {
            return BCSConfig.GetEffectivePresenceSignalMaxRange(m_maxRange);
        }

        /// <summary>
        /// Without a valid ZNetView the component disables itself, so Update never runs. Handlers
        /// are registered on every instance so whichever client owns the object can apply the RPCs.
        /// </summary>
        private void Awake()
        {
            _nview = this.GetComponent<ZNetView>();

            if (_nview == null || !_nview.IsValid())
            {
                enabled = false;
                return;
            }

            _nview.Register<string>(RpcSetSignalName, RPC_SetSignalName);
            _nview.Register<int>(RpcSetTarget, RPC_SetTarget);
            _nview.Register<int>(RpcSetShape, RPC_SetShape);
            _nview.Register<int>(RpcSetEvent, RPC_SetEvent);
            _nview.Register<float>(RpcSetRange, RPC_SetRange);

            _signalRuntime = new BCSSignalEmitterRuntime(this);

            // Registered here and unregistered in OnDestroy. Enabling must succeed before
            // registration happens.
            BCSSignalRegistry.RegisterPresenceEmitter(this);

            // Syncs trigger roots, marker radius and indicators to the stored config.
            // UpdateVisualState(false) also marks the visuals as initialized.
            UpdateTriggerObjects();
            UpdateAreaMarker();
            SetAreaMarkerVisible(false);
            UpdateVisualState(false);

            // If a save/load buildup or session reset left actors already inside a zone,
            // reconcile immediately instead of waiting for Unity enter events.
            ReconcilePresenceByOverlap();
        }

        /// <summary>
        /// Stops any running emission before local state is cleared. Without a runtime, the
        /// registry is told directly that this emitter id has stopped.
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
                BCSSignalRegistry.MarkEmitterStopped(GetEmitterId());
            }

            ResetRuntimeOnly();

            SetAreaMarkerVisible(false);
            BCSSignalRegistry.UnregisterPresenceEmitter(this);
        }

        /// <summary>
        /// The order per frame is: range keys, repaint from replicated data, heartbeat, a forced
        /// overlap refresh every 0.25 s, a detection pass every state interval, and finally marker
        /// visibility.
        /// </summary>
        private void Update()
        {
            HandleRangeInput();
            UpdateNetworkVisualState();

            if (_signalRuntime != null)
                _signalRuntime.UpdateSignalHeartbeat();

            // The local client can already know entities are inside the Unity trigger shape,
            // while another machine still has stale occupancy waiting for a trigger callback.
            // Re-check the trigger shape locally before applying occupancy. This does not enable
            // or disable the emitter directly; it simply reconciles raw presence records first.
            if (Time.time >= _nextForcedOverlapRefreshTime)
            {
                _nextForcedOverlapRefreshTime = Time.time + ForcedOverlapRefreshInterval;
                ReconcilePresenceByOverlap();
            }

            _stateTimer += Time.deltaTime;

            // With m_stateCheckInterval at 0, passes run every 0.05 s. The timer is reset to 0
            // rather than reduced, so any overshoot is discarded.
            if (_stateTimer >= Mathf.Max(0.05f, m_stateCheckInterval))
            {
                _stateTimer = 0f;

                ReconcilePresenceByOverlap();
                PruneInvalidRecords();
                // Non-owners keep their records for hover text but never compute transitions. They
                // paint the active flag read from the ZDO.
                if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                    UpdateSignalState();

                UpdateTriggerObjects();
                UpdateVisualState(GetEmitterActive());
            }

            UpdateAreaMarkerVisibility();
        }

        /// <summary>
        /// Clears local tracking and edge-pulse state only. Nothing in the ZDO is changed.
        /// </summary>
        private void ResetRuntimeOnly()
        {
            _records.Clear();
            _removeBuffer.Clear();
            _receiverCache.Clear();
            _receiverCacheValid = false;
            _previousOccupied = false;
            _previousCondition = false;
            _activeSignalName = string.Empty;
            _occupiedStillTime = 0f;
            _stateTimer = 0f;
            _edgePulseActive = false;
            _edgePulseEndTime = 0f;
            _edgePulseSignalName = string.Empty;
        }

        /// <summary>
        /// Called by trigger relays. Relays of the inactive shape are ignored, so a stale callback
        /// from the other root adds nothing.
        /// </summary>
        public void OnPresenceTriggerEnter(BCSPresenceSignalTriggerRelay relay, Collider other)
        {
            if (relay == null || other == null) return;
            if (!RelayMatchesCurrentShape(relay)) return;

            // Presence is character-scoped. This intentionally ignores generic ItemDrop, containers,
            // furniture and ships so the emitter does not treat random physics as a tamed/monster actor.
            Character character = other.GetComponentInParent<Character>();
            if (character == null || !character.gameObject.activeInHierarchy) return;

            if (!PassesTargetFilter(character))
                return;

            PresenceRecord record;
            // A new record is seeded with the current position, so the first movement check
            // measures from the moment of entry.
            if (!_records.TryGetValue(character, out record))
            {
                record = new PresenceRecord();
                record.Character = character;
                record.LastPosition = character.transform.position;
                record.HasLastPosition = true;
                _records.Add(character, record);
            }

            // Keep the character alive until the last matching relay/collider exits.
            record.ContactKeys.Add(GetContactKey(relay, other));
            Log("Enter " + character.name + " relay=" + relay.m_type + " contacts=" + record.ContactKeys.Count);
        }

        /// <summary>
        /// Exit skips the shape and target checks, so a key added earlier is always removable.
        /// </summary>
        public void OnPresenceTriggerExit(BCSPresenceSignalTriggerRelay relay, Collider other)
        {
            if (relay == null || other == null) return;

            Character character = other.GetComponentInParent<Character>();
            if (character == null) return;

            PresenceRecord record;
            if (!_records.TryGetValue(character, out record))
                return;

            record.ContactKeys.Remove(GetContactKey(relay, other));
            Log("Exit " + character.name + " relay=" + relay.m_type + " contacts=" + record.ContactKeys.Count);

            if (record.ContactKeys.Count <= 0)
                _records.Remove(character);
        }

        // Local overlap reconciliation used to pull already-buffered actors back into the
        // emitter after flight/build placement.
        private void ReconcilePresenceByOverlap()
        {
            _overlapCharactersScratch.Clear();

            // Runs first so the collider set queried below matches the current shape.
            UpdateTriggerObjects();

            // Zone mode also sweeps a sphere of the configured range around the emitter, on top of
            // the zone trigger colliders.
            if (GetShape() == BCSPresenceSignalShape.Zone)
            {
                AddOverlapCharactersFromZoneRangeSphere();
            }

            GameObject activeTriggerObject = GetActiveTriggerObject();
            if (activeTriggerObject != null)
            {
                // Passing true includes colliders on inactive children. Disabled colliders are
                // skipped in AddOverlapCharactersFromCollider.
                Collider[] colliders = activeTriggerObject.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < colliders.Length; i++)
                    AddOverlapCharactersFromCollider(colliders[i]);
            }

            _removeBuffer.Clear();

            foreach (KeyValuePair<Character, PresenceRecord> pair in _records)
            {
                Character character = pair.Key;
                PresenceRecord record = pair.Value;

                if (character == null || record == null || !character.gameObject.activeInHierarchy)
                {
                    _removeBuffer.Add(character);
                    continue;
                }

                record.ContactKeys.Remove(OverlapContactKey);

                if (_overlapCharactersScratch.Contains(character))
                {
                    record.ContactKeys.Add(OverlapContactKey);
                }
                else if (record.ContactKeys.Count <= 0)
                {
                    _removeBuffer.Add(character);
                }
            }

            for (int i = 0; i < _removeBuffer.Count; i++)
                _records.Remove(_removeBuffer[i]);

            _removeBuffer.Clear();

            // Adds records for newly overlapping characters that passed the target filter.
            // Existing records simply regain the overlap key.
            foreach (Character character in _overlapCharactersScratch)
            {
                if (character == null || !character.gameObject.activeInHierarchy) continue;
                if (!PassesTargetFilter(character)) continue;

                PresenceRecord record;
                if (!_records.TryGetValue(character, out record))
                {
                    record = new PresenceRecord();
                    record.Character = character;
                    record.LastPosition = character.transform.position;
                    record.HasLastPosition = true;
                    _records.Add(character, record);
                }

                record.ContactKeys.Add(OverlapContactKey);
            }

            _overlapCharactersScratch.Clear();
        }

        private void AddOverlapCharactersFromZoneRangeSphere()
        {
            // Radius is floored at 0.1 so the query never runs with a zero or negative size.
            float radius = Mathf.Max(0.1f, GetRange());

            // QueryTriggerInteraction.Collide makes trigger colliders on characters count as hits
            // too.
            int count = Physics.OverlapSphereNonAlloc(
                transform.position,
                radius,
                PresenceOverlapBuffer,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Collide);

            AddOverlapCharactersFromBuffer(count);
        }

        private GameObject GetActiveTriggerObject()
        {
            return GetShape() == BCSPresenceSignalShape.Zone
                ? m_zoneTriggerObject
                : m_directionalTriggerObject;
        }

        /// <summary>
        /// Lazily creates the runtime so hover text can report a receiver count even before any
        /// signal has started.
        /// </summary>
        private int GetCachedReceiverCount()
        {
            if (_signalRuntime == null)
                _signalRuntime = new BCSSignalEmitterRuntime(this);

            return _signalRuntime.GetReceiverCount();
        }

        /// <summary>
        /// Rebuilds the collider's world-space shape as a physics query. Box half extents are size
        /// times the absolute lossy scale halved: size (2,1,4) with scale (1,2,0.5) gives (1,1,1).
        /// </summary>
        private void AddOverlapCharactersFromCollider(Collider source)
        {
            if (source == null || !source.enabled) return;

            if (source is BoxCollider box)
            {
                Vector3 center = box.transform.TransformPoint(box.center);
                Vector3 lossyScale = box.transform.lossyScale;
                Vector3 halfExtents = new Vector3(
                    Mathf.Abs(box.size.x * lossyScale.x) * 0.5f,
                    Mathf.Abs(box.size.y * lossyScale.y) * 0.5f,
                    Mathf.Abs(box.size.z * lossyScale.z) * 0.5f);

                int count = Physics.OverlapBoxNonAlloc(
                    center,
                    halfExtents,
                    PresenceOverlapBuffer,
                    box.transform.rotation,
                    Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Collide);

                AddOverlapCharactersFromBuffer(count);
                return;
            }

            if (source is SphereCollider sphere)
            {
                Vector3 center = sphere.transform.TransformPoint(sphere.center);
                Vector3 lossyScale = sphere.transform.lossyScale;
                // The sphere radius is scaled by the largest absolute axis, so radius 1 with scale
                // (1,3,2) queries radius 3.
                float radius = sphere.radius * Mathf.Max(Mathf.Abs(lossyScale.x), Mathf.Abs(lossyScale.y), Mathf.Abs(lossyScale.z));

                int count = Physics.OverlapSphereNonAlloc(
                    center,
                    Mathf.Max(0.01f, radius),
                    PresenceOverlapBuffer,
                    Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Collide);

                AddOverlapCharactersFromBuffer(count);
                return;
            }

            // Any other collider type falls back to its axis-aligned world bounds. Bounds with
            // near-zero extents, for example all 0.005, are skipped.
            Bounds bounds = source.bounds;
            if (bounds.extents.sqrMagnitude <= 0.0001f) return;

            int fallbackCount = Physics.OverlapBoxNonAlloc(
                bounds.center,
                bounds.extents,
                PresenceOverlapBuffer,
                Quaternion.identity,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Collide);

            AddOverlapCharactersFromBuffer(fallbackCount);
        }

        /// <summary>
        /// Reads at most min(count, buffer length) slots. Each slot is nulled after reading so the
        /// shared buffer does not hold collider references between queries.
        /// </summary>
        private void AddOverlapCharactersFromBuffer(int count)
        {
            for (int i = 0; i < count && i < PresenceOverlapBuffer.Length; i++)
            {
                Collider collider = PresenceOverlapBuffer[i];
                PresenceOverlapBuffer[i] = null;

                if (collider == null) continue;

                Character character = collider.GetComponentInParent<Character>();
                if (character == null || !character.gameObject.activeInHierarchy) continue;
                if (!PassesTargetFilter(character)) continue;

                _overlapCharactersScratch.Add(character);
            }
        }

        /// <summary>
        /// When records are cleared, the occupancy rebuilt here becomes the new previous value. A
        /// target or shape switch therefore fires no Entered/Exited edge.
        /// </summary>
        private void RefreshPresenceImmediately(bool clearRecords, bool updateTriggers)
        {
            if (clearRecords)
                _records.Clear();

            if (updateTriggers)
                UpdateTriggerObjects();

            ReconcilePresenceByOverlap();
            // Records rebuilt under a new target or shape are the new baseline, so the change
            // itself is neither an entry nor an exit.
            if (clearRecords)
                _previousOccupied = _records.Count > 0;

            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                UpdateSignalState();

            UpdateVisualState(GetEmitterActive());
        }

        /// <summary>
        /// Combines the relay's instance id with the collider's instance id, for example
        /// "12345:-678".
        /// </summary>
        private static string GetContactKey(BCSPresenceSignalTriggerRelay relay, Collider other)
        {
            return relay.GetInstanceID() + ":" + other.GetInstanceID();
        }

        private bool RelayMatchesCurrentShape(BCSPresenceSignalTriggerRelay relay)
        {
            BCSPresenceSignalShape shape = GetShape();
            if (shape == BCSPresenceSignalShape.Zone)
                return relay.m_type == BCSPresenceSignalTriggerType.Zone;

            // Directional mode: only the directional trigger child may drive presence.
            return relay.m_type == BCSPresenceSignalTriggerType.Directional;
        }

        /// <summary>
        /// A Player counts as a player, IsTamed marks a character as tamed, and a character with
        /// BaseAI that is not tamed counts as a monster. A Character that matches none of these is
        /// rejected under every target.
        /// </summary>
        private bool PassesTargetFilter(Character character)
        {
            if (character == null) return false;

            Player player = character as Player;
            BaseAI ai = character.GetComponent<BaseAI>();

            bool isPlayer = player != null;
            bool isTamed = character.IsTamed();
            bool isMonster = ai != null && !isTamed;

            BCSPresenceSignalTarget target = GetTarget();

            if (target == BCSPresenceSignalTarget.Players)
                return isPlayer;

            if (target == BCSPresenceSignalTarget.Monsters)
                return isMonster;

            if (target == BCSPresenceSignalTarget.Tamed)
                return isTamed;

            // Everything intentionally accepts Characters only.
            return isPlayer || isMonster || isTamed;
        }

        /// <summary>
        /// Removes destroyed or inactive characters, and any that no longer pass the filter, for
        /// example a creature tamed while inside a Monsters emitter.
        /// </summary>
        private void PruneInvalidRecords()
        {
            _removeBuffer.Clear();

            foreach (KeyValuePair<Character, PresenceRecord> pair in _records)
            {
                Character character = pair.Key;
                PresenceRecord record = pair.Value;

                if (character == null || record == null || !character.gameObject.activeInHierarchy)
                {
                    _removeBuffer.Add(character);
                    continue;
                }

                if (!PassesTargetFilter(character))
                    _removeBuffer.Add(character);
            }

            for (int i = 0; i < _removeBuffer.Count; i++)
                _records.Remove(_removeBuffer[i]);

            _removeBuffer.Clear();
        }

        /// <summary>
        /// Runs on the owner only. Emission starts on a rising condition and stops on a falling
        /// one, so each start or stop is issued once per transition.
        /// </summary>
        private void UpdateSignalState()
        {
            string signalName = GetSignalName();
            bool hasSignal = !string.IsNullOrEmpty(signalName);

            // With no signal name, any running or pulsing signal is stopped and all edge state is
            // cleared. Detection then resumes cleanly once a name is set.
            if (!hasSignal)
            {
                if (_previousCondition || GetEmitterActive() || _edgePulseActive)
                    StopSignal(_activeSignalName);

                _previousCondition = false;
                _previousOccupied = false;
                _edgePulseActive = false;
                _edgePulseEndTime = 0f;
                _edgePulseSignalName = string.Empty;
                return;
            }

            bool occupied = _records.Count > 0;
            BCSPresenceSignalEvent mode = GetEvent();
            bool condition;

            if (mode == BCSPresenceSignalEvent.Entered || mode == BCSPresenceSignalEvent.Exited)
            {
                // Edge modes are pulse carriers by design. A valid transition starts the configured
                // signal for a short window. The pulse length is emitter config, so carriers can be
                // tuned without changing receivers.
                condition = EvaluateEdgePulseCondition(mode, occupied, signalName);
            }
            else
            {
                condition = EvaluateCondition(occupied);
            }

            if (!_previousCondition && condition)
                StartSignal(signalName);
            else if (_previousCondition && !condition)
                StopSignal(signalName);

            _previousOccupied = occupied;
            _previousCondition = condition;
        }

        /// <summary>
        /// With a 0.2 interval and a 0.5 pulse, an entry seen at t=10.0 sets the end time to 10.5.
        /// Passes at 10.2 and 10.4 return true, the pass at 10.6 returns false, and the signal
        /// stops there.
        /// </summary>
        private bool EvaluateEdgePulseCondition(BCSPresenceSignalEvent mode, bool occupied, string signalName)
        {
            bool shouldStartPulse = false;

            // Transition detection still lives here so all edge sources share the same simple truth:
            // Entered = empty -> occupied; Exited = occupied -> empty.
            if (mode == BCSPresenceSignalEvent.Entered)
            {
                // Entered fires when occupancy goes from empty to non-empty. Exited fires when it
                // goes from non-empty to empty.
                shouldStartPulse = !_previousOccupied && occupied;
            }
            else if (mode == BCSPresenceSignalEvent.Exited)
            {
                shouldStartPulse = _previousOccupied && !occupied;
            }

            if (shouldStartPulse)
            {
                _edgePulseActive = true;
                _edgePulseSignalName = signalName ?? string.Empty;
                _edgePulseEndTime = Time.time + Mathf.Max(0.1f, m_edgeEventPulseSeconds);

                if (m_debugLogs)
                    Debug.Log("[BCSPresenceSignalEmitter][" + gameObject.name + "] Edge pulse " + mode + " signal=" + _edgePulseSignalName + " seconds=" + m_edgeEventPulseSeconds.ToString("0.###"));
            }

            if (!_edgePulseActive)
                return false;

            // If the authored signal name changed mid-pulse, end the old pulse rather than silently
            // carrying a stale custom signal forward.
            if (!string.Equals(_edgePulseSignalName, signalName, StringComparison.Ordinal))
            {
                _edgePulseActive = false;
                _edgePulseEndTime = 0f;
                _edgePulseSignalName = string.Empty;
                return false;
            }

            // The pulse ends on the first pass at or after the end time, so its real length is
            // rounded up to the pass interval.
            if (Time.time >= _edgePulseEndTime)
            {
                _edgePulseActive = false;
                _edgePulseEndTime = 0f;
                _edgePulseSignalName = string.Empty;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps the selected event to a boolean from the current occupancy, the previous occupancy
        /// and the movement state. Any unknown mode yields false.
        /// </summary>
        private bool EvaluateCondition(bool occupied)
        {
            BCSPresenceSignalEvent mode = GetEvent();

            if (mode == BCSPresenceSignalEvent.Present)
                return occupied;

            if (mode == BCSPresenceSignalEvent.Entered)
                return !_previousOccupied && occupied;

            if (mode == BCSPresenceSignalEvent.Exited)
                return _previousOccupied && !occupied;

            if (mode == BCSPresenceSignalEvent.Stopped)
                return IsStoppedCondition(occupied);

            if (mode == BCSPresenceSignalEvent.Moving)
                return occupied && AnyTrackedCharacterMoving();

            return false;
        }

        /// <summary>
        /// Updates LastPosition for every record on every call, without breaking early. Each
        /// distance is therefore measured over one check interval. A 0.03 m threshold at 0.2 s
        /// means about 0.15 m/s.
        /// </summary>
        private bool AnyTrackedCharacterMoving()
        {
            bool anyMoving = false;

            foreach (KeyValuePair<Character, PresenceRecord> pair in _records)
            {
                Character character = pair.Key;
                PresenceRecord record = pair.Value;

                // Moving means "at least one present character is physically moving right now".
                // When every character is idle, this returns false and the signal can stop
                // without waiting for new enter/exit.
                if (character == null || record == null) continue;

                Vector3 currentPosition = character.transform.position;

                if (record.HasLastPosition)
                {
                    float distance = Vector3.Distance(currentPosition, record.LastPosition);
                    if (distance > Mathf.Max(0.001f, m_moveDistanceThreshold))
                        anyMoving = true;
                }
                else
                {
                    // A record with no baseline counts as moving once and becomes the baseline.
                    anyMoving = true;
                    record.HasLastPosition = true;
                }

                record.LastPosition = currentPosition;
            }

            return anyMoving;
        }

        /// <summary>
        /// Adds the nominal interval rather than the measured elapsed time, and any movement resets
        /// the total to zero.
        /// </summary>
        private bool IsStoppedCondition(bool occupied)
        {
            if (!occupied)
            {
                _occupiedStillTime = 0f;
                // Clearing the baselines makes the next occupant's first check count as moving, so
                // a stale position cannot produce an instant stop.
                ResetMovementCache();
                return false;
            }

            bool moving = AnyTrackedCharacterMoving();

            if (moving)
            {
                _occupiedStillTime = 0f;
                return false;
            }

            _occupiedStillTime += Mathf.Max(0.05f, m_stateCheckInterval);

            return _occupiedStillTime >= Mathf.Max(0.05f, m_stopConfirmTime);
        }

        private void ResetMovementCache()
        {
            foreach (KeyValuePair<Character, PresenceRecord> pair in _records)
            {
                if (pair.Value != null)
                    pair.Value.HasLastPosition = false;
            }
        }

        /// <summary>
        /// The ZDO uid gives an id shared across clients. The fallback GameObject instance id is
        /// only meaningful locally.
        /// </summary>
        private string GetEmitterId()
        {
            if (_nview != null && _nview.IsValid() && _nview.GetZDO() != null)
                return _nview.GetZDO().m_uid.ToString();

            return gameObject.GetInstanceID().ToString();
        }

        /// <summary>
        /// Runtime creation is lazy. The cached name is synced from the runtime so it reflects what
        /// the runtime actually accepted.
        /// </summary>
        private void StartSignal(string signalName)
        {
            if (_signalRuntime == null)
                _signalRuntime = new BCSSignalEmitterRuntime(this);

            _signalRuntime.StartSignalEmission(signalName);
            _activeSignalName = _signalRuntime.ActiveSignalName;
        }

        private void StopSignal(string signalName)
        {
            if (_signalRuntime == null)
                _signalRuntime = new BCSSignalEmitterRuntime(this);

            _signalRuntime.StopSignalEmission(signalName);
            _activeSignalName = _signalRuntime.ActiveSignalName;
        }

        public void RefreshReceiverCache()
        {
            if (_signalRuntime == null)
                _signalRuntime = new BCSSignalEmitterRuntime(this);

            _signalRuntime.RefreshReceiverCache();
        }

        public void InvalidateReceiverCache()
        {
            if (_signalRuntime != null)
                _signalRuntime.InvalidateReceiverCache();
        }

        public void RemoveCachedReceiver(IBCSSignalReceiver receiver)
        {
            if (_signalRuntime != null)
                _signalRuntime.RemoveCachedReceiver(receiver);
        }

        /// <summary>
        /// The receiver cache is rebuilt before the runtime reset, so the stop issued during the
        /// reset uses the fresh receivers.
        /// </summary>
        private void RefreshReceiversAndRuntime()
        {
            InvalidateReceiverCache();
            RefreshReceiverCache();
            ResetSignalRuntime();
        }

        /// <summary>
        /// Stops whatever is running and rebaselines occupancy to the current count, so a
        /// configuration change is not seen as an enter or exit. It then clears the ZDO active
        /// flag, which only the owner can write.
        /// </summary>
        private void ResetSignalRuntime()
        {
            if (_previousCondition || GetEmitterActive() || !string.IsNullOrEmpty(_activeSignalName))
                StopSignal(_activeSignalName);

            _previousCondition = false;
            _previousOccupied = _records.Count > 0;
            _occupiedStillTime = 0f;

            ResetMovementCache();

            SetEmitterActive(false);

            _edgePulseActive = false;
            _edgePulseEndTime = 0f;
            _edgePulseSignalName = string.Empty;
        }

        /// <summary>
        /// Reads the replicated active flag. This works on any client and returns false without a
        /// valid net view.
        /// </summary>
        private bool GetEmitterActive()
        {
            return _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool("hl_presence_signal_active", false);
        }

        /// <summary>
        /// Detection may run locally, but only the owner writes the flag, and only when the value
        /// differs.
        /// </summary>
        private void SetEmitterActive(bool active)
        {
            if (_nview == null || !_nview.IsValid()) return;

            // Detection can be evaluated locally first; ZDO writes remain owner-only.
            if (!_nview.IsOwner()) return;

            ZDO zdo = _nview.GetZDO();
            if (zdo == null) return;

            if (zdo.GetBool("hl_presence_signal_active", false) != active)
                zdo.Set("hl_presence_signal_active", active);

            // Painting here and updating the observed values keeps the next
            // UpdateNetworkVisualState from repainting the same state.
            UpdateVisualState(active);

            _lastObservedEmitterActive = active;
            _lastObservedSignalName = GetSignalName();
        }

        /// <summary>
        /// Example: with name "door" and inactive, only the enabled object is shown. With no name,
        /// only the disabled object is shown, whatever the active flag says.
        /// </summary>
        private void UpdateVisualState(bool signalActive)
        {
            bool hasSignal = !string.IsNullOrEmpty(GetSignalName());
            bool showDisabled = !hasSignal;
            bool showEnabled = hasSignal && !signalActive;
            bool showSignal = hasSignal && signalActive;

            // Skips all SetActive calls when the computed three-state result matches the last
            // applied one.
            if (_visualInitialized &&
                _lastShowDisabled == showDisabled &&
                _lastShowEnabled == showEnabled &&
                _lastShowSignal == showSignal)
                return;

            _visualInitialized = true;
            _lastShowDisabled = showDisabled;
            _lastShowEnabled = showEnabled;
            _lastShowSignal = showSignal;

            if (m_disabledObject != null && m_disabledObject.activeSelf != showDisabled)
                m_disabledObject.SetActive(showDisabled);

            if (m_enabledObject != null && m_enabledObject.activeSelf != showEnabled)
                m_enabledObject.SetActive(showEnabled);

            if (m_signalObject != null && m_signalObject.activeSelf != showSignal)
                m_signalObject.SetActive(showSignal);
        }

        // Emitters must repaint when networked config changes, not only when their
        // own detection pass happens to notice. This keeps visual state tied to replicated
        // ZDO data.
        private void UpdateNetworkVisualState()
        {
            // Runs every frame on every client. It repaints indicators and the marker radius when
            // the name, the active flag, or the range (by more than 0.001) differs from what was
            // last painted.
            if (_nview == null || !_nview.IsValid() || _nview.GetZDO() == null) return;

            string currentSignalName = GetSignalName();
            bool currentEmitterActive = GetEmitterActive();
            float currentRange = GetRange();

            if (_lastObservedSignalName == currentSignalName &&
                _lastObservedEmitterActive == currentEmitterActive &&
                Mathf.Abs(_lastObservedRange - currentRange) <= 0.001f)
                return;

            _lastObservedSignalName = currentSignalName;
            _lastObservedEmitterActive = currentEmitterActive;
            _lastObservedRange = currentRange;

            UpdateVisualState(currentEmitterActive);
            UpdateAreaMarker();
        }

        /// <summary>
        /// Keeps exactly one trigger root active, chosen by shape. A root is toggled only when its
        /// state differs.
        /// </summary>
        private void UpdateTriggerObjects()
        {
            bool zone = GetShape() == BCSPresenceSignalShape.Zone;

            if (m_zoneTriggerObject != null && m_zoneTriggerObject.activeSelf != zone)
                m_zoneTriggerObject.SetActive(zone);

            bool directional = !zone;

            if (m_directionalTriggerObject != null && m_directionalTriggerObject.activeSelf != directional)
                m_directionalTriggerObject.SetActive(directional);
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
        /// Each hover refreshes _lastHoverTime, which keeps the marker shown and range keys live
        /// for 0.25 s. It also reconciles overlaps so the Detected count is current.
        /// </summary>
        public string GetHoverText()
        {
            _lastHoverTime = Time.time;
            ShowAreaMarker();
            ReconcilePresenceByOverlap();

            string signalDisplay = string.IsNullOrEmpty(GetSignalName()) ? "NULL" : GetSignalName();

            StringBuilder sb = new StringBuilder(256);

            sb.Append(m_name);
            sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] Signal: ").Append(signalDisplay);
            sb.Append("\n[<color=orange><b>Shift+$KEY_Use</b></color>] Target: ").Append(GetTarget());
            sb.Append("\n[<color=blue><b>Alt+$KEY_Use</b></color>] Event: ").Append(GetEvent());
            sb.Append("\n[<color=orange><b>Ctrl+$KEY_Use</b></color>] Shape: ").Append(GetShape());
            sb.Append("\n[<color=orange><b>+ / -</b></color>] Range: ").Append(Mathf.RoundToInt(GetRange())).Append("m");
            sb.Append("\nDetected: ").Append(_records.Count);
            sb.Append("\nReceivers: ").Append(GetCachedReceiverCount());

            if (GetTarget() == BCSPresenceSignalTarget.Monsters)
            {
                sb.Append("\n<color=grey>Players are ignored by Target: Monsters</color>");
            }

            // Localize resolves the $KEY_Use tokens when a localization instance exists.
            return Localization.instance != null ? Localization.instance.Localize(sb.ToString()) : sb.ToString();
        }

        /// <summary>
        /// Modifiers are checked in order Shift, Alt, Ctrl, so Shift wins when several are held. A
        /// plain use opens a 32-character name prompt. Denied ward access returns true, so the
        /// interaction counts as handled.
        /// </summary>
        public bool Interact(Humanoid human, bool hold, bool alt)
        {
            if (hold) return false;

            Player player = human as Player;
            if (player == null) return false;

            if (!PrivateArea.CheckAccess(transform.position, 0f, flash: true))
                return true;

            if (IsShiftHeld())
            {
                BCSPresenceSignalTarget nextTarget = GetNextTarget();
                SetTarget(nextTarget);
                player.Message(MessageHud.MessageType.Center, "Target: " + nextTarget);
                return true;
            }

            if (IsAltHeld())
            {
                BCSPresenceSignalEvent nextEvent = GetNextEvent();
                SetEvent(nextEvent);
                player.Message(MessageHud.MessageType.Center, "Event: " + nextEvent);
                return true;
            }

            if (IsCtrlHeld())
            {
                BCSPresenceSignalShape nextShape = GetShape() == BCSPresenceSignalShape.Zone
                    ? BCSPresenceSignalShape.Directional
                    : BCSPresenceSignalShape.Zone;

                SetShape(nextShape);
                player.Message(MessageHud.MessageType.Center, "Shape: " + nextShape);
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

        /// <summary>
        /// The name is trimmed, and an empty result clears the signal name, which stops emission on
        /// the owner.
        /// </summary>
        public void SetText(string text)
        {
            SetSignalName(text == null ? string.Empty : text.Trim());
        }

        /// <summary>
        /// Each setter claims ownership if the object has none, then sends an RPC routed to the
        /// owner, the only client allowed to apply the change to the ZDO.
        /// </summary>
        private void SetSignalName(string signalName)
        {
            if (_nview == null || !_nview.IsValid()) return;

            if (!_nview.HasOwner())
                _nview.ClaimOwnership();

            _nview.InvokeRPC(RpcSetSignalName, signalName ?? string.Empty);
        }

        private void SetTarget(BCSPresenceSignalTarget target)
        {
            if (_nview == null || !_nview.IsValid()) return;

            if (!_nview.HasOwner())
                _nview.ClaimOwnership();

            _nview.InvokeRPC(RpcSetTarget, (int)target);
        }

        private void SetShape(BCSPresenceSignalShape shape)
        {
            if (_nview == null || !_nview.IsValid()) return;

            if (!_nview.HasOwner())
                _nview.ClaimOwnership();

            _nview.InvokeRPC(RpcSetShape, (int)shape);
        }

        private void SetEvent(BCSPresenceSignalEvent eventMode)
        {
            if (_nview == null || !_nview.IsValid()) return;

            if (!_nview.HasOwner())
                _nview.ClaimOwnership();

            _nview.InvokeRPC(RpcSetEvent, (int)eventMode);
        }

        private void SetRange(float range)
        {
            if (_nview == null || !_nview.IsValid()) return;

            if (!_nview.HasOwner())
                _nview.ClaimOwnership();

            // The value is clamped before sending, and the owner clamps it again on receipt.
            _nview.InvokeRPC(RpcSetRange, Mathf.Clamp(range, m_minRange, GetConfiguredMaxRange()));
        }

        /// <summary>
        /// The old signal is stopped while its name is still stored, so receivers of the previous
        /// name see the stop. Records are kept because presence does not depend on the name.
        /// </summary>
        private void RPC_SetSignalName(long sender, string value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

            string oldSignal = GetSignalName();

            if (_previousCondition && !string.IsNullOrEmpty(oldSignal))
                StopSignal(oldSignal);

            _nview.GetZDO().Set("hl_presence_signal_name", value ?? string.Empty);
            RefreshReceiversAndRuntime();
            RefreshPresenceImmediately(false, true);
        }

        private void RPC_SetTarget(long sender, int value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

            // The clamp 0..3 covers the four targets cycled by GetNextTarget.
            _nview.GetZDO().Set("hl_presence_signal_target", Mathf.Clamp(value, 0, 3));
            RefreshReceiversAndRuntime();
            // Target and shape change which characters count, so records are cleared and rebuilt
            // from overlaps as a new baseline.
            RefreshPresenceImmediately(true, true);
        }

        private void RPC_SetShape(long sender, int value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

            _nview.GetZDO().Set("hl_presence_signal_shape", Mathf.Clamp(value, 0, 1));
            RefreshReceiversAndRuntime();
            RefreshPresenceImmediately(true, true);
        }

        private void RPC_SetEvent(long sender, int value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

            // The clamp 0..4 covers the five events cycled by GetNextEvent. Records are kept and
            // only the runtime is reset.
            _nview.GetZDO().Set("hl_presence_signal_event", Mathf.Clamp(value, 0, 4));
            RefreshReceiversAndRuntime();
            RefreshPresenceImmediately(false, true);
        }

        /// <summary>
        /// A range change refreshes receivers and the marker radius but does not reset the signal
        /// runtime, so an active signal keeps running.
        /// </summary>
        private void RPC_SetRange(long sender, float value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

            _nview.GetZDO().Set(
                "hl_presence_signal_range",
                Mathf.Clamp(value, m_minRange, GetConfiguredMaxRange()));

            InvalidateReceiverCache();
            RefreshReceiverCache();

            UpdateAreaMarker();
            RefreshPresenceImmediately(false, true);
        }

        /// <summary>
        /// All getters read the replicated ZDO and fall back to defaults when the net view is
        /// invalid.
        /// </summary>
        public string GetSignalName()
        {
            return _nview != null && _nview.IsValid()
                ? _nview.GetZDO().GetString("hl_presence_signal_name", string.Empty)
                : string.Empty;
        }

        public BCSPresenceSignalTarget GetTarget()
        {
            int raw = _nview != null && _nview.IsValid()
                ? _nview.GetZDO().GetInt("hl_presence_signal_target", (int)m_defaultTarget)
                : (int)m_defaultTarget;

            // The clamp protects the enum cast from out-of-range stored ints.
            return (BCSPresenceSignalTarget)Mathf.Clamp(raw, 0, 3);
        }

        public BCSPresenceSignalShape GetShape()
        {
            int raw = _nview != null && _nview.IsValid()
                ? _nview.GetZDO().GetInt("hl_presence_signal_shape", (int)m_defaultShape)
                : (int)m_defaultShape;

            return (BCSPresenceSignalShape)Mathf.Clamp(raw, 0, 1);
        }

        public BCSPresenceSignalEvent GetEvent()
        {
            int raw = _nview != null && _nview.IsValid()
                ? _nview.GetZDO().GetInt("hl_presence_signal_event", (int)m_defaultEvent)
                : (int)m_defaultEvent;

            return (BCSPresenceSignalEvent)Mathf.Clamp(raw, 0, 4);
        }

        /// <summary>
        /// Clamped on read as well, so a stored 80 with a configured maximum of 50 reads as 50.
        /// </summary>
        public float GetRange()
        {
            return _nview != null && _nview.IsValid()
                ? Mathf.Clamp(_nview.GetZDO().GetFloat("hl_presence_signal_range", m_defaultRange), m_minRange, GetConfiguredMaxRange())
                : Mathf.Clamp(m_defaultRange, m_minRange, GetConfiguredMaxRange());
        }

        /// <summary>
        /// Wraps around, so the last target (3) cycles back to 0.
        /// </summary>
        private BCSPresenceSignalTarget GetNextTarget()
        {
            return (BCSPresenceSignalTarget)(((int)GetTarget() + 1) % 4);
        }

        private BCSPresenceSignalEvent GetNextEvent()
        {
            return (BCSPresenceSignalEvent)(((int)GetEvent() + 1) % 5);
        }

        /// <summary>
        /// Active only within 0.25 s of a hover and with ward access, which is checked without a
        /// flash. The Equals key is the unshifted plus key. At range 50 with a maximum of 50,
        /// pressing + sends 51, which is clamped back to 50.
        /// </summary>
        private void HandleRangeInput()
        {
            if (Time.time - _lastHoverTime > 0.25f)
                return;

            if (!PrivateArea.CheckAccess(transform.position, 0f, flash: false))
                return;

            if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus))
                SetRange(GetRange() + m_rangeStep);

            if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus))
                SetRange(GetRange() - m_rangeStep);
        }

        private void ShowAreaMarker()
        {
            UpdateAreaMarker();
            SetAreaMarkerVisible(true);
        }

        /// <summary>
        /// Shows the marker only while hover text has been requested in the last 0.25 s.
        /// </summary>
        private void UpdateAreaMarkerVisibility()
        {
            if (Time.time - _lastHoverTime > 0.25f)
            {
                SetAreaMarkerVisible(false);
                return;
            }

            SetAreaMarkerVisible(true);
        }

        // Hover marker visibility is evaluated every Update(), but setting
        // GameObject.activeSelf every frame is not free and can spam Unity profiling.
        // Only apply the real state change when it differs from the current one.
        private void SetAreaMarkerVisible(bool visible)
        {
            BCSPresenceSignalShape shape = GetShape();
            bool zone = visible && shape == BCSPresenceSignalShape.Zone;
            bool directional = visible && shape == BCSPresenceSignalShape.Directional;

            if (m_areaMarker != null && m_areaMarker.gameObject.activeSelf != visible)
                m_areaMarker.gameObject.SetActive(visible);

            if (m_zoneMarkerObject != null && m_zoneMarkerObject.activeSelf != zone)
                m_zoneMarkerObject.SetActive(zone);

            if (m_directionMarkerObject != null && m_directionMarkerObject.activeSelf != directional)
                m_directionMarkerObject.SetActive(directional);

            _areaMarkerVisible = visible;
        }

        private void UpdateAreaMarker()
        {
            if (m_areaMarker != null)
                m_areaMarker.m_radius = GetRange();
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

        private void Log(string msg)
        {
            if (m_debugLogs)
                Debug.Log("[BCSPresenceSignalEmitter][" + gameObject.name + "] " + msg);
        }

        /// <summary>
        /// Interface accessors for the runtime and registry. Each one delegates to the ZDO-backed
        /// getters or the net view.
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

        /// <summary>
        /// Both net-view accessors return the same ZNetView.
        /// </summary>
        public ZNetView GetSignalNetView()
        {
            return _nview;
        }

        public ZNetView GetSignalEmitterNetView()
        {
            return _nview;
        }
    }
}
