/*
 * Drives a networked drawbridge rail piece. The bridge state is stored in the ZDO as an integer,
 * together with an animation start time, so every client reads the same state and works out the
 * leaf and gear rotation from elapsed network time each frame. Player interaction and signal
 * requests first check that no cart is on the span and that the bridge is not moving. The toggle
 * path then writes the new state through an RPC, and the signal path writes it directly after
 * claiming ownership. Only the ZDO owner finishes a motion, by changing Raising to Raised or
 * Lowering to Lowered once the animation time has run out. Train code asks for passability and
 * stop distances so carts halt before a bridge that is not lowered.
 */
using System.Collections.Generic;
using DalmeRia;
using UnityEngine;

namespace DalmeRia
{
    public class BCSDrawbridgeRail : MonoBehaviour
    {
        /// <summary>
        /// The RPC name is registered in Awake and invoked by RequestManualToggle, so both sides
        /// must use this same string.
        /// </summary>
        private const string RpcToggleDrawbridge = "RPC_ToggleDrawbridge";

        [Header("Drawbridge")] public bool m_enabled = true;
        /// <summary>
        /// Distance from each rail end that counts as approach rather than bridge span;
        /// GetSafeStopMargin clamps it to at most 45% of the rail length.
        /// </summary>
        public float m_stopMargin = 1f;
        public float m_animationSeconds = 3f;
        public float m_raisedAngle = 75f;
        /// <summary>
        /// Subtracted from the margin for normal travel and added for reverse travel, which pushes
        /// the stop point further outside the span; negative values are treated as zero.
        /// </summary>
        public float m_extraStopOffset = 1.5f;
        /// <summary>
        /// Gear rotation is the leaf angle times this ratio, so with the defaults a fully raised
        /// leaf at 75 degrees turns the gears 300 degrees.
        /// </summary>
        public float m_gearDegreesPerBridgeDegree = 4f;

        [Header("Rotation Axis")]
        public Vector3 m_leftLeafAxis = Vector3.right;

        public Vector3 m_rightLeafAxis = Vector3.right;
        public Vector3 m_gearAxis = Vector3.right;

        [Header("Effects")] public EffectList m_openStartEffects = new EffectList();
        public EffectList m_closeStartEffects = new EffectList();

        [Header("Debug")] public bool m_debugLogs = false;

        [Header("Bridge Leaves")] public Transform m_leftPivotC;
        public Transform m_rightPivotD;

        [Header("Gears")] public Transform m_gearCStatic;
        public Transform m_gearCBridge;
        public Transform m_gearDStatic;
        public Transform m_gearDBridge;

        /// <summary>
        /// Active only while Raising or Lowering; its AudioSources, including those on inactive
        /// children, loop while the bridge moves and are stopped and rewound otherwise.
        /// </summary>
        [Header("Animation Audio")] public GameObject m_animationActiveObject;
        private ZNetView _nview;
        private BCSRailPiece _rail;
        private AudioSource[] _animationAudioSources;
        /// <summary>
        /// This flag and the initialized flag let UpdateAnimationActiveObject skip work when the
        /// moving/not-moving state has not changed, while still forcing the first call to apply.
        /// </summary>
        private bool _lastAnimationAudioActive;
        private bool _animationAudioInitialized;
        /// <summary>
        /// Reused list, filled with the registered carts each time IsBridgeSpanOccupied runs.
        /// </summary>
        private readonly List<BCSCartRoot> _cartScanScratch = new List<BCSCartRoot>(64);

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _rail = GetComponent<BCSRailPiece>();
            CacheAnimationAudioSources();

            if (_nview != null)
            {
                // Registered on every instance so whichever peer receives the toggle RPC can
                // handle it.
                _nview.Register(RpcToggleDrawbridge, RPC_ToggleDrawbridge);
            }

            // Applies the moving or resting visuals and audio at once for the stored state, so a
            // bridge that loads mid-motion starts with its sound running.
            UpdateAnimationActiveObject(GetState());
        }

        private void Update()
        {
            UpdateAnimationAndState();
        }

        public bool IsDrawbridgeRail()
        {
            // Every public request and the per-frame update stop early unless this returns true,
            // so a disabled component or a rail piece of another type does nothing.
            return m_enabled && _rail != null && _rail.m_pieceType == BCSRailPieceType.Drawbridge;
        }
        
