/*
 * Drives one networked rail cart. Its id, coupler links, rail position and running and halting
 * flags live in the ZDO, and private fields cache the last values read. Switch handlers turn
 * player use into RPCs, and each RPC handler acts only on the owning peer before it toggles the
 * train, links or unlinks couplers, or aligns and flips the cart on the rail. Coupler ids form a
 * graph that breadth-first walks use to find the whole train, set running state on every car and
 * refuse links that would close a loop. Update refreshes visuals, audio, wheel rotation and link
 * effects.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace DalmeRia
{
    public class BCSCartRoot : MonoBehaviour
    {
        /// <summary>
        /// Network view whose ZDO holds all shared cart state. When it is null or invalid, the
        /// getters fall back to cached fields or defaults. Some setters then update only the cache,
        /// and others return without doing anything.
        /// </summary>
        private ZNetView _nview;

        [Header("Cart")]
        public BCSCartType m_cartType = BCSCartType.Powered;
        /// <summary>
        /// Used only when either pose point is missing; GetApproxHalfLength then halves it, so 1.8
        /// gives 0.9.
        /// </summary>
        public float m_cartLength = 1.8f;
        /// <summary>
        /// Gap added between two coupler points in GetPreferredFollowDistanceTo. It is floored at
        /// 0.05 there, or at 0.1 when no other cart is given.
        /// </summary>
        public float m_followDistance = 0.1f;
        public bool m_allowRuntimeAdditions = true;
        /// <summary>
        /// X and Y scale the link effect directly, while Z is multiplied by the measured gap
        /// between the two coupler points.
        /// </summary>
        public Vector3 m_connectionEffectScale = new Vector3(1f, 1f, 1f);

        [Header("Movement Effects")]
        public EffectList m_moveStartEffects = new EffectList();
        public EffectList m_moveStopEffects = new EffectList();
        /// <summary>
        /// Also decides whether the halting start effects in TriggerHaltingVisual are parented to
        /// the cart.
        /// </summary>
        public bool m_attachMoveEffectsToCart = true;

        [Header("Jump Rider Effects")]
        public bool m_enableJumpRiderEffects = true;
        public bool m_attachJumpRiderEffectsToCart = true;
        /// <summary>
        /// Launch and landing keep separate timers, so a launch and a landing may play close
        /// together, but a second launch within 0.35 s is dropped.
        /// </summary>
        public float m_jumpEffectCooldown = 0.35f;
        public EffectList m_jumpLaunchRiderEffects = new EffectList();
        public EffectList m_jumpLandRiderEffects = new EffectList();
        /// <summary>
        /// The local player counts as riding when within this distance of the chair attach point;
        /// IsLocalPlayerRidingThisCart floors it at 0.05.
        /// </summary>
        public float m_jumpSeatDetectionRadius = 0.35f;

        private string _lastJumpRailId = string.Empty;
        /// <summary>
        /// Starts far in the past so the first launch or landing effect always passes the cooldown
        /// check.
        /// </summary>
        private float _lastJumpLaunchEffectTime = -999f;
        private float _lastJumpLandEffectTime = -999f;

        [Header("Halting Visual")]
        public float m_minHaltingVisualDuration = 1.25f;
        public EffectList m_haltingStartEffects = new EffectList();

        [Header("Switches")]
        public Switch m_frontCouplerSwitch;
        public Switch m_backCouplerSwitch;
        public Switch m_engineSwitch;

        [Header("Optional Child References")]
        public GameObject m_containerObject;
        /// <summary>
        /// Overwritten by ResolveOptionalReferences whenever m_containerObject is set, so an
        /// inspector value here only matters when that object is empty.
        /// </summary>
        public Container m_container;
        public GameObject m_seatObject;
        public Chair m_chair;

        [Header("Connection Point")]
        public Transform m_frontPosePoint;
        public Transform m_backPosePoint;

        [Header("References")]
        public Transform m_frontCouplerPoint;
        public Transform m_backCouplerPoint;

        [Header("Visual State Objects")]
        public GameObject m_powerEnabledObject;
        public GameObject m_isMovingObject;
        public GameObject m_isHaltingObject;
        public GameObject m_powerDisabledObject;

        [Header("Connection Effect")]
        public GameObject m_connectionPrefab;

        [Header("Animation")]
        public Transform[] m_wheelAnimators;
        /// <summary>
        /// With 360, one meter of local motion turns each wheel one full revolution.
        /// </summary>
        public float m_wheelRotationDegreesPerMeter = 360f;
        /// <summary>
        /// Lower bound for the smoothed rail speed, and the value the speed is reset to when
        /// tracking restarts on a new rail.
        /// </summary>
        public float m_minWheelAnimationSpeed = 0.75f;
        /// <summary>
        /// Upper bound for the smoothed rail speed; if it is below the minimum, the minimum is used
        /// as the bound.
        /// </summary>
        public float m_maxWheelAnimationSpeed = 3f;
        /// <summary>
        /// Multiplied by Time.deltaTime as the lerp factor toward the measured speed; floored at
        /// 0.01.
        /// </summary>
        public float m_wheelAnimationSpeedResponse = 8f;
        /// <summary>
        /// Lerp rate back toward a speed of 1 while stopped or halting; floored at 0.01.
        /// </summary>
        public float m_wheelAnimationIdleReturnSpeed = 10f;

        [Header("Debug")]
        public bool m_enableDebugLogs = false;
        /// <summary>
        /// Used only until BCSConfig is initialized; after that the config radius wins. Floored at
        /// 0.01.
        /// </summary>
        public float m_autoCoupleRadius = 0.35f;
        /// <summary>
        /// Auto-coupling needs both this flag and BCSConfig.AutoCouplingEnabled.
        /// </summary>
        public bool m_enableAutoCouple = true;

        /// <summary>
        /// Last values read from or written to the ZDO, returned when no valid ZDO is available and
        /// read directly by OnDestroy.
        /// </summary>
        private string _cachedCartId = string.Empty;
        private string _cachedFrontCartId = string.Empty;
        private string _cachedBackCartId = string.Empty;
        private string _cachedCurrentRailId = string.Empty;

        /// <summary>
        /// When false, the next SetRailPosition only seeds the tracker and plays no jump effect.
        /// </summary>
        private bool _jumpTrackerInitialized = false;
        private float _lastJumpDistance = 0f;
        /// <summary>
        /// Reused for every auto-couple scan, so scanning allocates no new list.
        /// </summary>
        private readonly List<BCSCartRoot> _autoCoupleCandidatesScratch = new List<BCSCartRoot>(64);
        /// <summary>
        /// Awake, Start and ForceRefreshReferences all call HookSwitches; this flag keeps handlers
        /// from being added twice.
        /// </summary>
        private bool _switchesHooked = false;
        /// <summary>
        /// Snapshot compared in UpdateVisualState so the full visual refresh runs only when an
        /// input changes.
        /// </summary>
        private bool _lastMovingState = false;
        private bool _lastPowerEnabledState = false;
        private bool _lastHaltingState = false;
        /// <summary>
        /// Stays false until the first UpdateVisualStateImmediate, which sets it and skips the move
        /// start and stop effects on that pass.
        /// </summary>
        private bool _movementStateInitialized = false;

        /// <summary>
        /// Link effect instances owned by this cart, at most one per side; destroyed on disable,
        /// destroy, or when the link can no longer be drawn.
        /// </summary>
        private GameObject _frontConnectionEffect;
        private GameObject _backConnectionEffect;

        /// <summary>
        /// Last values passed to ApplyWheelAnimationState. A speed of -1 makes the first comparison
        /// always count as a change.
        /// </summary>
        private bool _lastWheelForward = false;
        private bool _lastWheelBackward = false;
        private float _lastAppliedWheelAnimSpeed = -1f;
        private string _lastWheelRailId = string.Empty;

        /// <summary>
        /// Rail distance at the previous speed sample; only differences on the same rail id are
        /// used.
        /// </summary>
        private float _lastDistanceOnRail = 0f;
        private bool _wheelDirectionInitialized = false;
        private Vector3 _lastWheelWorldPosition;
        /// <summary>
        /// Signed local Z movement over the last running frame: positive is toward the cart's
        /// front, negative toward its back.
        /// </summary>
        private float _lastSignedLocalWheelMotion = 0f;
        private bool _wheelSpeedInitialized = false;
        private float _currentWheelAnimSpeed = 1f;

        /// <summary>
        /// Optional companion component that gets first chance at engine switch use and adds text
        /// to the engine hover.
        /// </summary>
        private BCSPowerCartControls _powerControls;

        /// <summary>
        /// RPC names registered in Awake; senders and receivers must use the same strings.
        /// </summary>
        private const string RpcToggleTrain = "RPC_ToggleTrain";
        private const string RpcFlipCart = "RPC_FlipDisconnected";
        private const string RpcAlignCart = "RPC_AlignToCurrentRail";
        private const string RpcConnectCouplers = "RPC_ConnectCouplers";
        private const string RpcDisconnectCoupler = "RPC_DisconnectCoupler";

        /// <summary>
        /// Order matters. The net view must exist before RPC registration and before
        /// ResolveOptionalReferences points the container at it. The id must exist before registry
        /// registration so FindById can resolve this cart. Audio caching needs the state objects
        /// assigned. The first visual pass then initializes the movement state without playing
        /// effects.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (_nview != null)
            {
                _nview.Register(RpcToggleTrain, RPC_ToggleTrain);
                _nview.Register(RpcFlipCart, RPC_FlipDisconnected);
                _nview.Register(RpcAlignCart, RPC_AlignToCurrentRail);
                // The int parameters carry coupler sides as raw enum values, which
                // BCSCommonUtility.DecodeCouplerSide turns back on the receiving owner.
                _nview.Register<int, string, int>(RpcConnectCouplers, RPC_ConnectCouplers);
                _nview.Register<int>(RpcDisconnectCoupler, RPC_DisconnectCoupler);
            }

            ResolveOptionalReferences();
            EnsureCartId();
            HookSwitches();
            CacheStateAudioSources();
            // After registration, other carts can find this one by id for links, train walks and
            // auto-coupling.
            BCSCartRegistry.Register(this);
            InitializeWheelAnimationTracking();

            // The first call marks movement as initialized, so spawning a cart that is already
            // running does not play a move start effect.
            UpdateVisualStateImmediate();
            UpdateWheelAnimationSpeed();
            UpdateAnimationStateImmediate();
            UpdateConnectionVisualsImmediate();

            _powerControls = GetComponent<BCSPowerCartControls>();

            Log("Awake done. cartType=" + m_cartType +
                " cartId=" + BCSCommonUtility.SafeString(GetCartId()) +
                " railId=" + BCSCommonUtility.SafeString(GetCurrentRailId()) +
                " engineSwitch=" + BCSCommonUtility.SafeName(m_engineSwitch) +
                " frontSwitch=" + BCSCommonUtility.SafeName(m_frontCouplerSwitch) +
                " backSwitch=" + BCSCommonUtility.SafeName(m_backCouplerSwitch));
        }

        /// <summary>
        /// Repeats reference resolution in case child objects changed between Awake and Start.
        /// HookSwitches returns early if Awake already hooked.
        /// </summary>
        private void Start()
        {
            ResolveOptionalReferences();
            HookSwitches();

            Log("Start done. container=" + BCSCommonUtility.SafeName(m_container) +
                " seat=" + BCSCommonUtility.SafeName(m_chair) +
                " rootNviewValid=" + (_nview != null && _nview.IsValid()));
        }

        /// <summary>
        /// Works from the cached ids, because ZDO reads may no longer be possible during teardown.
        /// </summary>
        private void OnDestroy()
        {
            string cartIdSnapshot = _cachedCartId;
            string frontIdSnapshot = _cachedFrontCartId;
            string backIdSnapshot = _cachedBackCartId;
            bool shouldCleanupNetworkLinks = ShouldCleanupNetworkLinksOnDestroy();

            DestroyAllConnectionEffects();
            UnhookSwitches();
            BCSCartRegistry.Unregister(this);
            // Drops any pending two-step link that was started from this cart, so a later second
            // click cannot target it.
            BCSCartPendingLinkManager.ClearByCartId(cartIdSnapshot);

            // A hidden container that still holds items is made active again.
            if (m_containerObject != null && m_container != null && HasStoredItems())
            {
                m_containerObject.SetActive(true);
            }

            Log("OnDestroy cleanupNetworkLinks=" + shouldCleanupNetworkLinks);
        }

        /// <summary>
        /// Pairs with RestoreContainerAfterUnload. It returns true only when a container with a
        /// non-null inventory is found. previousActiveState is the object's original activeSelf, or
        /// true when there is no container object. The caller passes it back to the restore call
        /// afterwards.
        /// </summary>
        public bool TryPrepareContainerForUnload(out Container container, out bool previousActiveState, out bool restoreActiveState)
        {
            container = null;
            previousActiveState = true;
            restoreActiveState = false;

            // No container object: nothing is activated, and the container is found on the cart or
            // its children.
            if (m_containerObject == null)
            {
                ResolveOptionalReferences();
                container = m_container;
                if (container != null)
                {
                    BCSContainerInitUtility.EnsureInitialized(container, _nview);
                }

                return container != null && container.GetInventory() != null;
            }

            previousActiveState = m_containerObject.activeSelf;
            // A hidden container object is activated before it is resolved and initialized;
            // restoreActiveState tells the caller it must be hidden again.
            if (!previousActiveState)
            {
                m_containerObject.SetActive(true);
                restoreActiveState = true;
            }

            ResolveOptionalReferences();
            container = m_container;
            if (container != null)
            {
                BCSContainerInitUtility.EnsureInitialized(container, _nview);
            }

            return container != null && container.GetInventory() != null;
        }

        /// <summary>
        /// Does nothing without a container object; otherwise it reapplies the saved active state
        /// and re-resolves references.
        /// </summary>
        public void RestoreContainerAfterUnload(bool previousActiveState)
        {
            if (m_containerObject == null)
            {
                return;
            }

            m_containerObject.SetActive(previousActiveState);
            ResolveOptionalReferences();
        }

        /// <summary>
        /// A null view yields true, an invalid view false, and a valid one true only on the owning
        /// peer.
        /// </summary>
        private bool ShouldCleanupNetworkLinksOnDestroy()
        {
            if (_nview == null)
            {
                return true;
            }

            if (!_nview.IsValid())
            {
                return false;
            }

            return _nview.IsOwner();
        }

        /// <summary>
        /// Moving carts check their state and update wheels and couplers every frame. Idle carts
        /// only check their state and refresh couplers on a timer.
        /// </summary>
        private void Update()
        {
            bool movingNow = IsRunning();
            // Each check reads the link ids from the ZDO, so links made on another peer show up
            // here on the next frame.
            bool connectedNow = HasFrontConnection() || HasBackConnection();

            if (movingNow)
            {
                UpdateVisualState();
                UpdateWheelAnimationDirection();
                UpdateWheelAnimationSpeed();
                UpdateAnimationState();

                if (connectedNow)
                {
                    UpdateConnectionVisuals();
                }
            }
            else
            {
                // The idle path skips wheel direction and speed sampling. ApplyWheelAnimationState
                // also returns early when not running, so wheels stay still.
                UpdateIdleVisualTick();

                if (connectedNow)
                {
                    UpdateConnectionVisualsIdleTick();
                }
            }
        }

        private void UpdateIdleVisualTick()
        {
            UpdateVisualState();
            UpdateAnimationState();
        }

        public ZNetView GetNetView()
        {
            return _nview;
        }

        /// <summary>
        /// Only a non-empty ZDO id replaces the cache, so an id generated locally before a ZDO
        /// existed survives until the ZDO provides one.
        /// </summary>
        public string GetCartId()
        {
            ZDO zdo = GetValidZdo();
            if (zdo != null)
            {
                string id = zdo.GetString("hl_cart_id", string.Empty);
                if (!string.IsNullOrEmpty(id))
                {
                    _cachedCartId = id;
                }
            }

            return _cachedCartId;
        }

        public bool IsPowered()
        {
            return m_cartType == BCSCartType.Powered;
        }

        /// <summary>
        /// Unlike GetCartId, an empty ZDO value also overwrites the cache, so an unlink written by
        /// another peer clears the cached link here.
        /// </summary>
        public string GetFrontCartId()
        {
            ZDO zdo = GetValidZdo();
            if (zdo != null)
            {
                _cachedFrontCartId = zdo.GetString("hl_front_cart_id", string.Empty);
            }

            return _cachedFrontCartId;
        }

        public string GetBackCartId()
        {
            ZDO zdo = GetValidZdo();
            if (zdo != null)
            {
                _cachedBackCartId = zdo.GetString("hl_back_cart_id", string.Empty);
            }

            return _cachedBackCartId;
        }

        /// <summary>
        /// Null becomes empty, which means the side is free. Without a ZDO only the cache changes.
        /// With one, ownership is claimed before writing.
        /// </summary>
        public void SetFrontCartId(string cartId)
        {
            string safeValue = cartId ?? string.Empty;
            ZDO zdo = GetValidZdo();
            if (zdo == null)
            {
                _cachedFrontCartId = safeValue;
                return;
            }

            ClaimOwnershipIfNeeded();
            zdo.Set("hl_front_cart_id", safeValue);
            _cachedFrontCartId = safeValue;
        }

        public void SetBackCartId(string cartId)
        {
            string safeValue = cartId ?? string.Empty;
            ZDO zdo = GetValidZdo();
            if (zdo == null)
            {
                _cachedBackCartId = safeValue;
                return;
            }

            ClaimOwnershipIfNeeded();
            zdo.Set("hl_back_cart_id", safeValue);
            _cachedBackCartId = safeValue;
        }

        /// <summary>
        /// A side counts as connected when any non-empty id is stored; the linked cart is not
        /// checked for existence.
        /// </summary>
        public bool HasFrontConnection()
        {
            return !string.IsNullOrEmpty(GetFrontCartId());
        }

        public bool HasBackConnection()
        {
            return !string.IsNullOrEmpty(GetBackCartId());
        }

        public bool HasBothConnections()
        {
            return HasFrontConnection() && HasBackConnection();
        }

        // Engine can only start from an end cart.
        // A wagon in the middle can never become an engine.
        public bool CanBeDominantEngine()
        {
            if (!IsPowered())
            {
                return false;
            }

            return !HasBothConnections();
        }

        // Travel direction is based on the free end side.
        // 0 connections or only back connected => move toward Front
        // only front connected => move toward Back
        public bool ShouldMoveTowardFront()
        {
            // Non-dominant carts report false, and GetDerivedTravelReversedOnRail then inverts
            // their reversed flag.
            if (!CanBeDominantEngine())
            {
                return false;
            }

            if (!HasFrontConnection() && !HasBackConnection())
            {
                return true;
            }

            return !HasFrontConnection();
        }

        public string GetCurrentRailId()
        {
            ZDO zdo = GetValidZdo();
            if (zdo != null)
            {
                _cachedCurrentRailId = zdo.GetString("hl_current_rail_id", string.Empty);
            }

            return _cachedCurrentRailId;
        }

        /// <summary>
        /// The stored float goes through BCSCommonUtility.SanitizeFloat with a fallback of 0.
        /// Without a ZDO the result is 0.
        /// </summary>
        public float GetDistanceOnRail()
        {
            ZDO zdo = GetValidZdo();
            if (zdo == null)
            {
                return 0f;
            }

            return BCSCommonUtility.SanitizeFloat(zdo.GetFloat("hl_distance_on_rail", 0f), 0f);
        }

        public bool IsReversedOnRail()
        {
            ZDO zdo = GetValidZdo();
            if (zdo == null)
            {
                return false;
            }

            return zdo.GetBool("hl_reversed_on_rail", false);
        }

        /// <summary>
        /// While stopped, the direction is always derived from the current links and reversed flag.
        /// While running, the value written by SetRunningStateLocal at start is returned, so the
        /// direction stays fixed for the whole run even if the derived value changes.
        /// </summary>
        public bool GetTravelReversedOnRail()
        {
            bool derivedTravelReversed = GetDerivedTravelReversedOnRail();

            ZDO zdo = GetValidZdo();
            if (zdo == null)
            {
                return derivedTravelReversed;
            }

            if (!IsRunning())
            {
                return derivedTravelReversed;
            }

            return zdo.GetBool("hl_travel_reversed_on_rail", derivedTravelReversed);
        }

        /// <summary>
        /// A cart heading toward its front keeps its reversed flag; heading toward its back inverts
        /// it. Example: reversed false and only the front linked means heading back, so the result
        /// is true.
        /// </summary>
        public bool GetDerivedTravelReversedOnRail()
        {
            bool reversedOnRail = IsReversedOnRail();
            return ShouldMoveTowardFront() ? reversedOnRail : !reversedOnRail;
        }

        public void SetTravelReversedOnRail(bool travelReversed)
        {
            ZDO zdo = GetValidZdo();
            if (zdo == null)
            {
                return;
            }

            ClaimOwnershipIfNeeded();
            zdo.Set("hl_travel_reversed_on_rail", travelReversed);
        }

        /// <summary>
        /// Without a valid ZDO the cart reads as stopped, which also makes IsCartMoving false.
        /// </summary>
        public bool IsRunning()
        {
            ZDO zdo = GetValidZdo();
            if (zdo == null)
            {
                return false;
            }

            return zdo.GetBool("hl_running", false);
        }

        public bool IsHalting()
        {
            ZDO zdo = GetValidZdo();
            if (zdo == null)
            {
                return false;
            }

            return zdo.GetBool("hl_halting", false);
        }

        public string GetActiveEngineId()
        {
            ZDO zdo = GetValidZdo();
            if (zdo == null)
            {
                return string.Empty;
            }

            return zdo.GetString("hl_active_engine_id", string.Empty);
        }

        /// <summary>
        /// The previous rail id, distance and travel direction are read before writing so
        /// HandleJumpRiderEffects can compare old and new. The new travel direction is read after
        /// the write, so a stopped cart derives it from the new reversed flag.
        /// </summary>
        public void SetRailPosition(string railId, float distanceOnRail, bool reversed)
        {
            string previousRailId = GetCurrentRailId();
            float previousDistance = GetDistanceOnRail();
            bool previousTravelReversed = GetTravelReversedOnRail();

            string safeRailId = railId ?? string.Empty;
            float safeDistance = BCSCommonUtility.SanitizeFloat(distanceOnRail, 0f);

            ZDO zdo = GetValidZdo();
            if (zdo == null)
            {
                _cachedCurrentRailId = safeRailId;
                // Without a ZDO only the rail id is cached; distance and reversed flag are not
                // stored anywhere, and the old travel direction is passed as the new one.
                HandleJumpRiderEffects(previousRailId, previousDistance, previousTravelReversed, safeRailId, safeDistance, previousTravelReversed);
                return;
            }

            ClaimOwnershipIfNeeded();
            zdo.Set("hl_current_rail_id", safeRailId);
            zdo.Set("hl_distance_on_rail", safeDistance);
            zdo.Set("hl_reversed_on_rail", reversed);
            _cachedCurrentRailId = safeRailId;

            bool currentTravelReversed = GetTravelReversedOnRail();
            HandleJumpRiderEffects(previousRailId, previousDistance, previousTravelReversed, safeRailId, safeDistance, currentTravelReversed);
        }

        /// <summary>
        /// Setting halting true also starts the minimum-duration halting visual. Setting it false
        /// leaves that timer running, so the halting visual can outlast the flag.
        /// </summary>
        public void SetHaltingStateLocal(bool halting)
        {
            ZDO zdo = GetValidZdo();
            if (zdo == null)
            {
                return;
            }

            ClaimOwnershipIfNeeded();
            zdo.Set("hl_halting", halting);

            if (halting)
            {
                TriggerHaltingVisual();
            }

            UpdateVisualStateImmediate();
            UpdateAnimationStateImmediate();
            Log("SetHaltingStateLocal halting=" + halting +
                " haltingObject=" + BCSCommonUtility.SafeName(m_isHaltingObject) +
                " visualUntil=" + _haltingVisualUntil.ToString("0.###"));
        }

        /// <summary>
        /// Snaps the cart to rail.GetClosestCenteredDistance of its stored distance, then places it
        /// with the rail pose. The result is written back through SetRailPosition, which may also
        /// run the jump effect checks. An empty rail id, an unknown rail or a failed pose leaves
        /// everything unchanged.
        /// </summary>
        public void AlignToCurrentRail()
        {
            string railId = GetCurrentRailId();
            if (string.IsNullOrEmpty(railId))
            {
                LogWarn("AlignToCurrentRail: current rail id empty");
                return;
            }

            BCSRailPiece rail = BCSRailRegistry.FindById(railId);
            if (rail == null)
            {
                LogWarn("AlignToCurrentRail: rail not found for id=" + railId);
                return;
            }

            float safeDistance = rail.GetClosestCenteredDistance(GetDistanceOnRail());
            safeDistance = BCSCommonUtility.SanitizeFloat(safeDistance, 0f);

            Vector3 pos;
            Quaternion rot;
            if (!rail.GetPose(safeDistance, out pos, out rot))
            {
                LogWarn("AlignToCurrentRail: rail.GetPose failed");
                return;
            }

            if (IsReversedOnRail())
            {
                // A cart reversed on the rail faces opposite to the rail's pose, so it gets an
                // extra 180 degree turn around the vertical axis.
                rot = rot * Quaternion.Euler(0f, 180f, 0f);
            }

            transform.position = pos;
            transform.rotation = rot;

            SetRailPosition(rail.GetRailId(), safeDistance, IsReversedOnRail());
        }

        /// <summary>
        /// The flipped flag is written first, so AlignToCurrentRail reads it and applies the 180
        /// degree turn.
        /// </summary>
        public void FlipOnCurrentRail()
        {
            SetRailPosition(
                GetCurrentRailId(),
                GetDistanceOnRail(),
                !IsReversedOnRail()
            );

            AlignToCurrentRail();
        }

        /// <summary>
        /// Each side is unlinked on both carts through TryDisconnectSide, and then the link effects
        /// are refreshed.
        /// </summary>
        public void DisconnectAllCouplers()
        {
            if (HasFrontConnection())
            {
                TryDisconnectSide(BCSCartCouplerSide.Front);
            }

            if (HasBackConnection())
            {
                TryDisconnectSide(BCSCartCouplerSide.Back);
            }

            UpdateConnectionVisualsImmediate();
        }

        /// <summary>
        /// Marks every car in the connected train as running with this cart's id as the active
        /// engine. It is blocked for carts that are unpowered, in the middle of a train, or without
        /// an id.
        /// </summary>
        public void StartTrain()
        {
            if (!CanBeDominantEngine())
            {
                LogWarn("StartTrain blocked: CanBeDominantEngine == false");
                return;
            }

            string cartId = GetCartId();
            if (string.IsNullOrEmpty(cartId))
            {
                LogWarn("StartTrain blocked: cart id empty");
                return;
            }

            SetRunningForConnectedTrain(true, cartId);
            DebugEngineState("StartTrain after SetRunningForConnectedTrain");
        }

        /// <summary>
        /// Clears running and the engine id on every car in the train; SetRunningStateLocal also
        /// clears the halting flag on each.
        /// </summary>
        public void StopTrain()
        {
            SetRunningForConnectedTrain(false, string.Empty);
            DebugEngineState("StopTrain after SetRunningForConnectedTrain");
        }

        /// <summary>
        /// A pre-check on the requesting peer that mirrors ToggleTrainOwned and explains refusals
        /// to the player. The RPC runs only on the owner, which checks again. A true result means
        /// the request was sent, not that the train changed state.
        /// </summary>
        public bool RequestToggleTrain(Player player)
        {
            if (player == null)
            {
                LogWarn("RequestToggleTrain failed: player == null");
                return false;
            }

            if (_nview == null || !_nview.IsValid())
            {
                player.Message(MessageHud.MessageType.Center, "Cart network view invalid");
                LogWarn("RequestToggleTrain failed: nview invalid");
                return false;
            }

            DebugEngineState("RequestToggleTrain begin");

            if (!IsPowered())
            {
                player.Message(MessageHud.MessageType.Center, "This cart has no engine");
                LogWarn("RequestToggleTrain blocked: IsPowered == false");
                return false;
            }

            string cartId = GetCartId();
            if (string.IsNullOrEmpty(cartId))
            {
                player.Message(MessageHud.MessageType.Center, "Cart has no id");
                LogWarn("RequestToggleTrain blocked: cart id empty");
                return false;
            }

            bool chainRunning = IsAnyCartInConnectedTrainRunning();
            string activeEngineId = GetConnectedTrainActiveEngineId();

            Log("RequestToggleTrain chainRunning=" + chainRunning +
                " activeEngineId=" + BCSCommonUtility.SafeString(activeEngineId) +
                " hasFront=" + HasFrontConnection() +
                " hasBack=" + HasBackConnection() +
                " canBeDominant=" + CanBeDominantEngine() +
                " currentRail=" + BCSCommonUtility.SafeString(GetCurrentRailId()));

            // For a running train: the active engine's own switch stops it. A different
            // end-of-train powered cart takes over, because StartTrain rewrites the engine id on
            // every car. A middle cart is refused.
            if (chainRunning)
            {
                if (activeEngineId == cartId)
                {
                    _nview.InvokeRPC(RpcToggleTrain);
                    player.Message(MessageHud.MessageType.Center, "Train stopped");
                    return true;
                }

                if (!CanBeDominantEngine())
                {
                    player.Message(MessageHud.MessageType.Center, "Engine must be at train end");
                    LogWarn("RequestToggleTrain blocked while running: engine is not at train end");
                    return false;
                }

                _nview.InvokeRPC(RpcToggleTrain);
                player.Message(MessageHud.MessageType.Center, "Engine switched");
                return true;
            }

            if (!CanBeDominantEngine())
            {
                player.Message(MessageHud.MessageType.Center, "Engine must be at train end");
                LogWarn("RequestToggleTrain blocked: CanBeDominantEngine == false");
                return false;
            }

            // Starting a stopped train also needs a rail id, while taking over a running train
            // does not.
            if (string.IsNullOrEmpty(GetCurrentRailId()))
            {
                player.Message(MessageHud.MessageType.Center, "Cart is not on rail");
                LogWarn("RequestToggleTrain blocked: current rail id empty");
                return false;
            }

            _nview.InvokeRPC(RpcToggleTrain);
            player.Message(MessageHud.MessageType.Center, "Train started");
            return true;
        }

        /// <summary>
        /// Only the owning peer acts; the sender id is not used.
        /// </summary>
        private void RPC_ToggleTrain(long sender)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            ToggleTrainOwned();
        }

        /// <summary>
        /// The same decision tree as RequestToggleTrain without player messages. It works on this
        /// peer's view of the chain and its ZDO values, and the RPC handler ignores the return
        /// value.
        /// </summary>
        private bool ToggleTrainOwned()
        {
            DebugEngineState("ToggleTrainOwned begin");

            if (!IsPowered())
            {
                LogWarn("ToggleTrainOwned blocked: IsPowered == false");
                return false;
            }

            string cartId = GetCartId();
            if (string.IsNullOrEmpty(cartId))
            {
                LogWarn("ToggleTrainOwned blocked: cart id empty");
                return false;
            }

            bool chainRunning = IsAnyCartInConnectedTrainRunning();
            string activeEngineId = GetConnectedTrainActiveEngineId();

            Log("ToggleTrainOwned chainRunning=" + chainRunning +
                " activeEngineId=" + BCSCommonUtility.SafeString(activeEngineId) +
                " hasFront=" + HasFrontConnection() +
                " hasBack=" + HasBackConnection() +
                " canBeDominant=" + CanBeDominantEngine() +
                " currentRail=" + BCSCommonUtility.SafeString(GetCurrentRailId()));

            if (chainRunning)
            {
                if (activeEngineId == cartId)
                {
                    StopTrain();
                    return true;
                }

                if (!CanBeDominantEngine())
                {
                    LogWarn("ToggleTrainOwned blocked while running: engine is not at train end");
                    return false;
                }

                StartTrain();
                return true;
            }

            if (!CanBeDominantEngine())
            {
                LogWarn("ToggleTrainOwned blocked: CanBeDominantEngine == false");
                return false;
            }

            if (string.IsNullOrEmpty(GetCurrentRailId()))
            {
                LogWarn("ToggleTrainOwned blocked: current rail id empty");
                return false;
            }

            StartTrain();
            return true;
        }

        /// <summary>
        /// Re-fetches the net view and companion components. HookSwitches returns early once
        /// hooked, so this subscribes switches only if none were hooked before.
        /// </summary>
        public void ForceRefreshReferences()
        {
            _nview = GetComponent<ZNetView>();
            ResolveOptionalReferences();
            HookSwitches();
            _powerControls = GetComponent<BCSPowerCartControls>();

            Log("ForceRefreshReferences done. engineSwitch=" +
                BCSCommonUtility.SafeName(m_engineSwitch) +
                " container=" + BCSCommonUtility.SafeName(m_container) +
                " chair=" + BCSCommonUtility.SafeName(m_chair));
        }

        /// <summary>
        /// Writes a one-line snapshot of ZDO state, derived engine rules and wheel tracking through
        /// Log, so it prints only when debug logging is on.
        /// </summary>
        public void DebugEngineState(string source)
        {
            Log(source +
                " | cartId=" + BCSCommonUtility.SafeString(GetCartId()) +
                " | railId=" + BCSCommonUtility.SafeString(GetCurrentRailId()) +
                " | running=" + IsRunning() +
                " | halting=" + IsHalting() +
                " | activeEngineId=" + BCSCommonUtility.SafeString(GetActiveEngineId()) +
                " | front=" + BCSCommonUtility.SafeString(GetFrontCartId()) +
                " | back=" + BCSCommonUtility.SafeString(GetBackCartId()) +
                " | isPowered=" + IsPowered() +
                " | canBeDominant=" + CanBeDominantEngine() +
                " | towardFront=" + ShouldMoveTowardFront() +
                " | reversedOnRail=" + IsReversedOnRail() +
                " | localWheelMotion=" + _lastSignedLocalWheelMotion.ToString("0.#####") +
                " | wheelForwardVisual=" + IsThisCartMovingForwardVisually() +
                " | wheelBackwardVisual=" + IsThisCartMovingBackwardVisually() +
                " | wheelAnimSpeed=" + _currentWheelAnimSpeed.ToString("0.###") +
                " | approxHalfLength=" + GetApproxHalfLength().ToString("0.###") +
                " | nviewValid=" + (_nview != null && _nview.IsValid()) +
                " | isOwner=" + (_nview != null && _nview.IsValid() && _nview.IsOwner()));
        }

        /// <summary>
        /// With pose points 2.0 m apart the result is 1.0. Without them, 1.8 * 0.5 = 0.9. The
        /// result is never below 0.05.
        /// </summary>
        public float GetApproxHalfLength()
        {
            if (m_frontPosePoint != null && m_backPosePoint != null)
            {
                float dist = Vector3.Distance(m_frontPosePoint.position, m_backPosePoint.position);
                return Mathf.Max(0.05f, BCSCommonUtility.SanitizeFloat(dist * 0.5f, 0.5f));
            }

            return Mathf.Max(0.05f, BCSCommonUtility.SanitizeFloat(m_cartLength, 1f) * 0.5f);
        }

        /// <summary>
        /// Uses the absolute local Z of the coupler point, so a back coupler at local z -1.1 gives
        /// 1.1. A missing point falls back to the approximate half length.
        /// </summary>
        public float GetCenterToCouplerDistance(BCSCartCouplerSide side)
        {
            Transform point = side == BCSCartCouplerSide.Front ? m_frontCouplerPoint : m_backCouplerPoint;
            if (point == null)
            {
                return GetApproxHalfLength();
            }

            Vector3 local = transform.InverseTransformPoint(point.position);
            return Mathf.Max(0.05f, Mathf.Abs(BCSCommonUtility.SanitizeFloat(local.z, GetApproxHalfLength())));
        }

        /// <summary>
        /// By default this cart's back coupler follows the other cart's front coupler.
        /// </summary>
        public float GetPreferredFollowDistanceTo(BCSCartRoot other)
        {
            return GetPreferredFollowDistanceTo(other, BCSCartCouplerSide.Back, BCSCartCouplerSide.Front);
        }

        /// <summary>
        /// Center-to-center spacing for a linked pair. Example: my back coupler 1.0 from center,
        /// the other's front 0.9, follow distance 0.1, gives 2.0.
        /// </summary>
        public float GetPreferredFollowDistanceTo(BCSCartRoot other, BCSCartCouplerSide mySide, BCSCartCouplerSide otherSide)
        {
            if (other == null)
            {
                return Mathf.Max(0.1f, BCSCommonUtility.SanitizeFloat(m_followDistance, 0.1f));
            }

            float myDist = GetCenterToCouplerDistance(mySide);
            float otherDist = other.GetCenterToCouplerDistance(otherSide);
            float edgeGap = Mathf.Max(0.05f, BCSCommonUtility.SanitizeFloat(m_followDistance, 0.1f));

            return myDist + otherDist + edgeGap;
        }

        /// <summary>
        /// A set container object always decides m_container, checking the object itself and then
        /// its children including inactive ones, and the result can be null. Without that object, a
        /// missing container is searched for in the cart's children. The seat works the same way
        /// but has no fallback search.
        /// </summary>
        private void ResolveOptionalReferences()
        {
            if (m_containerObject != null)
            {
                m_container = m_containerObject.GetComponent<Container>();
                if (m_container == null)
                {
                    m_container = m_containerObject.GetComponentInChildren<Container>(true);
                }
            }
            else if (m_container == null)
            {
                m_container = GetComponentInChildren<Container>(true);
            }

            if (m_seatObject != null)
            {
                m_chair = m_seatObject.GetComponent<Chair>();
                if (m_chair == null)
                {
                    m_chair = m_seatObject.GetComponentInChildren<Chair>(true);
                }
            }

            if (m_container != null && _nview != null)
            {
                // Points the container at the cart's net view as its root object.
                m_container.m_rootObjectOverride = _nview;
            }

            ConfigureChairForMovingCart();
        }

        /// <summary>
        /// Hooks whatever switches are assigned at the time of the first call; later calls return
        /// until UnhookSwitches resets the flag.
        /// </summary>
        private void HookSwitches()
        {
            if (_switchesHooked)
            {
                return;
            }

            if (m_frontCouplerSwitch != null)
            {
                m_frontCouplerSwitch.m_onUse += OnUseFrontCoupler;
                m_frontCouplerSwitch.m_onHover += OnHoverFrontCoupler;
            }

            if (m_backCouplerSwitch != null)
            {
                m_backCouplerSwitch.m_onUse += OnUseBackCoupler;
                m_backCouplerSwitch.m_onHover += OnHoverBackCoupler;
            }

            if (m_engineSwitch != null)
            {
                m_engineSwitch.m_onUse += OnUseEngineSwitch;
                m_engineSwitch.m_onHover += OnHoverEngineSwitch;
            }

            _switchesHooked = true;
        }

        /// <summary>
        /// Removes handlers from the switches currently assigned, so replacing a switch field while
        /// hooked leaves the old switch subscribed.
        /// </summary>
        private void UnhookSwitches()
        {
            if (!_switchesHooked)
            {
                return;
            }

            if (m_frontCouplerSwitch != null)
            {
                m_frontCouplerSwitch.m_onUse -= OnUseFrontCoupler;
                m_frontCouplerSwitch.m_onHover -= OnHoverFrontCoupler;
            }

            if (m_backCouplerSwitch != null)
            {
                m_backCouplerSwitch.m_onUse -= OnUseBackCoupler;
                m_backCouplerSwitch.m_onHover -= OnHoverBackCoupler;
            }

            if (m_engineSwitch != null)
            {
                m_engineSwitch.m_onUse -= OnUseEngineSwitch;
                m_engineSwitch.m_onHover -= OnHoverEngineSwitch;
            }

            _switchesHooked = false;
        }

        /// <summary>
        /// Non-player users become null, and RequestUseCoupler then returns false.
        /// </summary>
        private bool OnUseFrontCoupler(Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            return RequestUseCoupler(user as Player, BCSCartCouplerSide.Front);
        }

        private bool OnUseBackCoupler(Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            return RequestUseCoupler(user as Player, BCSCartCouplerSide.Back);
        }

        /// <summary>
        /// Two-step linking. An occupied side asks the owner to unlink. A free side with no pending
        /// link for this player stores one. A second use on another cart sends a connect RPC with
        /// both sides. Example: back of A, then front of B, links A.back to B.front. True is
        /// returned whenever a message is shown.
        /// </summary>
        public bool RequestUseCoupler(Player player, BCSCartCouplerSide side)
        {
            if (player == null || _nview == null || !_nview.IsValid())
            {
                return false;
            }

            if (IsAnyCartInConnectedTrainRunning())
            {
                player.Message(MessageHud.MessageType.Center, "Stop train first");
                return true;
            }

            if (!IsSideFree(this, side))
            {
                _nview.InvokeRPC(RpcDisconnectCoupler, (int)side);
                player.Message(MessageHud.MessageType.Center, "Cart unlink requested");
                return true;
            }

            string myCartId = GetCartId();
            if (string.IsNullOrEmpty(myCartId))
            {
                player.Message(MessageHud.MessageType.Center, "Cart has no id");
                return true;
            }

            long playerId = player.GetPlayerID();

            BCSCartPendingLinkData pending;
            if (!BCSCartPendingLinkManager.TryGet(playerId, out pending))
            {
                BCSCartPendingLinkManager.Set(playerId, myCartId, side);
                player.Message(MessageHud.MessageType.Center, "Link started");
                return true;
            }

            // The pending link is cleared before any further check, so any outcome of the second
            // click ends the attempt.
            BCSCartPendingLinkManager.Clear(playerId);

            // A second use on the same cart cancels, even when a different side was clicked.
            if (pending.CartId == myCartId)
            {
                player.Message(MessageHud.MessageType.Center, "Link canceled");
                return true;
            }

            BCSCartRoot otherCart = BCSCartRegistry.FindById(pending.CartId);
            if (otherCart == null)
            {
                player.Message(MessageHud.MessageType.Center, "Missing cart");
                return true;
            }

            if (otherCart.IsAnyCartInConnectedTrainRunning())
            {
                player.Message(MessageHud.MessageType.Center, "Stop train first");
                return true;
            }

            // The receiving owner checks free sides, loops and running state again before writing.
            _nview.InvokeRPC(RpcConnectCouplers, (int)side, otherCart.GetCartId(), (int)pending.Side);
            player.Message(MessageHud.MessageType.Center, "Link requested");
            return true;
        }

        /// <summary>
        /// Running is checked again on the owner, because the train may have started since the
        /// request was sent.
        /// </summary>
        private void RPC_DisconnectCoupler(long sender, int sideRaw)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            BCSCartCouplerSide side = BCSCommonUtility.DecodeCouplerSide(sideRaw);

            if (IsAnyCartInConnectedTrainRunning())
            {
                return;
            }

            TryDisconnectSide(side);
            UpdateConnectionVisualsImmediate();
        }

        /// <summary>
        /// Runs on this cart's owner. TryConnect writes the links of both carts and claims
        /// ownership of the other cart's object as needed. Nothing changes if the other cart is
        /// unknown, either train is running, or the link is refused.
        /// </summary>
        private void RPC_ConnectCouplers(long sender, int mySideRaw, string otherCartId, int otherSideRaw)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            BCSCartCouplerSide mySide = BCSCommonUtility.DecodeCouplerSide(mySideRaw);
            BCSCartCouplerSide otherSide = BCSCommonUtility.DecodeCouplerSide(otherSideRaw);

            BCSCartRoot other = BCSCartRegistry.FindById(otherCartId);
            if (other == null)
            {
                return;
            }

            if (IsAnyCartInConnectedTrainRunning() || other.IsAnyCartInConnectedTrainRunning())
            {
                return;
            }

            if (!TryConnect(this, mySide, other, otherSide))
            {
                LogWarn("RPC_ConnectCouplers TryConnect failed other=" + BCSCommonUtility.SafeString(otherCartId) +
                        " mySide=" + mySide + " otherSide=" + otherSide);
                return;
            }

            UpdateConnectionVisualsImmediate();
            other.UpdateConnectionVisualsImmediate();
        }

        /// <summary>
        /// The front side is checked first, so it wins if both sides hold the same id. With no
        /// match or an empty id, false is returned and side stays Front.
        /// </summary>
        public bool TryGetCouplerSideConnectedTo(string otherCartId, out BCSCartCouplerSide side)
        {
            side = BCSCartCouplerSide.Front;

            if (string.IsNullOrEmpty(otherCartId))
            {
                return false;
            }

            if (GetFrontCartId() == otherCartId)
            {
                side = BCSCartCouplerSide.Front;
                return true;
            }

            if (GetBackCartId() == otherCartId)
            {
                side = BCSCartCouplerSide.Back;
                return true;
            }

            return false;
        }

        /// <summary>
        /// BCSPowerCartControls gets first chance. When its TryHandleModifiedEngineUse returns
        /// true, its handled value is the result. Otherwise the use becomes a train toggle request.
        /// </summary>
        private bool OnUseEngineSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            Player player = user as Player;

            Log("OnUseEngineSwitch called. player=" + BCSCommonUtility.SafeName(player) +
                " switch=" + BCSCommonUtility.SafeName(sw));

            if (player == null)
            {
                LogWarn("OnUseEngineSwitch failed: player == null");
                return false;
            }

            if (_powerControls != null)
            {
                bool handled;
                if (_powerControls.TryHandleModifiedEngineUse(player, out handled))
                {
                    return handled;
                }
            }

            return RequestToggleTrain(player);
        }

        private string OnHoverFrontCoupler()
        {
            return BuildCouplerHoverText(BCSCartCouplerSide.Front);
        }

        /// <summary>
        /// Sends the align request to the owner; a true result means only that the RPC was sent.
        /// </summary>
        public bool RequestAlignToCurrentRail(Player player)
        {
            if (player == null || _nview == null || !_nview.IsValid())
            {
                return false;
            }

            _nview.InvokeRPC(RpcAlignCart);
            return true;
        }

        /// <summary>
        /// After snapping to the rail, the link effects are redrawn and an auto-couple with a
        /// nearby free coupler is attempted.
        /// </summary>
        private void RPC_AlignToCurrentRail(long sender)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            AlignToCurrentRail();
            UpdateConnectionVisualsImmediate();
            TryAutoCoupleAfterManualPositionChange();
        }

        public bool RequestFlipDisconnected(Player player)
        {
            if (player == null || _nview == null || !_nview.IsValid())
            {
                return false;
            }

            _nview.InvokeRPC(RpcFlipCart);
            return true;
        }

        /// <summary>
        /// Refused while any connected car runs. Otherwise both sides are unlinked, the reversed
        /// flag is flipped and the cart realigned, and an auto-couple is attempted in the new
        /// orientation.
        /// </summary>
        private void RPC_FlipDisconnected(long sender)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            if (IsAnyCartInConnectedTrainRunning())
            {
                return;
            }

            DisconnectAllCouplers();
            FlipOnCurrentRail();
            UpdateConnectionVisualsImmediate();
            TryAutoCoupleAfterManualPositionChange();
        }

        /// <summary>
        /// Applies the same gates as TryAutoCoupleAfterSpawn, plus the owner-side state, and then
        /// delegates to it.
        /// </summary>
        public bool TryAutoCoupleAfterManualPositionChange()
        {
            if (!m_enableAutoCouple || !BCSConfig.AutoCouplingEnabled)
            {
                return false;
            }

            if (_nview == null || !_nview.IsValid() || _nview.GetZDO() == null)
            {
                return false;
            }

            if (!_nview.IsOwner())
            {
                return false;
            }

            if (IsAnyCartInConnectedTrainRunning())
            {
                return false;
            }

            return TryAutoCoupleAfterSpawn();
        }

        private string OnHoverBackCoupler()
        {
            return BuildCouplerHoverText(BCSCartCouplerSide.Back);
        }

        /// <summary>
        /// Branch order: no engine, middle of train, this cart driving a running train, and
        /// otherwise a start prompt showing the derived direction. Companion text and a cargo note
        /// for a hidden non-empty container are appended, and $KEY_Use tokens are localized when
        /// Localization exists.
        /// </summary>
        private string OnHoverEngineSwitch()
        {
            string text = "Engine";

            if (!IsPowered())
            {
                text += "\nNo engine";
            }
            else if (!CanBeDominantEngine())
            {
                text += "\nEngine unavailable";
                text += "\nCart must be at train end";
            }
            else if (IsRunning() && GetConnectedTrainActiveEngineId() == GetCartId())
            {
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] Stop train";
            }
            else
            {
                text += ShouldMoveTowardFront() ? "\nDirection: Front" : "\nDirection: Back";
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] Start train";
            }

            if (_powerControls != null)
            {
                text += _powerControls.GetDriverHoverText();
            }

            if (HasStoredItems() && m_containerObject != null && !m_containerObject.activeSelf)
            {
                text += "\n<color=orange>Stored cargo inside</color>";
            }

            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        /// <summary>
        /// The prompt follows the stored link, so an occupied side offers unlink and a free side
        /// offers link.
        /// </summary>
        private string BuildCouplerHoverText(BCSCartCouplerSide side)
        {
            bool occupied = !IsSideFree(this, side);
            string text = side == BCSCartCouplerSide.Front ? "Front coupler" : "Back coupler";

            if (occupied)
            {
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] Unlink cart";
            }
            else
            {
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] Link cart";
            }

            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        /// <summary>
        /// Clears this cart's side, then clears whichever sides of the other cart point back here,
        /// both if both do. If the other cart is not in the registry, only this cart's side is
        /// cleared. Returns false when the side was already free.
        /// </summary>
        private bool TryDisconnectSide(BCSCartCouplerSide side)
        {
            string otherCartId = GetConnectedCartId(side);
            if (string.IsNullOrEmpty(otherCartId))
            {
                return false;
            }

            BCSCartRoot other = BCSCartRegistry.FindById(otherCartId);

            ClaimOwnershipIfNeeded();
            ClearSideLocal(side);

            if (other != null)
            {
                other.ClaimOwnershipIfNeeded();

                if (other.GetFrontCartId() == GetCartId())
                {
                    other.SetFrontCartId(string.Empty);
                }

                if (other.GetBackCartId() == GetCartId())
                {
                    other.SetBackCartId(string.Empty);
                }

                other.UpdateConnectionVisualsImmediate();
            }

            UpdateConnectionVisualsImmediate();
            Log("Disconnected side=" + side + " otherId=" + BCSCommonUtility.SafeString(otherCartId));
            return true;
        }

        private string GetConnectedCartId(BCSCartCouplerSide side)
        {
            return side == BCSCartCouplerSide.Front ? GetFrontCartId() : GetBackCartId();
        }

        private void ClearSideLocal(BCSCartCouplerSide side)
        {
            if (side == BCSCartCouplerSide.Front)
            {
                SetFrontCartId(string.Empty);
            }
            else
            {
                SetBackCartId(string.Empty);
            }
        }

        /// <summary>
        /// Owner-only and only for stopped trains. It finds the closest free coupler pair within
        /// the auto-couple radius and sends a connect RPC through this cart's view, which the owner
        /// then handles. True means the request was sent.
        /// </summary>
        public bool TryAutoCoupleAfterSpawn()
        {
            if (!m_enableAutoCouple || !BCSConfig.AutoCouplingEnabled)
            {
                return false;
            }

            if (_nview == null || !_nview.IsValid() || _nview.GetZDO() == null)
            {
                return false;
            }

            if (!_nview.IsOwner())
            {
                return false;
            }

            if (IsAnyCartInConnectedTrainRunning())
            {
                return false;
            }

            BCSCartCouplerSide mySide;
            BCSCartRoot nearestOther;
            BCSCartCouplerSide otherSide;

            if (!TryFindNearestAutoCoupleCandidate(out mySide, out nearestOther, out otherSide))
            {
                return false;
            }

            if (nearestOther == null)
            {
                return false;
            }

            string otherCartId = nearestOther.GetCartId();
            if (string.IsNullOrEmpty(otherCartId))
            {
                return false;
            }

            if (nearestOther.IsAnyCartInConnectedTrainRunning())
            {
                return false;
            }

            _nview.InvokeRPC(RpcConnectCouplers, (int)mySide, otherCartId, (int)otherSide);

            Log("TryAutoCoupleAfterSpawn requested via RPC mySide=" + mySide +
                " other=" + BCSCommonUtility.SafeString(otherCartId) +
                " otherSide=" + otherSide);

            return true;
        }

        /// <summary>
        /// Starts the best squared distance at radius squared, so only pairs within the radius
        /// qualify. Example: radius 0.35 gives 0.1225. All four side combinations are tried for
        /// each eligible candidate, and the out values describe the closest pair found.
        /// </summary>
        private bool TryFindNearestAutoCoupleCandidate(
            out BCSCartCouplerSide mySide,
            out BCSCartRoot otherCart,
            out BCSCartCouplerSide otherSide)
        {
            mySide = BCSCartCouplerSide.Front;
            otherCart = null;
            otherSide = BCSCartCouplerSide.Front;

            // The config radius wins once BCSConfig is initialized; otherwise the cart field is
            // used, floored at 0.01 with a fallback of 0.25.
            float radius = BCSConfig.IsInitialized ? BCSConfig.AutoCoupleRadius : Mathf.Max(0.01f, BCSCommonUtility.SanitizeFloat(m_autoCoupleRadius, 0.25f));
            float bestSqr = radius * radius;

            BCSCartRegistry.FillAll(_autoCoupleCandidatesScratch);
            for (int i = 0; i < _autoCoupleCandidatesScratch.Count; i++)
            {
                BCSCartRoot candidate = _autoCoupleCandidatesScratch[i];
                if (candidate == null || candidate == this)
                {
                    continue;
                }

                if (!candidate.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (candidate.IsAnyCartInConnectedTrainRunning())
                {
                    continue;
                }

                if (!CanAutoCoupleWithCandidate(candidate))
                {
                    continue;
                }

                TryAutoCouplePair(candidate, BCSCartCouplerSide.Front, BCSCartCouplerSide.Front, ref bestSqr, ref mySide, ref otherCart, ref otherSide);
                TryAutoCouplePair(candidate, BCSCartCouplerSide.Front, BCSCartCouplerSide.Back, ref bestSqr, ref mySide, ref otherCart, ref otherSide);
                TryAutoCouplePair(candidate, BCSCartCouplerSide.Back, BCSCartCouplerSide.Front, ref bestSqr, ref mySide, ref otherCart, ref otherSide);
                TryAutoCouplePair(candidate, BCSCartCouplerSide.Back, BCSCartCouplerSide.Back, ref bestSqr, ref mySide, ref otherCart, ref otherSide);
            }

            return otherCart != null;
        }

        /// <summary>
        /// Both carts need a rail id. They qualify on the same rail, or when this cart's rail lists
        /// the other rail as its neighbor at node A, B, C or D. Only this cart's rail neighbors are
        /// checked.
        /// </summary>
        private bool CanAutoCoupleWithCandidate(BCSCartRoot candidate)
        {
            if (candidate == null)
            {
                return false;
            }

            string myRailId = GetCurrentRailId();
            string otherRailId = candidate.GetCurrentRailId();

            if (string.IsNullOrEmpty(myRailId) || string.IsNullOrEmpty(otherRailId))
            {
                return false;
            }

            if (myRailId == otherRailId)
            {
                return true;
            }

            BCSRailPiece myRail = BCSRailRegistry.FindById(myRailId);
            if (myRail == null)
            {
                return false;
            }

            return
                myRail.GetNeighborRailId(BCSRailNodeSide.A) == otherRailId ||
                myRail.GetNeighborRailId(BCSRailNodeSide.B) == otherRailId ||
                myRail.GetNeighborRailId(BCSRailNodeSide.C) == otherRailId ||
                myRail.GetNeighborRailId(BCSRailNodeSide.D) == otherRailId;
        }

        /// <summary>
        /// Replaces the best pair by reference when both sides are free, both coupler points exist,
        /// the distance is not larger than the best so far, and linking would not create a loop.
        /// </summary>
        private void TryAutoCouplePair(
            BCSCartRoot candidate,
            BCSCartCouplerSide thisSide,
            BCSCartCouplerSide candidateSide,
            ref float bestSqrDistance,
            ref BCSCartCouplerSide bestThisSide,
            ref BCSCartRoot bestOtherCart,
            ref BCSCartCouplerSide bestOtherSide)
        {
            if (candidate == null)
            {
                return;
            }

            if (!IsSideFree(this, thisSide))
            {
                return;
            }

            if (!IsSideFree(candidate, candidateSide))
            {
                return;
            }

            Transform myPoint = GetCouplerPoint(thisSide);
            Transform otherPoint = candidate.GetCouplerPoint(candidateSide);

            if (myPoint == null || otherPoint == null)
            {
                return;
            }

            float sqr = (myPoint.position - otherPoint.position).sqrMagnitude;
            // Equal distances pass, so when two pairs tie, the one tried later wins.
            if (sqr > bestSqrDistance)
            {
                return;
            }

            if (WouldCreateLoop(this, candidate))
            {
                return;
            }

            bestSqrDistance = sqr;
            bestThisSide = thisSide;
            bestOtherCart = candidate;
            bestOtherSide = candidateSide;
        }

        public Transform GetCouplerPoint(BCSCartCouplerSide side)
        {
            return side == BCSCartCouplerSide.Front ? m_frontCouplerPoint : m_backCouplerPoint;
        }

        /// <summary>
        /// Refuses a null cart, a cart linked to itself, empty or equal ids, an occupied side, or
        /// carts already in one train. Otherwise it writes the link on both carts, such as a.Back =
        /// bId and b.Front = aId.
        /// </summary>
        private static bool TryConnect(BCSCartRoot a, BCSCartCouplerSide aSide, BCSCartRoot b, BCSCartCouplerSide bSide)
        {
            if (a == null || b == null || a == b)
            {
                return false;
            }

            string aId = a.GetCartId();
            string bId = b.GetCartId();

            if (string.IsNullOrEmpty(aId) || string.IsNullOrEmpty(bId))
            {
                return false;
            }

            if (aId == bId)
            {
                return false;
            }

            if (!IsSideFree(a, aSide) || !IsSideFree(b, bSide))
            {
                return false;
            }

            if (WouldCreateLoop(a, b))
            {
                return false;
            }

            a.ClaimOwnershipIfNeeded();
            b.ClaimOwnershipIfNeeded();

            if (aSide == BCSCartCouplerSide.Front)
            {
                a.SetFrontCartId(bId);
            }
            else
            {
                a.SetBackCartId(bId);
            }

            if (bSide == BCSCartCouplerSide.Front)
            {
                b.SetFrontCartId(aId);
            }
            else
            {
                b.SetBackCartId(aId);
            }

            return true;
        }

        /// <summary>
        /// A null cart reports no free side, so connect and auto-couple checks reject it.
        /// </summary>
        private static bool IsSideFree(BCSCartRoot cart, BCSCartCouplerSide side)
        {
            if (cart == null)
            {
                return false;
            }

            return side == BCSCartCouplerSide.Front
                ? !cart.HasFrontConnection()
                : !cart.HasBackConnection();
        }

        // A and B may connect, but the coupling graph may never close into a loop.
        private static bool WouldCreateLoop(BCSCartRoot a, BCSCartRoot b)
        {
            // Walks breadth-first from a over front and back links. Reaching b means both are
            // already in one train, so another link would close a loop. A null cart or an empty
            // target id also counts as a loop, which blocks the connect. Static buffers shared by
            // all carts are cleared on entry.
            if (a == null || b == null)
            {
                return true;
            }

            string targetId = b.GetCartId();
            if (string.IsNullOrEmpty(targetId))
            {
                return true;
            }

            SharedLoopVisited.Clear();
            SharedLoopQueue.Clear();

            SharedLoopQueue.Enqueue(a);

            while (SharedLoopQueue.Count > 0)
            {
                BCSCartRoot current = SharedLoopQueue.Dequeue();
                if (current == null)
                {
                    continue;
                }

                string currentId = current.GetCartId();
                if (string.IsNullOrEmpty(currentId))
                {
                    continue;
                }

                // Visiting by id keeps the walk finite even when stored links already form a
                // cycle.
                if (!SharedLoopVisited.Add(currentId))
                {
                    continue;
                }

                if (currentId == targetId)
                {
                    return true;
                }

                BCSCartRoot frontCart = BCSCartRegistry.FindById(current.GetFrontCartId());
                if (frontCart != null)
                {
                    SharedLoopQueue.Enqueue(frontCart);
                }

                BCSCartRoot backCart = BCSCartRegistry.FindById(current.GetBackCartId());
                if (backCart != null)
                {
                    SharedLoopQueue.Enqueue(backCart);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the shared static list, starting with this cart when it has an id. The next call
        /// from any cart overwrites it, so callers must finish iterating first. A linked id missing
        /// from the registry ends the walk on that side.
        /// </summary>
        private List<BCSCartRoot> BuildConnectedTrainChain()
        {
            SharedChainBuffer.Clear();
            SharedVisited.Clear();
            SharedQueue.Clear();

            SharedQueue.Enqueue(this);

            while (SharedQueue.Count > 0)
            {
                BCSCartRoot current = SharedQueue.Dequeue();
                if (current == null)
                {
                    continue;
                }

                string currentId = current.GetCartId();
                if (string.IsNullOrEmpty(currentId))
                {
                    continue;
                }

                if (!SharedVisited.Add(currentId))
                {
                    continue;
                }

                SharedChainBuffer.Add(current);

                BCSCartRoot frontCart = BCSCartRegistry.FindById(current.GetFrontCartId());
                if (frontCart != null)
                {
                    SharedQueue.Enqueue(frontCart);
                }

                BCSCartRoot backCart = BCSCartRegistry.FindById(current.GetBackCartId());
                if (backCart != null)
                {
                    SharedQueue.Enqueue(backCart);
                }
            }

            return SharedChainBuffer;
        }

        /// <summary>
        /// Returns true when any car in the train has its running flag set, regardless of which car
        /// is the engine.
        /// </summary>
        private bool IsAnyCartInConnectedTrainRunning()
        {
            List<BCSCartRoot> chain = BuildConnectedTrainChain();
            for (int i = 0; i < chain.Count; i++)
            {
                BCSCartRoot cart = chain[i];
                if (cart != null && cart.IsRunning())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first non-empty engine id in walk order, starting with this cart, or empty
        /// when no car has one.
        /// </summary>
        private string GetConnectedTrainActiveEngineId()
        {
            List<BCSCartRoot> chain = BuildConnectedTrainChain();
            for (int i = 0; i < chain.Count; i++)
            {
                BCSCartRoot cart = chain[i];
                if (cart == null)
                {
                    continue;
                }

                string id = cart.GetActiveEngineId();
                if (!string.IsNullOrEmpty(id))
                {
                    return id;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Stopping passes an empty engine id. Nothing called inside the loop rebuilds the chain,
        /// so the shared buffer stays intact while it is iterated.
        /// </summary>
        private void SetRunningForConnectedTrain(bool running, string activeEngineId)
        {
            List<BCSCartRoot> chain = BuildConnectedTrainChain();
            string safeEngineId = activeEngineId ?? string.Empty;

            for (int i = 0; i < chain.Count; i++)
            {
                BCSCartRoot cart = chain[i];
                if (cart == null)
                {
                    continue;
                }

                cart.SetRunningStateLocal(running, running ? safeEngineId : string.Empty);
            }
        }
        /// <summary>
        /// Same jump rail: launch and landing markers are checked against the step from the
        /// previous distance to the current one. Entering a jump rail checks only the launch
        /// marker. Leaving one for a non-jump rail plays the landing. Example: launch marker 4.0,
        /// step from 3.8 to 4.1, plays the launch.
        /// </summary>
        private void HandleJumpRiderEffects(string previousRailId, float previousDistance, bool previousTravelReversed,
            string currentRailId, float currentDistance, bool currentTravelReversed)
        {
            if (!m_enableJumpRiderEffects)
            {
                return;
            }

            // The first call only records a baseline, so spawning on a jump rail does not fire
            // effects.
            if (!_jumpTrackerInitialized)
            {
                _jumpTrackerInitialized = true;
                _lastJumpRailId = currentRailId ?? string.Empty;
                _lastJumpDistance = BCSCommonUtility.SanitizeFloat(currentDistance, 0f);
                return;
            }

            BCSRailPiece previousRail = BCSRailRegistry.FindById(previousRailId);
            BCSRailPiece currentRail = BCSRailRegistry.FindById(currentRailId);

            bool previousIsJump = previousRail != null && previousRail.IsJumpRail();
            bool currentIsJump = currentRail != null && currentRail.IsJumpRail();

            if (previousIsJump && previousRail == currentRail)
            {
                float launchMarker = currentRail.GetJumpLaunchDistance(currentTravelReversed);
                if (CrossedDistance(previousDistance, currentDistance, launchMarker))
                {
                    PlayJumpLaunchRiderEffects();
                }

                float landingMarker = currentRail.GetJumpLandingDistance(currentTravelReversed);
                if (CrossedDistance(previousDistance, currentDistance, landingMarker))
                {
                    PlayJumpLandRiderEffects();
                }
            }
            else if (!previousIsJump && currentIsJump)
            {
                float launchMarker = currentRail.GetJumpLaunchDistance(currentTravelReversed);
                if (CrossedDistance(previousDistance, currentDistance, launchMarker))
                {
                    PlayJumpLaunchRiderEffects();
                }
            }
            else if (previousIsJump && !currentIsJump)
            {
                // The landing plays as soon as the cart moves from a jump rail onto a non-jump
                // rail, with no marker check.
                PlayJumpLandRiderEffects();
            }

            _lastJumpRailId = currentRailId ?? string.Empty;
            _lastJumpDistance = BCSCommonUtility.SanitizeFloat(currentDistance, 0f);
        }

        /// <summary>
        /// Inclusive in both directions, so travel in reverse also counts. Examples with marker
        /// 4.0: 3.8 to 4.1 is true, 4.1 to 3.8 is true, and 4.0 to 4.0 is true.
        /// </summary>
        private bool CrossedDistance(float previous, float current, float marker)
        {
            previous = BCSCommonUtility.SanitizeFloat(previous, 0f);
            current = BCSCommonUtility.SanitizeFloat(current, 0f);
            marker = BCSCommonUtility.SanitizeFloat(marker, 0f);

            if (previous <= marker && current >= marker)
            {
                return true;
            }

            if (previous >= marker && current <= marker)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The cooldown timestamp updates only when the effect actually plays, so a skipped
        /// non-rider frame does not delay a later one.
        /// </summary>
        private void PlayJumpLaunchRiderEffects()
        {
            if (Time.time - _lastJumpLaunchEffectTime < Mathf.Max(0f, m_jumpEffectCooldown))
            {
                return;
            }

            if (!IsLocalPlayerRidingThisCart())
            {
                return;
            }

            _lastJumpLaunchEffectTime = Time.time;
            CreateJumpRiderEffect(m_jumpLaunchRiderEffects);
            Log("Jump launch rider effects");
        }

        private void PlayJumpLandRiderEffects()
        {
            if (Time.time - _lastJumpLandEffectTime < Mathf.Max(0f, m_jumpEffectCooldown))
            {
                return;
            }

            if (!IsLocalPlayerRidingThisCart())
            {
                return;
            }

            _lastJumpLandEffectTime = Time.time;
            CreateJumpRiderEffect(m_jumpLandRiderEffects);
            Log("Jump land rider effects");
        }

        /// <summary>
        /// Parented effects follow the cart; unparented ones stay where they spawned.
        /// </summary>
        private void CreateJumpRiderEffect(EffectList effects)
        {
            if (m_attachJumpRiderEffectsToCart)
            {
                effects.Create(transform.position, transform.rotation, transform, 1f, -1, default(ZDOID));
            }
            else
            {
                effects.Create(transform.position, transform.rotation, null, 1f, -1, default(ZDOID));
            }
        }

        /// <summary>
        /// Only the local player is tested. Example: an attach point 0.3 m away with radius 0.35
        /// counts as riding. A missing chair or attach point never counts.
        /// </summary>
        private bool IsLocalPlayerRidingThisCart()
        {
            if (Player.m_localPlayer == null)
            {
                return false;
            }

            if (m_chair == null || m_chair.m_attachPoint == null)
            {
                return false;
            }

            float radius = Mathf.Max(0.05f, BCSCommonUtility.SanitizeFloat(m_jumpSeatDetectionRadius, 0.35f));
            float distance = Vector3.Distance(Player.m_localPlayer.transform.position, m_chair.m_attachPoint.position);
            return distance <= radius;
        }
        /// <summary>
        /// Starting saves each car's derived travel direction so it holds for the run; stopping
        /// clears halting. Visuals refresh right away. Without a ZDO nothing is written.
        /// </summary>
        private void SetRunningStateLocal(bool running, string activeEngineId)
        {
            ZDO zdo = GetValidZdo();
            if (zdo == null)
            {
                LogWarn("SetRunningStateLocal skipped: ZDO null");
                return;
            }

            ClaimOwnershipIfNeeded();
            zdo.Set("hl_running", running);
            zdo.Set("hl_active_engine_id", activeEngineId ?? string.Empty);

            if (running)
            {
                zdo.Set("hl_travel_reversed_on_rail", GetDerivedTravelReversedOnRail());
            }
            else
            {
                zdo.Set("hl_halting", false);
            }

            UpdateVisualStateImmediate();
            UpdateAnimationStateImmediate();
            Log("SetRunningStateLocal running=" + running +
                " activeEngineId=" + BCSCommonUtility.SafeString(activeEngineId) +
                " movingObject=" + BCSCommonUtility.SafeName(m_isMovingObject) +
                " movingObjectActive=" + (m_isMovingObject != null && m_isMovingObject.activeSelf));
        }

        /// <summary>
        /// Compares power-enabled, running, halting flag and halting visual against the last
        /// snapshot, and does the full refresh only when one differs. Expiry of the halting timer
        /// also counts as a change.
        /// </summary>
        private void UpdateVisualState()
        {
            bool enabledNow = CanBeDominantEngine();
            bool movingNow = IsCartMoving();
            bool haltingNow = IsHalting();
            bool showHaltingNow = ShouldShowHaltingVisual();

            if (enabledNow == _lastPowerEnabledState &&
                movingNow == _lastMovingState &&
                haltingNow == _lastHaltingState &&
                showHaltingNow == _lastHaltingVisualState)
            {
                return;
            }

            UpdateVisualStateImmediate();
            UpdateAnimationStateImmediate();
        }

        /// <summary>
        /// Returns true when the resolved container has an inventory with at least one item, and
        /// false otherwise.
        /// </summary>
        public bool HasStoredItems()
        {
            if (m_container == null)
            {
                return false;
            }

            Inventory inventory = m_container.GetInventory();
            if (inventory == null)
            {
                return false;
            }

            return inventory.NrOfItems() > 0;
        }

        /// <summary>
        /// Recomputes every state object and stores the new snapshot. Move start and stop effects
        /// play only when the running flag flips after the first call.
        /// </summary>
        private void UpdateVisualStateImmediate()
        {
            bool enabledNow = CanBeDominantEngine();
            bool movingNow = IsCartMoving();
            bool haltingNow = IsHalting();
            bool showHaltingNow = ShouldShowHaltingVisual();

            // The halting visual overrides the moving one. For example, running with the halting
            // visual active shows only the halting object.
            bool movingVisualNow = movingNow && !showHaltingNow;
            bool haltingVisualNow = showHaltingNow;

            bool movementJustChanged =
                !_movementStateInitialized ||
                movingNow != _lastMovingState;

            _lastPowerEnabledState = enabledNow;
            _lastMovingState = movingNow;
            _lastHaltingState = haltingNow;
            _lastHaltingVisualState = showHaltingNow;

            if (m_powerEnabledObject != null)
            {
                m_powerEnabledObject.SetActive(enabledNow);
            }

            if (m_powerDisabledObject != null)
            {
                m_powerDisabledObject.SetActive(!enabledNow);
            }

            SetStateObjectActiveWithAudio(m_isMovingObject, movingVisualNow, true);
            SetStateObjectActiveWithAudio(m_isHaltingObject, haltingVisualNow, false);

            Log("VisualState moving=" + movingNow +
                " showMoving=" + movingVisualNow +
                " halting=" + haltingNow +
                " haltingVisual=" + showHaltingNow +
                " movingObject=" + BCSCommonUtility.SafeName(m_isMovingObject) +
                " movingObjectActive=" + (m_isMovingObject != null && m_isMovingObject.activeSelf) +
                " haltingObject=" + BCSCommonUtility.SafeName(m_isHaltingObject) +
                " haltingObjectActive=" + (m_isHaltingObject != null && m_isHaltingObject.activeSelf) +
                " powerEnabled=" + enabledNow);

            if (!_movementStateInitialized)
            {
                _movementStateInitialized = true;
                return;
            }

            if (!movementJustChanged)
            {
                return;
            }

            if (movingNow)
            {
                PlayMoveStartEffects();
            }
            else
            {
                PlayMoveStopEffects();
            }
        }

        /// <summary>
        /// Filled once in CacheStateAudioSources from the state objects, including inactive
        /// children.
        /// </summary>
        private AudioSource[] _movingAudioSources;
        private AudioSource[] _haltingAudioSources;

        /// <summary>
        /// Time.time until which the halting visual stays on regardless of the halting flag.
        /// </summary>
        private float _haltingVisualUntil = 0f;
        private bool _lastHaltingVisualState = false;

        private void CacheStateAudioSources()
        {
            _movingAudioSources = m_isMovingObject != null ? m_isMovingObject.GetComponentsInChildren<AudioSource>(true) : new AudioSource[0];
            _haltingAudioSources = m_isHaltingObject != null ? m_isHaltingObject.GetComponentsInChildren<AudioSource>(true) : new AudioSource[0];
        }

        /// <summary>
        /// Toggles the object only when needed. Its audio sources play when active and stop and
        /// rewind to the start when inactive. Moving audio is forced to loop. Objects other than
        /// the moving and halting ones are queried for audio on each call.
        /// </summary>
        private void SetStateObjectActiveWithAudio(GameObject stateObject, bool active, bool forceLoopAudio)
        {
            if (stateObject == null)
            {
                return;
            }

            if (stateObject.activeSelf != active)
            {
                stateObject.SetActive(active);
            }

            AudioSource[] audioSources = null;

            if (stateObject == m_isMovingObject)
            {
                audioSources = _movingAudioSources;
            }
            else if (stateObject == m_isHaltingObject)
            {
                audioSources = _haltingAudioSources;
            }

            if (audioSources == null)
            {
                audioSources = stateObject.GetComponentsInChildren<AudioSource>(true);
            }

            for (int i = 0; i < audioSources.Length; i++)
            {
                AudioSource source = audioSources[i];
                if (source == null)
                {
                    continue;
                }

                if (forceLoopAudio)
                {
                    source.loop = true;
                }

                if (active)
                {
                    if (!source.isPlaying)
                    {
                        source.Play();
                    }
                }
                else
                {
                    if (source.isPlaying)
                    {
                        source.Stop();
                    }

                    source.time = 0f;
                }
            }
        }

        /// <summary>
        /// The effect spawns at the cart's pose, parented to it only when m_attachMoveEffectsToCart
        /// is set.
        /// </summary>
        private void PlayMoveStartEffects()
        {
            if (m_attachMoveEffectsToCart)
            {
                m_moveStartEffects.Create(transform.position, transform.rotation, transform, 1f, -1, default(ZDOID));
            }
            else
            {
                m_moveStartEffects.Create(transform.position, transform.rotation, null, 1f, -1, default(ZDOID));
            }

            Log("Move start effects played");
        }

        private void PlayMoveStopEffects()
        {
            if (m_attachMoveEffectsToCart)
            {
                m_moveStopEffects.Create(transform.position, transform.rotation, transform, 1f, -1, default(ZDOID));
            }
            else
            {
                m_moveStopEffects.Create(transform.position, transform.rotation, null, 1f, -1, default(ZDOID));
            }

            Log("Move stop effects played");
        }

        /// <summary>
        /// Both branches call ApplyWheelAnimationState; the comparison only decides which direction
        /// and speed values get stored.
        /// </summary>
        private void UpdateAnimationState()
        {
            bool newForward;
            bool newBackward;
            float newAnimSpeed;

            CalculateWheelAnimationState(out newForward, out newBackward, out newAnimSpeed);

            // Speed changes of 0.01 or less are ignored, so a small drift in the smoothed speed
            // does not replace the stored state; the wheels still turn with this frame's motion.
            bool animationChanged =
                newForward != _lastWheelForward ||
                newBackward != _lastWheelBackward ||
                Mathf.Abs(newAnimSpeed - _lastAppliedWheelAnimSpeed) > 0.01f;

            if (!animationChanged)
            {
                ApplyWheelAnimationState(_lastWheelForward, _lastWheelBackward, _lastAppliedWheelAnimSpeed);
                return;
            }

            ApplyWheelAnimationState(newForward, newBackward, newAnimSpeed);
        }

        /// <summary>
        /// Accumulated time since the last idle refresh of the link effects.
        /// </summary>
        private float _connectionVisualIdleTimer = 0f;

        /// <summary>
        /// While stopped and linked, link effects refresh at most once per 0.25 s. Example: at 60
        /// frames per second, about every 15th frame.
        /// </summary>
        private void UpdateConnectionVisualsIdleTick()
        {
            _connectionVisualIdleTimer += Time.deltaTime;
            if (_connectionVisualIdleTimer < 0.25f)
            {
                return;
            }

            _connectionVisualIdleTimer = 0f;
            UpdateConnectionVisuals();
        }

        /// <summary>
        /// Like UpdateAnimationState but without the comparison, so the freshly calculated state is
        /// always applied.
        /// </summary>
        private void UpdateAnimationStateImmediate()
        {
            bool newForward;
            bool newBackward;
            float newAnimSpeed;

            CalculateWheelAnimationState(out newForward, out newBackward, out newAnimSpeed);
            ApplyWheelAnimationState(newForward, newBackward, newAnimSpeed);
        }

        /// <summary>
        /// Follows the running flag, not measured motion.
        /// </summary>
        private bool IsCartMoving()
        {
            return IsRunning();
        }

        /// <summary>
        /// Defaults to no direction and speed 1. Only while running without the halting visual are
        /// direction and the smoothed speed taken from the last measured motion.
        /// </summary>
        private void CalculateWheelAnimationState(out bool forward, out bool backward, out float animSpeed)
        {
            bool movingNow = IsCartMoving();
            bool showHaltingNow = ShouldShowHaltingVisual();

            forward = false;
            backward = false;
            animSpeed = 1f;

            // Do not force-roll all wheels forward.
            // Wheel rotation is driven directly in ApplyWheelAnimationState from real local motion.
            if (movingNow && !showHaltingNow)
            {
                if (IsThisCartMovingForwardVisually())
                {
                    forward = true;
                    backward = false;
                }
                else if (IsThisCartMovingBackwardVisually())
                {
                    forward = false;
                    backward = true;
                }

                animSpeed = _currentWheelAnimSpeed;
            }
        }

        /// <summary>
        /// Turns each active wheel by local motion times degrees per meter. Example: 0.05 m at 360
        /// gives 18 degrees, and negative motion turns the wheels backward. Stopped or halting
        /// carts and motion at or below 1e-6 m skip the rotation, but the state fields are still
        /// updated.
        /// </summary>
        private void ApplyWheelAnimationState(bool forward, bool backward, float animSpeed)
        {
            _lastWheelForward = forward;
            _lastWheelBackward = backward;
            _lastAppliedWheelAnimSpeed = animSpeed;

            if (m_wheelAnimators == null || m_wheelAnimators.Length == 0)
            {
                return;
            }

            if (!IsCartMoving() || ShouldShowHaltingVisual())
            {
                return;
            }

            // _lastSignedLocalWheelMotion is calculated from actual world-space movement
            // projected into this cart's local space.
            // Front wheels, back wheels, left wheels, and right wheels should all use
            // the same cart-level decision.
            float localMotion = BCSCommonUtility.SanitizeFloat(_lastSignedLocalWheelMotion, 0f);
            if (Mathf.Abs(localMotion) <= 0.000001f)
            {
                return;
            }

            float degreesPerMeter = BCSCommonUtility.SanitizeFloat(m_wheelRotationDegreesPerMeter, 360f);
            float rotationDegrees = localMotion * degreesPerMeter;

            for (int i = 0; i < m_wheelAnimators.Length; i++)
            {
                Transform wheel = m_wheelAnimators[i];
                if (wheel == null || !wheel.gameObject.activeInHierarchy)
                {
                    continue;
                }

                wheel.Rotate(Vector3.right, rotationDegrees, Space.Self);
            }
        }

        /// <summary>
        /// Starts direction tracking from the current position and resets speed tracking, so the
        /// first running frame measures no jump from a stale position.
        /// </summary>
        private void InitializeWheelAnimationTracking()
        {
            _wheelDirectionInitialized = true;
            _lastWheelWorldPosition = transform.position;
            _lastSignedLocalWheelMotion = 0f;

            _wheelSpeedInitialized = false;
            _lastWheelRailId = string.Empty;
            _lastDistanceOnRail = GetDistanceOnRail();
            _currentWheelAnimSpeed = 1f;
        }

        /// <summary>
        /// Converts the world movement since the last call into local space. Steps with a squared
        /// length at or below 1e-6, which is under 1 mm, count as zero motion.
        /// </summary>
        private void UpdateWheelAnimationDirection()
        {
            Vector3 currentWorldPosition = transform.position;

            if (!_wheelDirectionInitialized)
            {
                _wheelDirectionInitialized = true;
                _lastWheelWorldPosition = currentWorldPosition;
                _lastSignedLocalWheelMotion = 0f;
                return;
            }

            Vector3 deltaWorld = currentWorldPosition - _lastWheelWorldPosition;
            _lastWheelWorldPosition = currentWorldPosition;

            if (deltaWorld.sqrMagnitude <= 0.000001f)
            {
                _lastSignedLocalWheelMotion = 0f;
                return;
            }

            // Project real cart motion into this cart's local Z axis.
            // >0 = this cart is physically moving toward its local forward.
            // <0 = this cart is physically moving toward its local backward.
            Vector3 localDelta = transform.InverseTransformDirection(deltaWorld);
            _lastSignedLocalWheelMotion = localDelta.z;
        }

        /// <summary>
        /// Requires more than 0.0001 m of forward local motion, so tiny jitter shows no direction.
        /// </summary>
        private bool IsThisCartMovingForwardVisually()
        {
            return _lastSignedLocalWheelMotion > 0.0001f;
        }

        private bool IsThisCartMovingBackwardVisually()
        {
            return _lastSignedLocalWheelMotion < -0.0001f;
        }

        /// <summary>
        /// Measures speed from rail distance change over frame time, clamps it, and smooths it.
        /// Example: 0.05 m in 0.02 s is 2.5 m/s, within 0.75 to 3. With a factor of 0.02 * 8 =
        /// 0.16, a speed of 1 moves to 1.24.
        /// </summary>
        private void UpdateWheelAnimationSpeed()
        {
            if (!IsCartMoving() || IsHalting())
            {
                _wheelSpeedInitialized = false;
                _lastWheelRailId = string.Empty;
                _currentWheelAnimSpeed = Mathf.Lerp(_currentWheelAnimSpeed, 1f, Time.deltaTime * Mathf.Max(0.01f, m_wheelAnimationIdleReturnSpeed));
                return;
            }

            string railId = GetCurrentRailId();
            float distanceNow = GetDistanceOnRail();

            // A new rail restarts sampling, because distances on different rails cannot be
            // compared.
            if (!_wheelSpeedInitialized || railId != _lastWheelRailId)
            {
                _wheelSpeedInitialized = true;
                _lastWheelRailId = railId;
                _lastDistanceOnRail = distanceNow;
                _currentWheelAnimSpeed = Mathf.Max(0.01f, m_minWheelAnimationSpeed);
                return;
            }

            float delta = Mathf.Abs(distanceNow - _lastDistanceOnRail);
            _lastDistanceOnRail = distanceNow;

            float deltaTime = Time.deltaTime;
            float measuredMetersPerSecond = 0f;

            if (deltaTime > 0.0001f)
            {
                measuredMetersPerSecond = delta / deltaTime;
            }

            float targetAnimSpeed = Mathf.Clamp(
                measuredMetersPerSecond,
                Mathf.Max(0.01f, m_minWheelAnimationSpeed),
                Mathf.Max(m_minWheelAnimationSpeed, m_maxWheelAnimationSpeed)
            );

            _currentWheelAnimSpeed = Mathf.Lerp(
                _currentWheelAnimSpeed,
                targetAnimSpeed,
                Time.deltaTime * Mathf.Max(0.01f, m_wheelAnimationSpeedResponse)
            );
        }

        private void UpdateConnectionVisuals()
        {
            UpdateConnectionVisualForSide(BCSCartCouplerSide.Front);
            UpdateConnectionVisualForSide(BCSCartCouplerSide.Back);
        }

        private void UpdateConnectionVisualsImmediate()
        {
            UpdateConnectionVisualForSide(BCSCartCouplerSide.Front);
            UpdateConnectionVisualForSide(BCSCartCouplerSide.Back);
        }

        /// <summary>
        /// Only the cart with the ordinally smaller id draws a shared link, so each link gets a
        /// single effect. The effect sits at this cart's coupler, faces the other coupler, and
        /// stretches along Z by the gap. Example: a 0.4 m gap with scale z 1 gives z 0.4.
        /// </summary>
        private void UpdateConnectionVisualForSide(BCSCartCouplerSide side)
        {
            string otherCartId = GetConnectedCartId(side);

            if (string.IsNullOrEmpty(otherCartId) || m_connectionPrefab == null)
            {
                DestroyConnectionEffectForSide(side);
                return;
            }

            BCSCartRoot other = BCSCartRegistry.FindById(otherCartId);
            if (other == null || other == this)
            {
                DestroyConnectionEffectForSide(side);
                return;
            }

            string myCartId = GetCartId();
            string otherId = other.GetCartId();

            if (string.IsNullOrEmpty(myCartId) || string.IsNullOrEmpty(otherId))
            {
                DestroyConnectionEffectForSide(side);
                return;
            }

            // Example: ids "a1" and "b2", where "a1" draws and "b2" destroys its own copy.
            if (string.CompareOrdinal(myCartId, otherId) > 0)
            {
                DestroyConnectionEffectForSide(side);
                return;
            }

            Transform myPoint = side == BCSCartCouplerSide.Front ? m_frontCouplerPoint : m_backCouplerPoint;
            // The other cart's point is chosen by whichever of its sides stores this cart's id, so
            // any side combination is drawn correctly.
            Transform otherPoint = other.GetCouplerPointConnectedTo(myCartId);

            if (myPoint == null || otherPoint == null)
            {
                DestroyConnectionEffectForSide(side);
                return;
            }

            Vector3 mine = myPoint.position;
            Vector3 theirs = otherPoint.position;
            Vector3 delta = theirs - mine;

            // Gaps of 1 cm or less remove the effect, which also avoids aiming LookRotation along
            // an almost zero vector.
            if (delta.sqrMagnitude <= 0.0001f)
            {
                DestroyConnectionEffectForSide(side);
                return;
            }

            GameObject effect = GetConnectionEffectForSide(side);
            if (effect == null)
            {
                effect = UnityEngine.Object.Instantiate(m_connectionPrefab);
                effect.name = m_connectionPrefab.name + "_" + myCartId + "_" + otherId;
                SetConnectionEffectForSide(side, effect);
            }

            effect.transform.position = mine;
            effect.transform.rotation = Quaternion.LookRotation(delta.normalized);
            effect.transform.localScale = new Vector3(
                BCSCommonUtility.SanitizeFloat(m_connectionEffectScale.x, 1f),
                BCSCommonUtility.SanitizeFloat(m_connectionEffectScale.y, 1f),
                delta.magnitude * BCSCommonUtility.SanitizeFloat(m_connectionEffectScale.z, 1f)
            );
        }

        private GameObject GetConnectionEffectForSide(BCSCartCouplerSide side)
        {
            return side == BCSCartCouplerSide.Front ? _frontConnectionEffect : _backConnectionEffect;
        }

        private void SetConnectionEffectForSide(BCSCartCouplerSide side, GameObject effect)
        {
            if (side == BCSCartCouplerSide.Front)
            {
                _frontConnectionEffect = effect;
            }
            else
            {
                _backConnectionEffect = effect;
            }
        }

        private void DestroyConnectionEffectForSide(BCSCartCouplerSide side)
        {
            if (side == BCSCartCouplerSide.Front)
            {
                DestroyConnectionEffect(ref _frontConnectionEffect);
            }
            else
            {
                DestroyConnectionEffect(ref _backConnectionEffect);
            }
        }

        private Transform GetCouplerPointConnectedTo(string otherCartId)
        {
            if (string.IsNullOrEmpty(otherCartId))
            {
                return null;
            }

            if (GetFrontCartId() == otherCartId)
            {
                return m_frontCouplerPoint;
            }

            if (GetBackCartId() == otherCartId)
            {
                return m_backCouplerPoint;
            }

            return null;
        }

        /// <summary>
        /// Shows while the halting flag is set or until the minimum-duration timer expires.
        /// </summary>
        private bool ShouldShowHaltingVisual()
        {
            return IsHalting() || Time.time < _haltingVisualUntil;
        }

        /// <summary>
        /// Extends the timer and never shortens it. Example: at Time.time 10 with duration 1.25 the
        /// visual lasts until at least 11.25. A start effect is also spawned each time.
        /// </summary>
        private void TriggerHaltingVisual()
        {
            _haltingVisualUntil = Mathf.Max(_haltingVisualUntil, Time.time + Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(m_minHaltingVisualDuration, 1.25f)));

            if (m_attachMoveEffectsToCart)
            {
                m_haltingStartEffects.Create(transform.position, transform.rotation, transform, 1f, -1, default(ZDOID));
            }
            else
            {
                m_haltingStartEffects.Create(transform.position, transform.rotation, null, 1f, -1, default(ZDOID));
            }
        }

        private void DestroyConnectionEffect(ref GameObject effect)
        {
            if (effect != null)
            {
                UnityEngine.Object.Destroy(effect);
                effect = null;
            }
        }

        /// <summary>
        /// Without a ZDO, a local-only GUID is generated once and cached. With one, ownership is
        /// claimed, a GUID is stored if none exists, the cart type is written, and the halting
        /// value is stored back, as false if none is set.
        /// </summary>
        private void EnsureCartId()
        {
            ZDO zdo = GetValidZdo();
            if (zdo == null)
            {
                if (string.IsNullOrEmpty(_cachedCartId))
                {
                    _cachedCartId = Guid.NewGuid().ToString("N");
                }

                return;
            }

            ClaimOwnershipIfNeeded();

            string id = zdo.GetString("hl_cart_id", string.Empty);
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString("N");
                zdo.Set("hl_cart_id", id);
            }

            zdo.Set("hl_cart_type", (int)m_cartType);
            zdo.Set("hl_halting", zdo.GetBool("hl_halting", false));
            _cachedCartId = id;
        }

        private void ClaimOwnershipIfNeeded()
        {
            BCSCommonUtility.ClaimOwnershipIfNeeded(_nview);
        }

        private ZDO GetValidZdo()
        {
            return BCSCommonUtility.GetValidZdo(_nview);
        }

        /// <summary>
        /// Removes every link on the given cart that points at myId, then refreshes its link
        /// effects. Empty ids or a cart missing from the registry do nothing.
        /// </summary>
        private static void ClearNeighborLink(string otherId, string myId)
        {
            if (string.IsNullOrEmpty(otherId) || string.IsNullOrEmpty(myId))
            {
                return;
            }

            BCSCartRoot other = BCSCartRegistry.FindById(otherId);
            if (other == null)
            {
                return;
            }

            other.ClaimOwnershipIfNeeded();

            if (other.GetFrontCartId() == myId)
            {
                other.SetFrontCartId(string.Empty);
            }

            if (other.GetBackCartId() == myId)
            {
                other.SetBackCartId(string.Empty);
            }

            other.UpdateConnectionVisualsImmediate();
        }

        /// <summary>
        /// Defaults the attach point to the chair itself and marks the chair as being on a moving
        /// platform with a sitting animation. A use distance at or below 0.1 is raised to 3.
        /// </summary>
        private void ConfigureChairForMovingCart()
        {
            if (m_chair == null)
            {
                return;
            }

            if (m_chair.m_attachPoint == null)
            {
                m_chair.m_attachPoint = m_chair.transform;
            }

            m_chair.m_inShip = true;
            m_chair.m_attachAnimation = "emote_sit";

            if (m_chair.m_useDistance <= 0.1f)
            {
                m_chair.m_useDistance = 3f;
            }
        }

        /// <summary>
        /// The fields are nulled when their effects are destroyed, so once the cart is active again
        /// the next link refresh creates new ones.
        /// </summary>
        private void OnDisable()
        {
            DestroyAllConnectionEffects();
        }

        private void DestroyAllConnectionEffects()
        {
            DestroyConnectionEffect(ref _frontConnectionEffect);
            DestroyConnectionEffect(ref _backConnectionEffect);
        }

        /// <summary>
        /// Prints only when the cart or the global debug flag is on. The prefix holds the object
        /// name and the cart id, which is read fresh through GetCartId.
        /// </summary>
        private void Log(string msg)
        {
            if (m_enableDebugLogs || BCSConfig.DebugLoggingEnabled)
            {
                UnityEngine.Debug.Log("[BCSCartRoot][" + gameObject.name + "][" + BCSCommonUtility.SafeString(GetCartId()) + "] " + msg);
            }
        }

        private void LogWarn(string msg)
        {
            if (m_enableDebugLogs || BCSConfig.DebugLoggingEnabled)
            {
                UnityEngine.Debug.LogWarning("[BCSCartRoot][" + gameObject.name + "][" + BCSCommonUtility.SafeString(GetCartId()) + "] " + msg);
            }
        }
        /// <summary>
        /// Static work buffers shared by every cart: the loop pair for WouldCreateLoop, and the
        /// chain, visited and queue set for BuildConnectedTrainChain. Each call clears them on
        /// entry.
        /// </summary>
        private static readonly HashSet<string> SharedLoopVisited = new HashSet<string>();
        private static readonly Queue<BCSCartRoot> SharedLoopQueue = new Queue<BCSCartRoot>(64);
        private static readonly List<BCSCartRoot> SharedChainBuffer = new List<BCSCartRoot>(64);
        private static readonly HashSet<string> SharedVisited = new HashSet<string>();
        private static readonly Queue<BCSCartRoot> SharedQueue = new Queue<BCSCartRoot>(64);
    }
}
