/*
 * Moves a coupled train of carts along rails from the engine cart's fixed-step update. Each tick
 * it first checks whether a timed, drawbridge or signal hold can end. Then, only on the network
 * owner while the engine is running, it builds a target speed and eases the current speed toward
 * it. The speed is made from base speed, slope, slope momentum, straight-run bonus, speed-rail
 * multiplier and impulse, and is capped near a pending stop. It advances the engine by speed times
 * dt and places every linked cart at summed coupler distances ahead of or behind it. Stop rails,
 * drawbridges, signals, obstacles and foreign carts become one pending soft stop; reaching it
 * halts the whole train and may leave a hold that later calls StartTrain. Train order is rebuilt
 * from front and back cart ids through the cart registry, using reused scratch collections.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    /// <summary>
    /// Sits on the engine cart. m_engineRoot falls back to the BCSCartRoot on the same GameObject
    /// in Awake, and every update path returns early while it is still null.
    /// </summary>
    public class BCSTrainRuntime : MonoBehaviour
    {
        // =========================
        // Refs
        // =========================
        public BCSCartRoot m_engineRoot;

        // =========================
        // Speed
        // =========================
        [Header("Speed")]
        public float m_baseSpeed = 8f;
        /// <summary>
        /// Serialized, and also the live speed in metres per second used by TryAdvanceLeader. Awake
        /// clamps it into the normal range, the stop edge in FixedUpdate resets it to base speed,
        /// and UpdateDynamicSpeed eases it every tick.
        /// </summary>
        public float m_currentSpeed = 8f;
        /// <summary>
        /// Multiplied by BCSConfig.TrainSpeedMultiplier in GetConfiguredMinSpeed; with the default
        /// 4 and a multiplier of 1.5 the minimum becomes 6.
        /// </summary>
        public float m_minSpeed = 4f;
        /// <summary>
        /// Read only in GetConfiguredNormalMaxSpeed, as the fallback when
        /// BCSConfig.MaximumTrainSpeed is sanitized; the config value decides the normal maximum.
        /// </summary>
        public float m_maxSpeed = 16f;
        /// <summary>
        /// Units per second that m_currentSpeed may change while easing toward the target; the
        /// straight-run bonus also grows at this rate.
        /// </summary>
        public float m_speedChangeRate = 2f;

        [Header("Speed Rail")]
        public bool m_useSpeedRailMultiplier = true;
        /// <summary>
        /// Units per second by which _speedRailMultiplier moves toward the current rail's
        /// multiplier; at 6, going from 1 to 1.5 takes about 0.08 s.
        /// </summary>
        public float m_speedRailMultiplierResponse = 6f;

        [Header("Speed Rail Impulse")]
        public bool m_useSpeedRailImpulse = true;
        /// <summary>
        /// After the sustain window ends, the impulse shrinks linearly by this much per second, so
        /// an impulse of 4 fades out in 0.5 s at the default 8.
        /// </summary>
        public float m_speedRailImpulseDecayRate = 8f;
        /// <summary>
        /// Headroom added above the normal maximum to form the upper clamp in UpdateDynamicSpeed,
        /// so boosts can push past normal top speed; 16 + 14 gives 30 by default.
        /// </summary>
        public float m_speedRailMaxBoostExtraSpeed = 14f;
        /// <summary>
        /// Subtracted from the configured minimum to form the lower clamp, floored at 0.05; with
        /// the defaults 4 - 6 is negative, so the floor 0.05 applies.
        /// </summary>
        public float m_speedRailMaxSlowdown = 6f;

        /// <summary>
        /// Eased multiplier applied to the whole target speed; it resets to 1 on every start and
        /// stop edge.
        /// </summary>
        private float _speedRailMultiplier = 1f;

        /// <summary>
        /// Signed extra speed added to the target. Positive values boost and negative values slow;
        /// it is held for the sustain window and then decays toward 0.
        /// </summary>
        private float _speedRailImpulse;
        /// <summary>
        /// Time.time until which the impulse is held without decay.
        /// </summary>
        private float _speedRailImpulseUntil;
        /// <summary>
        /// Rail that fired the last impulse; together with _nextSpeedRailImpulseTime it blocks the
        /// same rail from re-firing during its cooldown.
        /// </summary>
        private string _lastSpeedRailImpulseRailId = string.Empty;
        /// <summary>
        /// Time.time before which the rail in _lastSpeedRailImpulseRailId cannot fire again.
        /// </summary>
        private float _nextSpeedRailImpulseTime;

        [Header("Straight Run Acceleration")]
        public bool m_useStraightRunAcceleration = true;
        /// <summary>
        /// Metres of unbroken straight travel needed before any bonus builds.
        /// </summary>
        public float m_straightRunRequiredMeters = 4f;
        /// <summary>
        /// Bonus speed per metre beyond the required distance; at 10 m travelled, (10 - 4) * 0.35
        /// gives a target of 2.1.
        /// </summary>
        public float m_straightRunBonusPerMeter = 0.35f;
        /// <summary>
        /// Upper limit of the straight-run bonus; with the defaults it is reached after about 4 + 4
        /// / 0.35 ≈ 15.4 m.
        /// </summary>
        public float m_maxStraightRunBonus = 4f;
        /// <summary>
        /// Units per second by which the bonus fades once the straight run breaks.
        /// </summary>
        public float m_straightRunResetRate = 8f;
        /// <summary>
        /// Lowest dot product between successive travel directions that still counts as straight;
        /// 0.985 allows about a ten degree change.
        /// </summary>
        public float m_straightDirectionDotThreshold = 0.985f;

        /// <summary>
        /// Metres accumulated on the current straight run; set to zero whenever the run breaks.
        /// </summary>
        private float _straightRunDistance;
        private float _straightRunBonusSpeed;
        private bool _straightRunInitialized;
        /// <summary>
        /// Travel direction from the last accepted straight-run tick, used to check continuity on
        /// the next tick.
        /// </summary>
        private Vector3 _lastStraightRunForward;

        [Header("Slope Speed")]
        public bool m_useSlopeSpeed = true;
        /// <summary>
        /// Look-ahead distance along the track used to measure slope in GetCurrentSignedSlope.
        /// </summary>
        public float m_slopeSampleDistance = 0.25f;
        /// <summary>
        /// Scales uphill strength before it is clamped to 0..1, so a value above 1 reaches the full
        /// slowdown on gentler slopes.
        /// </summary>
        public float m_uphillSlowdownFactor = 1.2f;
        public float m_downhillBoostFactor = 1f;
        /// <summary>
        /// Slope (the y part of the unit travel direction) at which uphill strength reaches 1
        /// before scaling; 0.3 is about a 17 degree climb.
        /// </summary>
        public float m_maxUphillNormalized = 0.3f;
        public float m_maxDownhillNormalized = 0.3f;
        /// <summary>
        /// Speed multiplier at full uphill strength, clamped to 0.05..1 where it is used.
        /// </summary>
        public float m_minSpeedMultiplierUphill = 0.8f;
        /// <summary>
        /// Speed multiplier at full downhill strength, never below 1 where it is used.
        /// </summary>
        public float m_maxSpeedMultiplierDownhill = 1.5f;

        [Header("Slope Momentum")]
        public bool m_useSlopeMomentum = true;
        /// <summary>
        /// Momentum gained per second at full slope strength; downhill drives it toward
        /// +m_maxSlopeMomentum and uphill toward the negative limit.
        /// </summary>
        public float m_slopeMomentumBuildRate = 1.35f;
        /// <summary>
        /// Per-second return toward zero while the slope is inside the deadzone.
        /// </summary>
        public float m_slopeMomentumDecayRate = 0.55f;
        public float m_maxSlopeMomentum = 1.5f;
        /// <summary>
        /// Factor turning momentum into added target speed.
        /// </summary>
        public float m_slopeMomentumSpeedInfluence = 1f;
        /// <summary>
        /// Absolute slope below which the track counts as flat for momentum.
        /// </summary>
        public float m_slopeMomentumDeadzone = 0.01f;

        /// <summary>
        /// Reused by BuildConnectedTrainGraph and returned directly, so any list it hands back is
        /// cleared and refilled by the next call.
        /// </summary>
        private readonly List<BCSCartRoot> _graphResultScratch = new List<BCSCartRoot>(32);
        /// <summary>
        /// Holds carts with at most one coupled neighbour while FindBestTrainStart chooses where
        /// the ordered walk begins.
        /// </summary>
        private readonly List<BCSCartRoot> _endpointScratch = new List<BCSCartRoot>(8);
        /// <summary>
        /// Visited cart ids for RebuildOrderedTrainFromRoot; cleared on each call.
        /// </summary>
        private readonly HashSet<string> _linearVisitedScratch = new HashSet<string>();
        /// <summary>
        /// Breadth-first queue for BuildConnectedTrainGraph.
        /// </summary>
        private readonly Queue<BCSCartRoot> _graphQueueScratch = new Queue<BCSCartRoot>(32);
        private readonly HashSet<string> _graphVisitedScratch = new HashSet<string>();
        /// <summary>
        /// Visited cart ids for PathContainsAllFromStart; cleared on each call.
        /// </summary>
        private readonly HashSet<string> _pathVisitedScratch = new HashSet<string>();

        // =========================
        // Obstacle Detection
        // =========================
        public float m_obstacleCheckForwardOffset = 0.18f;
        /// <summary>
        /// Half size of the overlap box placed ahead of the leading coupler. Signs are dropped with
        /// Mathf.Abs where it is used, so negative inspector values still give a valid box.
        /// </summary>
        public Vector3 m_obstacleCheckHalfExtents = new Vector3(0.12f, 0.18f, 0.22f);
        /// <summary>
        /// Base layers for obstacle queries; GetFinalObstacleMask removes the layers named in
        /// m_ignoredLayerNames from it.
        /// </summary>
        public LayerMask m_obstacleMask = Physics.DefaultRaycastLayers;

        /// <summary>
        /// Rail whose drawbridge holds the train. When empty, the resume check falls back to the
        /// engine's current rail.
        /// </summary>
        private string _drawbridgeStopRailId = string.Empty;
        /// <summary>
        /// Rail whose signal holds the train; the same empty-id fallback applies.
        /// </summary>
        private string _signalStopRailId = string.Empty;
        private BCSRailNodeSide _signalStopEntrySide = BCSRailNodeSide.A;

        /// <summary>
        /// Layer names resolved through BCSCommonUtility.GetIgnoredLayersMask and removed from
        /// m_obstacleMask, so colliders on these layers never reach the obstacle or foreign-cart
        /// checks.
        /// </summary>
        [SerializeField]
        private string[] m_ignoredLayerNames = new string[]
        {
            "TransparentFX",
            "Ignore Raycast",
            "Water",
            "UI",
            "effect",
            "item",
            "ghost",
            "character_trigger",
            "piece_nonsolid",
            "character_ghost",
            "hitbox",
            "skybox",
            "WaterVolume",
            "weapon",
            "blocker",
            "pathblocker",
            "viewblock",
            "character_net",
            "character_noenv",
            "smoke"
        };


        /// <summary>
        /// How close, in rail distance, the engine center must be to the pending stop distance to
        /// count as arrived; never below 0.01 where it is used.
        /// </summary>
        [Header("Stop Rail")]
        public float m_stopRailCenterTolerance = 0.08f;

        // =========================
        // Soft Stop Braking
        // =========================
        [Header("Soft Stop Braking")]
        public bool m_useSoftStopBraking = true;
        /// <summary>
        /// Remaining distance at which the approach cap starts to pull the target speed down.
        /// </summary>
        public float m_softStopBrakeStartDistance = 1.25f;
        /// <summary>
        /// Speed the approach cap reaches when the remaining distance is zero, floored at 0.01.
        /// </summary>
        public float m_softStopMinApproachSpeed = 0.2f;
        /// <summary>
        /// Curve exponent for the cap; values above 1 keep speed higher early and brake harder near
        /// the stop.
        /// </summary>
        public float m_softStopBrakeExponent = 1.5f;

        // =========================
        // Jump effects
        // =========================
        [Header("Jump Rider Effects")]
        public bool m_enableJumpRiderEffects = true;
        public bool m_attachJumpRiderEffectsToCart = true;
        public float m_jumpEffectCooldown = 0.35f;

        // =========================
        // Debug
        // =========================
        [Header("Debug")]
        public bool m_enableDebugLogs = false;
        /// <summary>
        /// Log returns early unless m_enableDebugLogs or BCSConfig.DebugLoggingEnabled is set, so
        /// these category flags only add output when one of those is on as well.
        /// </summary>
        public bool m_enableVerboseObstacleLogs = false;
        public bool m_enableMovementLogs = false;
        public bool m_enableFollowerLogs = false;
        public bool m_enableStopLogs = false;
        public bool m_enableSpeedLogs = false;

        // =========================
        // Runtime cache
        // =========================
        [Header("Obstacle Detection")]
        private static readonly Collider[] ObstacleHits = new Collider[32];
        /// <summary>
        /// Ordered train, from one end to the other. It is rebuilt by
        /// BuildOrderedTrainFromActiveEngine many times per tick, so its contents are only valid
        /// until the next rebuild.
        /// </summary>
        private readonly List<BCSCartRoot> _trainCache = new List<BCSCartRoot>();

        /// <summary>
        /// Leader rail recorded after moves and stops.
        /// </summary>
        private string _lastLeaderRailId = string.Empty;

        /// <summary>
        /// Rail on which the pending soft stop lies; movement capping, braking and arrival checks
        /// only apply while the engine is on this rail.
        /// </summary>
        private string _pendingStopRailId = string.Empty;

        /// <summary>
        /// Signed speed from slope momentum: positive after downhill running, negative after
        /// climbing.
        /// </summary>
        private float _slopeMomentum;
        private bool _timedStopActive;
        /// <summary>
        /// Network time in seconds at which the timed stop ends, compared with
        /// BCSCommonUtility.GetNetworkTimeSeconds.
        /// </summary>
        private double _timedStopEndTime;
        private string _pendingStopReason = string.Empty;

        /// <summary>
        /// Rail whose stop-timer countdown belongs to the timed stop; ClearTimedStop(true) clears
        /// that countdown on the rail.
        /// </summary>
        private string _timedStopRailId = string.Empty;

        private bool _drawbridgeStopActive;
        private bool _signalStopActive;
        /// <summary>
        /// Running state from the previous FixedUpdate, used to detect start and stop edges.
        /// </summary>
        private bool _hadRunningStateLastFrame;

        /// <summary>
        /// True while the train is braking toward _pendingStopDistance on _pendingStopRailId. It
        /// blocks new obstacle requests, the signal-rail request and straight-run growth.
        /// </summary>
        private bool _pendingSoftStop;
        private float _pendingStopDistance;

        /// <summary>
        /// Normal top speed; BCSConfig.TrainSpeedMultiplier is not applied here, so scaling min and
        /// base can push them up against this cap.
        /// </summary>
        private float GetConfiguredNormalMaxSpeed()
        {
            return Mathf.Max(0.05f, BCSCommonUtility.SanitizeFloat(BCSConfig.MaximumTrainSpeed, m_maxSpeed));
        }

        /// <summary>
        /// For example, m_minSpeed 4 with a multiplier of 2 gives 8, which is then clamped into
        /// 0.05..normal max.
        /// </summary>
        private float GetConfiguredMinSpeed()
        {
            float normalMax = GetConfiguredNormalMaxSpeed();
            float min = BCSCommonUtility.SanitizeFloat(m_minSpeed, 4.0f) * BCSConfig.TrainSpeedMultiplier;
            return Mathf.Clamp(min, 0.05f, normalMax);
        }

        /// <summary>
        /// Base speed scaled by the multiplier and clamped between min and max; for example 8 * 3 =
        /// 24 against a max of 16 gives 16.
        /// </summary>
        private float GetConfiguredBaseSpeed()
        {
            float min = GetConfiguredMinSpeed();
            float max = GetConfiguredNormalMaxSpeed();
            float baseSpeed = BCSCommonUtility.SanitizeFloat(m_baseSpeed, 8.0f) * BCSConfig.TrainSpeedMultiplier;
            return Mathf.Clamp(baseSpeed, min, max);
        }

        private bool UseStraightRunAcceleration()
        {
            return m_useStraightRunAcceleration && BCSConfig.StraightRunAccelerationEnabled;
        }

        private bool UseSlopeSpeed()
        {
            return m_useSlopeSpeed && BCSConfig.SlopeSpeedEffectsEnabled;
        }

        private bool UseSlopeMomentum()
        {
            // Slope momentum shares the global slope-effects switch with slope speed, so turning
            // that config off disables both.
            return m_useSlopeMomentum && BCSConfig.SlopeSpeedEffectsEnabled;
        }

        private void Awake()
        {
            if (m_engineRoot == null)
            {
                m_engineRoot = GetComponent<BCSCartRoot>();
            }

            if (m_engineRoot != null)
            {
                _lastLeaderRailId = m_engineRoot.GetCurrentRailId();
            }

            // Brings the serialized current speed into the normal range before the first tick,
            // falling back to base speed when it cannot be used.
            m_currentSpeed = Mathf.Clamp(
                BCSCommonUtility.SanitizeFloat(m_currentSpeed, GetConfiguredBaseSpeed()),
                GetConfiguredMinSpeed(),
                GetConfiguredNormalMaxSpeed());

            _slopeMomentum = 0f;

            Log("Awake engineRoot=" + SafeCartId(m_engineRoot) + " rail=" + BCSCommonUtility.SafeString(_lastLeaderRailId));
        }

        /// <summary>
        /// Order matters here. The resume checks run first and may call StartTrain, and the edge
        /// checks below then see the new running state.
        /// </summary>
        private void FixedUpdate()
        {
            if (m_engineRoot == null)
                return;

            // Runs before the drawbridge and signal checks; each of them calls StartTrain on its
            // own conditions.
            UpdateTimedStopResume();

            UpdateDrawbridgeStopResume();
            UpdateSignalStopResume();
            TryRestoreSignalStopFromCurrentRail();

            // Start edge: clears every per-run state, including the rail's stop-timer countdown,
            // all holds and the halting flag on all coupled carts.
            if (m_engineRoot.IsRunning() && !_hadRunningStateLastFrame)
            {
                _speedRailMultiplier = 1f;

                ResetSpeedRailImpulse();

                _lastLeaderRailId = m_engineRoot.GetCurrentRailId();
                ClearPendingSoftStop();
                ClearTimedStop(true);
                ClearDrawbridgeStop();
                ClearSignalStop();

                _slopeMomentum = 0f;
                ResetStraightRunAcceleration();

                SetHaltingForConnectedTrain(false);

                Log("Detected train start. lastLeaderRailId=" + BCSCommonUtility.SafeString(_lastLeaderRailId));
            }

            // Stop edge: speed snaps back to base so the next start begins at base speed; the
            // holds are left in place here so the resume checks can act on them.
            if (!m_engineRoot.IsRunning() && _hadRunningStateLastFrame)
            {
                _speedRailMultiplier = 1f;

                ResetSpeedRailImpulse();

                ClearPendingSoftStop();

                m_currentSpeed = GetConfiguredBaseSpeed();

                _slopeMomentum = 0f;
                ResetStraightRunAcceleration();

                SetHaltingForConnectedTrain(false);
            }

            // Recorded after both edge checks so each edge fires only once.
            _hadRunningStateLastFrame = m_engineRoot.IsRunning();

            // Movement only runs on the network owner of a running, powered active engine at a
            // train end that has a rail.
            if (!CanRunUpdate())
                return;

            // Uses the fixed step, so all per-second rates in this class are scaled by
            // Time.fixedDeltaTime.
            UpdateTrainMovement(Time.fixedDeltaTime);
        }

        /// <summary>
        /// Fallback for a stopped train standing on a signal rail when the signal stop state was
        /// lost. It restores the stop if the signal is still active; the signal stop resume then
        /// starts the train once the signal clears.
        /// </summary>
        private void TryRestoreSignalStopFromCurrentRail()
        {
            if (m_engineRoot == null)
                return;

            if (m_engineRoot.IsRunning())
                return;

            // Needs ownership, power, a train-end engine and a rail, so a non-owner never sets the
            // hold.
            if (!CanRestartAfterTimedStop())
                return;

            string currentRailId = m_engineRoot.GetCurrentRailId();
            if (string.IsNullOrEmpty(currentRailId))
                return;

            BCSRailPiece rail = BCSRailRegistry.FindById(currentRailId);
            if (rail == null)
                return;

            BCSRailSignalStopReceiver signal = rail.GetComponent<BCSRailSignalStopReceiver>();
            if (signal == null)
                return;

            // Nothing happens while the signal is clear; only an active signal rebuilds the
            // missing hold.
            if (signal.IsStopActive())
            {
                if (!_signalStopActive)
                {
                    // Re-freeze instead of launching the train.
                    StartSignalStop(currentRailId);
                }

                return;
            }
        }

        /// <summary>
        /// Runs only on the tick the leader moves onto a new rail, and is skipped when a stop is
        /// already pending or a signal hold exists.
        /// </summary>
        private void TryRequestSoftStopForEnteredSignalStopRail(
            string previousRailId,
            string currentRailId)
        {
            if (_pendingSoftStop || _signalStopActive)
                return;

            if (m_engineRoot == null)
                return;

            if (string.IsNullOrEmpty(currentRailId) || currentRailId == previousRailId)
                return;

            BCSRailPiece currentRail = BCSRailRegistry.FindById(currentRailId);
            if (currentRail == null)
                return;

            BCSRailSignalStopReceiver signal =
                currentRail.GetComponent<BCSRailSignalStopReceiver>();

            if (signal == null || !signal.IsStopActive())
                return;

            float length = currentRail.GetLength();
            if (length <= 0.001f)
                return;

            // Entry side follows the travel direction: travelling reversed means the train came in
            // from the far end of the rail.
            bool travelReversed = m_engineRoot.GetTravelReversedOnRail();

            BCSRailNodeSide entrySide = travelReversed
                ? currentRail.GetFarTraversalSide()
                : currentRail.GetNearTraversalSide();

            if (!signal.ShouldStopForEntrySide(entrySide))
                return;

            float currentDistance = m_engineRoot.GetDistanceOnRail();
            // Stops at the midpoint; on a rail 6 long the stop is at 3, and entering forward at
            // 0.3 gives 3 >= 0.3, so the stop still lies ahead.
            float stopDistance = length * 0.5f;

            // Forward travel increases distance and reversed travel decreases it, so the
            // comparison flips with direction.
            bool stopAheadNow = travelReversed
                ? stopDistance <= currentDistance
                : stopDistance >= currentDistance;

            if (!stopAheadNow)
                return;

            // The hold flag is set before the request so that FinalizeSoftStop treats this stop as
            // a signal hold and starts no timer.
            StartSignalStop(currentRailId);

            RequestSoftStop(
                currentRailId,
                stopDistance,
                "signal stop rail active");
        }

        /// <summary>
        /// Releases a held signal stop once the signal on the stop rail clears. The hold is dropped
        /// if the rail or signal can no longer be found, or if something else already started the
        /// train; a train still braking toward the stop keeps it.
        /// </summary>
        private void UpdateSignalStopResume()
        {
            if (!_signalStopActive)
                return;

            if (m_engineRoot == null)
                return;

            // Running with a stop still pending means the train is braking toward the signal, so
            // the hold is kept. Running without one means something else started the train, so the
            // hold is dropped.
            if (m_engineRoot.IsRunning())
            {
                if (!_pendingSoftStop)
                    ClearSignalStop();
                return;
            }

            // Same ownership and power gate as the other resumes; a non-owner keeps the hold but
            // never restarts.
            if (!CanRestartAfterTimedStop())
                return;

            string railId = !string.IsNullOrEmpty(_signalStopRailId)
                ? _signalStopRailId
                : m_engineRoot.GetCurrentRailId();

            if (string.IsNullOrEmpty(railId))
            {
                ClearSignalStop();
                return;
            }

            BCSRailPiece rail = BCSRailRegistry.FindById(railId);
            if (rail == null)
            {
                ClearSignalStop();
                return;
            }

            BCSRailSignalStopReceiver signal =
                rail.GetComponent<BCSRailSignalStopReceiver>();

            if (signal == null)
            {
                ClearSignalStop();
                return;
            }

            // Signal still active: stay held and check again next tick.
            if (signal.IsStopActive())
                return;

            // All stop state is cleared before StartTrain so the restarted train does not carry an
            // old pending stop or timer.
            ClearSignalStop();
            ClearTimedStop(true);
            ClearPendingSoftStop();

            m_engineRoot.StartTrain();

            if (m_enableStopLogs)
            {
                Log(
                    "Signal stop rail resumed train rail=" +
                    BCSCommonUtility.SafeString(rail.GetRailId()));
            }
        }

        /// <summary>
        /// A null id is stored as empty, which makes the resume check use the engine's current rail
        /// instead.
        /// </summary>
        private void StartSignalStop(string railId)
        {
            _signalStopActive = true;
            _signalStopRailId = railId ?? string.Empty;

            if (m_enableStopLogs)
            {
                Log(
                    "Signal stop started rail=" +
                    BCSCommonUtility.SafeString(_signalStopRailId));
            }
        }

        private void ClearSignalStop()
        {
            _signalStopActive = false;
            _signalStopRailId = string.Empty;
        }

        /// <summary>
        /// Runs only on entering a rail that has a drawbridge which cannot be passed at that
        /// moment. The stop distance comes from the bridge, not from the midpoint.
        /// </summary>
        private void TryRequestSoftStopForEnteredDrawbridgeRail(string previousRailId, string currentRailId)
        {
            if (m_engineRoot == null)
                return;

            if (string.IsNullOrEmpty(currentRailId))
                return;

            if (currentRailId == previousRailId)
                return;

            BCSRailPiece currentRail = BCSRailRegistry.FindById(currentRailId);
            if (currentRail == null)
                return;

            BCSDrawbridgeRail bridge = currentRail.GetDrawbridge();

            if (bridge == null || !bridge.IsDrawbridgeRail())
                return;

            // A passable bridge on entry needs no stop; there is no later check if it closes while
            // the train is on it.
            if (bridge.IsPassableForTrain())
                return;

            float currentDistance = m_engineRoot.GetDistanceOnRail();

            float stopDistance;

            // The bridge decides where to stop relative to the current distance; when it gives no
            // distance, no stop is requested.
            if (!bridge.TryGetStopDistanceFromCurrentDistance(
                    currentDistance,
                    out stopDistance))
            {
                return;
            }

            // The hold is set before the request so FinalizeSoftStop treats this as a drawbridge
            // stop. The request overwrites any earlier stop pending with a different rail or
            // distance.
            _drawbridgeStopActive = true;
            _drawbridgeStopRailId = currentRailId;

            RequestSoftStop(
                currentRailId,
                stopDistance,
                "drawbridge blocked");
        }

        /// <summary>
        /// Starts the train again once the drawbridge on the stop rail is passable. The hold is
        /// dropped if the rail or bridge is gone or the train is already running, unless it is
        /// still braking toward the stop.
        /// </summary>
        private void UpdateDrawbridgeStopResume()
        {
            if (!_drawbridgeStopActive)
                return;

            if (m_engineRoot == null)
                return;

            // As with the signal hold, a running train keeps the hold only while it is still
            // braking toward it.
            if (m_engineRoot.IsRunning())
            {
                if (!_pendingSoftStop)
                    ClearDrawbridgeStop();
                return;
            }

            if (!CanRestartAfterTimedStop())
                return;

            string railId =
                !string.IsNullOrEmpty(_drawbridgeStopRailId)
                    ? _drawbridgeStopRailId
                    : m_engineRoot.GetCurrentRailId();

            if (string.IsNullOrEmpty(railId))
            {
                ClearDrawbridgeStop();
                return;
            }

            BCSRailPiece rail =
                BCSRailRegistry.FindById(railId);

            if (rail == null)
            {
                ClearDrawbridgeStop();
                return;
            }

            BCSDrawbridgeRail bridge =
                rail.GetDrawbridge();

            if (bridge == null)
            {
                ClearDrawbridgeStop();
                return;
            }

            // Stays held until the bridge reports it can be passed.
            if (!bridge.IsPassableForTrain())
                return;

            // Only the drawbridge hold is cleared here; the start-edge branch in FixedUpdate
            // clears the remaining stop state once IsRunning reports true.
            ClearDrawbridgeStop();

            m_engineRoot.StartTrain();

            if (m_enableStopLogs)
            {
                Log(
                    "Drawbridge stop resumed train rail=" +
                    BCSCommonUtility.SafeString(rail.GetRailId()));
            }
        }

        /// <summary>
        /// Sets the drawbridge hold with an optional log line; a null id becomes empty, so the
        /// resume falls back to the current rail.
        /// </summary>
        private void StartDrawbridgeStop(string railId)
        {
            _drawbridgeStopActive = true;

            _drawbridgeStopRailId =
                railId ?? string.Empty;

            if (m_enableStopLogs)
            {
                Log(
                    "Drawbridge stop started rail=" +
                    BCSCommonUtility.SafeString(
                        _drawbridgeStopRailId));
            }
        }

        private void ClearDrawbridgeStop()
        {
            _drawbridgeStopActive = false;

            _drawbridgeStopRailId =
                string.Empty;
        }

        /// <summary>
        /// A lost timed stop is restored first from the rail's own countdown, so a stopped train
        /// resumes when the rail's timer runs out.
        /// </summary>
        private void UpdateTimedStopResume()
        {
            if (m_engineRoot == null)
                return;

            if (!_timedStopActive)
                TryRestoreTimedStopFromCurrentRail();

            if (!_timedStopActive)
                return;

            // A train that is running already, by any means, drops the timer and the rail's
            // countdown.
            if (m_engineRoot.IsRunning())
            {
                ClearTimedStop(true);
                return;
            }

            if (GetNetworkTimeSeconds() < _timedStopEndTime)
                return;

            // The timer is cleared even if the restart gate fails, so a non-owner or unpowered
            // train stays stopped with no timer.
            ClearTimedStop(true);

            if (CanRestartAfterTimedStop())
                m_engineRoot.StartTrain();
        }

        /// <summary>
        /// Only for a stopped train whose current rail still reports remaining countdown time.
        /// </summary>
        private void TryRestoreTimedStopFromCurrentRail()
        {
            if (m_engineRoot == null || m_engineRoot.IsRunning())
                return;

            string railId = m_engineRoot.GetCurrentRailId();
            if (string.IsNullOrEmpty(railId))
                return;

            BCSRailPiece rail = BCSRailRegistry.FindById(railId);
            if (rail == null)
                return;

            float remaining = rail.GetStopTimerRemainingSeconds();
            if (remaining <= 0f)
                return;

            _timedStopActive = true;
            _timedStopRailId = railId;
            // For example, 7.5 s remaining at network time 1000 gives an end time of 1007.5.
            _timedStopEndTime = GetNetworkTimeSeconds() + remaining;

            if (m_enableStopLogs)
            {
                Log(
                    "Timed stop restored rail=" +
                    BCSCommonUtility.SafeString(_timedStopRailId) +
                    " remaining=" +
                    remaining.ToString("0.###"));
            }
        }

        /// <summary>
        /// Shared gate for all three resumes and the signal-hold restore. Unlike CanRunUpdate, it
        /// does not need the train to be running or this cart to match the active engine id.
        /// </summary>
        private bool CanRestartAfterTimedStop()
        {
            if (m_engineRoot == null)
                return false;

            ZNetView nview = m_engineRoot.GetNetView();

            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return false;

            if (!m_engineRoot.IsPowered())
                return false;

            if (!m_engineRoot.CanBeDominantEngine())
                return false;

            if (string.IsNullOrEmpty(m_engineRoot.GetCurrentRailId()))
                return false;

            return true;
        }

        /// <summary>
        /// A null rail or a non-positive duration clears any timed stop instead of starting one.
        /// </summary>
        private void StartTimedStop(
            BCSRailPiece rail,
            int seconds)
        {
            if (rail == null || seconds <= 0)
            {
                ClearTimedStop(true);
                return;
            }

            _timedStopActive = true;
            _timedStopRailId = rail.GetRailId();
            _timedStopEndTime = GetNetworkTimeSeconds() + seconds;

            // The rail keeps its own countdown, which TryRestoreTimedStopFromCurrentRail reads to
            // rebuild the timer.
            rail.StartStopTimerCountdown(seconds);

            if (m_enableStopLogs)
            {
                Log(
                    "Timed stop started rail=" +
                    BCSCommonUtility.SafeString(_timedStopRailId) +
                    " seconds=" +
                    seconds);
            }
        }

        /// <summary>
        /// With clearRailCountdown true, the countdown on the rail recorded in _timedStopRailId is
        /// cleared as well, if that rail can still be found.
        /// </summary>
        private void ClearTimedStop(bool clearRailCountdown)
        {
            if (
                clearRailCountdown &&
                !string.IsNullOrEmpty(_timedStopRailId))
            {
                BCSRailPiece rail =
                    BCSRailRegistry.FindById(_timedStopRailId);

                if (rail != null)
                    rail.ClearStopTimerCountdown();
            }

            _timedStopActive = false;
            _timedStopEndTime = 0;
            _timedStopRailId = string.Empty;
        }

        private static double GetNetworkTimeSeconds()
        {
            return BCSCommonUtility.GetNetworkTimeSeconds();
        }

        /// <summary>
        /// Checked in this order, with a log line for each failure except the not-running case,
        /// which happens on every tick while stopped.
        /// </summary>
        private bool CanRunUpdate()
        {
            if (m_engineRoot == null)
            {
                Log("CanRunUpdate=false reason=no engine root");
                return false;
            }

            ZNetView nview = m_engineRoot.GetNetView();

            if (nview == null)
            {
                Log("CanRunUpdate=false reason=nview null");
                return false;
            }

            if (!nview.IsValid())
            {
                Log("CanRunUpdate=false reason=nview invalid");
                return false;
            }

            if (nview.GetZDO() == null)
            {
                Log("CanRunUpdate=false reason=zdo null");
                return false;
            }

            if (!nview.IsOwner())
            {
                Log("CanRunUpdate=false reason=not owner");
                return false;
            }

            if (!m_engineRoot.IsRunning())
                return false;

            if (!m_engineRoot.IsPowered())
            {
                Log("CanRunUpdate=false reason=engine not powered");
                return false;
            }

            string myId = m_engineRoot.GetCartId();
            if (string.IsNullOrEmpty(myId))
            {
                Log("CanRunUpdate=false reason=cart id empty");
                return false;
            }

            string activeEngineId = m_engineRoot.GetActiveEngineId();
            // Only the cart whose id matches the active engine id moves the train; any other cart
            // with this component returns here.
            if (activeEngineId != myId)
            {
                Log("CanRunUpdate=false reason=active engine mismatch active=" + BCSCommonUtility.SafeString(activeEngineId) + " mine=" + BCSCommonUtility.SafeString(myId));
                return false;
            }

            // The engine must be able to lead, which the log line describes as being at an end of
            // the train.
            if (!m_engineRoot.CanBeDominantEngine())
            {
                Log("CanRunUpdate=false reason=engine not at train end");
                return false;
            }

            string railId = m_engineRoot.GetCurrentRailId();
            if (string.IsNullOrEmpty(railId))
            {
                Log("CanRunUpdate=false reason=current rail id empty");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rebuilt on every call from m_ignoredLayerNames, so renaming layers takes effect at the
        /// next query.
        /// </summary>
        private LayerMask GetFinalObstacleMask()
        {
            LayerMask ignoredLayers = BCSCommonUtility.GetIgnoredLayersMask(m_ignoredLayerNames);
            return m_obstacleMask & ~ignoredLayers;
        }

        /// <summary>
        /// One movement tick. It updates speed, rebuilds the train order, may request a stop for
        /// something ahead, then moves the leader and places the followers. After that it reacts to
        /// the rail just entered and checks arrival at a pending stop. A failure to build the train
        /// or to advance stops the whole train.
        /// </summary>
        public void UpdateTrainMovement(float dt)
        {
            if (m_engineRoot == null)
                return;

            dt = BCSCommonUtility.SanitizeFloat(dt, 0f);
            if (dt <= 0f)
                return;

            UpdateDynamicSpeed(dt);

            BuildOrderedTrainFromActiveEngine(_trainCache);

            if (_trainCache.Count == 0)
            {
                Log("UpdateTrainMovement: train cache empty -> stop");
                ResetStraightRunAcceleration();
                StopWholeTrain(false);
                return;
            }

            // The pose before the move, compared later with the pose after it to detect rail
            // changes and measure travelled distance.
            string previousRailId = m_engineRoot.GetCurrentRailId();
            float previousDistance = m_engineRoot.GetDistanceOnRail();
            bool previousTravelReversed = m_engineRoot.GetTravelReversedOnRail();

            // Obstacle and foreign-cart checks only run while no stop is pending; a detection
            // turns into a midpoint stop on the current rail, if that is still ahead.
            if (!_pendingSoftStop)
            {
                if (HasObstacleAhead())
                {
                    TryRequestSoftStopOnCurrentRail("obstacle ahead");
                }
                else if (HasForeignCartAhead())
                {
                    TryRequestSoftStopOnCurrentRail("foreign cart ahead");
                }
            }

            if (!TryAdvanceLeader(dt))
            {
                Log("UpdateTrainMovement: TryAdvanceLeader failed -> stop");
                ResetStraightRunAcceleration();
                StopWholeTrain(false);
                return;
            }

            ApplyFollowerPositions();

            string currentRailId = m_engineRoot.GetCurrentRailId();
            float currentDistance = m_engineRoot.GetDistanceOnRail();
            bool currentTravelReversed = m_engineRoot.GetTravelReversedOnRail();

            // Speed-rail impulses only fire on the tick the leader enters a different rail.
            if (currentRailId != previousRailId)
                TryApplySpeedRailImpulse(previousRailId, currentRailId);
            
            UpdateStraightRunAcceleration(previousRailId, previousDistance, previousTravelReversed, currentRailId, currentDistance, currentTravelReversed, dt);
            // The stop-rail check runs first. The signal check after it returns early when a stop
            // is already pending, and the drawbridge check overwrites a pending stop that has a
            // different rail or distance.
            TryRequestSoftStopForEnteredStopRail(previousRailId, currentRailId);
            TryRequestSoftStopForEnteredDrawbridgeRail(previousRailId, currentRailId);
            TryRequestSoftStopForEnteredSignalStopRail(previousRailId, currentRailId);

            // The leader-rail record is only updated when no stop is finalized; when one is,
            // StopWholeTrain records the rail.
            if (_pendingSoftStop && HasReachedPendingStop(previousRailId, previousDistance, currentRailId, currentDistance))
                FinalizeSoftStop();
            
            else _lastLeaderRailId = currentRailId;
        }
        
        private void ResetSpeedRailImpulse()
        {
            _speedRailImpulse = 0f;
            _speedRailImpulseUntil = 0f;
            _lastSpeedRailImpulseRailId = string.Empty;
            _nextSpeedRailImpulseTime = 0f;
        }
         
        /// <summary>
        /// The impulse is held at full strength until _speedRailImpulseUntil and then decays
        /// linearly; values within 0.001 of zero snap to 0.
        /// </summary>
        private void UpdateSpeedRailImpulse(float dt)
        {
            if (!m_useSpeedRailImpulse)
            {
                _speedRailImpulse = 0f;
                _speedRailImpulseUntil = 0f;
                return;
            }

            // dt is sanitized and floored at 0, so a bad dt cannot push the impulse away from
            // zero.
            dt = Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(dt, 0f));

            if (Mathf.Abs(_speedRailImpulse) <= 0.001f)
            {
                _speedRailImpulse = 0f;
                return;
            }

            if (Time.time < _speedRailImpulseUntil)
                return;

            float decay = Mathf.Max(
                0.01f,
                BCSCommonUtility.SanitizeFloat(m_speedRailImpulseDecayRate, 8f)) * dt;

            _speedRailImpulse = Mathf.MoveTowards(_speedRailImpulse, 0f, decay);
        }

        /// <summary>
        /// Entry point for a rail change; an empty or unchanged id fires nothing.
        /// </summary>
        private void TryApplySpeedRailImpulse(string previousRailId, string currentRailId)
        {
            if (string.IsNullOrEmpty(currentRailId))
                return;

            if (previousRailId == currentRailId)
                return;

            TryApplySpeedRailImpulse(currentRailId);
        }

        /// <summary>
        /// Fires the impulse of the entered rail's enabled speed receiver. It sets the held impulse
        /// and also adds it straight to m_currentSpeed, clamped to the normal range.
        /// </summary>
        private void TryApplySpeedRailImpulse(string railId)
        {
            if (!m_useSpeedRailImpulse || m_engineRoot == null)
                return;

            if (string.IsNullOrEmpty(railId))
                return;

            // Re-entering the same rail within its cooldown fires nothing, while a different rail
            // fires at once.
            if (Time.time < _nextSpeedRailImpulseTime && _lastSpeedRailImpulseRailId == railId)
                return;

            BCSRailPiece rail = BCSRailRegistry.FindById(railId);
            if (rail == null)
                return;

            BCSRailSignalSpeedReciver receiver = rail.GetComponent<BCSRailSignalSpeedReciver>();
            if (receiver == null || !receiver.enabled)
                return;

            float impulse = BCSCommonUtility.SanitizeFloat(receiver.GetImpulse(), 0f);
            if (Mathf.Abs(impulse) <= 0.001f)
                return;

            float sustainSeconds = Mathf.Max(
                0f,
                BCSCommonUtility.SanitizeFloat(receiver.GetSustainSeconds(), 0f));

            // Cooldown has a floor of 0.05 s and a fallback of 0.65 s.
            float retriggerCooldown = Mathf.Max(
                0.05f,
                BCSCommonUtility.SanitizeFloat(receiver.GetRetriggerCooldown(), 0.65f));

            _lastSpeedRailImpulseRailId = railId;
            _nextSpeedRailImpulseTime = Time.time + retriggerCooldown;
            _speedRailImpulseUntil = Time.time + sustainSeconds;
            _speedRailImpulse = impulse;

            // Instant jump on top of the eased target; for example, speed 8 with impulse 5 becomes
            // 13, and with a max of 16 no clamp applies.
            m_currentSpeed = Mathf.Clamp(
                BCSCommonUtility.SanitizeFloat(m_currentSpeed, GetConfiguredBaseSpeed()) + impulse,
                GetConfiguredMinSpeed(),
                GetConfiguredNormalMaxSpeed());

            if (m_enableSpeedLogs)
            {
                Log(
                    "Speed rail impulse rail=" + BCSCommonUtility.SafeString(railId) +
                    " impulse=" + impulse.ToString("0.###") +
                    " sustain=" + sustainSeconds.ToString("0.###") +
                    " cooldown=" + retriggerCooldown.ToString("0.###") +
                    " currentSpeed=" + m_currentSpeed.ToString("0.###"));
            }
        }


        /// <summary>
        /// Builds the straight-run bonus. Both the old and new rail must be straight or speed
        /// pieces, the travel direction must stay within the dot threshold across this tick and the
        /// last one, and the distance moved is added to the run. Any failure decays the bonus and
        /// ends the run.
        /// </summary>
        private void UpdateStraightRunAcceleration(
            string previousRailId,
            float previousDistance,
            bool previousTravelReversed,
            string currentRailId,
            float currentDistance,
            bool currentTravelReversed,
            float dt)
        {
            // A pending stop also decays the bonus, so braking is not fought by straight-run
            // speed.
            if (!UseStraightRunAcceleration() || _pendingSoftStop || m_engineRoot == null)
            {
                DecayStraightRunAcceleration(dt);
                return;
            }

            BCSRailPiece previousRail = BCSRailRegistry.FindById(previousRailId);
            BCSRailPiece currentRail = BCSRailRegistry.FindById(currentRailId);

            if (!IsStraightAccelerationRail(previousRail) || !IsStraightAccelerationRail(currentRail))
            {
                DecayStraightRunAcceleration(dt);
                return;
            }

            Vector3 previousPos;
            Vector3 previousForward;
            bool gotPrevious = TryGetTravelPose(previousRail, previousDistance, previousTravelReversed, out previousPos, out previousForward);

            Vector3 currentPos;
            Vector3 currentForward;
            bool gotCurrent = TryGetTravelPose(currentRail, currentDistance, currentTravelReversed, out currentPos, out currentForward);

            if (!gotPrevious || !gotCurrent)
            {
                DecayStraightRunAcceleration(dt);
                return;
            }

            float dotThreshold = Mathf.Clamp(BCSCommonUtility.SanitizeFloat(m_straightDirectionDotThreshold, 0.985f), -1f, 1f);
            float dot = Vector3.Dot(previousForward.normalized, currentForward.normalized);

            // A bend ends the run; _straightRunInitialized is cleared so the next straight tick
            // starts a new continuity reference.
            if (dot < dotThreshold)
            {
                DecayStraightRunAcceleration(dt);
                _straightRunInitialized = false;
                return;
            }

            // Also compares against the forward accepted on the previous tick, not only this
            // tick's start pose.
            if (_straightRunInitialized)
            {
                float continuity = Vector3.Dot(_lastStraightRunForward.normalized, currentForward.normalized);

                if (continuity < dotThreshold)
                {
                    DecayStraightRunAcceleration(dt);
                    _straightRunInitialized = false;
                    return;
                }
            }

            float movedDistance;
            if (!TryGetStraightRunMovedDistance(
                    previousRail,
                    previousDistance,
                    previousTravelReversed,
                    currentRail,
                    currentDistance,
                    currentTravelReversed,
                    out movedDistance))
            {
                DecayStraightRunAcceleration(dt);
                return;
            }

            _straightRunInitialized = true;
            _lastStraightRunForward = currentForward.normalized;
            _straightRunDistance += movedDistance;

            float required = Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(m_straightRunRequiredMeters, 4f));
            // Only distance beyond the requirement counts; for example, 6 m run with 4 m required
            // leaves 2 m, which gives a target of 0.7 at 0.35 per metre.
            float usableDistance = Mathf.Max(0f, _straightRunDistance - required);

            float targetBonus = usableDistance * Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(m_straightRunBonusPerMeter, 0.35f));
            targetBonus = Mathf.Clamp(targetBonus, 0f, Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(m_maxStraightRunBonus, 4f)));

            // The bonus approaches the target at m_speedChangeRate per second; at 2 and a 0.02 s
            // step it moves by 0.04 per tick.
            _straightRunBonusSpeed = Mathf.MoveTowards(_straightRunBonusSpeed, targetBonus, Mathf.Max(0.01f, BCSCommonUtility.SanitizeFloat(m_speedChangeRate, 2f)) * dt);
        }

        /// <summary>
        /// Distance and continuity reset at once, while the bonus itself fades; at the default 8
        /// per second a bonus of 4 is gone after 0.5 s.
        /// </summary>
        private void DecayStraightRunAcceleration(float dt)
        {
            _straightRunDistance = 0f;
            _straightRunInitialized = false;
            _lastStraightRunForward = Vector3.zero;

            _straightRunBonusSpeed = Mathf.MoveTowards(_straightRunBonusSpeed, 0f, Mathf.Max(0.01f, BCSCommonUtility.SanitizeFloat(m_straightRunResetRate, 8f)) * Mathf.Max(0f, dt));
        }

        /// <summary>
        /// Hard reset used on start, stop and failed moves; the bonus drops to zero at once.
        /// </summary>
        private void ResetStraightRunAcceleration()
        {
            _straightRunDistance = 0f;
            _straightRunBonusSpeed = 0f;
            _straightRunInitialized = false;
            _lastStraightRunForward = Vector3.zero;
        }

        /// <summary>
        /// Switches, crossroads and jump rails never count, even when their piece type would match.
        /// </summary>
        private bool IsStraightAccelerationRail(BCSRailPiece rail)
        {
            if (rail == null)
                return false;

            if (rail.IsSwitchRail() || rail.IsCrossroadRail() || rail.IsJumpRail())
                return false;

            return rail.m_pieceType == BCSRailPieceType.Straight ||
                   rail.m_pieceType == BCSRailPieceType.Speed;
        }

        /// <summary>
        /// Returns the rail pose at a distance, with forward flipped when travelling reversed so it
        /// always points in the travel direction; a degenerate forward fails.
        /// </summary>
        private bool TryGetTravelPose(BCSRailPiece rail, float distance, bool travelReversed, out Vector3 pos, out Vector3 forward)
        {
            pos = Vector3.zero;
            forward = Vector3.zero;

            if (rail == null)
                return false;

            Quaternion rot;
            if (!rail.GetPose(distance, out pos, out rot))
                return false;

            forward = rot * Vector3.forward;
            if (travelReversed)
                forward = -forward;

            if (forward.sqrMagnitude <= 0.0001f)
                return false;

            forward.Normalize();
            return true;
        }

        /// <summary>
        /// The target is built in this order: base times slope multiplier, plus momentum, plus
        /// straight-run bonus, times rail multiplier, plus impulse, then the soft-stop cap and the
        /// dynamic clamp. For example, base 8 times 0.88 gives 7.04, momentum -0.5 gives 6.54, and
        /// times 1.5 gives 9.81.
        /// </summary>
        private void UpdateDynamicSpeed(float dt)
        {
            // The impulse is updated first so this tick's value is the one added below.
            UpdateSpeedRailImpulse(dt);

            float targetSpeed = GetConfiguredBaseSpeed();
            float currentSlope = 0f;
            float slopeMultiplier = 1f;

            // Returns 1 when the feature is off or the rail is unknown, so the multiplier eases
            // back to neutral there.
            float targetRailMultiplier = GetCurrentSpeedRailMultiplier();

            if (m_useSpeedRailMultiplier)
            {
                _speedRailMultiplier = Mathf.MoveTowards(
                    _speedRailMultiplier,
                    targetRailMultiplier,
                    Mathf.Max(
                        0.01f,
                        BCSCommonUtility.SanitizeFloat(m_speedRailMultiplierResponse, 6f)) * dt);
            }
            else
            {
                _speedRailMultiplier = 1f;
            }

            if (UseSlopeSpeed())
            {
                currentSlope = GetCurrentSignedSlope();
                slopeMultiplier = GetSlopeSpeedMultiplier(currentSlope);
                targetSpeed *= slopeMultiplier;
            }

            if (UseSlopeMomentum())
            {
                UpdateSlopeMomentum(currentSlope, dt);
                targetSpeed += _slopeMomentum * Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(m_slopeMomentumSpeedInfluence, 1f));
            }
            else
            {
                _slopeMomentum = 0f;
            }

            if (UseStraightRunAcceleration())
            {
                targetSpeed += _straightRunBonusSpeed;
            }
            else
            {  
                // Bonus state is cleared while disabled; the stored forward is ignored because
                // _straightRunInitialized is false.
                _straightRunDistance = 0f;
                _straightRunBonusSpeed = 0f;
                _straightRunInitialized = false;
            }

            targetSpeed *= _speedRailMultiplier;

            targetSpeed += _speedRailImpulse;

            // The cap comes after every boost, so braking near a stop overrides boosts and
            // impulses.
            if (m_useSoftStopBraking)
                targetSpeed = ApplySoftStopSpeedLimit(targetSpeed);
            
            float configuredMaxSpeed = GetConfiguredNormalMaxSpeed();

            // The normal clamps are widened by the rail boost headroom and slowdown. With the
            // defaults the target may range from 0.05 to 30.
            float dynamicMax =
                configuredMaxSpeed +
                Mathf.Max(
                    0f,
                    BCSCommonUtility.SanitizeFloat(
                        m_speedRailMaxBoostExtraSpeed,
                        14f));

            float dynamicMin =
                Mathf.Max(
                    0.05f,
                    GetConfiguredMinSpeed() -
                    Mathf.Max(
                        0f,
                        BCSCommonUtility.SanitizeFloat(
                            m_speedRailMaxSlowdown,
                            6f)));

            targetSpeed = Mathf.Clamp(
                targetSpeed,
                dynamicMin,
                dynamicMax);

            float responseRate = Mathf.Max(
                0.01f,
                BCSCommonUtility.SanitizeFloat(
                    m_speedChangeRate,
                    2f));

            // Strong impulses force a faster response: an impulse of 3 gives max(2, 18) = 18 per
            // second, and -3 gives 24 per second.
            if (_speedRailImpulse > 0.001f)
            {
                responseRate = Mathf.Max(
                    responseRate,
                    Mathf.Abs(_speedRailImpulse) * 6f);
            }
            else if (_speedRailImpulse < -0.001f)
            {
                responseRate = Mathf.Max(
                    responseRate,
                    Mathf.Abs(_speedRailImpulse) * 8f);
            } 
            
            // A bad current speed is replaced by the target before easing, so the train jumps
            // straight to it.
            m_currentSpeed = Mathf.MoveTowards(BCSCommonUtility.SanitizeFloat(m_currentSpeed, targetSpeed),
                                               targetSpeed,
                                               responseRate * dt); 
            
            // The final clamp keeps the eased speed inside the same widened bounds as the target.
            m_currentSpeed = Mathf.Clamp(m_currentSpeed, 
                                         dynamicMin, 
                                         dynamicMax);     

            if (m_enableSpeedLogs)
            {
                Log(
                    "Speed slope=" + currentSlope.ToString("0.###") +
                    " slopeMultiplier=" + slopeMultiplier.ToString("0.###") +
                    " speedRailMultiplier=" + _speedRailMultiplier.ToString("0.###") +
                    " speedRailImpulse=" + _speedRailImpulse.ToString("0.###") +
                    " momentum=" + _slopeMomentum.ToString("0.###") +
                    " straightRun=" + _straightRunDistance.ToString("0.###") +
                    " straightBonus=" + _straightRunBonusSpeed.ToString("0.###") +
                    " target=" + targetSpeed.ToString("0.###") +
                    " current=" + m_currentSpeed.ToString("0.###"));
            }
        }

        /// <summary>
        /// Multiplier of the engine's current rail, floored at 0.01 so it can never stop or reverse
        /// the train.
        /// </summary>
        private float GetCurrentSpeedRailMultiplier()
        {
            if (!m_useSpeedRailMultiplier || m_engineRoot == null)
                return 1f;

            string railId = m_engineRoot.GetCurrentRailId();
            if (string.IsNullOrEmpty(railId))
                return 1f;

            BCSRailPiece rail = BCSRailRegistry.FindById(railId);
            if (rail == null)
                return 1f;

            return Mathf.Max(0.01f, rail.GetSpeedMultiplier());
        }

        /// <summary>
        /// Downhill (negative slope) drives momentum toward +max and uphill toward -max, at
        /// buildRate scaled by slope strength. Inside the deadzone it decays toward 0. For example,
        /// slope -0.3 with max 0.3 gives strength 1, so momentum climbs 1.35 per second and reaches
        /// 1.5 in about 1.1 s.
        /// </summary>
        private void UpdateSlopeMomentum(float slope, float dt)
        {
            dt = Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(dt, 0f));

            slope = BCSCommonUtility.SanitizeFloat(slope, 0f);

            float deadzone = Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(m_slopeMomentumDeadzone, 0.01f));
            float buildRate = Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(m_slopeMomentumBuildRate, 1.35f));
            float decayRate = Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(m_slopeMomentumDecayRate, 0.55f));
            float maxMomentum = Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(m_maxSlopeMomentum, 1.5f));

            if (Mathf.Abs(slope) <= deadzone)
            {
                _slopeMomentum = Mathf.MoveTowards(
                    _slopeMomentum,
                    0f,
                    decayRate * dt);
                return;
            }

            if (slope < 0f)
            {
                // The normalizers here are read unsanitized, with a floor of 0.01 to avoid
                // dividing by zero.
                float downhillStrength = Mathf.Clamp01(-slope / Mathf.Max(0.01f, m_maxDownhillNormalized));
                float targetAcceleration = downhillStrength * buildRate;
                _slopeMomentum = Mathf.MoveTowards(
                    _slopeMomentum,
                    maxMomentum,
                    targetAcceleration * dt);
            }
            else
            {
                float uphillStrength = Mathf.Clamp01(slope / Mathf.Max(0.01f, m_maxUphillNormalized));
                float targetDeceleration = uphillStrength * buildRate;
                _slopeMomentum = Mathf.MoveTowards(
                    _slopeMomentum,
                    -maxMomentum,
                    targetDeceleration * dt);
            }
        }

        /// <summary>
        /// Slope is the y part of the unit direction from the engine's pose to the pose a short
        /// distance ahead along the track, following rail changes. Positive means uphill; any
        /// lookup failure gives 0.
        /// </summary>
        private float GetCurrentSignedSlope()
        {
            if (m_engineRoot == null)
                return 0f;

            string railId = m_engineRoot.GetCurrentRailId();
            if (string.IsNullOrEmpty(railId))
                return 0f;

            BCSRailPiece rail = BCSRailRegistry.FindById(railId);
            if (rail == null)
                return 0f;

            float distance = m_engineRoot.GetDistanceOnRail();
            // The fallback here is 0.2 while the field default is 0.25; it only applies when the
            // field fails sanitizing.
            float sampleDist = Mathf.Max(0.01f, BCSCommonUtility.SanitizeFloat(m_slopeSampleDistance, 0.2f));

            Vector3 p0;
            Quaternion r0;
            if (!rail.GetPose(distance, out p0, out r0))
                return 0f;

            bool isReversed = m_engineRoot.GetTravelReversedOnRail();

            string nextRailId;
            float nextDistance;
            Vector3 p1;
            Quaternion r1;
            if (!BCSRailTraversalUtility.TryGetPoseAtOffset(railId, distance, isReversed, sampleDist, out nextRailId, out nextDistance, out p1, out r1))
                return 0f;

            Vector3 dir = p1 - p0;
            if (dir.sqrMagnitude <= 0.0001f)
                return 0f;

            dir.Normalize();
            // For example, a 0.25 m chord rising 0.05 m gives a slope of 0.2.
            return BCSCommonUtility.SanitizeFloat(dir.y, 0f);
        }

        /// <summary>
        /// Uphill example: slope 0.15 with max 0.3 gives 0.5, times 1.2 gives 0.6, and Lerp(1, 0.8,
        /// 0.6) = 0.88. Downhill: slope -0.15 gives 0.5, and Lerp(1, 1.5, 0.5) = 1.25. A flat slope
        /// returns 1.
        /// </summary>
        private float GetSlopeSpeedMultiplier(float signedSlope)
        {
            signedSlope = BCSCommonUtility.SanitizeFloat(signedSlope, 0f);

            if (signedSlope > 0f)
            {
                float uphillStrength = Mathf.Clamp01(signedSlope / Mathf.Max(0.01f, m_maxUphillNormalized));
                uphillStrength *= Mathf.Max(0f, m_uphillSlowdownFactor);
                uphillStrength = Mathf.Clamp01(uphillStrength);

                return Mathf.Lerp(
                    1f,
                    Mathf.Clamp(m_minSpeedMultiplierUphill, 0.05f, 1.0f),
                    uphillStrength);
            }

            if (signedSlope < 0f)
            {
                float downhillStrength = Mathf.Clamp01((-signedSlope) / Mathf.Max(0.01f, m_maxDownhillNormalized));
                downhillStrength *= Mathf.Max(0f, m_downhillBoostFactor);
                downhillStrength = Mathf.Clamp01(downhillStrength);

                return Mathf.Lerp(
                    1f,
                    Mathf.Max(1.0f, m_maxSpeedMultiplierDownhill),
                    downhillStrength);
            }

            return 1f;
        }

        /// <summary>
        /// Caps the target only while the engine is on the pending stop rail and within the brake
        /// distance. Remaining distance is measured in the travel direction and is 0 once past. For
        /// example, 0.625 of 1.25 gives t = 0.5, t^1.5 ≈ 0.354, and Lerp(0.2, 8, 0.354) ≈ 2.96.
        /// </summary>
        private float ApplySoftStopSpeedLimit(float targetSpeed)
        {
            if (!m_useSoftStopBraking || !_pendingSoftStop || m_engineRoot == null)
                return targetSpeed;

            if (m_engineRoot.GetCurrentRailId() != _pendingStopRailId)
                return targetSpeed;

            float currentDistance = m_engineRoot.GetDistanceOnRail();
            float remaining;

            if (m_engineRoot.GetTravelReversedOnRail())
                remaining = Mathf.Max(0f, currentDistance - _pendingStopDistance);
            else
                remaining = Mathf.Max(0f, _pendingStopDistance - currentDistance);

            float brakeStart = Mathf.Max(0.05f, BCSCommonUtility.SanitizeFloat(m_softStopBrakeStartDistance, 1.25f));
            if (remaining >= brakeStart)
                return targetSpeed;

            float t = Mathf.Clamp01(remaining / brakeStart);
            t = Mathf.Pow(t, Mathf.Max(0.01f, BCSCommonUtility.SanitizeFloat(m_softStopBrakeExponent, 1.5f)));

            float approachCap = Mathf.Lerp(
                Mathf.Max(0.01f, BCSCommonUtility.SanitizeFloat(m_softStopMinApproachSpeed, 0.2f)),
                targetSpeed,
                t);

            // Only lowers the target, never raises it; the dynamic clamp afterwards may still lift
            // very small values to its floor.
            return Mathf.Min(targetSpeed, approachCap);
        }

        /// <summary>
        /// Moves the engine by speed times dt along the rails, possibly onto a following rail. It
        /// then updates its rail position, travel direction and facing, and sets its transform from
        /// the new center. A zero speed, an empty rail or a blocked traversal returns false, which
        /// stops the train.
        /// </summary>
        public bool TryAdvanceLeader(float dt)
        {
            if (m_engineRoot == null)
                return false;

            string previousRailId = m_engineRoot.GetCurrentRailId();
            if (string.IsNullOrEmpty(previousRailId))
            {
                Log("TryAdvanceLeader failed: previousRailId empty");
                return false;
            }

            float currentDistance = m_engineRoot.GetDistanceOnRail();
            bool travelReversedBefore = m_engineRoot.GetTravelReversedOnRail();

            float delta = BCSCommonUtility.SanitizeFloat(m_currentSpeed, 0f) * dt;
            if (delta <= 0f)
            {
                Log("TryAdvanceLeader failed: delta <= 0");
                return false;
            }

            string moveRailId = previousRailId;
            float moveDistance = currentDistance;
            bool travelReversed = travelReversedBefore;

            // On the stop rail the step is cut to the remaining gap so the leader does not
            // overshoot; for example, a step of 0.16 with 0.1 left moves only 0.1.
            if (_pendingSoftStop && _pendingStopRailId == previousRailId)
            {
                float remaining = Mathf.Abs(_pendingStopDistance - currentDistance);
                if (remaining < delta)
                    delta = remaining;
            }

            // The traversal may change the rail id, the distance and the travel direction through
            // the ref arguments.
            if (!BCSRailTraversalUtility.TryMoveAlongRail(
                    ref moveRailId,
                    ref moveDistance,
                    delta,
                    ref travelReversed))
            {
                Log("TryAdvanceLeader failed: traversal blocked from " + BCSCommonUtility.SafeString(previousRailId) + " distance=" + currentDistance + " delta=" + delta + " reversed=" + travelReversedBefore);
                return false;
            }

            bool visualReversedOnRail = m_engineRoot.IsReversedOnRail();

            // On a new rail the facing flag is chosen so the cart's front-to-back axis stays
            // closest to its current world forward.
            if (moveRailId != previousRailId)
            {
                visualReversedOnRail = DetermineBestReversedForPose(
                    m_engineRoot,
                    moveRailId,
                    moveDistance,
                    m_engineRoot.transform.forward,
                    m_engineRoot.IsReversedOnRail());
            }

            // The rail position is set before the pose is applied because ApplyCartPoseFromCenter
            // reads the cart's reversed flag.
            m_engineRoot.SetRailPosition(moveRailId, moveDistance, visualReversedOnRail);
            m_engineRoot.SetTravelReversedOnRail(travelReversed);

            if (!ApplyCartPoseFromCenter(m_engineRoot, moveRailId, moveDistance))
            {
                Log("TryAdvanceLeader failed: ApplyCartPoseFromCenter failed");
                return false;
            }

            if (m_enableMovementLogs)
            {
                Log("Leader moved rail=" + BCSCommonUtility.SafeString(moveRailId) + " distance=" + moveDistance.ToString("0.###") + " reversed=" + visualReversedOnRail + " speed=" + m_currentSpeed.ToString("0.###"));
            }

            if (moveRailId != previousRailId)
            {
                // The entered rail's neighbours are refreshed so the next traversal and lookahead
                // see its current links.
                BCSRailPiece enteredRail = BCSRailRegistry.FindById(moveRailId);
                if (enteredRail != null)
                    enteredRail.RefreshNeighbors();

                Log("TryAdvanceLeader entered new rail old=" + BCSCommonUtility.SafeString(previousRailId) + " new=" + BCSCommonUtility.SafeString(moveRailId));
            }

            return true;
        }

        /// <summary>
        /// Places every other cart at summed coupler distances from the engine's center. Carts
        /// after the engine in the ordered list go behind in the travel direction, and carts before
        /// it go ahead. For example, pair distances of 2.0 and 2.2 behind give offsets of -2.0 and
        /// -4.2.
        /// </summary>
        public void ApplyFollowerPositions()
        {
            if (m_engineRoot == null)
                return;

            BuildOrderedTrainFromActiveEngine(_trainCache);

            if (_trainCache.Count <= 1)
                return;

            int engineIndex = _trainCache.IndexOf(m_engineRoot);
            if (engineIndex < 0)
            {
                Log("ApplyFollowerPositions skipped: engine not in cache");
                return;
            }

            bool travelReversed = m_engineRoot.GetTravelReversedOnRail();

            string centerRailId = m_engineRoot.GetCurrentRailId();
            float centerDistance = m_engineRoot.GetDistanceOnRail();

            float accumulatedBackOffset = 0f;
            BCSCartRoot backRef = m_engineRoot;

            for (int i = engineIndex + 1; i < _trainCache.Count; i++)
            {
                BCSCartRoot backCart = _trainCache[i];
                if (backCart == null)
                    continue;

                // The distance is measured between adjacent carts (reference first), so a cart's
                // offset adds up every gap back to the engine.
                float pairFollowDistance = GetActualPairFollowDistance(backRef, backCart);
                accumulatedBackOffset += pairFollowDistance;

                string placeRailId;
                float placeDistance;
                Vector3 placePos;
                Quaternion placeRot;

                if (!BCSRailTraversalUtility.TryGetPoseAtOffset(
                        centerRailId,
                        centerDistance,
                        travelReversed,
                        -accumulatedBackOffset,
                        out placeRailId,
                        out placeDistance,
                        out placePos,
                        out placeRot))
                {
                    // A failed lookup still counts the cart's gap and makes it the next reference,
                    // so the carts beyond it keep their spacing.
                    Log("ApplyFollowerPositions back follower skipped: pose lookup failed for " + SafeCartId(backCart));
                    backRef = backCart;
                    continue;
                }

                // Rear carts pick their facing from the pose that best matches their current
                // forward.
                bool followerReversed = DetermineBestReversedForPose(
                    backCart,
                    placeRailId,
                    placeDistance,
                    backCart.transform.forward,
                    backCart.IsReversedOnRail());

                backCart.SetRailPosition(placeRailId, placeDistance, followerReversed);
                ApplyCartPoseFromCenter(backCart, placeRailId, placeDistance);

                if (m_enableFollowerLogs)
                {
                    Log("Follower back placed cart=" + SafeCartId(backCart) + " pairDistance=" + pairFollowDistance.ToString("0.###") + " totalOffset=" + accumulatedBackOffset.ToString("0.###") + " rail=" + BCSCommonUtility.SafeString(placeRailId) + " centerDistance=" + placeDistance.ToString("0.###") + " reversed=" + followerReversed);
                }

                backRef = backCart;
            }

            float accumulatedFrontOffset = 0f;
            BCSCartRoot frontRef = m_engineRoot;

            for (int i = engineIndex - 1; i >= 0; i--)
            {
                BCSCartRoot frontCart = _trainCache[i];
                if (frontCart == null)
                    continue;

                float pairFollowDistance = GetActualPairFollowDistance(frontCart, frontRef);
                accumulatedFrontOffset += pairFollowDistance;

                string placeRailId;
                float placeDistance;
                Vector3 placePos;
                Quaternion placeRot;

                if (!BCSRailTraversalUtility.TryGetPoseAtOffset(
                        centerRailId,
                        centerDistance,
                        travelReversed,
                        accumulatedFrontOffset,
                        out placeRailId,
                        out placeDistance,
                        out placePos,
                        out placeRot))
                {
                    Log("ApplyFollowerPositions front follower skipped: pose lookup failed for " + SafeCartId(frontCart));
                    frontRef = frontCart;
                    continue;
                }

                // Front carts keep their existing facing flag instead of having it recomputed.
                bool followerReversed = frontCart.IsReversedOnRail();

                frontCart.SetRailPosition(placeRailId, placeDistance, followerReversed);
                ApplyCartPoseFromCenter(frontCart, placeRailId, placeDistance);

                if (m_enableFollowerLogs)
                {
                    Log("Follower front placed cart=" + SafeCartId(frontCart) + " pairDistance=" + pairFollowDistance.ToString("0.###") + " totalOffset=" + accumulatedFrontOffset.ToString("0.###") + " rail=" + BCSCommonUtility.SafeString(placeRailId) + " centerDistance=" + placeDistance.ToString("0.###") + " reversed=" + followerReversed);
                }

                frontRef = frontCart;
            }
        }

        /// <summary>
        /// Requests a stop at the current rail's midpoint, but only when the midpoint still lies
        /// ahead. If it is already behind, nothing is requested, and the check repeats each tick
        /// while the obstacle is still detected.
        /// </summary>
        private void TryRequestSoftStopOnCurrentRail(string reason)
        {
            if (m_engineRoot == null)
                return;

            string railId = m_engineRoot.GetCurrentRailId();
            if (string.IsNullOrEmpty(railId))
                return;

            BCSRailPiece rail = BCSRailRegistry.FindById(railId);
            if (rail == null)
                return;

            float length = rail.GetLength();
            if (length <= 0.001f)
                return;

            float currentDistance = m_engineRoot.GetDistanceOnRail();
            float stopDistance = length * 0.5f;

            bool travelReversed = m_engineRoot.GetTravelReversedOnRail();
            bool stopAheadNow;

            if (travelReversed)
                stopAheadNow = stopDistance <= currentDistance;
            else
                stopAheadNow = stopDistance >= currentDistance;

            if (!stopAheadNow)
            {
                if (m_enableStopLogs)
                {
                    Log("Soft stop skipped on current rail because center is behind. reason=" + reason);
                }
                return;
            }

            RequestSoftStop(railId, stopDistance, reason);
        }

        /// <summary>
        /// Runs only on entering a new rail that itself asks to stop for this entry side, and only
        /// when the midpoint is still ahead.
        /// </summary>
        private void TryRequestSoftStopForEnteredStopRail(string previousRailId, string currentRailId)
        {
            if (m_engineRoot == null)
                return;

            if (string.IsNullOrEmpty(currentRailId) || currentRailId == previousRailId)
                return;

            BCSRailPiece currentRail = BCSRailRegistry.FindById(currentRailId);
            if (currentRail == null)
                return;

            float length = currentRail.GetLength();
            if (length <= 0.001f)
                return;

            bool travelReversed = m_engineRoot.GetTravelReversedOnRail();
            BCSRailNodeSide entrySide = travelReversed ? currentRail.GetFarTraversalSide() : currentRail.GetNearTraversalSide();

            if (!currentRail.ShouldStopForEntrySide(entrySide))
                return;

            float currentDistance = m_engineRoot.GetDistanceOnRail();
            float stopDistance = length * 0.5f;
            bool stopAheadNow = travelReversed ? stopDistance <= currentDistance : stopDistance >= currentDistance;

            if (!stopAheadNow)
                return;

            // A stop rail carrying a signal receiver becomes a signal hold whatever the signal's
            // state; UpdateSignalStopResume then restarts the train once that signal is not
            // active.
            BCSRailSignalStopReceiver signal = currentRail.GetComponent<BCSRailSignalStopReceiver>();

            if (signal != null)
            {
                StartSignalStop(currentRailId);

                RequestSoftStop(
                    currentRailId,
                    stopDistance,
                    "entered signal stop rail");

                return;
            }

            RequestSoftStop(
                currentRailId,
                stopDistance,
                "entered stop rail");
        }

        /// <summary>
        /// Repeating the same rail and distance (within 0.001) returns early, without
        /// re-broadcasting the halting state; any other request replaces the pending stop.
        /// </summary>
        private void RequestSoftStop(string railId, float stopDistance, string reason)
        {
            string cleanRailId = railId ?? string.Empty;
            float cleanStopDistance = BCSCommonUtility.SanitizeFloat(stopDistance, 0f);

            if (
                _pendingSoftStop &&
                _pendingStopRailId == cleanRailId &&
                Mathf.Abs(_pendingStopDistance - cleanStopDistance) <= 0.001f)
            {
                return;
            }

            _pendingSoftStop = true;
            _pendingStopRailId = cleanRailId;
            _pendingStopDistance = cleanStopDistance;
            _pendingStopReason = reason ?? string.Empty;

            // Marks every coupled cart as halting while it brakes; ClearPendingSoftStop and
            // StopWholeTrain clear the flag again.
            SetHaltingForConnectedTrain(true);

            if (m_enableStopLogs)
            {
                Log("Soft stop requested rail=" + BCSCommonUtility.SafeString(_pendingStopRailId) + " distance=" + _pendingStopDistance.ToString("0.###") + " reason=" + BCSCommonUtility.SafeString(_pendingStopReason));
            }
        }

        /// <summary>
        /// Arrival checks on the stop rail. Being within tolerance counts. On the tick the rail is
        /// entered, being at or past the stop counts. Otherwise the stop must lie between the
        /// previous and current distance. Forward example: stop 2, previous 1.9, current 2.05,
        /// tolerance 0.08 gives 1.9 &lt;= 2 and 2.05 &gt;= 1.92, so it has arrived.
        /// </summary>
        private bool HasReachedPendingStop(string previousRailId, float previousCenterDistance, string currentRailId, float currentCenterDistance)
        {
            if (!_pendingSoftStop)
                return false;

            if (string.IsNullOrEmpty(_pendingStopRailId))
                return false;

            if (currentRailId != _pendingStopRailId)
                return false;

            float tolerance = Mathf.Max(0.01f, BCSCommonUtility.SanitizeFloat(m_stopRailCenterTolerance, 0.08f));

            bool travelReversed = m_engineRoot != null && m_engineRoot.GetTravelReversedOnRail();

            if (Mathf.Abs(currentCenterDistance - _pendingStopDistance) <= tolerance)
                return true;

            if (previousRailId != currentRailId)
            {
                if (travelReversed)
                    return currentCenterDistance <= _pendingStopDistance + tolerance;

                return currentCenterDistance >= _pendingStopDistance - tolerance;
            }

            if (!travelReversed)
                return previousCenterDistance <= _pendingStopDistance && currentCenterDistance >= _pendingStopDistance - tolerance;

            return previousCenterDistance >= _pendingStopDistance && currentCenterDistance <= _pendingStopDistance + tolerance;
        }

        /// <summary>
        /// Snaps the train onto the exact stop point and stops it. Drawbridge and signal stops
        /// leave their holds for the resume checks. A plain stop reads the rail's timer, lets an
        /// unloader or container transfer adjust it and start work on the train, and then starts a
        /// timed stop when seconds remain.
        /// </summary>
        private void FinalizeSoftStop()
        {
            BCSRailPiece stopRail = null;
            int stopSeconds = 0;
            // The hold flags are read before StopWholeTrain and ClearPendingSoftStop run; both
            // holds stay set for their resume checks.
            bool isDrawbridgeStop = _drawbridgeStopActive;
            bool isSignalStop = _signalStopActive;

            if (m_engineRoot != null && _pendingSoftStop && !string.IsNullOrEmpty(_pendingStopRailId))
            {
                bool reversed = m_engineRoot.IsReversedOnRail();

                // The leader keeps its facing but is placed exactly at the stop distance, then
                // followers are re-laid from there.
                m_engineRoot.SetRailPosition(_pendingStopRailId, _pendingStopDistance, reversed);
                ApplyCartPoseFromCenter(m_engineRoot, _pendingStopRailId, _pendingStopDistance);

                ApplyFollowerPositions();

                stopRail = BCSRailRegistry.FindById(_pendingStopRailId);

                if (stopRail != null && !isDrawbridgeStop && !isSignalStop)
                    stopSeconds = stopRail.GetStopTimerSeconds();
            }

            if (m_enableStopLogs)
            {
                Log( 
                    "Soft stop finalized. reason=" + BCSCommonUtility.SafeString(_pendingStopReason) + " timerSeconds=" + stopSeconds + " drawbridgeStop=" + isDrawbridgeStop + " signalStop=" + isSignalStop);
            }

            StopWholeTrain(false);
            ClearPendingSoftStop();

            // Held stops never run a timer; any old countdown on the rail is cleared.
            if (isDrawbridgeStop || isSignalStop)
            {
                ClearTimedStop(true);
                return;
            }

            if (stopRail != null)
            {
                BCSRailUnloader unloader = stopRail.GetComponent<BCSRailUnloader>();

                if (unloader != null && unloader.IsUnloadEnabled())
                {
                    // Unloader and transfer may each replace the seconds, in that order, and the
                    // transfer sees the value the unloader returned.
                    stopSeconds = unloader.NormalizeStopTimerSeconds(stopSeconds);

                    BuildOrderedTrainFromActiveEngine(_trainCache);

                    unloader.BeginUnload(_trainCache, stopSeconds);
                }

                BCSRailContainerTransfer transfer =
                    stopRail.GetComponent<BCSRailContainerTransfer>();

                if (transfer != null && transfer.IsTransferEnabled())
                {
                    stopSeconds = transfer.NormalizeStopTimerSeconds(stopSeconds);

                    BuildOrderedTrainFromActiveEngine(_trainCache);

                    transfer.BeginTransfer(_trainCache, stopSeconds);
                }
            }

            // No rail or no seconds left means no timer, so the train stays stopped until
            // something starts it.
            if (stopRail != null && stopSeconds > 0)
            {
                StartTimedStop(stopRail, stopSeconds);
            }
            else
            {
                ClearTimedStop(true);
            }
        }


        /// <summary>
        /// Also clears halting on every coupled cart.
        /// </summary>
        private void ClearPendingSoftStop()
        {
            _pendingSoftStop = false;
            _pendingStopRailId = string.Empty;
            _pendingStopDistance = 0f;
            _pendingStopReason = string.Empty;
            SetHaltingForConnectedTrain(false);
        }

        /// <summary>
        /// Uses the full breadth-first link graph rather than the ordered list, so every linked
        /// cart is reached. When the engine has no id the graph is empty and only the engine is
        /// set.
        /// </summary>
        private void SetHaltingForConnectedTrain(bool halting)
        {
            List<BCSCartRoot> connected = BuildConnectedTrainGraph(m_engineRoot);

            if (connected.Count == 0)
            {
                if (m_engineRoot != null)
                {
                    m_engineRoot.SetHaltingStateLocal(halting);
                    Log("SetHaltingForConnectedTrain fallback engineOnly halting=" + halting);
                }

                return;
            }

            for (int i = 0; i < connected.Count; i++)
            {
                BCSCartRoot cart = connected[i];
                if (cart == null)
                    continue;

                cart.SetHaltingStateLocal(halting);

                if (m_enableStopLogs)
                {
                    Log("SetHaltingForConnectedTrain cart=" + SafeCartId(cart) + " halting=" + halting);
                }
            }
        }

        /// <summary>
        /// Used to skip the foreign-cart check while the leader is on a jump rail.
        /// </summary>
        private bool IsLeaderOnJumpRail()
        {
            if (m_engineRoot == null)
                return false;

            string railId = m_engineRoot.GetCurrentRailId();
            if (string.IsNullOrEmpty(railId))
                return false;

            BCSRailPiece rail = BCSRailRegistry.FindById(railId);
            return rail != null && rail.IsJumpRail();
        }

        /// <summary>
        /// Casts a box just past the leading coupler in the travel direction, oriented along it
        /// with the engine's up. It reports true at the first non-trigger collider that
        /// ShouldStopForObstacleHit accepts.
        /// </summary>
        public bool HasObstacleAhead()
        {
            if (m_engineRoot == null)
                return false;

            BuildOrderedTrainFromActiveEngine(_trainCache);

            Transform checkTransform;
            Vector3 forward;
            if (!TryGetActiveObstacleCheckTransform(out checkTransform, out forward))
                return false;

            Vector3 checkPos = checkTransform.position + forward * Mathf.Max(0f, m_obstacleCheckForwardOffset);
            Vector3 halfExtents = new Vector3(Mathf.Abs(m_obstacleCheckHalfExtents.x), Mathf.Abs(m_obstacleCheckHalfExtents.y), Mathf.Abs(m_obstacleCheckHalfExtents.z));
            Quaternion orientation = Quaternion.LookRotation(forward, m_engineRoot.transform.up);

            int count = Physics.OverlapBoxNonAlloc(checkPos, halfExtents, ObstacleHits, orientation, GetFinalObstacleMask(), QueryTriggerInteraction.Ignore);

            for (int i = 0; i < count; i++)
            {
                Collider hit = ObstacleHits[i];
                ObstacleHits[i] = null;

                if (hit == null)
                    continue;

                if (!ShouldStopForObstacleHit(hit))
                    continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Carts, rails, characters and plants never stop the train here; anything else stops it
        /// only if BCSCommonUtility.HasObstacleStopComponent accepts it.
        /// </summary>
        private bool ShouldStopForObstacleHit(Collider hit)
        {
            if (hit == null || hit.isTrigger)
                return false;

            BCSCartRoot cart = hit.GetComponentInParent<BCSCartRoot>();
            if (cart != null)
                return false;

            BCSRailPiece rail = hit.GetComponentInParent<BCSRailPiece>();
            if (rail != null)
                return false;

            Character character = hit.GetComponentInParent<Character>();
            if (character != null)
                return false;

            Plant plant = hit.GetComponentInParent<Plant>();
            if (plant != null)
                return false;

            return BCSCommonUtility.HasObstacleStopComponent(hit);
        }

        /// <summary>
        /// Same box as HasObstacleAhead, but it only reports carts that are not in this train's
        /// freshly rebuilt ordered list.
        /// </summary>
        public bool HasForeignCartAhead()
        {
            if (m_engineRoot == null)
                return false;

            if (IsLeaderOnJumpRail())
                return false;

            BuildOrderedTrainFromActiveEngine(_trainCache);

            Transform checkTransform;
            Vector3 forward;
            if (!TryGetActiveObstacleCheckTransform(out checkTransform, out forward))
                return false;

            Vector3 checkPos = checkTransform.position + forward * Mathf.Max(0f, m_obstacleCheckForwardOffset);
            Vector3 halfExtents = new Vector3( Mathf.Abs(m_obstacleCheckHalfExtents.x), Mathf.Abs(m_obstacleCheckHalfExtents.y), Mathf.Abs(m_obstacleCheckHalfExtents.z));
            Quaternion orientation = Quaternion.LookRotation(forward, m_engineRoot.transform.up);

            int count = Physics.OverlapBoxNonAlloc(checkPos, halfExtents, ObstacleHits, orientation, GetFinalObstacleMask(), QueryTriggerInteraction.Ignore);

            for (int i = 0; i < count; i++)
            {
                Collider hit = ObstacleHits[i];
                ObstacleHits[i] = null;

                if (hit == null || hit.isTrigger)
                    continue;

                BCSCartRoot hitCart = hit.GetComponentInParent<BCSCartRoot>();
                if (hitCart == null)
                    continue;

                // Carts of this train, including the engine itself, are in _trainCache and are
                // skipped.
                if (!_trainCache.Contains(hitCart))
                {
                    Log("HasForeignCartAhead detected foreign cart=" + SafeCartId(hitCart) + " collider=" + hit.name);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Leading end follows ShouldMoveTowardFront: the front coupler with the engine's forward,
        /// or the back coupler with the reversed forward. Without a coupler transform the engine's
        /// own transform is used.
        /// </summary>
        private bool TryGetActiveObstacleCheckTransform(out Transform checkTransform, out Vector3 forward)
        {
            checkTransform = null;
            forward = Vector3.zero;

            if (m_engineRoot == null)
                return false;

            bool towardFront = m_engineRoot.ShouldMoveTowardFront();

            if (towardFront)
            {
                checkTransform = GetFrontCheckTransform(m_engineRoot);
                forward = m_engineRoot.transform.forward;
            }
            else
            {
                checkTransform = GetBackCheckTransform(m_engineRoot);
                forward = -m_engineRoot.transform.forward;
            }

            if (checkTransform == null)
            {
                checkTransform = m_engineRoot.transform;
            }

            if (forward.sqrMagnitude <= 0.0001f)
                return false;

            forward.Normalize();

            if (m_enableVerboseObstacleLogs)
            {
                Log("TryGetActiveObstacleCheckTransform towardFront=" + towardFront + " checkTransform=" + BCSCommonUtility.SafeTransformName(checkTransform) + " forward=" + forward);
            }

            return true;
        }

        /// <summary>
        /// Prefers the front coupler point, then the front coupler switch's transform; null if
        /// neither is set.
        /// </summary>
        private Transform GetFrontCheckTransform(BCSCartRoot cart)
        {
            if (cart == null)
                return null;

            if (cart.m_frontCouplerPoint != null)
                return cart.m_frontCouplerPoint;

            if (cart.m_frontCouplerSwitch != null)
                return cart.m_frontCouplerSwitch.transform;

            return null;
        }

        /// <summary>
        /// Same fallback order as the front, for the back coupler.
        /// </summary>
        private Transform GetBackCheckTransform(BCSCartRoot cart)
        {
            if (cart == null)
                return null;

            if (cart.m_backCouplerPoint != null)
                return cart.m_backCouplerPoint;

            if (cart.m_backCouplerSwitch != null)
                return cart.m_backCouplerSwitch.transform;

            return null;
        }

        /// <summary>
        /// Stops and un-halts every cart in the ordered train, or only the engine when the order is
        /// empty, and records the engine's rail.
        /// </summary>
        private void StopWholeTrain(bool alignToRail)
        {
            ResetStraightRunAcceleration();

            BuildOrderedTrainFromActiveEngine(_trainCache);

            if (_trainCache.Count == 0)
            {
                if (m_engineRoot != null)
                {
                    m_engineRoot.StopTrain();
                    m_engineRoot.SetHaltingStateLocal(false);

                    if (alignToRail)
                        m_engineRoot.AlignToCurrentRail();

                    _lastLeaderRailId = m_engineRoot.GetCurrentRailId();
                }

                return;
            }

            for (int i = 0; i < _trainCache.Count; i++)
            {
                BCSCartRoot cart = _trainCache[i];
                if (cart == null)
                    continue;

                cart.StopTrain();
                cart.SetHaltingStateLocal(false);

                if (alignToRail)
                    cart.AlignToCurrentRail();
            }

            if (m_engineRoot != null)
                _lastLeaderRailId = m_engineRoot.GetCurrentRailId();
        }

        /// <summary>
        /// Finds every linked cart, picks an end cart to start from (the engine itself when it is
        /// an end), and walks the chain one neighbour at a time. For chain A-B-C with engine B, the
        /// ends are A and C; the walk from A reaches all three and includes B, so the order is A,
        /// B, C.
        /// </summary>
        private void BuildOrderedTrainFromActiveEngine(List<BCSCartRoot> result)
        {
            result.Clear();

            if (m_engineRoot == null)
                return;

            // This list is the shared graph scratch; nothing below rebuilds the graph before it is
            // last read.
            List<BCSCartRoot> connected = BuildConnectedTrainGraph(m_engineRoot);
            if (connected.Count == 0)
                return;

            BCSCartRoot startRoot = FindBestTrainStart(connected, m_engineRoot);
            if (startRoot == null)
                startRoot = m_engineRoot;

            HashSet<string> visited = new HashSet<string>();
            BCSCartRoot previous = null;
            BCSCartRoot current = startRoot;

            while (current != null)
            {
                string currentId = current.GetCartId();
                // A missing id or a revisited cart ends the walk, so a looped chain cannot run
                // forever.
                if (string.IsNullOrEmpty(currentId) || visited.Contains(currentId))
                    break;

                visited.Add(currentId);
                result.Add(current);

                BCSCartRoot next = GetNextLinearNeighbor(current, previous);
                previous = current;
                current = next;
            }

            if (result.Count != connected.Count)
            {
                Log("BuildOrderedTrainFromActiveEngine warning ordered=" + result.Count + " all=" + connected.Count + " start=" + SafeCartId(startRoot));
            }

            // If the walk missed the engine, the order is rebuilt by walking from the engine
            // itself.
            if (!result.Contains(m_engineRoot))
            {
                Log("BuildOrderedTrainFromActiveEngine fallback: engine root missing, rebuilding from root");
                result.Clear();
                RebuildOrderedTrainFromRoot(result, m_engineRoot);
            }
        }

        /// <summary>
        /// Walks from the root, preferring the front link at each step, so carts on the root's
        /// other side may be left out of the result.
        /// </summary>
        private void RebuildOrderedTrainFromRoot(List<BCSCartRoot> result, BCSCartRoot root)
        {
            if (result == null)
                return;

            result.Clear();
            _linearVisitedScratch.Clear();

            if (root == null)
                return;

            BCSCartRoot previous = null;
            BCSCartRoot current = root;

            while (current != null)
            {
                string currentId = current.GetCartId();
                if (string.IsNullOrEmpty(currentId))
                    break;

                if (!_linearVisitedScratch.Add(currentId))
                    break;

                result.Add(current);

                BCSCartRoot next = GetNextLinearNeighbor(current, previous);
                previous = current;
                current = next;
            }
        }

        /// <summary>
        /// Breadth-first search over front and back cart ids through BCSCartRegistry. Each id is
        /// added once; carts without an id or not found in the registry are skipped. Returns the
        /// shared scratch list.
        /// </summary>
        private List<BCSCartRoot> BuildConnectedTrainGraph(BCSCartRoot root)
        {
            _graphResultScratch.Clear();
            _graphQueueScratch.Clear();
            _graphVisitedScratch.Clear();

            if (root == null)
                return _graphResultScratch;

            _graphQueueScratch.Enqueue(root);

            while (_graphQueueScratch.Count > 0)
            {
                BCSCartRoot current = _graphQueueScratch.Dequeue();
                if (current == null)
                    continue;

                string currentId = current.GetCartId();
                if (string.IsNullOrEmpty(currentId) || !_graphVisitedScratch.Add(currentId))
                    continue;

                _graphResultScratch.Add(current);

                string frontId = current.GetFrontCartId();
                if (!string.IsNullOrEmpty(frontId))
                {
                    BCSCartRoot front = BCSCartRegistry.FindById(frontId);
                    if (front != null)
                        _graphQueueScratch.Enqueue(front);
                }

                string backId = current.GetBackCartId();
                if (!string.IsNullOrEmpty(backId))
                {
                    BCSCartRoot back = BCSCartRegistry.FindById(backId);
                    if (back != null)
                        _graphQueueScratch.Enqueue(back);
                }
            }

            return _graphResultScratch;
        }

        /// <summary>
        /// Ends are carts with at most one linked id. The engine wins if it is an end; otherwise
        /// the first end whose walk covers every cart and passes the engine; otherwise the first
        /// end; with no ends, the engine.
        /// </summary>
        private BCSCartRoot FindBestTrainStart(List<BCSCartRoot> carts, BCSCartRoot preferredEngine)
        {
            if (carts == null || carts.Count == 0)
                return null;

            _endpointScratch.Clear();
            for (int i = 0; i < carts.Count; i++)
            {
                BCSCartRoot cart = carts[i];
                if (cart == null)
                    continue;

                int degree = GetConnectionDegree(cart);
                if (degree <= 1)
                    _endpointScratch.Add(cart);
            }

            if (_endpointScratch.Count == 0)
                return preferredEngine;

            if (preferredEngine != null)
            {
                if (_endpointScratch.Contains(preferredEngine))
                    return preferredEngine;

                for (int i = 0; i < _endpointScratch.Count; i++)
                {
                    BCSCartRoot endpoint = _endpointScratch[i];
                    if (endpoint == null)
                        continue;

                    if (PathContainsAllFromStart(endpoint, carts.Count, preferredEngine))
                        return endpoint;
                }
            }

            return _endpointScratch[0];
        }

        /// <summary>
        /// True only when the linear walk from start visits exactly expectedCount distinct carts
        /// and passes through mustContain.
        /// </summary>
        private bool PathContainsAllFromStart(BCSCartRoot start, int expectedCount, BCSCartRoot mustContain)
        {
            if (start == null)
                return false;

            _pathVisitedScratch.Clear();

            BCSCartRoot previous = null;
            BCSCartRoot current = start;
            bool containsMust = false;
            int count = 0;

            while (current != null)
            {
                string currentId = current.GetCartId();
                if (string.IsNullOrEmpty(currentId) || !_pathVisitedScratch.Add(currentId))
                    break;

                count++;

                if (current == mustContain)
                    containsMust = true;

                BCSCartRoot next = GetNextLinearNeighbor(current, previous);
                previous = current;
                current = next;
            }

            return count == expectedCount && containsMust;
        }

        /// <summary>
        /// Prefers the front link and never steps back to the cart just left; at a cart whose only
        /// link leads back, it returns null.
        /// </summary>
        private BCSCartRoot GetNextLinearNeighbor(BCSCartRoot current, BCSCartRoot previous)
        {
            if (current == null)
                return null;

            BCSCartRoot front = BCSCartRegistry.FindById(current.GetFrontCartId());
            if (front != null && front != previous)
                return front;

            BCSCartRoot back = BCSCartRegistry.FindById(current.GetBackCartId());
            if (back != null && back != previous)
                return back;

            return null;
        }

        /// <summary>
        /// Counts set link ids even when the linked cart cannot be found in the registry.
        /// </summary>
        private int GetConnectionDegree(BCSCartRoot cart)
        {
            if (cart == null)
                return 0;

            int degree = 0;

            string frontId = cart.GetFrontCartId();
            string backId = cart.GetBackCartId();

            if (!string.IsNullOrEmpty(frontId))
                degree++;

            if (!string.IsNullOrEmpty(backId))
                degree++;

            return degree;
        }

        /// <summary>
        /// Samples the track at the cart's front and back pose-point offsets from its center, using
        /// the cart's reversed flag. The cart is placed midway between the two points, facing from
        /// back to front with their averaged up. On a curve the cart therefore sits on the chord,
        /// not on the center sample.
        /// </summary>
        private bool ApplyCartPoseFromCenter(BCSCartRoot cart, string centerRailId, float centerDistance)
        {
            if (cart == null || string.IsNullOrEmpty(centerRailId))
                return false;

            float frontOffset = GetLocalZOffset(cart, true);
            float backOffset = GetLocalZOffset(cart, false);

            bool reversed = cart.IsReversedOnRail();

            string frontRailId;
            float frontDistance;
            Vector3 frontPos;
            Quaternion frontRot;
            if (!BCSRailTraversalUtility.TryGetPoseAtOffset(centerRailId, centerDistance, reversed, frontOffset, out frontRailId, out frontDistance, out frontPos, out frontRot))
                return false;

            string backRailId;
            float backDistance;
            Vector3 backPos;
            Quaternion backRot;
            if (!BCSRailTraversalUtility.TryGetPoseAtOffset(centerRailId, centerDistance, reversed, backOffset, out backRailId, out backDistance, out backPos, out backRot))
                return false;

            Vector3 forward = frontPos - backPos;
            if (forward.sqrMagnitude <= 0.0001f)
                return false;

            // If the two ups cancel out, world up is used instead.
            Vector3 upHint = (frontRot * Vector3.up + backRot * Vector3.up) * 0.5f;
            if (upHint.sqrMagnitude <= 0.0001f)
                upHint = Vector3.up;
            else
                upHint.Normalize();

            cart.transform.position = (frontPos + backPos) * 0.5f;
            cart.transform.rotation = Quaternion.LookRotation(forward.normalized, upHint);

            return true;
        }

        /// <summary>
        /// Tries both facings on the rail and returns the one whose back-to-front vector best
        /// matches desiredForward. Dot products within 0.001 of each other, a zero desired forward
        /// or a failed lookup keep fallbackReversed.
        /// </summary>
        private bool DetermineBestReversedForPose(
            BCSCartRoot cart,
            string railId,
            float centerDistance,
            Vector3 desiredForward,
            bool fallbackReversed)
        {
            if (cart == null || string.IsNullOrEmpty(railId))
                return fallbackReversed;

            if (desiredForward.sqrMagnitude <= 0.0001f)
                return fallbackReversed;

            desiredForward.Normalize();

            Vector3 forwardFalse;
            Vector3 forwardTrue;

            bool gotFalse = TryGetCartForwardForPose(
                cart,
                railId,
                centerDistance,
                false,
                out forwardFalse);

            bool gotTrue = TryGetCartForwardForPose(
                cart,
                railId,
                centerDistance,
                true,
                out forwardTrue);

            if (!gotFalse || !gotTrue)
                return fallbackReversed;

            float dotFalse = Vector3.Dot(forwardFalse.normalized, desiredForward);
            float dotTrue = Vector3.Dot(forwardTrue.normalized, desiredForward);

            if (dotTrue > dotFalse + 0.001f)
                return true;

            if (dotFalse > dotTrue + 0.001f)
                return false;

            return fallbackReversed;
        }

        /// <summary>
        /// Back-to-front vector for one facing choice; fails when either sample fails or the two
        /// points coincide.
        /// </summary>
        private bool TryGetCartForwardForPose(
            BCSCartRoot cart,
            string centerRailId,
            float centerDistance,
            bool visualReversedOnRail,
            out Vector3 forward)
        {
            forward = Vector3.zero;

            if (cart == null || string.IsNullOrEmpty(centerRailId))
                return false;

            float frontOffset = GetLocalZOffset(cart, true);
            float backOffset = GetLocalZOffset(cart, false);

            string frontRailId;
            float frontDistance;
            Vector3 frontPos;
            Quaternion frontRot;

            if (!BCSRailTraversalUtility.TryGetPoseAtOffset(
                    centerRailId,
                    centerDistance,
                    visualReversedOnRail,
                    frontOffset,
                    out frontRailId,
                    out frontDistance,
                    out frontPos,
                    out frontRot))
                return false;

            string backRailId;
            float backDistance;
            Vector3 backPos;
            Quaternion backRot;

            if (!BCSRailTraversalUtility.TryGetPoseAtOffset(
                    centerRailId,
                    centerDistance,
                    visualReversedOnRail,
                    backOffset,
                    out backRailId,
                    out backDistance,
                    out backPos,
                    out backRot))
                return false;

            forward = frontPos - backPos;
            return forward.sqrMagnitude > 0.0001f;
        }

        /// <summary>
        /// Front or back offset along the cart's local z, taken from its pose point. Without a pose
        /// point it is half the cart length, at least 0.05, so a length of 2 gives ±1. A null cart
        /// gives ±0.5.
        /// </summary>
        private float GetLocalZOffset(BCSCartRoot cart, bool front)
        {
            if (cart == null)
                return front ? 0.5f : -0.5f;

            Transform posePoint = front ? cart.m_frontPosePoint : cart.m_backPosePoint;
            if (posePoint == null)
            {
                float half = Mathf.Max(0.05f, BCSCommonUtility.SanitizeFloat(cart.m_cartLength, 1f) * 0.5f);
                return front ? half : -half;
            }

            Vector3 localPoint = cart.transform.InverseTransformPoint(posePoint.position);
            return BCSCommonUtility.SanitizeFloat(localPoint.z, front ? 0.5f : -0.5f);
        }

        /// <summary>
        /// Every log line, including the category ones, goes through here and is dropped unless
        /// debug logging is on.
        /// </summary>
        private void Log(string msg)
        {
            if (m_enableDebugLogs || BCSConfig.DebugLoggingEnabled)
                Debug.Log("[BCSTrainRuntime][" + gameObject.name + "] " + msg);
        }

        private string SafeCartId(BCSCartRoot cart)
        {
            if (cart == null)
                return "<null-cart>";

            string id = cart.GetCartId();
            return string.IsNullOrEmpty(id) ? "<no-id>" : id;
        }
        
        /// <summary>
        /// Distance covered in one tick for the straight-run bonus. On one rail it is the change in
        /// distance. Across a rail change it adds the part on the old rail to the part on the new
        /// rail.
        /// </summary>
        private bool TryGetStraightRunMovedDistance(
            BCSRailPiece previousRail,
            float previousDistance,
            bool previousTravelReversed,
            BCSRailPiece currentRail,
            float currentDistance,
            bool currentTravelReversed,
            out float movedDistance)
        {
            movedDistance = 0f;

            if (previousRail == null || currentRail == null)
                return false;

            string previousRailId = previousRail.GetRailId();
            string currentRailId = currentRail.GetRailId();

            if (string.IsNullOrEmpty(previousRailId) || string.IsNullOrEmpty(currentRailId))
                return false;

            previousDistance = BCSCommonUtility.SanitizeFloat(previousDistance, 0f);
            currentDistance = BCSCommonUtility.SanitizeFloat(currentDistance, 0f);

            // Normal tick on the same rail: distance value describes how far
            // the train has moved on this rail.
            if (previousRailId == currentRailId)
            {
                movedDistance = Mathf.Abs(currentDistance - previousDistance);
                return movedDistance > 0.0001f;
            }

            // Cross-rail tick: previousDistance is the last position on the old
            // rail, currentDistance is the first position on the new rail.
            float previousRailLength = previousRail.GetLength();
            float currentRailLength = currentRail.GetLength();

            if (previousRailLength <= 0.001f || currentRailLength <= 0.001f)
                return false;

            // Distance traveled on the old rail during this tick.
            float previousTraveled = previousTravelReversed
                ? Mathf.Clamp(previousDistance, 0f, previousRailLength)
                : Mathf.Clamp(previousRailLength - previousDistance, 0f, previousRailLength);

            // Distance already traveled on the new rail.
            float currentTraveled = currentTravelReversed
                ? Mathf.Clamp(currentRailLength - currentDistance, 0f, currentRailLength)
                : Mathf.Clamp(currentDistance, 0f, currentRailLength);

            // For example, an old rail of length 5 left forward from 4.9 gives 0.1, and a new rail
            // entered forward at 0.2 gives 0.2, so 0.3 in total.
            movedDistance = previousTraveled + currentTraveled;
            movedDistance = BCSCommonUtility.SanitizeFloat(movedDistance, 0f);

            return movedDistance > 0.0001f;
        }
        /// <summary>
        /// Uses the coupler sides when each cart reports its link to the other; otherwise falls
        /// back to a distance without sides, and a null cart gives 0.1.
        /// </summary>
        private float GetActualPairFollowDistance(BCSCartRoot a, BCSCartRoot b)
        {
            if (a == null || b == null)
                return 0.1f;

            BCSCartCouplerSide sideA;
            if (!a.TryGetCouplerSideConnectedTo(b.GetCartId(), out sideA))
                return a.GetPreferredFollowDistanceTo(b);

            BCSCartCouplerSide sideB;
            if (!b.TryGetCouplerSideConnectedTo(a.GetCartId(), out sideB))
                return a.GetPreferredFollowDistanceTo(b);

            return a.GetPreferredFollowDistanceTo(b, sideA, sideB);
        }
    }
}
