/*
 * Turns a prefab that arrives with a Smelter component into a configured rail piece. Configure
 * takes a BCSRailPiece from BCSPrefabFind.GetOrAdd and fills it with plain straight-rail defaults,
 * part of them borrowed from the Smelter's objects and effect lists. ApplyRailType then picks a
 * specialised setup from the exact prefab name; those methods overwrite defaults and may attach
 * further components (signal receivers, drawbridge, unloader, container transfer) to the same
 * prefab. After that, the rail and those extra behaviours are listed in the prefab's
 * DisableInPlacementGhost component. The Smelter is handed to DestroyIfExists only at the very
 * end, because the defaults read its fields. The class keeps no state of its own; everything is
 * written onto the prefab.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    public static class BCSRailPrefabConfigurator
    {
        /// <summary>
        /// Expects a prefab that still carries a Smelter; with a null prefab or no Smelter it logs
        /// a warning and returns without touching the prefab.
        /// </summary>
        public static void Configure(GameObject prefab)
        {
            if (prefab == null)
            {
                Debug.LogWarning("[BCS] ConfigureRail: prefab == null");
                return;
            }

            Smelter smelter = prefab.GetComponent<Smelter>();

            if (smelter == null)
            {
                Debug.LogWarning("[BCS] ConfigureRail: Smelter missing on " + prefab.name);
                return;
            }

            // Order matters below: the defaults go first, then the type-specific overrides. The
            // ghost registration must follow ApplyRailType, because the extra components it looks
            // up only exist once the type methods have added them.
            BCSRailPiece rail = BCSPrefabFind.GetOrAdd<BCSRailPiece>(prefab);
            ApplyRailDefaults(prefab, rail, smelter);
            ApplyRailType(prefab, rail);
            ConfigureDisableInPlacementGhost(prefab, rail);

            // Runs last, after ApplyRailDefaults has copied the Smelter's objects and effect lists
            // into the rail.
            BCSPrefabFind.DestroyIfExists(smelter);
        }

        /// <summary>
        /// Resets every rail flag and reference to a plain straight piece, so each type method only
        /// has to set what differs.
        /// </summary>
        private static void ApplyRailDefaults(GameObject prefab, BCSRailPiece rail, Smelter smelter)
        {
            // Transform.Find matches direct children by name (or by a slash path), not deeper
            // descendants. A missing snap leaves the point null without a warning.
            Transform mainSnap2 = prefab.transform.Find("mainsnap2");
            Transform mainSnap1 = prefab.transform.Find("mainsnap1");
            rail.m_pieceType = BCSRailPieceType.Straight;
            rail.m_canSpawnCart = false;
            rail.m_canAlignAndFlip = false;
            rail.m_shouldStop = false;
            rail.m_isControlRail = false;
            rail.m_isSwitchRail = false;
            rail.m_isSpeedRail = false;

            // Here point A is mainsnap2 and point B is mainsnap1. Straight, ramp, speed, control,
            // unload, container and stop-receiver pieces keep this order. Turn, switch, cross,
            // jump and drawbridge pieces reassign A to mainsnap1 and B to mainsnap2.
            rail.m_pointA = mainSnap2;
            rail.m_pointB = mainSnap1;
            rail.m_pointC = null;
            rail.m_curvePoint = null;
            rail.m_nodeA = mainSnap2;
            rail.m_nodeB = mainSnap1;
            rail.m_nodeC = null;

            rail.m_switchLeftObject = null;
            rail.m_switchRightObject = null;

            // The Smelter's enabled object becomes the stop visual and its disabled object the
            // cart-spawn visual. Only the stop-receiver setup replaces m_stopRailObject
            // afterwards.
            rail.m_stopRailObject = smelter.m_enabledObject;
            rail.m_stopSideAObject = null;
            rail.m_stopSideBObject = null;
            rail.m_canSpawnCartObject = smelter.m_disabledObject;

            // Cart spawn and cart action share the Smelter's ore-added effect list, and toggling
            // uses its fuel-added list.
            rail.m_spawnCartEffect = smelter.m_oreAddedEffects;
            rail.m_cartActionEffect = smelter.m_oreAddedEffects;
            rail.m_toggleActionEffect = smelter.m_fuelAddedEffects;

            // Automatic neighbour refresh starts disabled, and none of the type methods below
            // turns it on.
            rail.m_nodeSearchRadius = 0.5f;
            rail.m_enableAutoNeighborRefresh = false;
            rail.m_neighborRefreshInterval = 3f;
            rail.m_visualRefreshInterval = 1f;
            rail.m_refreshOnlyWhenOwner = true;

            // All logging switches start off; no type method enables them, and the drawbridge
            // component's own debug flag is also set false.
            rail.m_enableDebugLogs = false;
            rail.m_enableVerboseNeighborLogs = false;
            rail.m_enableVerboseSpawnLogs = false;
            rail.m_enableVisualLogs = false;
        }

        /// <summary>
        /// Matches prefab.name exactly and case-sensitively. A name not listed logs a warning, and
        /// the piece keeps the straight defaults from ApplyRailDefaults.
        /// </summary>
        private static void ApplyRailType(GameObject prefab, BCSRailPiece rail)
        {
            switch (prefab.name)
            {
                case "railtrackSignalStopReceiver_bal":
                    ConfigureSignalStopReceiverRail(prefab, rail);
                    break;

                case "railtrackDrawbridge6m_bal":
                case "railtrackDrawbridge8m_bal":
                case "railtrackDrawbridge10m_bal":
                    ConfigureDrawbridgeRail(prefab, rail);
                    break;

                case "railtrackControl_bal":
                    ConfigureControlRail(prefab, rail);
                    break;

                case "railtrackContainer_bal":
                    ConfigureContainerTransferRail(prefab, rail);
                    break;

                case "railtrackUnload_bal":
                    ConfigureUnloadRail(prefab, rail);
                    break;

                // Plain lengths only restate the default Straight type and keep the default snap
                // order.
                case "railtrack1m_bal":
                case "railtrack_bal":
                case "railtrack4m_bal":
                case "railtrack8m_bal":
                    rail.m_pieceType = BCSRailPieceType.Straight;
                    break;

                // m_speedMultiplier is set only in this case; ApplyRailDefaults does not touch it,
                // so other pieces keep whatever value the component already held.
                case "railtrackSpeed_bal":
                    rail.m_pieceType = BCSRailPieceType.Speed;
                    rail.m_isSpeedRail = true;
                    rail.m_speedMultiplier = 1.75f;
                    ConfigureSignalSpeedReceiver(prefab);
                    break;

                // Ramps change only the piece type and keep the default points and flags.
                case "railtrackRamp_bal":
                case "railtrackRamp26short_bal":
                    rail.m_pieceType = BCSRailPieceType.Slope26;
                    break;

                case "railtrackRamp45short_bal":
                case "railtrackRamp45_bal":
                    rail.m_pieceType = BCSRailPieceType.Slope45;
                    break;

                case "railtrackRamp64_bal":
                    rail.m_pieceType = BCSRailPieceType.Slope64;
                    break;

                case "railtrackCross_bal":
                    ConfigureCrossRail(prefab, rail);
                    break;

                // The mid, left and right switch variants share one rail setup and also get a
                // separate signal switch receiver.
                case "railtrackSwitchMid_bal":
                case "railtrackSwitchLeft_bal":
                case "railtrackSwitchRight_bal":
                    ConfigureSwitchRail(prefab, rail);
                    ConfigureSignalSwitchReceiver(prefab);
                    break;

                case "railtrackTurnLeft15_bal":
                case "railtrackTurnRight15_bal":
                case "railtrackTurn15_bal":
                    ConfigureTurnRail(prefab, rail, BCSRailPieceType.Turn15);
                    break;

                case "railtrackTurnLeft30_bal":
                case "railtrackTurnRight30_bal":
                case "railtrackTurn30_bal":
                    ConfigureTurnRail(prefab, rail, BCSRailPieceType.Turn30);
                    break;

                case "railtrackTurnLeft45_bal":
                case "railtrackTurnRight45_bal":
                case "railtrackTurn45_bal":
                    ConfigureTurnRail(prefab, rail, BCSRailPieceType.Turn45);
                    break;

                // All twelve jump and drop prefabs go through ConfigureJumpRail. Only the arc mode
                // differs by group (Flat, JumpUp, JumpDown, Drop); the length in the name is not
                // passed on.
                case "railtrackJump4m_bal":
                case "railtrackJump6m_bal":
                case "railtrackJump8m_bal":
                    ConfigureJumpRail(prefab, rail, BCSJumpRailArcMode.Flat);
                    break;

                case "railtrackJumpUp4m_bal":
                case "railtrackJumpUp6m_bal":
                case "railtrackJumpUp8m_bal":
                    ConfigureJumpRail(prefab, rail, BCSJumpRailArcMode.JumpUp);
                    break;

                case "railtrackJumpDown4m_bal":
                case "railtrackJumpDown6m_bal":
                case "railtrackJumpDown8m_bal":
                    ConfigureJumpRail(prefab, rail, BCSJumpRailArcMode.JumpDown);
                    break;

                case "railtrackDrop4m_bal":
                case "railtrackDrop6m_bal":
                case "railtrackDrop8m_bal":
                    ConfigureJumpRail(prefab, rail, BCSJumpRailArcMode.Drop);
                    break;

                default:
                    Debug.LogWarning("[BCS] ConfigureRail: unhandled rail prefab: " + prefab.name);
                    break;
            }
        }

        /// <summary>
        /// This is the only setup that enables cart spawning and align-and-flip. Each stop side
        /// object is looked up under a single exact name, so a missing child leaves the field null
        /// with no warning.
        /// </summary>
        private static void ConfigureControlRail(GameObject prefab, BCSRailPiece rail)
        {
            rail.m_pieceType = BCSRailPieceType.Control;
            rail.m_canSpawnCart = true;
            rail.m_canAlignAndFlip = true;
            rail.m_isControlRail = true;

            rail.m_stopSideAObject = BCSPrefabFind.FindGameObjectDeep(prefab, "stopRailObjectA");
            rail.m_stopSideBObject = BCSPrefabFind.FindGameObjectDeep(prefab, "stopRailObjectB");
        }

        /// <summary>
        /// Adds the speed receiver with Boost as its default mode. Its duration bounds, 0 to 120 in
        /// steps of 1, are the same as those of the stop, switch and drawbridge receivers.
        /// </summary>
        private static void ConfigureSignalSpeedReceiver(GameObject prefab)
        {
            BCSRailSignalSpeedReciver receiver = BCSPrefabFind.GetOrAdd<BCSRailSignalSpeedReciver>(prefab);
            receiver.m_name = "Signal Speed Rail Receiver";
            receiver.m_defaultMode = BCSRailSpeedModifierMode.Boost;
            receiver.m_boostImpulse = 8f;
            receiver.m_slowImpulse = -5f;
            receiver.m_boostSustainSeconds = 1.25f;
            receiver.m_slowSustainSeconds = 1.00f;
            receiver.m_retriggerCooldown = 0.65f;
            receiver.m_defaultDelayEventDuration = 0f;
            receiver.m_defaultUpholdEventDuration = 0f;
            receiver.m_durationStep = 1f;
            receiver.m_minDuration = 0f;
            receiver.m_maxDuration = 120f;
            // ?? keeps the first non-null result, trying the spellings in order. It tests a plain
            // reference, not Unity's destroyed-object equality, so the next name is tried only
            // when the lookup returned a true null.
            receiver.m_boostObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "boost") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "Boost") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "speed_boost") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "SpeedBoost");
            receiver.m_slowObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "slow") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "Slow") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "speed_slow") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "SpeedSlow");
            receiver.m_signalConfiguredObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "signal_configured") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "SignalConfigured");
            receiver.m_signalActiveObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "signal_recived") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "signal_received") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "SignalReceived");
            // This receiver is registered in the ghost list here because the BCSRailPiece overload
            // of ConfigureDisableInPlacementGhost does not look for this component type.
            ConfigureDisableInPlacementGhost(prefab, receiver);
        }

        /// <summary>
        /// Builds a control piece that neither stops, spawns nor flips by its own flags, and
        /// attaches a BCSRailSignalStopReceiver. The three stop objects are found once and then
        /// given to both the rail and the receiver, so both hold the same references.
        /// </summary>
        private static void ConfigureSignalStopReceiverRail(GameObject prefab, BCSRailPiece rail)
        {
            rail.m_pieceType = BCSRailPieceType.Control;
            rail.m_canSpawnCart = false;
            rail.m_canAlignAndFlip = false;
            rail.m_shouldStop = false;
            rail.m_isControlRail = true;
            rail.m_isSwitchRail = false;
            rail.m_isSpeedRail = false;

            // This value replaces the Smelter-derived m_stopRailObject from the defaults. It can
            // set the field to null if none of the four names exists.
            GameObject stopActiveObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "stopRailObject") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "StopRailObject") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "stop_active") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "StopActive");

            GameObject stopSideAObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "stopRailObjectA") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "StopRailObjectA") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "stop_side_a") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "StopSideA");

            GameObject stopSideBObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "stopRailObjectB") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "StopRailObjectB") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "stop_side_b") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "StopSideB");

            rail.m_stopRailObject = stopActiveObject;
            rail.m_stopSideAObject = stopSideAObject;
            rail.m_stopSideBObject = stopSideBObject;

            BCSRailSignalStopReceiver receiver = BCSPrefabFind.GetOrAdd<BCSRailSignalStopReceiver>(prefab);
            receiver.m_name = "Signal Stop Rail Receiver";
            receiver.m_defaultEventDuration = 0f;
            receiver.m_durationStep = 1f;
            receiver.m_minDuration = 0f;
            receiver.m_maxDuration = 120f;
            receiver.m_signalConfiguredObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "signal_configured") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "SignalConfigured");
            // Only two spellings are tried here, fewer than the speed and drawbridge receivers
            // accept.
            receiver.m_signalActiveObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "signal_recived") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "signal_received");
            receiver.m_stopActiveObject = stopActiveObject;
            receiver.m_stopSideAObject = stopSideAObject;
            receiver.m_stopSideBObject = stopSideBObject;
            receiver.m_stopInactiveObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "signal_inactive") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "SignalInactive") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "stop_inactive") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "StopInactive");

            ConfigureDisableInPlacementGhost(prefab, receiver);

            // Missing side objects are reported but do not stop the configuration. A missing
            // active or inactive stop object is not reported at all.
            if (stopSideAObject == null)
                Debug.LogWarning("[BCS] ConfigureSignalStopReceiverRail: missing stopRailObjectA/StopSideA on " + prefab.name);

            if (stopSideBObject == null)
                Debug.LogWarning("[BCS] ConfigureSignalStopReceiverRail: missing stopRailObjectB/StopSideB on " + prefab.name);
        }

        private static void ConfigureSignalSwitchReceiver(GameObject prefab)
        {
            // Sets the same duration defaults and signal indicator lookups as the other receivers;
            // the rail-specific switch visuals are set in ConfigureSwitchRail.
            BCSRailSignalSwitchReceiver receiver = BCSPrefabFind.GetOrAdd<BCSRailSignalSwitchReceiver>(prefab);
            receiver.m_name = "Signal Switch Receiver";
            receiver.m_defaultEventDuration = 0f;
            receiver.m_durationStep = 1f;
            receiver.m_minDuration = 0f;
            receiver.m_maxDuration = 120f;
            receiver.m_signalConfiguredObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "signal_configured") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "SignalConfigured");

            receiver.m_signalActiveObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "signal_recived") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "signal_received");

            ConfigureDisableInPlacementGhost(prefab, receiver);
        }

        /// <summary>
        /// Switch pieces keep piece type Straight and are told apart only by m_isSwitchRail. They
        /// use all four snaps, with mainsnap4 as the curve point and mainsnap3 as a third node.
        /// </summary>
        private static void ConfigureSwitchRail(GameObject prefab, BCSRailPiece rail)
        {
            rail.m_pieceType = BCSRailPieceType.Straight;
            rail.m_isSwitchRail = true;
            rail.m_isControlRail = false;
            rail.m_canSpawnCart = false;
            rail.m_canAlignAndFlip = false;

            rail.m_pointA = prefab.transform.Find("mainsnap1");
            rail.m_pointB = prefab.transform.Find("mainsnap2");
            rail.m_pointC = prefab.transform.Find("mainsnap3");
            rail.m_curvePoint = prefab.transform.Find("mainsnap4");

            rail.m_nodeA = rail.m_pointA;
            rail.m_nodeB = rail.m_pointB;
            rail.m_nodeC = rail.m_pointC;

            // The left visual falls back to straight-track names and the right visual to branch
            // names. A prefab whose children are named Straight and Branch therefore still
            // resolves both.
            rail.m_switchLeftObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "SwitchLeft") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "switch_left") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "Switch_Left") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "switchLeft") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "Straight") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "switch_straight");

            rail.m_switchRightObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "SwitchRight") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "switch_right") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "Switch_Right") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "switchRight") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "Branch") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "switch_branch");

            // A missing visual is only logged; the switch is still configured with a null object.
            if (rail.m_switchLeftObject == null)
                Debug.LogWarning("[BCS] ConfigureSwitchRail: missing SwitchLeft visual on " + prefab.name);

            if (rail.m_switchRightObject == null)
                Debug.LogWarning("[BCS] ConfigureSwitchRail: missing SwitchRight visual on " + prefab.name);
        }

        /// <summary>
        /// Unlike the switch setup, the flags stay at their defaults; only the type and the four
        /// snap points change.
        /// </summary>
        private static void ConfigureCrossRail(GameObject prefab, BCSRailPiece rail)
        {
            rail.m_pieceType = BCSRailPieceType.Crossroad;

            rail.m_pointA = prefab.transform.Find("mainsnap1");
            rail.m_pointB = prefab.transform.Find("mainsnap2");
            rail.m_pointC = prefab.transform.Find("mainsnap3");
            rail.m_curvePoint = prefab.transform.Find("mainsnap4");

            // Cross and switch pieces are the only types that set node C; every other path leaves
            // it null.
            rail.m_nodeA = rail.m_pointA;
            rail.m_nodeB = rail.m_pointB;
            rail.m_nodeC = rail.m_pointC;
        }

        /// <summary>
        /// The angle comes from the caller. Nothing here tells the left, right and unsuffixed
        /// variants apart.
        /// </summary>
        private static void ConfigureTurnRail(GameObject prefab, BCSRailPiece rail, BCSRailPieceType type)
        {
            rail.m_pieceType = type;

            rail.m_pointA = prefab.transform.Find("mainsnap1");
            rail.m_pointB = prefab.transform.Find("mainsnap2");
            // mainsnap3 is not read for turns; point C and node C are both cleared.
            rail.m_pointC = null;
            rail.m_curvePoint = prefab.transform.Find("mainsnap4");

            rail.m_nodeA = rail.m_pointA;
            rail.m_nodeB = rail.m_pointB;
            rail.m_nodeC = null;
        }

        /// <summary>
        /// All arc modes share this setup apart from m_jumpArcMode.
        /// </summary>
        private static void ConfigureJumpRail(GameObject prefab, BCSRailPiece rail, BCSJumpRailArcMode arcMode)
        {
            rail.m_pieceType = BCSRailPieceType.Jump;
            rail.m_jumpArcMode = arcMode;

            rail.m_pointA = prefab.transform.Find("mainsnap1");
            rail.m_pointB = prefab.transform.Find("mainsnap2");
            rail.m_pointC = prefab.transform.Find("mainsnap3");
            rail.m_curvePoint = prefab.transform.Find("mainsnap4");

            // Point C keeps mainsnap3, but node C stays null, so the third snap is stored as a
            // point only.
            rail.m_nodeA = rail.m_pointA;
            rail.m_nodeB = rail.m_pointB;
            rail.m_nodeC = null;
        }

        /// <summary>
        /// Resets the rail to a passive piece with four snap points, then attaches
        /// BCSDrawbridgeRail and a drawbridge signal receiver. The Door's open and close effects
        /// move to the bridge, and the Door itself is then removed.
        /// </summary>
        private static void ConfigureDrawbridgeRail(GameObject prefab, BCSRailPiece rail)
        {
            rail.m_pieceType = BCSRailPieceType.Drawbridge;
            rail.m_canSpawnCart = false;
            rail.m_canAlignAndFlip = false;
            rail.m_shouldStop = false;
            rail.m_isControlRail = false;
            rail.m_isSwitchRail = false;
            rail.m_isSpeedRail = false;

            rail.m_pointA = prefab.transform.Find("mainsnap1");
            rail.m_pointB = prefab.transform.Find("mainsnap2");
            rail.m_pointC = prefab.transform.Find("mainsnap3");
            rail.m_curvePoint = prefab.transform.Find("mainsnap4");

            rail.m_nodeA = rail.m_pointA;
            rail.m_nodeB = rail.m_pointB;
            rail.m_nodeC = null;
            rail.m_switchLeftObject = null;
            rail.m_switchRightObject = null;
            rail.m_stopSideAObject = null;
            rail.m_stopSideBObject = null;

            BCSDrawbridgeRail bridge = BCSPrefabFind.GetOrAdd<BCSDrawbridgeRail>(prefab);
            bridge.m_enabled = true;
            bridge.m_stopMargin = 1f;
            bridge.m_animationSeconds = 3f;
            bridge.m_raisedAngle = 70f;
            bridge.m_animationActiveObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "drawbridge_animation_audio") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "bridge_animation_audio") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "animation_audio");
            // The object is deactivated on the prefab itself, so copies instantiated from it start
            // with the animation object inactive.
            if (bridge.m_animationActiveObject != null)
                bridge.m_animationActiveObject.SetActive(false);

            // Checks the root first, then children, including inactive ones.
            Door door = prefab.GetComponent<Door>();
            if (door == null)
                door = prefab.GetComponentInChildren<Door>(true);

            if (door != null)
            {
                // The effect lists are copied before the Door is destroyed, so the bridge keeps
                // them after the Door is gone.
                bridge.m_openStartEffects = door.m_openEffects;
                bridge.m_closeStartEffects = door.m_closeEffects;
                BCSPrefabFind.DestroyIfExists(door);
            }

            // Each lookup may return null; missing pivots or gears are not reported.
            bridge.m_leftPivotC = BCSPrefabFind.FindTransformDeep(prefab, "bridge_left_pivot_C");
            bridge.m_rightPivotD = BCSPrefabFind.FindTransformDeep(prefab, "bridge_right_pivot_D");
            bridge.m_gearCStatic = BCSPrefabFind.FindTransformDeep(prefab, "gear_C_static");
            bridge.m_gearCBridge = BCSPrefabFind.FindTransformDeep(prefab, "gear_C_bridge");
            bridge.m_gearDStatic = BCSPrefabFind.FindTransformDeep(prefab, "gear_D_static");
            bridge.m_gearDBridge = BCSPrefabFind.FindTransformDeep(prefab, "gear_D_bridge");
            bridge.m_gearDegreesPerBridgeDegree = 4f;
            bridge.m_leftLeafAxis = Vector3.right;
            bridge.m_rightLeafAxis = Vector3.right;
            bridge.m_gearAxis = Vector3.right;
            bridge.m_debugLogs = false;

            BCSRailSignalDrawbridgeReceiver receiver = BCSPrefabFind.GetOrAdd<BCSRailSignalDrawbridgeReceiver>(prefab);
            receiver.m_name = "Signal Drawbridge Receiver";
            receiver.m_defaultEventDuration = 0f;
            receiver.m_durationStep = 1f;
            receiver.m_minDuration = 0f;
            receiver.m_maxDuration = 120f;
            receiver.m_signalConfiguredObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "signal_configured") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "SignalConfigured");
            receiver.m_signalActiveObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "signal_recived") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "signal_received") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "SignalReceived") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "SignalActive");
            // Both are registered here, and Configure registers them again through the rail
            // overload. The Contains check keeps the list free of duplicates.
            ConfigureDisableInPlacementGhost(prefab, bridge);
            ConfigureDisableInPlacementGhost(prefab, receiver);
        }

        /// <summary>
        /// Builds a control piece with a BCSRailUnloader that defaults to the All filter. The spawn
        /// point is UnloadSpawn's transform, or null if that child is missing.
        /// </summary>
        private static void ConfigureUnloadRail(GameObject prefab, BCSRailPiece rail)
        {
            rail.m_pieceType = BCSRailPieceType.Control;
            rail.m_canSpawnCart = false;
            rail.m_canAlignAndFlip = false;
            rail.m_shouldStop = false;
            rail.m_isControlRail = true;
            rail.m_isSwitchRail = false;

            rail.m_stopSideAObject = BCSPrefabFind.FindGameObjectDeep(prefab, "stopRailObjectA");
            rail.m_stopSideBObject = BCSPrefabFind.FindGameObjectDeep(prefab, "stopRailObjectB");

            BCSRailUnloader unloader = BCSPrefabFind.GetOrAdd<BCSRailUnloader>(prefab);
            unloader.m_defaultUnloadFilter = BCSRailUnloadFilter.All;
            unloader.m_unloadFinishBeforeStopEnd = 1f;
            unloader.m_minUnloadInterval = 0.02f;
            unloader.m_maxUnloadInterval = 1f;
            unloader.m_activeObject = BCSPrefabFind.FindGameObjectDeep(prefab, "UnloadActive");
            unloader.m_inactiveObject = BCSPrefabFind.FindGameObjectDeep(prefab, "UnloadInactive");
            GameObject spawnPoint = BCSPrefabFind.FindGameObjectDeep(prefab, "UnloadSpawn");
            unloader.m_spawnPoint = spawnPoint != null ? spawnPoint.transform : null;
            unloader.m_spawnRadius = 0.12f;
            unloader.m_spawnUpOffset = 0.05f;
            // Called only after every unloader field above has been assigned, so it reads the
            // final values.
            unloader.UpdateVisualState();
        }

        /// <summary>
        /// Links the first Container found on the prefab or its children, inactive ones included,
        /// with transfer mode None by default. Unlike the Smelter and the Door, the Container is
        /// not destroyed.
        /// </summary>
        private static void ConfigureContainerTransferRail(GameObject prefab, BCSRailPiece rail)
        {
            rail.m_pieceType = BCSRailPieceType.Control;
            rail.m_canSpawnCart = false;
            rail.m_canAlignAndFlip = false;
            rail.m_shouldStop = false;
            rail.m_isControlRail = true;
            rail.m_isSwitchRail = false;

            rail.m_stopSideAObject = BCSPrefabFind.FindGameObjectDeep(prefab, "stopRailObjectA");
            rail.m_stopSideBObject = BCSPrefabFind.FindGameObjectDeep(prefab, "stopRailObjectB");

            BCSRailContainerTransfer transfer = BCSPrefabFind.GetOrAdd<BCSRailContainerTransfer>(prefab);
            transfer.m_defaultMode = BCSRailContainerTransferMode.None;
            transfer.m_defaultFilter = BCSRailUnloadFilter.All;
            transfer.m_container = prefab.GetComponentInChildren<Container>(true);
        }

        /// <summary>
        /// Registers the rail plus each optional component found on the prefab. Types that are not
        /// present come back null from GetComponent and are skipped.
        /// </summary>
        private static void ConfigureDisableInPlacementGhost(GameObject prefab, BCSRailPiece rail)
        {
            if (prefab == null || rail == null)
                return;

            // The cast selects the Behaviour overload. Without it, overload resolution would pick
            // this BCSRailPiece method again and recurse endlessly.
            ConfigureDisableInPlacementGhost(prefab, (Behaviour)rail);
            AddGhostDisabledComponent(prefab, prefab.GetComponent<BCSRailSignalDrawbridgeReceiver>());
            AddGhostDisabledComponent(prefab, prefab.GetComponent<BCSRailUnloader>());
            AddGhostDisabledComponent(prefab, prefab.GetComponent<BCSRailContainerTransfer>());
            AddGhostDisabledComponent(prefab, prefab.GetComponent<BCSDrawbridgeRail>());
            AddGhostDisabledComponent(prefab, prefab.GetComponent<BCSRailSignalStopReceiver>());
            AddGhostDisabledComponent(prefab, prefab.GetComponent<BCSRailSignalSwitchReceiver>());
        }

        /// <summary>
        /// Creates the DisableInPlacementGhost component and its list on demand. The Contains check
        /// lists each behaviour once, however many times it is registered.
        /// </summary>
        private static void ConfigureDisableInPlacementGhost(GameObject prefab, Behaviour behaviour)
        {
            if (prefab == null || behaviour == null)
                return;

            DisableInPlacementGhost disableInGhost = prefab.GetComponent<DisableInPlacementGhost>();

            if (disableInGhost == null)
                disableInGhost = prefab.AddComponent<DisableInPlacementGhost>();

            if (disableInGhost.m_components == null)
                disableInGhost.m_components = new List<Behaviour>();

            if (!disableInGhost.m_components.Contains(behaviour))
                disableInGhost.m_components.Add(behaviour);
        }

        /// <summary>
        /// Skips components that GetComponent did not find, so the caller can pass its results
        /// unchecked.
        /// </summary>
        private static void AddGhostDisabledComponent(GameObject prefab, Behaviour behaviour)
        {
            if (behaviour != null)
                ConfigureDisableInPlacementGhost(prefab, behaviour);
        }
    }
}
