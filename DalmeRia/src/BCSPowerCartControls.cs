/*
 * Handles a powered cart's driver controls: a modifier key held with Use either cycles a driver
 * camera mode or toggles the switch or drawbridge ahead of the cart. It also computes the camera
 * pose for the chosen mode from the local player's eye. TryHandleModifiedEngineUse reads the
 * modifier keys from BCSConfig, checks that the local player sits in the cart's chair, then goes
 * to ToggleCameraMode or, for a cart allowed to lead, to ToggleSwitchAhead. ToggleSwitchAhead
 * walks the track ahead with BCSRailTraversalUtility to find a controllable rail. On the camera
 * side, a static set of enabled instances and a cached "local driving" control let
 * GetLocalDrivingCameraLockControl answer cheaply, with a full rescan at most every 0.2 seconds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    public class BCSPowerCartControls : MonoBehaviour
    {
        [Header("Input")]
        public KeyCode m_modifierSwitch = KeyCode.LeftShift;
        public KeyCode m_modifierCamera = KeyCode.LeftAlt;

        [Header("Remote Switch")]
        public float m_switchSearchRadius = 5.0f;
        /// <summary>
        /// Played at the rail's position and rotation only after a switch or bridge toggle
        /// succeeds. A null list just skips the effect.
        /// </summary>
        public EffectList m_switchToggleEffects = new EffectList();
        /// <summary>
        /// Spacing between probe points, floored at 0.05 so the probe loop always advances. For
        /// example, with a leading offset of 1.2, radius 5 and step 0.5, probes run from 1.2 up to
        /// about 6.2, roughly 11 points.
        /// </summary>
        public float m_switchProbeStep = 0.5f;
        /// <summary>
        /// When true, the rail the cart currently sits on is returned before any probing, if it
        /// qualifies.
        /// </summary>
        public bool m_allowToggleCurrentSwitch = true;

        [Header("Driver View")]
        public BCSDriverCameraMode m_cameraMode = BCSDriverCameraMode.Off;
        public float m_driverViewSmoothTime = 0.12f;

        [Header("Driver View Presets")]
        public float m_firstPersonDistance = 0f;
        public Vector3 m_firstPersonOffset = new Vector3(0f, -0.01f, 0.1f);
        public float m_shoulderDistance = 0.25f;
        public Vector3 m_shoulderRightOffset = new Vector3(0.25f, 0.05f, 0f);
        public Vector3 m_shoulderLeftOffset = new Vector3(-0.25f, 0.05f, 0f);
        public float m_closeFollowDistance = 0.5f;
        public Vector3 m_closeFollowOffset = new Vector3(0f, 0.03f, -1f);

        [Header("Driver View Rotation Lock")]
        public bool m_firstPersonLockYawToPlayerForward = true;
        public bool m_shoulderRightLockYawToPlayerForward = false;
        public bool m_shoulderLeftLockYawToPlayerForward = false;
        public bool m_closeFollowLockYawToPlayerForward = true;

        /// <summary>
        /// Passed to ToggleSwitchFromCart for switches. It is sanitized with 10 as fallback and
        /// floored at 0.
        /// </summary>
        public float m_manualControlOverrideSeconds = 10.0f;

        [Header("Debug")]
        public bool m_enableDebugLogs = false;

        /// <summary>
        /// Filled from the same GameObject in Awake if left unassigned. Every rail, power and chair
        /// check below goes through this.
        /// </summary>
        public BCSCartRoot m_cart;
        public BCSTrainRuntime m_runtime;
        /// <summary>
        /// Holds every currently enabled instance; OnEnable adds and OnDisable removes. It is the
        /// only source for the camera-lock scan.
        /// </summary>
        private static readonly HashSet<BCSPowerCartControls> ActiveControls =
            new HashSet<BCSPowerCartControls>();

        /// <summary>
        /// Last control found with the camera on and the local player driving. It is rechecked on
        /// every query, so it never outlives those conditions.
        /// </summary>
        private static BCSPowerCartControls _cachedLocalDrivingControl;
        /// <summary>
        /// Earliest Time.time at which the next full scan of ActiveControls may run.
        /// </summary>
        private static float _nextLocalDrivingScanTime;

        private const float LocalDrivingScanInterval = 0.2f;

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
        }

        private void OnEnable()
        {
            ActiveControls.Add(this);
        }

        private void OnDisable()
        {
            // Clearing the cache here, and zeroing the scan time, lets the very next query rescan
            // at once instead of holding a disabled control.
            ActiveControls.Remove(this);

            if (_cachedLocalDrivingControl == this)
            {
                _cachedLocalDrivingControl = null;
                _nextLocalDrivingScanTime = 0f;
            }

            // Resetting the mode means a re-enabled cart starts with the driver camera off.
            m_cameraMode = BCSDriverCameraMode.Off;
        }

        public static bool ShouldLockLocalPlayerCamera()
        {
            return GetLocalDrivingCameraLockControl() != null;
        }

        /// <summary>
        /// Returns the control whose driver camera should take over, or null. The cache is trusted
        /// only while its mode is on and the local player still drives it. Without a valid cache, a
        /// scan runs at most once per interval, so calls in between return null even if some
        /// control qualifies. Example: a scan at time 3.0 sets the next allowed scan to 3.2; with
        /// no cache, a call at 3.1 returns null.
        /// </summary>
        public static BCSPowerCartControls GetLocalDrivingCameraLockControl()
        {
            if (_cachedLocalDrivingControl != null)
            {
                if (_cachedLocalDrivingControl.m_cameraMode != BCSDriverCameraMode.Off &&
                    _cachedLocalDrivingControl.IsLocalPlayerDrivingThisCart())
                {
                    return _cachedLocalDrivingControl;
                }

                // A stale cached control has its camera switched off, so the player must cycle it
                // on again after leaving and re-entering the seat.
                _cachedLocalDrivingControl.m_cameraMode = BCSDriverCameraMode.Off;
                _cachedLocalDrivingControl = null;
            }

            if (Time.time < _nextLocalDrivingScanTime)
            {
                return null;
            }

            _nextLocalDrivingScanTime = Time.time + LocalDrivingScanInterval;

            // HashSet order is unspecified, so if several controls qualify, whichever comes first
            // wins. Controls with the camera on but no longer driven are switched off along the
            // way.
            foreach (BCSPowerCartControls control in ActiveControls)
            {
                // Catches destroyed components still in the set, since Unity's overloaded ==
                // treats them as null.
                if (control == null)
                {
                    continue;
                }

                if (control.m_cameraMode == BCSDriverCameraMode.Off)
                {
                    continue;
                }

                if (!control.IsLocalPlayerDrivingThisCart())
                {
                    control.m_cameraMode = BCSDriverCameraMode.Off;
                    continue;
                }

                _cachedLocalDrivingControl = control;
                return control;
            }

            return null;
        }

        /// <summary>
        /// True only for a powered cart whose chair is in use by the local player; 0.35 is passed
        /// through to IsPlayerUsingChair as its third argument.
        /// </summary>
        public bool IsLocalPlayerDrivingThisCart()
        {
            if (m_cart == null || !m_cart.IsPowered())
            {
                return false;
            }

            if (Player.m_localPlayer == null)
            {
                return false;
            }

            return BCSCommonUtility.IsPlayerUsingChair(m_cart.m_chair, Player.m_localPlayer, 0.35f);
        }

        /// <summary>
        /// Returns an empty string when not driving. Each line starts with a newline so the result
        /// can be appended to other hover text. The switch line appears only for a cart that passes
        /// CanUseLeadingCartActions. Otherwise a grey passenger notice replaces it.
        /// </summary>
        public string GetDriverHoverText()
        {
            if (!IsLocalPlayerDrivingThisCart())
            {
                return string.Empty;
            }

            bool canControlSwitches = CanUseLeadingCartActions();
            string text = "";

            if (canControlSwitches)
            {
                text += "\n[<color=orange><b>" + GetKeyLabel(BCSConfig.SwitchModifierKey) + "+$KEY_Use</b></color>] Toggle switch/bridge ahead";
            }
            else
            {
                text += "\n<color=grey>Switch control unavailable: passenger cart</color>";
            }

            text += "\n[<color=orange><b>" + GetKeyLabel(BCSConfig.CameraModifierKey) + "+$KEY_Use</b></color>] Camera: " + m_cameraMode.ToString();

            return text;
        }

        /// <summary>
        /// Fails when there is no local player or eye, when the mode is Off, or when the mode has
        /// no preset. Position is eye + offset in camera axes − forward × distance. Example for
        /// ShoulderRight: eye + right×0.25 + up×0.05 − forward×0.25. For FirstPerson: eye − up×0.01
        /// + forward×0.1.
        /// </summary>
        public bool TryGetDriverViewCameraPose(out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;

            Player player = Player.m_localPlayer;
            if (player == null || player.m_eye == null)
            {
                return false;
            }

            if (m_cameraMode == BCSDriverCameraMode.Off)
            {
                return false;
            }

            Transform eyeTransform = player.m_eye.transform;

            float distance;
            Vector3 offset;

            if (!TryGetCameraPreset(m_cameraMode, out distance, out offset))
            {
                return false;
            }

            // The preset distance is sanitized with 0.35 as fallback and then clamped to be
            // non-negative. The distance term can only pull the camera back, never push it ahead.
            distance = Mathf.Max(
                0f,
                BCSCommonUtility.SanitizeFloat(distance, 0.35f));

            bool lockYawToPlayer = ShouldLockCameraYawToPlayerForward(m_cameraMode);

            Quaternion cameraRotation;

            if (lockYawToPlayer)
            {
                cameraRotation = GetCameraRotationWithPlayerYawAndEyePitch(player, eyeTransform);
            }
            else
            {
                cameraRotation = eyeTransform.rotation;
            }

            // The offset is expressed in the final camera rotation's axes, so it turns with the
            // yaw-lock choice.
            Vector3 cameraRight = cameraRotation * Vector3.right;
            Vector3 cameraUp = cameraRotation * Vector3.up;
            Vector3 cameraForward = cameraRotation * Vector3.forward;

            Vector3 worldOffset =
                cameraRight * offset.x +
                cameraUp * offset.y +
                cameraForward * offset.z;

            position = eyeTransform.position + worldOffset - cameraForward * distance;
            rotation = cameraRotation;

            return true;
        }

        /// <summary>
        /// Off and any unlisted mode return false, which makes TryGetDriverViewCameraPose fail.
        /// Both shoulder modes share m_shoulderDistance and differ only in offset.
        /// </summary>
        private bool TryGetCameraPreset(BCSDriverCameraMode mode, out float distance, out Vector3 offset)
        {
            distance = 0f;
            offset = Vector3.zero;

            switch (mode)
            {
                case BCSDriverCameraMode.FirstPerson:
                    distance = m_firstPersonDistance;
                    offset = m_firstPersonOffset;
                    return true;

                case BCSDriverCameraMode.ShoulderRight:
                    distance = m_shoulderDistance;
                    offset = m_shoulderRightOffset;
                    return true;

                case BCSDriverCameraMode.ShoulderLeft:
                    distance = m_shoulderDistance;
                    offset = m_shoulderLeftOffset;
                    return true;

                case BCSDriverCameraMode.CloseFollow:
                    distance = m_closeFollowDistance;
                    offset = m_closeFollowOffset;
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Left and right variants of Alt, Shift and Control share one label. Any other key uses
        /// its enum name; for example, KeyCode.Z gives "Z".
        /// </summary>
        private static string GetKeyLabel(KeyCode key)
        {
            if (key == KeyCode.LeftAlt || key == KeyCode.RightAlt)
            {
                return "Alt";
            }

            if (key == KeyCode.LeftShift || key == KeyCode.RightShift)
            {
                return "Shift";
            }

            if (key == KeyCode.LeftControl || key == KeyCode.RightControl)
            {
                return "Ctrl";
            }

            return key.ToString();
        }

        /// <summary>
        /// Decides whether this cart may toggle switches or bridges, meaning it must be the cart
        /// leading the train. Every check must pass: a cart is present, it is powered, its
        /// container object is absent or inactive, it can be a dominant engine, it has an id, and
        /// any active engine id matches its own. Example: active engine "A" and this cart "B" gives
        /// false.
        /// </summary>
        private bool CanUseLeadingCartActions()
        {
            if (m_cart == null)
            {
                return false;
            }

            if (!m_cart.IsPowered())
            {
                return false;
            }

            if (m_cart.m_containerObject != null && m_cart.m_containerObject.activeSelf)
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

            string activeEngineId = m_cart.GetActiveEngineId();

            // An empty active engine id means none is recorded, so any cart passing the earlier
            // checks may act.
            if (!string.IsNullOrEmpty(activeEngineId) && activeEngineId != cartId)
            {
                return false;
            }

            return true;
        }

        private bool ShouldLockCameraYawToPlayerForward(BCSDriverCameraMode mode)
        {
            switch (mode)
            {
                case BCSDriverCameraMode.FirstPerson:
                    return m_firstPersonLockYawToPlayerForward;

                case BCSDriverCameraMode.ShoulderRight:
                    return m_shoulderRightLockYawToPlayerForward;

                case BCSDriverCameraMode.ShoulderLeft:
                    return m_shoulderLeftLockYawToPlayerForward;

                case BCSDriverCameraMode.CloseFollow:
                    return m_closeFollowLockYawToPlayerForward;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds a rotation with zero roll from the eye's pitch and the player body's yaw. The
        /// view can tilt up and down while its heading follows the player's facing.
        /// </summary>
        private static Quaternion GetCameraRotationWithPlayerYawAndEyePitch(Player player, Transform eye)
        {
            float pitch = NormalizeEulerAngle(eye.rotation.eulerAngles.x);
            float yaw = player.transform.rotation.eulerAngles.y;

            return Quaternion.Euler(pitch, yaw, 0f);
        }

        /// <summary>
        /// eulerAngles components lie in 0..360, so one subtraction maps them into -180..180. For
        /// example, 350 becomes -10 and 30 stays 30.
        /// </summary>
        private static float NormalizeEulerAngle(float angle)
        {
            if (angle > 180f)
            {
                angle -= 360f;
            }

            return angle;
        }

        /// <summary>
        /// Finds the nearest controllable rail ahead and toggles it, reporting the outcome to the
        /// player on screen. A rail that is both a switch and a drawbridge is handled as a switch.
        /// Effects and success messages come only after the rail's own toggle call returns true.
        /// </summary>
        private void ToggleSwitchAhead(Player player)
        {
            BCSRailPiece rail;

            if (!TryFindControllableRailAhead(out rail))
            {
                if (player != null)
                {
                    player.Message(
                        MessageHud.MessageType.Center,
                        "No switch or bridge ahead");
                }

                Log("ToggleSwitchAhead: no switch/bridge found");
                return;
            }

            // Sanitized the same way as the search values, giving a non-negative override duration
            // passed to the switch.
            float overrideSeconds = Mathf.Max(
                0f,
                BCSCommonUtility.SanitizeFloat(m_manualControlOverrideSeconds, 10f));

            if (rail.IsSwitchRail())
            {
                if (!rail.ToggleSwitchFromCart(overrideSeconds))
                {
                    if (player != null)
                    {
                        player.Message(
                            MessageHud.MessageType.Center,
                            "Switch unavailable");
                    }

                    return;
                }

                if (m_switchToggleEffects != null)
                {
                    m_switchToggleEffects.Create(rail.transform.position, rail.transform.rotation);
                }

                if (player != null)
                {
                    player.Message(
                        MessageHud.MessageType.Center,
                        "Switch manual override");
                }

                Log("Switch manual override: " + rail.name);
                return;
            }

            if (rail.IsDrawbridgeRail())
            {
                if (!rail.ToggleDrawbridgeFromCart(player))
                {
                    if (player != null)
                    {
                        player.Message(
                            MessageHud.MessageType.Center,
                            "Bridge unavailable");
                    }

                    return;
                }

                if (m_switchToggleEffects != null)
                {
                    m_switchToggleEffects.Create(rail.transform.position, rail.transform.rotation);
                }

                if (player != null)
                {
                    player.Message(
                        MessageHud.MessageType.Center,
                        "Bridge toggled");
                }

                Log("Bridge toggled: " + rail.name);
                return;
            }

            // Reached only if the found rail is neither a switch nor a drawbridge rail by the
            // piece's own checks, which IsControllableRail already requires.
            if (player != null)
            {
                player.Message(
                    MessageHud.MessageType.Center,
                    "No switch or bridge ahead");
            }

            Log("ToggleSwitchAhead: found rail is not controllable: " + rail.name);
        }

        /// <summary>
        /// Checks the current rail first, if allowed, then samples points along the track in the
        /// travel direction. Sampling runs from the leading coupler out to the leading offset plus
        /// the search radius. Each new rail id met is looked up and tested with IsControllableRail,
        /// and the first match is returned.
        /// </summary>
        private bool TryFindControllableRailAhead(out BCSRailPiece foundRail)
        {
            foundRail = null;

            if (m_cart == null)
            {
                return false;
            }

            string currentRailId = m_cart.GetCurrentRailId();

            if (string.IsNullOrEmpty(currentRailId))
            {
                return false;
            }

            float distance = m_cart.GetDistanceOnRail();
            bool reversed = m_cart.GetTravelReversedOnRail();

            BCSRailPiece currentRail = BCSRailRegistry.FindById(currentRailId);

            if (currentRail == null)
            {
                return false;
            }

            if (m_allowToggleCurrentSwitch && IsControllableRail(currentRail))
            {
                foundRail = currentRail;
                return true;
            }

            float leadingOffset = GetLeadingOffsetFromCenter();
            float searchRadius = Mathf.Max(
                0.1f,
                BCSCommonUtility.SanitizeFloat(m_switchSearchRadius, 5f));

            float probeStep = Mathf.Max(
                0.05f,
                BCSCommonUtility.SanitizeFloat(m_switchProbeStep, 0.5f));

            string lastRailId = currentRailId;

            // Starting at the leading coupler skips the stretch under the cart body. Probes are
            // offsets from the cart's own distance on its current rail.
            for (float frontProbe = Mathf.Max(0f, leadingOffset);
                 frontProbe <= leadingOffset + searchRadius;
                 frontProbe += probeStep)
            {
                string probedRailId;
                float probedDistance;
                Vector3 probePos;
                Quaternion probeRot;

                if (!BCSRailTraversalUtility.TryGetPoseAtOffset(
                        currentRailId,
                        distance,
                        reversed,
                        frontProbe,
                        out probedRailId,
                        out probedDistance,
                        out probePos,
                        out probeRot))
                {
                    // A failed pose lookup ends the whole search with false rather than skipping
                    // that probe.
                    return false;
                }

                if (string.IsNullOrEmpty(probedRailId))
                {
                    continue;
                }

                // Only runs of the same id are skipped. Seeding lastRailId with the current rail
                // keeps the current rail from being tested again by the probe loop.
                if (probedRailId == lastRailId)
                {
                    continue;
                }

                lastRailId = probedRailId;

                BCSRailPiece probedRail = BCSRailRegistry.FindById(probedRailId);

                if (probedRail == null)
                {
                    continue;
                }

                if (IsControllableRail(probedRail))
                {
                    foundRail = probedRail;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Performs the same track walk as TryFindControllableRailAhead but accepts only switch
        /// rails, so drawbridges are passed over.
        /// </summary>
        private bool TryFindSwitchAheadOnRailPath(out BCSRailPiece switchRail)
        {
            switchRail = null;

            if (m_cart == null)
            {
                return false;
            }

            string currentRailId = m_cart.GetCurrentRailId();

            if (string.IsNullOrEmpty(currentRailId))
            {
                return false;
            }

            float distance = m_cart.GetDistanceOnRail();
            bool reversed = m_cart.GetTravelReversedOnRail();

            BCSRailPiece currentRail = BCSRailRegistry.FindById(currentRailId);

            if (currentRail == null)
            {
                return false;
            }

            if (m_allowToggleCurrentSwitch && currentRail.IsSwitchRail())
            {
                switchRail = currentRail;
                return true;
            }

            float leadingOffset = GetLeadingOffsetFromCenter();
            float searchRadius = Mathf.Max(
                0.1f,
                BCSCommonUtility.SanitizeFloat(m_switchSearchRadius, 5f));

            float probeStep = Mathf.Max(
                0.05f,
                BCSCommonUtility.SanitizeFloat(m_switchProbeStep, 0.5f));

            string lastRailId = currentRailId;

            for (float frontProbe = Mathf.Max(0f, leadingOffset);
                 frontProbe <= leadingOffset + searchRadius;
                 frontProbe += probeStep)
            {
                string probedRailId;
                float probedDistance;
                Vector3 probePos;
                Quaternion probeRot;

                if (!BCSRailTraversalUtility.TryGetPoseAtOffset(
                        currentRailId,
                        distance,
                        reversed,
                        frontProbe,
                        out probedRailId,
                        out probedDistance,
                        out probePos,
                        out probeRot))
                {
                    return false;
                }

                if (string.IsNullOrEmpty(probedRailId))
                {
                    continue;
                }

                if (probedRailId == lastRailId)
                {
                    continue;
                }

                lastRailId = probedRailId;

                BCSRailPiece probedRail = BCSRailRegistry.FindById(probedRailId);

                if (probedRail == null)
                {
                    continue;
                }

                if (probedRail.IsSwitchRail())
                {
                    switchRail = probedRail;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A rail qualifies if it is a switch, or if its attached drawbridge component reports a
        /// drawbridge rail. Null never qualifies.
        /// </summary>
        private bool IsControllableRail(BCSRailPiece rail)
        {
            if (rail == null)
            {
                return false;
            }

            if (rail.IsSwitchRail())
            {
                return true;
            }

            // Only a drawbridge on the rail itself counts, the one the toggle and the train use.
            BCSDrawbridgeRail drawbridge = rail.GetDrawbridge();

            return drawbridge != null && drawbridge.IsDrawbridgeRail();
        }

        /// <summary>
        /// Distance from the cart centre to the coupler on its direction of travel, clamped to be
        /// non-negative. For example, moving toward the back with a back coupler 1.2 from centre
        /// gives 1.2.
        /// </summary>
        private float GetLeadingOffsetFromCenter()
        {
            if (m_cart == null)
            {
                return 0f;
            }

            BCSCartCouplerSide leadingSide =
                m_cart.ShouldMoveTowardFront()
                    ? BCSCartCouplerSide.Front
                    : BCSCartCouplerSide.Back;

            return Mathf.Max(0f, m_cart.GetCenterToCouplerDistance(leadingSide));
        }

        /// <summary>
        /// Advances the mode one step and shows the new name on screen. The camera lock picks the
        /// change up on its next query.
        /// </summary>
        private void ToggleCameraMode(Player player)
        {
            m_cameraMode = GetNextCameraMode(m_cameraMode);

            if (player != null)
            {
                player.Message(
                    MessageHud.MessageType.Center,
                    "Camera: " + m_cameraMode.ToString());
            }

            Log("Camera mode=" + m_cameraMode.ToString());
        }

        /// <summary>
        /// Fixed cycle: Off, FirstPerson, ShoulderRight, ShoulderLeft, CloseFollow, then back to
        /// Off. Any other value also falls back to Off.
        /// </summary>
        private static BCSDriverCameraMode GetNextCameraMode(BCSDriverCameraMode current)
        {
            if (current == BCSDriverCameraMode.Off)
            {
                return BCSDriverCameraMode.FirstPerson;
            }

            if (current == BCSDriverCameraMode.FirstPerson)
            {
                return BCSDriverCameraMode.ShoulderRight;
            }

            if (current == BCSDriverCameraMode.ShoulderRight)
            {
                return BCSDriverCameraMode.ShoulderLeft;
            }

            if (current == BCSDriverCameraMode.ShoulderLeft)
            {
                return BCSDriverCameraMode.CloseFollow;
            }

            return BCSDriverCameraMode.Off;
        }

        /// <summary>
        /// Returns false with handled false when the player is null or neither modifier is held.
        /// Otherwise it returns true with handled true, even when it only shows a refusal message.
        /// The camera modifier wins if both are held, and the passenger check applies only to
        /// switch control.
        /// </summary>
        public bool TryHandleModifiedEngineUse(Player player, out bool handled)
        {
            handled = false;

            if (player == null)
            {
                return false;
            }

            KeyCode switchModifier = BCSConfig.SwitchModifierKey;
            KeyCode cameraModifier = BCSConfig.CameraModifierKey;

            // A modifier configured as KeyCode.None never counts as held, which disables that
            // action.
            bool switchHeld =
                switchModifier != KeyCode.None &&
                Input.GetKey(switchModifier);

            bool cameraHeld =
                cameraModifier != KeyCode.None &&
                Input.GetKey(cameraModifier);

            if (!switchHeld && !cameraHeld)
            {
                return false;
            }

            handled = true;

            if (!IsLocalPlayerDrivingThisCart())
            {
                player.Message(
                    MessageHud.MessageType.Center,
                    "Sit in cart to use controls");

                return true;
            }

            if (cameraHeld)
            {
                ToggleCameraMode(player);
                return true;
            }

            if (switchHeld)
            {
                if (!CanUseLeadingCartActions())
                {
                    player.Message(
                        MessageHud.MessageType.Center,
                        "Switch control unavailable from passenger cart");

                    return true;
                }

                ToggleSwitchAhead(player);
                return true;
            }

            return true;
        }

        /// <summary>
        /// Prefixes each message with the class and GameObject name so logs from several carts can
        /// be told apart.
        /// </summary>
        private void Log(string message)
        {
            if (m_enableDebugLogs || BCSConfig.DebugLoggingEnabled)
            {
                Debug.Log("[BCSPowerCartControls][" + gameObject.name + "] " + message);
            }
        }
    }
}