        private void CacheAnimationAudioSources()
        {
            _animationAudioSources = m_animationActiveObject != null
                ? m_animationActiveObject.GetComponentsInChildren<AudioSource>(true)
                : new AudioSource[0];
        }


        /// <summary>
        /// Lowered = train can pass.
        /// </summary>
        public bool IsPassableForTrain()
        {
            // With no valid ZDO, GetState reports Lowered, so a piece without a network state is
            // passable.
            return GetState() == BCSDrawbridgeState.Lowered;
        }

        /// <summary>
        /// Raised, raising and lowering are all blocking.
        /// </summary>
        public bool IsBlockedForTrain()
        {
            return !IsPassableForTrain();
        }

        public bool IsAnimating()
        {
            BCSDrawbridgeState state = GetState();
            return state == BCSDrawbridgeState.Raising || state == BCSDrawbridgeState.Lowering;
        }

        public BCSDrawbridgeState GetState()
        {
            ZDO zdo = GetZdo();

            if (zdo == null)
                return BCSDrawbridgeState.Lowered;

            // The stored codes are 1 for Raising, 2 for Raised and 3 for Lowering; 0, a missing
            // key and any other value all read as Lowered.
            int value = zdo.GetInt("hl_rail_drawbridge_state", 0);

            if (value == 1)
                return BCSDrawbridgeState.Raising;

            if (value == 2)
                return BCSDrawbridgeState.Raised;

            if (value == 3)
                return BCSDrawbridgeState.Lowering;

            return BCSDrawbridgeState.Lowered;
        }

        public bool TryGetStopDistance(bool travelReversed, out float stopDistance)
        {
            stopDistance = 0f;

            if (!IsDrawbridgeRail())
                return false;

            // Returns false when the bridge is passable or the rail has no usable length, which
            // tells the caller it does not need to stop.
            if (IsPassableForTrain())
                return false;

            float length = _rail.GetLength();

            if (length <= 0.001f)
                return false;

            float margin = GetSafeStopMargin(length);
            float extraStopOffset = Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(m_extraStopOffset, 1.5f));

            // Normal travel stops just before the entry edge.
            float normalStopDistance = Mathf.Clamp(margin - extraStopOffset, 0.05f, length - 0.05f);

            // Reverse travel runs from length -> 0, so stop near the exit edge.
            float reverseStopDistance = Mathf.Clamp(length - margin + extraStopOffset, 0.05f, length - 0.05f);

