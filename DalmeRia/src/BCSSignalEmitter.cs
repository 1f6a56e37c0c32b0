/*
 * Watches a box-shaped cart sensor beside a rail piece and, on the network owner, starts or stops
 * a named signal through a BCSSignalEmitterRuntime whenever the selected mode's condition changes.
 * Awake registers three RPCs and the emitter. Start schedules a delayed rail attach and sensor
 * setup, and Update then runs a throttled tick that rebuilds cart membership from a physics
 * overlap, prunes dead carts and evaluates the condition. Signal name, mode, range and the active
 * flag live in the ZDO, so all clients read the same values and poll them to refresh visuals,
 * while edits go through an ownership claim and an RPC that only the owner applies. Hovering shows
 * status and the range circle, and briefly enables the +/- range keys.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    public class BCSSignalEmitter : MonoBehaviour, Hoverable, Interactable, TextReceiver, IBCSSignalEmitterHost, IBCSSignalEmitterCacheOwner
    {
        /// <summary>
        /// RPC names registered in Awake. SetSignalName, SetMode and SetRange send to these, and
        /// the matching RPC_ handlers apply the change on the owner.
        /// </summary>
        private const string RpcSetSignalName = "RPC_SetSignalName";
        private const string RpcSetMode = "RPC_SetMode";
        private const string RpcSetRange = "RPC_SetRange";

        /// <summary>
        /// Only colliders with this exact name count as cart sensors, both in the trigger callbacks
        /// and in the overlap scan. The buffer sizes cap how many hits one overlap query can
        /// return: beyond 16 or 32 colliders, the extra hits are not seen.
        /// </summary>
        private const string CartSensorColliderName = "CartSensorCollider";
        private const int RailAttachBufferSize = 16;
        private const int CartDetectorBufferSize = 32;

        /// <summary>
        /// Static buffers are shared by every emitter instance. Each query nulls the slots it
        /// reads, so no emitter keeps references to colliders from an earlier scan.
        /// </summary>
        private static readonly Collider[] RailAttachBuffer = new Collider[RailAttachBufferSize];
        private static readonly Collider[] CartDetectorBuffer = new Collider[CartDetectorBufferSize];

        // Reusable scratch list for the registry fallback scan.
        private readonly List<BCSRailPiece> _railScanScratch = new List<BCSRailPiece>(128);

        /// <summary>
        /// Used as the hover name and at the start of the hover text.
        /// </summary>
        public string m_name = "Cart Signal Emitter";

        /// <summary>
        /// Range bounds in metres. m_defaultRange is returned until a range is stored in the ZDO.
        /// Every read and write is clamped to m_minRange and the configured maximum, and each +/-
        /// key press moves the range by m_rangeStep.
        /// </summary>
        [Header("Signal")]
        public float m_defaultRange = 5f;
        public float m_minRange = 1f;
        public float m_maxRange = 50f;
        public float m_rangeStep = 1f;

        /// <summary>
        /// Only one of the three state objects is shown at a time: disabled when there is no signal
        /// name, enabled when a name is set but idle, and signal when named and emitting. The mask
        /// limits the cart overlap; an empty mask is replaced with the character_noenv and vehicle
        /// layers.
        /// </summary>
        [Header("State Visuals")]
        public GameObject m_disabledObject;
        public GameObject m_enabledObject;
        public GameObject m_signalObject;
        public LayerMask m_cartDetectionMask;

        /// <summary>
        /// Times are in seconds and distances in metres. m_stateCheckInterval is clamped to
        /// 0.05..0.25 in Update, and m_attachScanDelay delays the first rail attach.
        /// m_stopConfirmTime is how long carts must stay still for the stopped mode, and
        /// m_cartMoveDistanceThreshold is the per-check displacement that counts as moving.
        /// </summary>
        [Header("Detection")]
        public float m_stateCheckInterval = 0.1f;
        public float m_stoppedDistanceDelta = 0.02f;
        public float m_attachScanDelay = 0.25f;
        public float m_stopConfirmTime = 0.5f;
        public float m_cartMoveDistanceThreshold = 0.02f;

        /// <summary>
        /// Child objects that carry the rail-attach and cart-detector BoxColliders and relays. When
        /// these are left empty, ResolveTriggerReferences looks the children up by name.
        /// </summary>
        [Header("Trigger Roots")]
        public GameObject m_railAttachTriggerObject;
        public GameObject m_cartDetectorTriggerObject;

        /// <summary>
        /// Its radius is kept equal to GetRange, and it is shown only while the emitter is hovered.
        /// </summary>
        [Header("Range Visual")]
        public CircleProjector m_areaMarker;

        private ZNetView _nview;
        private BCSSignalEmitterRuntime _signalRuntime;

        /// <summary>
        /// The rail piece the emitter is bound to. While it is null, UpdateSignalState stops any
        /// signal and treats the emitter as invalid, and the hover text shows Disconnected.
        /// </summary>
        private BCSRailPiece _attachedRail;
        private BCSSignalTriggerRelay _railAttachRelay;
        private BCSSignalTriggerRelay _cartDetectorRelay;
        private BoxCollider _railAttachBox;
        private BoxCollider _cartDetectorBox;

        private bool _receiverCacheValid;

        /// <summary>
        /// _cartsInside is the set of carts currently over the sensor, rebuilt each tick and
        /// extended by trigger enters between ticks; _previousCartsInside is the last tick's
        /// snapshot for entry and exit detection. _cartContactCounts counts sensor colliders per
        /// cart, so a cart with several sensors leaves only when its last one exits.
        /// _lastCartPositions holds each cart's position from the previous movement check.
        /// </summary>
        private readonly List<BCSCartRoot> _cartsInside = new List<BCSCartRoot>();
        private readonly List<BCSCartRoot> _previousCartsInside = new List<BCSCartRoot>();
        private readonly Dictionary<BCSCartRoot, int> _cartContactCounts = new Dictionary<BCSCartRoot, int>();
        private readonly Dictionary<BCSCartRoot, Vector3> _lastCartPositions = new Dictionary<BCSCartRoot, Vector3>();

        private readonly List<IBCSSignalReceiver> _receiverCache = new List<IBCSSignalReceiver>();

        /// <summary>
        /// _previousCondition is the condition from the last owner tick, and signals start or stop
        /// only on its transitions. _activeSignalName is the name the runtime reports as emitting;
        /// it is used to stop the right signal even after the stored name changes.
        /// </summary>
        private bool _previousOccupied;
        private bool _previousCondition;
        private string _activeSignalName = string.Empty;

        /// <summary>
        /// Set by ReconcileCartsInsideByOverlap for a single tick. The entered flag is set when a
        /// cart appears that was not in the previous snapshot, and the exited flag when one
        /// disappears. _occupiedStillTime adds up sensor time while no cart moves, for the stopped
        /// mode.
        /// </summary>
        private bool _enteredThisTick;
        private bool _exitedThisTick;
        private float _occupiedStillTime;


        /// <summary>
        /// _stateTimer adds up frame time between sensor ticks. _lastHoverTime starts far in the
        /// past, so the range keys and the area marker stay off until the first hover. The
        /// _lastShow flags cache the last applied visual state, so UpdateEmitterVisualState calls
        /// SetActive only on a change.
        /// </summary>
        private float _stateTimer;
        private float _lastHoverTime = -1000f;
        private bool _areaMarkerVisible;
        private bool _visualInitialized;
        private bool _lastShowDisabled;
        private bool _lastShowEnabled;
        private bool _lastShowSignal;

        /// <summary>
        /// The last ZDO values applied to the visuals. The null name and the -1 range never match
        /// real values, so the first UpdateNetworkVisualState call always applies.
        /// </summary>
        private bool _lastObservedEmitterActive;
        private string _lastObservedSignalName = null;
        private float _lastObservedRange = -1f;

        /// <summary>
        /// Every range clamp and the hover text's maximum use this value rather than m_maxRange
        /// directly.
        /// </summary>
        private float GetConfiguredMaxRange()
        {
            return BCSConfig.GetEffectiveSignalMaxRange(m_maxRange);
        }

        /// <summary>
        /// Without a valid ZNetView the component disables itself before registering anything, so
        /// Update and the RPC handlers never run. Trigger references are resolved before the
        /// runtime is created and before the first visual update. The visuals start in the idle
        /// state with the marker hidden.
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

            if (m_cartDetectionMask.value == 0)
            {
                m_cartDetectionMask = LayerMask.GetMask("character_noenv", "vehicle");
            }

            ResolveTriggerReferences();

            _signalRuntime = new BCSSignalEmitterRuntime(this);
            BCSSignalRegistry.RegisterEmitter(this);
            UpdateAreaMarker();
            SetAreaMarkerVisible(false);
            UpdateEmitterVisualState(signalActive: false);
            UpdateNetworkVisualState();
            if (_signalRuntime != null) _signalRuntime.UpdateSignalHeartbeat();
        }

        /// <summary>
        /// The second call is scheduled 0.05 s after the first, so the rail attach comes before
        /// sensor setup. With the default 0.25 s, the attach runs at 0.25 s and sensor setup at
        /// 0.30 s. The 0.05 s floor applies to each call separately.
        /// </summary>
        private void Start()
        {
            Invoke(nameof(TryAttachRailByOverlapOnce), Mathf.Max(0.05f, m_attachScanDelay));
            Invoke(nameof(InitializeSensorRuntimeOnce), Mathf.Max(0.05f, m_attachScanDelay + 0.05f));
        }

        /// <summary>
        /// Seeds the sensor with the carts already overlapping it. The reconcile marks these carts
        /// as entered because the previous snapshot is empty, so the flags are cleared right after;
        /// otherwise carts standing on the sensor at load would fire the entered mode. Their
        /// current positions become the movement baseline.
        /// </summary>
        private void InitializeSensorRuntimeOnce()
        {
            ReconcileCartsInsideByOverlap();
            _previousOccupied = _cartsInside.Count > 0;
            _previousCondition = false;
            _enteredThisTick = false;
            _exitedThisTick = false;
            _occupiedStillTime = 0f;

            for (int i = 0; i < _cartsInside.Count; i++)
            {
                BCSCartRoot cart = _cartsInside[i];
                if (cart != null)
                {
                    _lastCartPositions[cart] = cart.transform.position;
                }
            }
        }

        private void OnDestroy()
        {
            // Stops a running signal, as the other emitters do, so receivers are not left held;
            // then clears runtime state and unregisters so the registry does not keep a destroyed
            // emitter.
            if (_signalRuntime != null) _signalRuntime.StopSignalEmission(_activeSignalName);
            ResetRuntimeOnly();
            SetAreaMarkerVisible(false);
            _attachedRail = null;
            BCSSignalRegistry.UnregisterEmitter(this);
        }

        /// <summary>
        /// Clears cart tracking and edge state without touching the ZDO, the registry or the rail
        /// binding.
        /// </summary>
        private void ResetRuntimeOnly()
        {
            _cartsInside.Clear();
            _cartContactCounts.Clear();
            _lastCartPositions.Clear();
            _receiverCache.Clear();
            _receiverCacheValid = false;
            _previousOccupied = false;
            _previousCondition = false;
            _activeSignalName = string.Empty;
            _occupiedStillTime = 0f;
            _stateTimer = 0f;
        }

        /// <summary>
        /// Runs on every client: rail validity, range keys and visuals each frame, then a throttled
        /// sensor tick. Only the owner evaluates the condition and starts or stops signals. Other
        /// clients still rebuild cart membership, so the hover text's cart count stays current.
        /// </summary>
        private void Update()
        {
            ClearInvalidAttachedRailReference();
            HandleRangeInput();
            UpdateNetworkVisualState();

            _stateTimer += Time.deltaTime;

            // Example: with the default 0.1 and frames of about 0.0167 s, the timer passes 0.1 on
            // the sixth frame. The roughly 0.1 s accumulated is passed on as sensorDt, so
            // time-based checks use the real elapsed time. A setting of 1 is clamped to 0.25.
            float interval = Mathf.Clamp(BCSCommonUtility.SanitizeFloat(m_stateCheckInterval, 0.1f), 0.05f, 0.25f);

            if (_stateTimer >= interval)
            {
                float sensorDt = _stateTimer;
                _stateTimer = 0f;

                // The rebuild must run before pruning and before the condition, because it also
                // sets this tick's entered and exited flags.
                ReconcileCartsInsideByOverlap();
                PruneInvalidCarts();

                if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                {
                    UpdateSignalState(sensorDt);
                }
            }

            UpdateAreaMarkerVisibility();
        }

        /// <summary>
        /// Polls the replicated name, active flag and range, so clients that do not own the emitter
        /// also update their visuals and the marker radius. It returns early when nothing has
        /// changed; a range difference of up to 0.001 counts as unchanged.
        /// </summary>
        private void UpdateNetworkVisualState()
        {
            if (_nview == null || !_nview.IsValid())
                return;

            if (_nview.GetZDO() == null)
                return;

            string currentSignalName = GetSignalName();
            bool currentActive = GetEmitterActive();
            float currentRange = GetRange();

            if (_lastObservedSignalName == currentSignalName &&
                _lastObservedEmitterActive == currentActive &&
                Mathf.Abs(_lastObservedRange - currentRange) <= 0.001f)
                return;

            _lastObservedSignalName = currentSignalName;
            _lastObservedEmitterActive = currentActive;
            _lastObservedRange = currentRange;

            UpdateEmitterVisualState(currentActive);
            UpdateAreaMarker();
        }

        /// <summary>
        /// Drops the rail binding when the rail is inactive, has lost its network view or ZDO, or
        /// throws while being probed. Each of these cases also marks the receiver cache stale.
        /// </summary>
        private void ClearInvalidAttachedRailReference()
        {
            if (_attachedRail == null)
                return;

            try
            {
                if (!_attachedRail.gameObject.activeInHierarchy)
                {
                    _attachedRail = null;
                    _receiverCacheValid = false;
                    return;
                }

                ZNetView nview = _attachedRail.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || nview.GetZDO() == null)
                {
                    _attachedRail = null;
                    _receiverCacheValid = false;
                }
            }
            catch
            {
                _attachedRail = null;
                _receiverCacheValid = false;
            }
        }

        /// <summary>
        /// Inspector references take priority; the named children are used only when a field is
        /// empty. Relays and boxes are read from whichever trigger objects were found. A box stays
        /// null if its object has no BoxCollider, which turns off the matching overlap scan.
        /// </summary>
        private void ResolveTriggerReferences()
        {
            if (m_railAttachTriggerObject == null)
            {
                Transform child = transform.Find("RailAttachTrigger");
                if (child != null) m_railAttachTriggerObject = child.gameObject;
            }

            if (m_cartDetectorTriggerObject == null)
            {
                Transform child = transform.Find("CartDetectorTrigger");
                if (child != null) m_cartDetectorTriggerObject = child.gameObject;
            }

            if (m_railAttachTriggerObject != null)
            {
                _railAttachRelay = m_railAttachTriggerObject.GetComponent<BCSSignalTriggerRelay>();
                _railAttachBox = m_railAttachTriggerObject.GetComponent<BoxCollider>();
            }

            if (m_cartDetectorTriggerObject != null)
            {
                _cartDetectorRelay = m_cartDetectorTriggerObject.GetComponent<BCSSignalTriggerRelay>();
                _cartDetectorBox = m_cartDetectorTriggerObject.GetComponent<BoxCollider>();
            }
        }

        /// <summary>
        /// Reads the replicated active flag, and gives false when the network view is invalid.
        /// </summary>
        private bool GetEmitterActive()
        {
            return _nview != null && _nview.IsValid() &&
                   _nview.GetZDO().GetBool("hl_signal_emitter_active", false);
        }

        /// <summary>
        /// Only the owner writes the flag, and only when it differs, which avoids redundant ZDO
        /// writes. The visuals and the observed cache are updated at once, so the next poll in
        /// UpdateNetworkVisualState finds no change.
        /// </summary>
        private void SetEmitterActive(bool active)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
                return;

            ZDO zdo = _nview.GetZDO();
            if (zdo == null)
                return;

            if (zdo.GetBool("hl_signal_emitter_active", false) != active)
            {
                zdo.Set("hl_signal_emitter_active", active);
            }

            UpdateEmitterVisualState(active);
            _lastObservedEmitterActive = active;
            _lastObservedSignalName = GetSignalName();
        }

        /// <summary>
        /// Binds to the first valid rail whose collider overlaps the attach box, in the order the
        /// physics query returns them, not the nearest one. Trigger colliders are included, and all
        /// default raycast layers are searched. If there is no box, or no overlapping collider
        /// yields a valid rail, the registry scan is tried instead.
        /// </summary>
        private void TryAttachRailByOverlapOnce()
        {
            if (_attachedRail != null)
                return;

            if (_railAttachBox == null)
            {
                ResolveTriggerReferences();
            }

            if (_railAttachBox != null)
            {
                // The box is converted to world space: the local center is transformed, and the
                // size is scaled by lossyScale and halved. Example: size (1, 1, 2) at scale (2, 1,
                // 1) gives half extents (1, 0.5, 1).
                Vector3 center = _railAttachBox.transform.TransformPoint(_railAttachBox.center);
                Vector3 halfExtents = new Vector3(
                    Mathf.Abs(_railAttachBox.size.x * _railAttachBox.transform.lossyScale.x) * 0.5f,
                    Mathf.Abs(_railAttachBox.size.y * _railAttachBox.transform.lossyScale.y) * 0.5f,
                    Mathf.Abs(_railAttachBox.size.z * _railAttachBox.transform.lossyScale.z) * 0.5f);

                // Nonalloc overlap: receives results into the static buffer, clear them immediately after.
                int count = Physics.OverlapBoxNonAlloc(center, halfExtents, RailAttachBuffer,
                    _railAttachBox.transform.rotation, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);

                for (int i = 0; i < count; i++)
                {
                    Collider hit = RailAttachBuffer[i];
                    RailAttachBuffer[i] = null;
                    if (hit == null) continue;

                    // Skips colliders that belong to this emitter.
                    if (hit.GetComponentInParent<BCSSignalEmitter>() == this)
                        continue;

                    BCSRailPiece rail = hit.GetComponentInParent<BCSRailPiece>();

                    if (!IsValidAttachRail(rail))
                        continue;

                    AttachRail(rail);
                    return;
                }
            }

            TryAttachRailFromRegistry();
        }

        /// <summary>
        /// Fallback that picks the nearest valid rail, measured from the scan center to the closest
        /// point on each rail, within the scan radius. Squared distances avoid square roots.
        /// Example: a radius of 2.72 gives a limit of about 7.4; a rail whose closest point is 3 m
        /// away (9) is skipped, and one at 2 m (4) is kept unless a nearer one is found.
        /// </summary>
        private void TryAttachRailFromRegistry()
        {
            if (_attachedRail != null)
                return;

            BCSRailRegistry.FillAll(_railScanScratch);

            if (_railScanScratch.Count == 0)
                return;

            Vector3 scanCenter = GetAttachScanCenter();
            float scanRadius = GetAttachScanRadius();
            float scanRadiusSqr = scanRadius * scanRadius;

            BCSRailPiece bestRail = null;
            float bestSqr = float.MaxValue;

            for (int i = 0; i < _railScanScratch.Count; i++)
            {
                BCSRailPiece rail = _railScanScratch[i];

                if (!IsValidAttachRail(rail))
                    continue;

                if (!rail.TryGetClosestDistanceOnRail(scanCenter, out _, out Vector3 closest))
                    continue;

                float sqrDist = (closest - scanCenter).sqrMagnitude;

                if (sqrDist > scanRadiusSqr)
                    continue;

                if (sqrDist < bestSqr)
                {
                    bestSqr = sqrDist;
                    bestRail = rail;
                }
            }

            if (bestRail != null)
            {
                AttachRail(bestRail);
            }
        }

        /// <summary>
        /// A rail qualifies when it exists, is active in the hierarchy, is not part of this emitter
        /// and has a valid network view with a ZDO. The same ZDO test in
        /// ClearInvalidAttachedRailReference later drops rails that stop meeting it.
        /// </summary>
        private bool IsValidAttachRail(BCSRailPiece rail)
        {
            if (rail == null)
                return false;

            if (rail.gameObject == null || !rail.gameObject.activeInHierarchy)
                return false;

            if (rail.GetComponentInParent<BCSSignalEmitter>() == this)
                return false;

            ZNetView nview = rail.GetComponent<ZNetView>();

            if (nview == null || !nview.IsValid() || nview.GetZDO() == null)
                return false;

            return true;
        }

        private Vector3 GetAttachScanCenter()
        {
            if (_railAttachBox != null)
            {
                return _railAttachBox.transform.TransformPoint(_railAttachBox.center);
            }

            return transform.position;
        }

        /// <summary>
        /// Example: a box of size (1, 1, 2) at unit scale has half extents (0.5, 0.5, 1) with a
        /// magnitude of about 1.22; adding 1.5 gives about 2.72, which is above the 2.5 floor.
        /// Without a box, the radius is the emitter range with a floor of 2.5, so a range of 5
        /// scans 5 m.
        /// </summary>
        private float GetAttachScanRadius()
        {
            if (_railAttachBox == null)
                return Mathf.Max(2.5f, GetRange());

            Vector3 size = _railAttachBox.size;
            Vector3 scale = _railAttachBox.transform.lossyScale;

            float halfX = Mathf.Abs(size.x * scale.x) * 0.5f;
            float halfY = Mathf.Abs(size.y * scale.y) * 0.5f;
            float halfZ = Mathf.Abs(size.z * scale.z) * 0.5f;

            Vector3 halfExtents = new Vector3(halfX, halfY, halfZ);

            return Mathf.Max(2.5f, halfExtents.magnitude + 1.5f);
        }

        /// <summary>
        /// Called by a trigger relay. For the attach trigger, the first rail to enter while none is
        /// bound is attached without the checks in IsValidAttachRail. For the cart detector, only
        /// sensor colliders count, and each one raises the cart's contact count; the first contact
        /// also adds the cart and records its position as the movement baseline.
        /// </summary>
        public void OnRelayTriggerEnter(BCSSignalTriggerRelay relay, Collider other)
        {
            if (relay == null || other == null)
                return;

            if (relay.m_type == BCSSignalTriggerRelayType.RailAttach)
            {
                if (_attachedRail != null)
                    return;

                BCSRailPiece rail = other.GetComponentInParent<BCSRailPiece>();

                if (rail != null)
                {
                    AttachRail(rail);
                }
            }
            else if (relay.m_type == BCSSignalTriggerRelayType.CartDetector)
            {
                if (!IsCartSensorCollider(other))
                    return;

                BCSCartRoot cart = other.GetComponentInParent<BCSCartRoot>();

                if (cart == null || !cart.gameObject.activeInHierarchy)
                    return;

                if (!_cartContactCounts.TryGetValue(cart, out int count))
                {
                    _cartContactCounts[cart] = 1;
                    _cartsInside.Add(cart);
                    _lastCartPositions[cart] = cart.transform.position;
                }
                else
                {
                    _cartContactCounts[cart] = count + 1;
                }
            }
        }

        /// <summary>
        /// Counterpart to the enter callback, for the cart detector only. Example: a cart with two
        /// sensor colliders reaches a count of 2; the first exit leaves 1 and the cart stays
        /// inside, and the second removes it from all three collections. Exits for carts with no
        /// count are ignored, which covers carts already dropped by a rebuild or a prune.
        /// </summary>
        public void OnRelayTriggerExit(BCSSignalTriggerRelay relay, Collider other)
        {
            if (relay == null || other == null)
                return;

            if (relay.m_type != BCSSignalTriggerRelayType.CartDetector)
                return;

            if (!IsCartSensorCollider(other))
                return;

            BCSCartRoot cart = other.GetComponentInParent<BCSCartRoot>();

            if (cart == null)
                return;

            if (!_cartContactCounts.TryGetValue(cart, out int count))
                return;

            count--;

            if (count > 0)
            {
                _cartContactCounts[cart] = count;
            }
            else
            {
                _cartContactCounts.Remove(cart);
                _cartsInside.Remove(cart);
                _lastCartPositions.Remove(cart);
            }
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not skip entries. Dictionary entries are removed
        /// only for carts that still compare non-null.
        /// </summary>
        private void PruneInvalidCarts()
        {
            for (int i = _cartsInside.Count - 1; i >= 0; i--)
            {
                BCSCartRoot cart = _cartsInside[i];

                if (cart != null && cart.gameObject.activeInHierarchy)
                    continue;

                _cartsInside.RemoveAt(i);

                if (cart != null)
                {
                    _cartContactCounts.Remove(cart);
                    _lastCartPositions.Remove(cart);
                }
            }
        }

        /// <summary>
        /// Reports whether any cart moved further than the threshold since its last recorded
        /// position. It updates every recorded position as it goes, so each call measures the
        /// movement since the previous call. A cart with no recorded position is recorded and
        /// counted as moving. Example: a threshold of 0.02 gives 0.0004 squared; a cart that moved
        /// 0.03 m (0.0009) is moving, and one that moved 0.01 m (0.0001) is not. The threshold has
        /// a floor of 0.001.
        /// </summary>
        private bool AnyCartMovingByPosition()
        {
            bool moving = false;
            float thresholdDistance = Mathf.Max(0.001f, BCSCommonUtility.SanitizeFloat(m_cartMoveDistanceThreshold, 0.02f));
            float thresholdSqr = thresholdDistance * thresholdDistance;

            for (int i = 0; i < _cartsInside.Count; i++)
            {
                BCSCartRoot cart = _cartsInside[i];

                if (cart == null || !cart.gameObject.activeInHierarchy)
                    continue;

                Vector3 pos = cart.transform.position;

                if (!_lastCartPositions.TryGetValue(cart, out Vector3 last))
                {
                    _lastCartPositions[cart] = pos;
                    moving = true;
                }
                else
                {
                    float sqr = (pos - last).sqrMagnitude;

                    if (sqr > thresholdSqr)
                    {
                        moving = true;
                    }

                    _lastCartPositions[cart] = pos;
                }
            }

            return moving;
        }

        /// <summary>
        /// Stopped means the sensor is occupied, this is not an entry tick, and no cart has moved
        /// for m_stopConfirmTime. When the sensor empties, the baselines are cleared. An entry tick
        /// resets the baseline for every cart, so the entry motion does not count. Example: with
        /// 0.5 s and sensor ticks of about 0.1 s, roughly five still ticks in a row are needed, and
        /// any movement resets the clock.
        /// </summary>
        private bool IsTrainStoppedOnSensor(bool occupied, float sensorDt)
        {
            if (!occupied)
            {
                _occupiedStillTime = 0f;
                _lastCartPositions.Clear();
                return false;
            }

            if (_enteredThisTick)
            {
                _occupiedStillTime = 0f;

                for (int i = 0; i < _cartsInside.Count; i++)
                {
                    BCSCartRoot cart = _cartsInside[i];
                    if (cart != null) _lastCartPositions[cart] = cart.transform.position;
                }

                return false;
            }

            bool moving = AnyCartMovingByPosition();

            if (moving)
            {
                _occupiedStillTime = 0f;
                return false;
            }

            _occupiedStillTime += Mathf.Max(0.01f, sensorDt);

            return _occupiedStillTime >= Mathf.Max(0.05f, m_stopConfirmTime);
        }

        /// <summary>
        /// Ignores null and the rail that is already bound. Any other rail replaces the binding and
        /// marks the receivers stale.
        /// </summary>
        private void AttachRail(BCSRailPiece rail)
        {
            if (rail == null)
                return;

            if (_attachedRail == rail)
                return;

            _attachedRail = rail;
            _receiverCacheValid = false;
        }

        /// <summary>
        /// Owner-only edge detector. With no signal name or no rail, a running signal is stopped
        /// and the edge state is reset, so a reattached rail starts from a false condition.
        /// Otherwise the signal starts on a false-to-true transition and stops on true-to-false.
        /// Example in TrainEntered mode: the entry tick gives true and starts the signal, and the
        /// next tick gives false and stops it, so one pulse lasts one sensor tick.
        /// </summary>
        private void UpdateSignalState(float sensorDt)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
                return;

            string signalName = GetSignalName();
            bool isValid = !string.IsNullOrEmpty(signalName) && _attachedRail != null;

            if (!isValid)
            {
                if (_previousCondition || GetEmitterActive())
                {
                    StopSignal(_activeSignalName);
                }

                _previousCondition = false;
                _previousOccupied = false;
                _occupiedStillTime = 0f;
                return;
            }

            bool occupied = HasValidCartInside();
            bool condition = EvaluateCondition(occupied, sensorDt);

            if (!_previousCondition && condition)
            {
                StartSignal(signalName);
            }
            else if (_previousCondition && !condition)
            {
                StopSignal(signalName);
            }

            _previousOccupied = occupied;
            _previousCondition = condition;
        }

        private bool HasValidCartInside()
        {
            return _cartsInside.Count > 0;
        }

        /// <summary>
        /// Maps the stored mode to a true or false result for each tick. TrainMoving excludes entry
        /// ticks and, like the stopped mode, moves the movement baselines forward through
        /// AnyCartMovingByPosition. Any mode outside the five handled here gives false.
        /// </summary>
        private bool EvaluateCondition(bool occupied, float sensorDt)
        {
            BCSSignalEmitterMode mode = GetMode();

            if (mode == BCSSignalEmitterMode.TrainOnSensor)
            {
                return occupied;
            }

            if (mode == BCSSignalEmitterMode.TrainEntered)
            {
                return _enteredThisTick;
            }

            if (mode == BCSSignalEmitterMode.TrainExited)
            {
                return _exitedThisTick;
            }

            if (mode == BCSSignalEmitterMode.TrainStopped)
            {
                return IsTrainStoppedOnSensor(occupied, sensorDt);
            }

            if (mode == BCSSignalEmitterMode.TrainMoving)
            {
                return occupied && !_enteredThisTick && AnyCartMovingByPosition();
            }

            return false;
        }

        /// <summary>
        /// Prefers the ZDO id, which is the same on every client. The instance id fallback is local
        /// to this process.
        /// </summary>
        private string GetEmitterId()
        {
            if (_nview != null && _nview.IsValid() && _nview.GetZDO() != null)
            {
                return _nview.GetZDO().m_uid.ToString();
            }

            return gameObject.GetInstanceID().ToString();
        }

        /// <summary>
        /// Both helpers create the runtime when it is missing and copy back its active name, so a
        /// later stop targets the name the runtime actually started.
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

        /// <summary>
        /// Clears a dead rail binding and retries the attach scan before asking the runtime to
        /// rebuild. This way a manual refresh can also connect a rail placed after load.
        /// </summary>
        public void RefreshReceiverCache()
        {
            ClearInvalidAttachedRailReference();

            if (_attachedRail == null)
                TryAttachRailByOverlapOnce();

            if (_signalRuntime == null)
                _signalRuntime = new BCSSignalEmitterRuntime(this);

            _signalRuntime.RefreshReceiverCache();
        }

        /// <summary>
        /// Forwarded to the runtime only if one exists; without a runtime there is no cache to
        /// drop.
        /// </summary>
        public void InvalidateReceiverCache()
        {
            if (_signalRuntime != null) _signalRuntime.InvalidateReceiverCache();
        }

        public void RemoveCachedReceiver(IBCSSignalReceiver receiver)
        {
            if (_signalRuntime != null) _signalRuntime.RemoveCachedReceiver(receiver);
        }

        /// <summary>
        /// May create the runtime on first use, for example when the hover text is built.
        /// </summary>
        private List<IBCSSignalReceiver> GetReceiverCache()
        {
            if (_signalRuntime == null)
                _signalRuntime = new BCSSignalEmitterRuntime(this);

            return _signalRuntime.GetReceiverCache();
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
        /// Each hover call records the time, which keeps the area marker visible and the range keys
        /// active for 0.25 s. The text is passed through Localization when an instance exists, and
        /// is returned as built otherwise. Range and maximum are rounded to whole metres by
        /// Mathf.RoundToInt, so 2.5 shows as 2.
        /// </summary>
        public string GetHoverText()
        {
            _lastHoverTime = Time.time;

            ShowAreaMarker();

            string signalName = string.IsNullOrEmpty(GetSignalName()) ? "<empty>" : GetSignalName();
            string railStatus = _attachedRail != null ? "Connected" : "Disconnected";

            int range = Mathf.RoundToInt(GetRange());
            int configuredMaxRange = Mathf.RoundToInt(GetConfiguredMaxRange());

            var sb = new System.Text.StringBuilder(256);
            sb.Append(m_name).Append(" (").Append(railStatus).Append(")");
            sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] Signal: ").Append(signalName);
            sb.Append("\n[<color=orange><b>Shift+$KEY_Use</b></color>] Mode: ").Append(GetMode());
            sb.Append("\n[<color=orange><b>Alt+$KEY_Use</b></color>] Refresh");
            sb.Append("\n[<color=orange><b>+ / -</b></color>] Range: ").Append(range).Append("/").Append(configuredMaxRange).Append("m");
            sb.Append("\nReceivers: ").Append(GetReceiverCache().Count);
            sb.Append("\nCarts: ").Append(_cartsInside.Count);

            return Localization.instance != null ? Localization.instance.Localize(sb.ToString()) : sb.ToString();
        }

        /// <summary>
        /// Rebuilds cart membership from scratch with an overlap of the detector box, replacing
        /// whatever the trigger callbacks collected since the last tick. It then sets this tick's
        /// entry and exit flags by comparing with the previous snapshot. Contact counts are also
        /// rebuilt, one per sensor collider hit. If there is no detector box, the lists stay empty
        /// and both flags stay false.
        /// </summary>
        private void ReconcileCartsInsideByOverlap()
        {
            _enteredThisTick = false;
            _exitedThisTick = false;

            _cartsInside.Clear();
            _cartContactCounts.Clear();

            if (_cartDetectorBox == null) ResolveTriggerReferences();
            if (_cartDetectorBox == null) return;

            Vector3 center = _cartDetectorBox.transform.TransformPoint(_cartDetectorBox.center);
            Vector3 halfExtents = new Vector3(
                Mathf.Abs(_cartDetectorBox.size.x * _cartDetectorBox.transform.lossyScale.x) * 0.5f,
                Mathf.Abs(_cartDetectorBox.size.y * _cartDetectorBox.transform.lossyScale.y) * 0.5f,
                Mathf.Abs(_cartDetectorBox.size.z * _cartDetectorBox.transform.lossyScale.z) * 0.5f);

            // Falls back to the default layers again in case the mask was cleared after Awake.
            int mask = m_cartDetectionMask.value != 0
                ? m_cartDetectionMask.value
                : LayerMask.GetMask("character_noenv", "vehicle");

            // Nonalloc overlap: receives results into the static buffer, clear them immediately after.

            int count = Physics.OverlapBoxNonAlloc(center, halfExtents, CartDetectorBuffer,
                _cartDetectorBox.transform.rotation, mask, QueryTriggerInteraction.Collide);

            for (int i = 0; i < count; i++)
            {
                Collider hit = CartDetectorBuffer[i];
                CartDetectorBuffer[i] = null;
                AddDetectedCartFromCollider(hit);
            }

            // A cart that is present now but missing from the snapshot is an entry. A cart that
            // has exited also loses its movement baseline.
            for (int i = 0; i < _cartsInside.Count; i++)
            {
                BCSCartRoot cart = _cartsInside[i];
                if (cart != null && !_previousCartsInside.Contains(cart))
                {
                    _enteredThisTick = true;
                }
            }

            for (int i = 0; i < _previousCartsInside.Count; i++)
            {
                BCSCartRoot cart = _previousCartsInside[i];
                if (cart != null && !_cartsInside.Contains(cart))
                {
                    _exitedThisTick = true;
                    _lastCartPositions.Remove(cart);
                }
            }

            // Snapshots this tick's rebuilt membership so the next tick finds entries and exits by
            // set difference. It is not taken from the list at the next tick's start, because the
            // relay callbacks have already added or removed the cart there.
            _previousCartsInside.Clear();

            for (int i = 0; i < _cartsInside.Count; i++)
            {
                BCSCartRoot cart = _cartsInside[i];
                if (cart != null) _previousCartsInside.Add(cart);
            }
        }

        /// <summary>
        /// Counts the same way as the enter callback but records no position. A new cart gets its
        /// baseline on its first movement check, which counts it as moving.
        /// </summary>
        private void AddDetectedCartFromCollider(Collider hit)
        {
            if (!IsCartSensorCollider(hit))
                return;

            BCSCartRoot cart = hit.GetComponentInParent<BCSCartRoot>();

            if (cart == null || !cart.gameObject.activeInHierarchy)
                return;

            if (_cartContactCounts.TryGetValue(cart, out int existing))
            {
                _cartContactCounts[cart] = existing + 1;
                return;
            }

            _cartContactCounts[cart] = 1;
            _cartsInside.Add(cart);
        }

        /// <summary>
        /// Only a plain press is handled: holding is ignored and non-players are refused. When the
        /// access check at the emitter fails, the interaction is consumed with no change. Shift
        /// cycles the mode, Alt rebuilds the receiver cache and reports the result, and a plain
        /// press opens a text prompt limited to 32 characters whose result arrives in SetText.
        /// </summary>
        public bool Interact(Humanoid human, bool hold, bool alt)
        {
            if (hold)
                return false;

            Player player = human as Player;

            if (player == null)
                return false;

            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
                return true;

            if (IsShiftHeld())
            {
                BCSSignalEmitterMode next = GetNextMode();
                SetMode(next);
                player.Message(MessageHud.MessageType.Center, "Signal mode: " + next.ToString());
                return true;
            }

            if (IsAltHeld())
            {
                RefreshReceiverCache();
                string statusText = _attachedRail != null ? "Connected" : "Disconnected";
                player.Message(MessageHud.MessageType.Center, "Refresh: " + statusText + " / Receivers: " + GetReceiverCache().Count.ToString());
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
        /// Trims whitespace, so a name made only of spaces becomes empty and turns the emitter off.
        /// </summary>
        public void SetText(string text)
        {
            SetSignalName(text == null ? string.Empty : text.Trim());
        }

        /// <summary>
        /// The three setters claim ownership when nobody owns the object and then send the RPC. The
        /// handlers ignore calls on a non-owner, so only the owner writes the ZDO.
        /// </summary>
        private void SetSignalName(string signalName)
        {
            if (_nview == null || !_nview.IsValid())
                return;

            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.InvokeRPC(RpcSetSignalName, signalName ?? string.Empty);
        }

        private void SetMode(BCSSignalEmitterMode mode)
        {
            if (_nview == null || !_nview.IsValid())
                return;

            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.InvokeRPC(RpcSetMode, (int)mode);
        }

        private void SetRange(float range)
        {
            if (_nview == null || !_nview.IsValid())
                return;

            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            // The range is clamped before sending as well as in the handler. Example: at 50 of 50
            // with a step of 1, pressing + sends 51, which is clamped back to 50.
            _nview.InvokeRPC(RpcSetRange, Mathf.Clamp(range, m_minRange, GetConfiguredMaxRange()));
        }

        /// <summary>
        /// Stops the signal under the old name before overwriting it, so receivers are not left on
        /// a name the emitter no longer sends. The edge state then restarts with a false condition
        /// and a cleared stillness clock. Clearing the observed name forces the visual refresh at
        /// the end.
        /// </summary>
        private void RPC_SetSignalName(long sender, string value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
                return;

            string oldSignalName = GetSignalName();

            if ((_previousCondition || GetEmitterActive()) && !string.IsNullOrEmpty(oldSignalName))
            {
                StopSignal(oldSignalName);
            }

            ZDO zdo = _nview.GetZDO();
            if (zdo == null)
                return;

            zdo.Set("hl_signal_name", value ?? string.Empty);
            _previousCondition = false;
            _previousOccupied = HasValidCartInside();
            _activeSignalName = string.Empty;
            _occupiedStillTime = 0f;

            InvalidateReceiverCache();
            SetEmitterActive(false);
            _lastObservedSignalName = null;
            UpdateNetworkVisualState();
        }

        /// <summary>
        /// Out-of-range values are clamped to 0..4. Any running signal is stopped under its active
        /// name, and the new mode starts with a false condition and a cleared stillness clock, so
        /// the first tick in the new mode can start a signal by itself.
        /// </summary>
        private void RPC_SetMode(long sender, int value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
                return;

            value = Mathf.Clamp(value, 0, 4);

            if (_previousCondition || GetEmitterActive())
            {
                StopSignal(_activeSignalName);
            }

            ZDO zdo = _nview.GetZDO();
            if (zdo == null)
                return;

            zdo.Set("hl_signal_emitter_mode", value);
            _previousCondition = false;
            _previousOccupied = HasValidCartInside();
            _occupiedStillTime = 0f;
            _activeSignalName = string.Empty;
            SetEmitterActive(false);
        }

        /// <summary>
        /// Stores the clamped range, resizes the marker and marks the receivers stale. The observed
        /// range is reset to -1, so the poll that follows reapplies the visuals.
        /// </summary>
        private void RPC_SetRange(long sender, float value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
                return;

            ZDO zdo = _nview.GetZDO();
            if (zdo == null)
                return;

            float range = Mathf.Clamp(value, m_minRange, GetConfiguredMaxRange());
            zdo.Set("hl_signal_emitter_range", range);

            UpdateAreaMarker();
            InvalidateReceiverCache();
            _lastObservedRange = -1f;
            UpdateNetworkVisualState();
        }

        public string GetSignalName()
        {
            if (_nview == null || !_nview.IsValid())
                return string.Empty;

            return _nview.GetZDO().GetString("hl_signal_name", string.Empty);
        }

        /// <summary>
        /// Stored ints are clamped to 0..4 before the cast, so any stored value maps to one of five
        /// modes. GetNextMode cycles through the same five, wrapping from 4 back to 0.
        /// </summary>
        public BCSSignalEmitterMode GetMode()
        {
            if (_nview == null || !_nview.IsValid())
                return BCSSignalEmitterMode.TrainOnSensor;

            int value = _nview.GetZDO().GetInt("hl_signal_emitter_mode", 0);
            value = Mathf.Clamp(value, 0, 4);
            return (BCSSignalEmitterMode)value;
        }

        /// <summary>
        /// Clamped on every read, so a lowered configured maximum also limits a larger range stored
        /// earlier. Example: a stored 40 with a maximum of 30 reads as 30.
        /// </summary>
        public float GetRange()
        {
            if (_nview == null || !_nview.IsValid())
                return m_defaultRange;

            return Mathf.Clamp(_nview.GetZDO().GetFloat("hl_signal_emitter_range", m_defaultRange), m_minRange, GetConfiguredMaxRange());
        }

        /// <summary>
        /// Works out the three-way state from the current name and the given flag, and changes only
        /// the objects whose active state differs.
        /// </summary>
        private void UpdateEmitterVisualState(bool signalActive)
        {
            bool hasSignal = !string.IsNullOrEmpty(GetSignalName());
            bool showDisabled = !hasSignal;
            bool showEnabled = hasSignal && !signalActive;
            bool showSignal = hasSignal && signalActive;

            if (_visualInitialized &&
                _lastShowDisabled == showDisabled &&
                _lastShowEnabled == showEnabled &&
                _lastShowSignal == showSignal)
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

        private BCSSignalEmitterMode GetNextMode()
        {
            return (BCSSignalEmitterMode)(((int)GetMode() + 1) % 5);
        }

        /// <summary>
        /// The range keys work only within 0.25 s of the last hover and when the access check
        /// passes. Equals and keypad plus raise the range, and minus and keypad minus lower it;
        /// each press sends one RPC.
        /// </summary>
        private void HandleRangeInput()
        {
            if (Time.time - _lastHoverTime > 0.25f)
                return;

            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
                return;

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
                return;

            UpdateAreaMarker();
            SetAreaMarkerVisible(true);
        }

        /// <summary>
        /// Hides the marker once 0.25 s have passed without a hover call.
        /// </summary>
        private void UpdateAreaMarkerVisibility()
        {
            if (Time.time - _lastHoverTime > 0.25f)
            {
                SetAreaMarkerVisible(false);
            }
        }

        /// <summary>
        /// Skips SetActive when both the cached flag and the object already match.
        /// </summary>
        private void SetAreaMarkerVisible(bool visible)
        {
            if (m_areaMarker == null)
            {
                _areaMarkerVisible = false;
                return;
            }

            if (_areaMarkerVisible == visible && m_areaMarker.gameObject.activeSelf == visible)
                return;

            _areaMarkerVisible = visible;
            m_areaMarker.gameObject.SetActive(visible);
        }

        private void UpdateAreaMarker()
        {
            if (m_areaMarker != null)
            {
                m_areaMarker.m_radius = GetRange();
            }
        }

        /// <summary>
        /// Matches by name on the collider and on its transform.
        /// </summary>
        private static bool IsCartSensorCollider(Collider other)
        {
            if (other == null)
                return false;

            if (other.name == CartSensorColliderName)
                return true;

            if (other.transform != null && other.transform.name == CartSensorColliderName)
                return true;

            return false;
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
        /// Interface members that forward to the private helpers above. Both net view getters
        /// return the same view.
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

        public ZNetView GetSignalEmitterNetView()
        {
            return _nview;
        }
    }
}
