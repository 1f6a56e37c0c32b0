/*
 * Turns on a child hit zone at the lead end of a cart once it moves fast enough, and scales that
 * zone's damage and knockback by speed and by how many carts are coupled to it. Awake finds the
 * cart, runtime, network view and hit-zone object, stores the Aoe's base damage and force, sets it
 * up for trigger hits and switches the object off. Each frame Update measures speed if there is no
 * runtime. On a timer it decides whether the zone should be on and rescales its values. While the
 * zone is on, it moves the zone to the leading coupler every frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    public class BCSCartRunDamage : MonoBehaviour
    {
        public BCSCartRoot m_cart;
        public BCSTrainRuntime m_runtime;

        [Header("Damage Object")]
        public GameObject m_runDamageObject;
        public string m_runDamageObjectName = "RunHitDamage";
        public bool m_attachToLeadingCoupler = true;

        [Header("Activation")]
        public float m_speedThreshold = 6f;
        public float m_fullDamageSpeed = 16f;

        [Header("Damage Scaling")]
        public float m_minDamageMultiplierAtThreshold = 0.75f;
        public float m_maxDamageMultiplierAtFullSpeed = 2f;
        public float m_extraDamageMultiplierPerAttachedCart = 0.25f;
        public float m_maxAttachedCartDamageBonus = 1f;

        [Header("Force Scaling")]
        public float m_minForceMultiplierAtThreshold = 1f;
        public float m_maxForceMultiplierAtFullSpeed = 3f;
        public float m_extraForceMultiplierPerAttachedCart = 0.35f;
        public float m_maxAttachedCartForceBonus = 1.5f;

        [Header("Performance")]
        public float m_damageRefreshInterval = 0.15f;
        public float m_attachedCartRefreshInterval = 0.5f;

        /// <summary>
        /// These collections are reused for every connected-cart walk, so a refresh does not
        /// allocate new ones.
        /// </summary>
        private readonly List<BCSCartRoot> _connectedCartScratch = new List<BCSCartRoot>();
        private readonly Queue<BCSCartRoot> _connectedCartQueue = new Queue<BCSCartRoot>();
        private readonly HashSet<string> _connectedCartVisited = new HashSet<string>();

        /// <summary>
        /// Activation is checked on this timer, not every frame, and _cachedActive holds the result
        /// in between.
        /// </summary>
        private float _nextActiveCheckTime;
        private bool _cachedActive;
        private float _nextDamageRefreshTime;
        /// <summary>
        /// The coupled-cart count is refreshed on its own, slower timer because it needs a walk
        /// over the whole train.
        /// </summary>
        private float _nextAttachedCartRefreshTime;
        private int _cachedAttachedCartCount;

        private ZNetView _nview;
        private Aoe _aoe;
        private BoxCollider _boxCollider;
        /// <summary>
        /// These base values are captured once from the Aoe, and every rescale starts from them, so
        /// multipliers never compound across refreshes.
        /// </summary>
        private HitData.DamageTypes _baseDamage;
        private float _baseAttackForce;
        private bool _hasBaseAoeValues;
        /// <summary>
        /// Speed is measured from position change only when no BCSTrainRuntime is present.
        /// </summary>
        private Vector3 _lastPosition;
        private bool _speedInitialized;
        private float _measuredSpeed;

        private void Awake()
        {
            if (m_cart == null)
            {
                m_cart = GetComponent<BCSCartRoot>();
            }

            if (m_runtime == null)
            {
                m_runtime = GetComponent<BCSTrainRuntime>();
            }

            // The network view comes from the cart when there is one, otherwise from this
            // GameObject.
            _nview = m_cart != null ? m_cart.GetNetView() : GetComponent<ZNetView>();

            if (m_runDamageObject == null)
            {
                Transform found = transform.Find(m_runDamageObjectName);
                if (found != null)
                {
                    m_runDamageObject = found.gameObject;
                }
            }

            if (m_runDamageObject != null)
            {
                _aoe = m_runDamageObject.GetComponent<Aoe>();
                _boxCollider = m_runDamageObject.GetComponent<BoxCollider>();

                if (_boxCollider != null)
                {
                    _boxCollider.isTrigger = true;
                }

                if (_aoe != null)
                {
                    _baseDamage = _aoe.m_damage;
                    _baseAttackForce = _aoe.m_attackForce;
                    _hasBaseAoeValues = true;

                    // The Aoe is set to hit once on trigger entry, at most every 0.15 s. It hits
                    // characters, props and every faction but not terrain, so it acts as a moving
                    // collision zone.
                    _aoe.m_useTriggers = true;
                    _aoe.m_triggerEnterOnly = true;
                    _aoe.m_hitOnEnable = false;
                    _aoe.m_hitInterval = 0.15f;
                    _aoe.m_activationDelay = 0f;
                    _aoe.m_hitCharacters = true;
                    _aoe.m_hitProps = true;
                    _aoe.m_hitTerrain = false;
                    _aoe.m_hitOwner = false;
                    _aoe.m_hitParent = false;
                    _aoe.m_hitSame = true;
                    _aoe.m_hitFriendly = true;
                    _aoe.m_hitEnemy = true;
                    _aoe.m_attackForceForward = true;
                    _aoe.Setup(null, Vector3.zero, 0f, null, null, null);
                }

                // The zone starts disabled, and only Update's activation check turns it on.
                m_runDamageObject.SetActive(false);
            }

            _lastPosition = transform.position;
            _speedInitialized = false;
        }

        private void Update()
        {
            if (m_runDamageObject == null)
            {
                return;
            }

            UpdateMeasuredSpeed();

            if (Time.time >= _nextActiveCheckTime)
            {
                // The interval is clamped to at least 0.05 s, so a zero or negative setting cannot
                // force a check every frame.
                _nextActiveCheckTime = Time.time + Mathf.Max(0.05f, m_damageRefreshInterval);
                _cachedActive = ShouldEnableRunDamage();

                BCSCommonUtility.SetActiveIfChanged(m_runDamageObject, _cachedActive);

                if (_cachedActive)
                {
                    // Damage and force are rescaled only when the check runs and the zone is
                    // active, so between checks they keep the last computed values.
                    UpdateAoeDamageAndForce();
                }
            }

            if (!_cachedActive)
            {
                return;
            }

            // The position follows the coupler every frame even though activation is only
            // rechecked on the timer.
            UpdateDamageObjectTransform();
        }

        private void UpdateMeasuredSpeed()
        {
            if (m_runtime != null)
            {
                return;
            }

            // When the cart stops, the measurement resets, so a later restart does not count the
            // distance covered while it was stopped as one frame's motion.
            if (m_cart != null && !m_cart.IsRunning())
            {
                _speedInitialized = false;
                _measuredSpeed = 0f;
                _lastPosition = transform.position;
                return;
            }

            Vector3 current = transform.position;

            // The first sample after a reset only records the position and reports 0, because
            // there is no earlier point to compare with.
            if (!_speedInitialized)
            {
                _speedInitialized = true;
                _lastPosition = current;
                _measuredSpeed = 0f;
                return;
            }

            // For example, moving 0.2 m in a 0.02 s frame gives 10 m/s. The clamp on dt avoids
            // dividing by zero.
            float dt = Mathf.Max(0.0001f, Time.deltaTime);
            _measuredSpeed = (current - _lastPosition).magnitude / dt;
            _lastPosition = current;
        }

        private bool ShouldEnableRunDamage()
        {
            if (!BCSConfig.RunDamageEnabled)
            {
                return false;
            }

            if (m_cart == null || m_runDamageObject == null || _aoe == null)
            {
                return false;
            }

            // Only the owner of the network object runs the hit zone, so one peer applies hits.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return false;
            }

            if (!m_cart.IsPowered())
            {
                return false;
            }

            if (!m_cart.IsRunning())
            {
                return false;
            }

            if (!m_cart.CanBeDominantEngine())
            {
                return false;
            }

            string cartId = m_cart.GetCartId();
            if (string.IsNullOrEmpty(cartId))
            {
                return false;
            }

            // The zone turns on only when this cart is the one recorded as the active engine, not
            // just any powered cart in the train.
            if (m_cart.GetActiveEngineId() != cartId)
            {
                return false;
            }

            float speed = GetCurrentSpeed();
            // A negative threshold is treated as 0.
            return speed >= Mathf.Max(0f, m_speedThreshold);
        }

        private float GetCurrentSpeed()
        {
            if (m_runtime != null)
            {
                // NaN or infinite speeds become 0, and negative speeds are clamped to 0.
                return Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(m_runtime.m_currentSpeed, 0f));
            }

            return Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(_measuredSpeed, 0f));
        }

        private void UpdateDamageObjectTransform()
        {
            if (!m_attachToLeadingCoupler || m_cart == null || m_runDamageObject == null)
            {
                return;
            }

            // The travel direction picks which coupler leads. The cart's own transform is the
            // fallback when that coupler point is unset.
            bool movingTowardFront = m_cart.ShouldMoveTowardFront();

            Transform leadCoupler = movingTowardFront
                ? m_cart.m_frontCouplerPoint
                : m_cart.m_backCouplerPoint;

            if (leadCoupler == null)
            {
                leadCoupler = transform;
            }

            Vector3 leadForward = movingTowardFront
                ? transform.forward
                : -transform.forward;

            // This guards LookRotation against a near-zero direction vector.
            if (leadForward.sqrMagnitude <= 0.0001f)
            {
                leadForward = transform.forward;
            }

            m_runDamageObject.transform.position = leadCoupler.position;
            m_runDamageObject.transform.rotation = Quaternion.LookRotation(leadForward.normalized, transform.up);
        }

        private void UpdateAoeDamageAndForce()
        {
            if (_aoe == null || !_hasBaseAoeValues)
            {
                return;
            }

            float speed = GetCurrentSpeed();
            // The upper bound is kept at least 0.01 above the threshold so the range is never
            // empty or inverted. InverseLerp clamps the result to 0..1, so speeds above full speed
            // count as 1.
            float speedT = Mathf.InverseLerp(
                Mathf.Max(0f, m_speedThreshold),
                Mathf.Max(m_speedThreshold + 0.01f, m_fullDamageSpeed),
                speed);

            // Coupled carts exclude this cart itself.
            int extraAttachedCount = GetCachedAttachedCartCount();

            float baseDamageMultiplier = Mathf.Lerp(
                Mathf.Max(0f, m_minDamageMultiplierAtThreshold),
                Mathf.Max(0f, m_maxDamageMultiplierAtFullSpeed),
                speedT);

            float extraDamage = Mathf.Min(
                extraAttachedCount * Mathf.Max(0f, m_extraDamageMultiplierPerAttachedCart),
                Mathf.Max(0f, m_maxAttachedCartDamageBonus));

            // Worked example with the defaults, a speed of 11 and 3 coupled carts: speedT is 0.5,
            // the base multiplier is Lerp(0.75, 2, 0.5) = 1.375, and the bonus is min(3 × 0.25, 1)
            // = 0.75. That gives 1.375 × 1.75 = 2.406 before the config multiplier.
            float finalDamageMultiplier = baseDamageMultiplier * (1f + extraDamage) * BCSConfig.RunDamageMultiplier;

            // A copy of the stored base damage is modified and assigned, leaving the base
            // untouched.
            HitData.DamageTypes scaledDamage = _baseDamage;
            scaledDamage.Modify(finalDamageMultiplier);
            _aoe.m_damage = scaledDamage;

            float baseForceMultiplier = Mathf.Lerp(
                Mathf.Max(0f, m_minForceMultiplierAtThreshold),
                Mathf.Max(0f, m_maxForceMultiplierAtFullSpeed),
                speedT);

            float extraForce = Mathf.Min(
                extraAttachedCount * Mathf.Max(0f, m_extraForceMultiplierPerAttachedCart),
                Mathf.Max(0f, m_maxAttachedCartForceBonus));

            // With the same inputs, force is Lerp(1, 3, 0.5) = 2, and the bonus is min(3 × 0.35,
            // 1.5) = 1.05. That gives 2 × 2.05 = 4.1 times the config multiplier.
            float finalForceMultiplier = baseForceMultiplier * (1f + extraForce) * BCSConfig.RunKnockbackMultiplier;
            _aoe.m_attackForce = Mathf.Max(0f, _baseAttackForce * finalForceMultiplier);
        }

        private int GetCachedAttachedCartCount()
        {
            // Between refreshes the last count is returned, so newly coupled or uncoupled carts
            // show up after at most the refresh interval.
            if (Time.time < _nextAttachedCartRefreshTime)
            {
                return _cachedAttachedCartCount;
            }

            _nextAttachedCartRefreshTime = Time.time + Mathf.Max(0.05f, m_attachedCartRefreshInterval);
            _cachedAttachedCartCount = BCSCommonUtility.CountConnectedCartsExcludingRoot(
                m_cart,
                _connectedCartScratch,
                _connectedCartQueue,
                _connectedCartVisited);

            return _cachedAttachedCartCount;
        }
    }
}