            // Example with length 10, margin 1 and offset 1.5: normal travel gives clamp(-0.5,
            // 0.05, 9.95) = 0.05 and reverse travel gives clamp(10.5, 0.05, 9.95) = 9.95, so both
            // stop points sit just inside the rail ends.
            stopDistance = travelReversed ? reverseStopDistance : normalStopDistance;
            return true;
        }

        public bool IsDistanceOnBridgeSpan(float distance)
        {
            if (_rail == null)
                return false;

            float length = _rail.GetLength();

            if (length <= 0.001f)
                return false;

            float margin = GetSafeStopMargin(length);
            float safeDistance = BCSCommonUtility.SanitizeFloat(distance, 0f);

            // Both comparisons are strict, so a distance within the margin of either end counts as
            // approach, not span. With length 10 and margin 1, a distance of 1.0 is off the span
            // and 1.01 is on it.
            return safeDistance > margin && safeDistance < length - margin;
        }

        public bool IsBridgeSpanOccupied()
        {
            if (_rail == null)
                return false;

            string railId = _rail.GetRailId();

            if (string.IsNullOrEmpty(railId))
                return false;

            // A cart blocks a state change only if its current rail id matches this piece and its
            // distance lies on the span; carts waiting inside the end margins do not block.
            BCSCartRegistry.FillAll(_cartScanScratch);

            for (int i = 0; i < _cartScanScratch.Count; i++)
            {
                BCSCartRoot cart = _cartScanScratch[i];

                if (cart == null)
                    continue;

                if (cart.GetCurrentRailId() != railId)
                    continue;

                float cartDistance = cart.GetDistanceOnRail();

                if (IsDistanceOnBridgeSpan(cartDistance))
                    return true;
            }

            return false;
        }

        private void RPC_ToggleDrawbridge(long sender)
        {
            // The checks from RequestManualToggle are repeated here because the bridge may have
            // changed between sending and receiving the RPC.
            if (!IsDrawbridgeRail())
                return;

            if (IsBridgeSpanOccupied())
            {
                Log("Toggle rejected: train is on bridge");
                return;
            }

            if (IsAnimating())
            {
                Log("Toggle rejected: bridge is already moving");
                return;
            }

            // Ownership is claimed before the state is written so the ZDO changes come from the
            // owner; the SetState helpers claim it again as well.
            ClaimOwnershipIfNeeded();

            BCSDrawbridgeState state = GetState();

            // Only the two resting states toggle; a request that arrives during motion was already
            // rejected above.
            if (state == BCSDrawbridgeState.Lowered)
            {
                SetStateOwned(BCSDrawbridgeState.Raising);
                CreateEffects(m_openStartEffects);
                Log("Drawbridge raising");
                return;
            }

            if (state == BCSDrawbridgeState.Raised)
            {
                SetStateOwned(BCSDrawbridgeState.Lowering);
                CreateEffects(m_closeStartEffects);
                Log("Drawbridge lowering");
            }
        }

        /// <summary>
        /// Writing the start time along with the state restarts the animation clock, so every
        /// client measures elapsed time from the same network timestamp.
        /// </summary>
        private void SetStateOwned(BCSDrawbridgeState state)
        {
            ZDO zdo = GetZdo();

            if (zdo == null)
                return;

            ClaimOwnershipIfNeeded();

            zdo.Set("hl_rail_drawbridge_state", (int)state);
            zdo.Set("hl_rail_drawbridge_anim_start_time", BCSCommonUtility.GetNetworkTimeSecondsFloat());
        }

        /// <summary>
        /// Used when an animation completes; it leaves the start time untouched because the resting
        /// states ignore it.
        /// </summary>
        private void SetStateNoRestartOwned(BCSDrawbridgeState state)
        {
            ZDO zdo = GetZdo();

            if (zdo == null)
                return;

            ClaimOwnershipIfNeeded();

            zdo.Set("hl_rail_drawbridge_state", (int)state);
        }

        private void UpdateAnimationAndState()
        {
            if (!IsDrawbridgeRail())
                return;

            BCSDrawbridgeState state = GetState();
            // Clamped to at least 0.01 seconds so the division below can never be by zero.
            // Example: with 3 seconds and 1.5 elapsed, t is 0.5, so a raising or lowering bridge
            // shows half of its raised angle.
            float animationSeconds = Mathf.Max(0.01f, BCSCommonUtility.SanitizeFloat(m_animationSeconds, 3f));
            float animationStartTime = GetAnimStartTime();
            float now = BCSCommonUtility.GetNetworkTimeSecondsFloat();
            float elapsed = now - animationStartTime;
            float t = Mathf.Clamp01(elapsed / animationSeconds);

            float leafProgress = 0f;

            if (state == BCSDrawbridgeState.Lowered)
            {
                leafProgress = 0f;
            }
            else if (state == BCSDrawbridgeState.Raised)
            {
                leafProgress = 1f;
            }
            else if (state == BCSDrawbridgeState.Raising)
            {
                leafProgress = t;

                // Only the owner advances the state; other clients hold t at 1 and show the
                // finished pose until the owner's write reaches them.
                if (t >= 1f && IsOwner())
                {
                    SetStateNoRestartOwned(BCSDrawbridgeState.Raised);
                }
            }
            else if (state == BCSDrawbridgeState.Lowering)
            {
                leafProgress = 1f - t;

                if (t >= 1f && IsOwner())
                {
                    SetStateNoRestartOwned(BCSDrawbridgeState.Lowered);
                }
            }

            // This uses the state read at the top of the method, so a change made this frame
            // reaches the audio on the next frame.
            UpdateAnimationActiveObject(state);
            ApplyVisual(leafProgress);
        }

        private void ApplyVisual(float progress)
        {
            float clamped = Mathf.Clamp01(progress);
            // Example with the defaults at progress 0.5: the leaf angle is 37.5 degrees and the
            // gear angle is 150 degrees.
            float leafAngle = clamped * BCSCommonUtility.SanitizeFloat(m_raisedAngle, 75f);
            float gearAngle = leafAngle * BCSCommonUtility.SanitizeFloat(m_gearDegreesPerBridgeDegree, 4f);

            if (m_leftPivotC != null)
            {
                Vector3 axis = GetSafeAxis(m_leftLeafAxis, Vector3.right);
                m_leftPivotC.localRotation = Quaternion.AngleAxis(leafAngle, axis);
            }

            if (m_rightPivotD != null)
            {
                Vector3 axis = GetSafeAxis(m_rightLeafAxis, Vector3.right);
                // The right leaf turns by the negated angle so the two leaves mirror each other
                // across the span.
                m_rightPivotD.localRotation = Quaternion.AngleAxis(-leafAngle, axis);
            }

            // On each side the static gear and the bridge gear turn in opposite directions, and
            // side D mirrors side C.
            ApplyGear(m_gearCStatic, -gearAngle);
            ApplyGear(m_gearCBridge, gearAngle);
            ApplyGear(m_gearDStatic, gearAngle);
            ApplyGear(m_gearDBridge, -gearAngle);
        }

        private void UpdateAnimationActiveObject(BCSDrawbridgeState state)
        {
            bool shouldBeActive = state == BCSDrawbridgeState.Raising || state == BCSDrawbridgeState.Lowering;

            // Repeat frames with the same moving flag do nothing, so Play and Stop are issued only
            // on transitions.
            if (_animationAudioInitialized && _lastAnimationAudioActive == shouldBeActive)
                return;

            _animationAudioInitialized = true;
            _lastAnimationAudioActive = shouldBeActive;

            if (m_animationActiveObject != null)
            {
                if (m_animationActiveObject.activeSelf != shouldBeActive)
                {
                    m_animationActiveObject.SetActive(shouldBeActive);
                }
            }

            if (_animationAudioSources == null)
            {
                CacheAnimationAudioSources();
            }

            for (int i = 0; i < _animationAudioSources.Length; i++)
            {
                AudioSource source = _animationAudioSources[i];

                if (source == null)
                    continue;

                source.loop = true;

                if (shouldBeActive)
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

                    // Rewinding makes the next motion start its sound from the beginning.
                    source.time = 0f;
                }
            }
        }

        private Transform GetGearRotationPivot(Transform gearRoot)
        {
            // The method looks for a transform named "gear-pivot" in this order: the root itself,
            // a direct child, then any descendant including inactive ones. If none is found it
            // returns the root, so the gear still rotates. The search runs on every ApplyGear
            // call.
            if (gearRoot == null)
                return null;

            if (gearRoot.name == "gear-pivot")
                return gearRoot;

            Transform directPivot = gearRoot.Find("gear-pivot");

            if (directPivot != null)
                return directPivot;

            Transform[] transforms = gearRoot.GetComponentsInChildren<Transform>(true);

            for (int i = 0; i < transforms.Length; i++)
            {
                Transform t = transforms[i];

                if (t == null)
                    continue;

                if (t.name == "gear-pivot")
                    return t;
            }

            return gearRoot;
        }

        private void CreateEffects(EffectList effects)
        {
            // Does nothing when the list has no prefabs; otherwise spawns the effects at this
            // piece's position and rotation with no parent and scale 1.
            if (effects == null || effects.m_effectPrefabs == null || effects.m_effectPrefabs.Length == 0)
                return;

            effects.Create(transform.position, transform.rotation, null, 1f);
        }

        private void ApplyGear(Transform gearRoot, float angle)
        {
            Transform pivot = GetGearRotationPivot(gearRoot);

            if (pivot == null)
                return;

            Vector3 axis = GetSafeAxis(m_gearAxis, Vector3.right);
            pivot.localRotation = Quaternion.AngleAxis(angle, axis);
        }

        private float GetSafeStopMargin(float length)
        {
            float safeLength = Mathf.Max(0.001f, BCSCommonUtility.SanitizeFloat(length, 0f));
            float configured = BCSCommonUtility.SanitizeFloat(m_stopMargin, 1f);

            // The 45% upper bound keeps the margin below length minus margin, so the span interval
            // is non-empty once the length reaches about 0.12. With length 1, a configured margin
            // of 1 becomes 0.45.
            return Mathf.Clamp(configured, 0.05f, Mathf.Max(0.05f, safeLength * 0.45f));
        }

        private Vector3 GetSafeAxis(Vector3 axis, Vector3 fallback)
        {
            // A near-zero axis cannot define a rotation, so the normalized fallback is used
            // instead.
            if (axis.sqrMagnitude <= 0.0001f)
            {
                return fallback.normalized;
            }

            return axis.normalized;
        }

        private float GetAnimStartTime()
        {
            ZDO zdo = GetZdo();

            // A missing ZDO or key defaults to the current time, which gives zero elapsed time.
            if (zdo == null)
                return BCSCommonUtility.GetNetworkTimeSecondsFloat();

            return zdo.GetFloat("hl_rail_drawbridge_anim_start_time",
                BCSCommonUtility.GetNetworkTimeSecondsFloat());
        }

        public bool RequestManualToggle(Player player)
        {
            // Returns true whenever the interaction was handled, including when it is refused with
            // an on-screen message; returns false only when there is no player, the piece is not
            // an enabled drawbridge, or the network view is invalid.
            if (player == null)
                return false;

            if (!IsDrawbridgeRail())
                return false;

            if (_nview == null || !_nview.IsValid())
                return false;

            if (IsBridgeSpanOccupied())
            {
                player.Message(MessageHud.MessageType.Center, "Train is on bridge");
                return true;
            }

            if (IsAnimating())
            {
                player.Message(MessageHud.MessageType.Center, "Bridge is moving");
                return true;
            }

            // The state change itself happens in RPC_ToggleDrawbridge, which checks these
            // conditions again.
            _nview.InvokeRPC(RpcToggleDrawbridge);
            return true;
        }

        private ZDO GetZdo()
        {
            if (_nview == null || !_nview.IsValid())
                return null;

            return _nview.GetZDO();
        }

        private bool IsOwner()
        {
            return _nview != null && _nview.IsValid() && _nview.IsOwner();
        }

        private void ClaimOwnershipIfNeeded()
        {
            if (_nview != null && _nview.IsValid() && !_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }
        }

        public bool RequestSignalState(BCSDrawbridgeSignalState targetState)
        {
            // Returns true when the bridge is already at the target or a motion toward it has
            // started, and false otherwise; any target other than Lowered is treated as a request
            // to raise.
            if (!IsDrawbridgeRail())
                return false;

            if (_nview == null || !_nview.IsValid())
                return false;

            if (IsBridgeSpanOccupied())
            {
                Log("Signal state rejected: train is on bridge");
                return false;
            }

            if (IsAnimating())
            {
                Log("Signal state rejected: bridge is already moving");
                return false;
            }

            // Unlike the manual toggle, this path writes the state directly instead of going
            // through the RPC.
            ClaimOwnershipIfNeeded();

            BCSDrawbridgeState state = GetState();

            if (targetState == BCSDrawbridgeSignalState.Lowered)
            {
                if (state == BCSDrawbridgeState.Lowered)
                    return true;

                if (state == BCSDrawbridgeState.Raised)
                {
                    SetStateOwned(BCSDrawbridgeState.Lowering);
                    CreateEffects(m_closeStartEffects);
                    Log("Signal lowering drawbridge");
                    return true;
                }

                return false;
            }

            if (state == BCSDrawbridgeState.Raised)
                return true;

            if (state == BCSDrawbridgeState.Lowered)
            {
                SetStateOwned(BCSDrawbridgeState.Raising);
                CreateEffects(m_openStartEffects);
                Log("Signal raising drawbridge");
                return true;
            }

            return false;
        }

        public bool TryInteract(Player player)
        {
            return RequestManualToggle(player);
        }

        public bool TryGetStopDistanceFromCurrentDistance(float currentDistance, out float stopDistance)
        {
            // For callers that know only the cart's position: the travel direction is inferred
            // from which half of the rail the cart is on. With length 10, a distance of 7 is past
            // the midpoint, so the reverse stop point 9.95 is used, while 3 gives 0.05.
            stopDistance = 0f;

            if (!IsDrawbridgeRail())
                return false;

            if (IsPassableForTrain())
                return false;

            float length = _rail.GetLength();

            if (length <= 0.001f)
                return false;

            float margin = GetSafeStopMargin(length);
            float extraStopOffset = Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(m_extraStopOffset, 1.5f));

            float normalStopDistance = Mathf.Clamp(margin - extraStopOffset, 0.05f, length - 0.05f);
            float reverseStopDistance = Mathf.Clamp(length - margin + extraStopOffset, 0.05f, length - 0.05f);

            float safeCurrentDistance = Mathf.Clamp(BCSCommonUtility.SanitizeFloat(currentDistance, 0f), 0f, length);
            // A cart exactly at the midpoint counts as normal travel.
            bool travelReversed = safeCurrentDistance > length * 0.5f;

            stopDistance = travelReversed ? reverseStopDistance : normalStopDistance;
            return true;
        }

        private void Log(string msg)
        {
            // Messages are written only when m_debugLogs is set.
            if (!m_debugLogs)
                return;

            Debug.Log("[BCSDrawbridgeRail][" + gameObject.name + "] " + msg);
        }
    }
}
