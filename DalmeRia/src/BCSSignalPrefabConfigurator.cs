/*
 * Sets up signal-system components on prefabs chosen by name. Configure picks a setup routine from
 * the prefab's name. Each routine gets or adds its main component, fills in fixed tuning values,
 * and wires references to child objects found by name, often trying several spellings in order and
 * keeping the first hit. Trigger children get a relay component and have their colliders switched
 * to triggers. Each routine ends by listing its components on the prefab's one shared
 * DisableInPlacementGhost component. Because only the prefab passed in is edited, the settings
 * reach only copies made from it afterwards.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    public static class BCSSignalPrefabConfigurator
    {
        /// <summary>
        /// Dispatch is by exact, case-sensitive prefab name, and several names share one routine:
        /// the lamp and speaker receivers, and three lift gate spellings. A null prefab or an
        /// unmatched name only logs a warning and leaves the prefab unchanged.
        /// </summary>
        public static void Configure(GameObject prefab)
        {
            if (prefab == null)
            {
                Debug.LogWarning("[BCS] ConfigureSignalPiece: prefab == null");
                return;
            }

            switch (prefab.name)
            {
                case "daycycleSignalEmitter_bal":
                    ConfigureDayNightSignalEmitter(prefab);
                    break;

                case "pressenceSignalEmitter_bal":
                    ConfigurePresenceSignalEmitter(prefab);
                    break;

                case "railtrackSignalEmitter_bal":
                    ConfigureSignalEmitter(prefab);
                    break;

                case "railtrackLampReciver_bal":
                case "railtrackSpeakerReciver_bal":
                    ConfigureSignalStateReceiver(prefab);
                    break;

                case "railSignalDoor_bal":
                    ConfigureSignalDoorReceiver(prefab);
                    break;

                case "railSignalLiftGate_bal":
                case "railtrackLiftGateReciver_bal":
                case "railtrackLiftGateReceiver_bal":
                    ConfigureSignalLiftGateReceiver(prefab);
                    break;

                default:
                    Debug.LogWarning("[BCS] ConfigureSignalPiece: unknown prefab: " + prefab.name);
                    break;
            }
        }

        /// <summary>
        /// Rail-track emitter: range runs 1 to 50 in steps of 1 with a default of 5, and cart
        /// movement is judged by small distance thresholds checked every 0.1 s and confirmed over
        /// 0.5 s.
        /// </summary>
        private static void ConfigureSignalEmitter(GameObject prefab)
        {
            BCSSignalEmitter emitter = BCSPrefabFind.GetOrAdd<BCSSignalEmitter>(prefab);

            emitter.m_name = "Cart Signal Emitter";
            emitter.m_defaultRange = 5f;
            emitter.m_minRange = 1f;
            emitter.m_maxRange = 50f;
            emitter.m_rangeStep = 1f;

            // Each field gets whatever the lookup returns for the exact child name, so a child
            // absent from the prefab leaves its field unset.
            emitter.m_disabledObject = BCSPrefabFind.FindGameObjectDeep(prefab, "disabled");
            emitter.m_enabledObject = BCSPrefabFind.FindGameObjectDeep(prefab, "enabled");
            emitter.m_signalObject = BCSPrefabFind.FindGameObjectDeep(prefab, "signal");
            emitter.m_stateCheckInterval = 0.1f;
            emitter.m_stoppedDistanceDelta = 0.02f;
            emitter.m_stopConfirmTime = 0.5f;
            emitter.m_cartMoveDistanceThreshold = 0.02f;
            emitter.m_attachScanDelay = 0.25f;
            // The detection mask combines the two named physics layers into one bit mask.
            emitter.m_cartDetectionMask = LayerMask.GetMask(
                "character_noenv",
                "vehicle"
            );

            emitter.m_railAttachTriggerObject = BCSPrefabFind.FindGameObjectDeep(prefab, "RailAttachTrigger");
            emitter.m_cartDetectorTriggerObject = BCSPrefabFind.FindGameObjectDeep(prefab, "CartDetectorTrigger");

            GameObject areaMarker = BCSPrefabFind.FindGameObjectDeep(prefab, "AreaMarker");
            // The area marker is optional: without an AreaMarker child, m_areaMarker stays null
            // instead of causing an error.
            emitter.m_areaMarker = areaMarker != null ? areaMarker.GetComponent<CircleProjector>() : null;

            // Relays are added to the trigger children found just above, each tagged with its own
            // relay type so the two triggers can be told apart.
            ConfigureSignalRelay(
                emitter.m_railAttachTriggerObject,
                prefab,
                "RailAttachTrigger",
                BCSSignalTriggerRelayType.RailAttach
            );

            ConfigureSignalRelay(
                emitter.m_cartDetectorTriggerObject,
                prefab,
                "CartDetectorTrigger",
                BCSSignalTriggerRelayType.CartDetector
            );

            // Listing the emitter here puts it on the prefab's shared ghost list.
            ConfigureDisableInPlacementGhost(prefab, emitter);
        }

        /// <summary>
        /// Day/night emitter: a wider range (1 to 100, default 25), a 0.5 s check interval, and a
        /// BrivovelDayCycleRotator added to the prefab root.
        /// </summary>
        private static void ConfigureDayNightSignalEmitter(GameObject prefab)
        {
            BCSDayNightSignalEmitter emitter = BCSPrefabFind.GetOrAdd<BCSDayNightSignalEmitter>(prefab);

            emitter.m_name = "Day/Night Signal Emitter";
            emitter.m_defaultRange = 25f;
            emitter.m_minRange = 1f;
            emitter.m_maxRange = 100f;
            emitter.m_rangeStep = 1f;
            emitter.m_checkInterval = 0.5f;

            emitter.m_disabledObject = BCSPrefabFind.FindGameObjectDeep(prefab, "disabled");
            emitter.m_enabledObject = BCSPrefabFind.FindGameObjectDeep(prefab, "enabled");
            emitter.m_signalObject = BCSPrefabFind.FindGameObjectDeep(prefab, "signal");

            GameObject areaMarker = BCSPrefabFind.FindGameObjectDeep(prefab, "AreaMarker");
            emitter.m_areaMarker = areaMarker != null ? areaMarker.GetComponent<CircleProjector>() : null;

            // Tries the snake_case name and then the PascalCase name; if neither child exists, the
            // rotator turns the whole prefab root.
            Transform cycleVisual =
                BCSPrefabFind.FindTransformDeep(prefab, "day_cycle_visual") ??
                BCSPrefabFind.FindTransformDeep(prefab, "DayCycleVisual") ??
                prefab.transform;

            BrivovelDayCycleRotator rotator = BCSPrefabFind.GetOrAdd<BrivovelDayCycleRotator>(prefab);
            rotator.m_target = cycleVisual;
            rotator.m_rotationAxis = Vector3.up;
            rotator.m_angleOffset = 0f;
            rotator.m_invert = false;
            rotator.m_smoothRotation = true;
            rotator.m_smoothSpeed = 12f;

            // Emitter and rotator become two separate entries on the same ghost list; the helper
            // skips only exact repeats.
            ConfigureDisableInPlacementGhost(prefab, emitter);
            ConfigureDisableInPlacementGhost(prefab, rotator);
        }

        /// <summary>
        /// Works on a trigger object that was already looked up. A missing object logs and adds no
        /// relay. A missing collider only logs, and the relay is still added, so a relay can sit on
        /// an object with no collider.
        /// </summary>
        private static void ConfigureSignalRelay(GameObject triggerObject, GameObject prefab, string childName, BCSSignalTriggerRelayType relayType)
        {
            if (triggerObject == null)
            {
                Debug.LogWarning("[BCS] ConfigureSignalRelay: missing " + childName + " on " + prefab.name);
                return;
            }

            Collider col = triggerObject.GetComponent<Collider>();
            if (col == null)
            {
                Debug.LogWarning("[BCS] ConfigureSignalRelay: collider missing on " + childName + " in " + prefab.name);
            }
            else
            {
                col.isTrigger = true;
            }

            BCSSignalTriggerRelay relay = BCSPrefabFind.GetOrAdd<BCSSignalTriggerRelay>(triggerObject);
            relay.m_type = relayType;
        }

        private static void ConfigurePresenceSignalEmitter(GameObject prefab)
        {
            BCSPresenceSignalEmitter emitter = BCSPrefabFind.GetOrAdd<BCSPresenceSignalEmitter>(prefab);

            emitter.m_name = "Presence Signal Emitter";
            emitter.m_defaultRange = 5f;
            emitter.m_minRange = 1f;
            emitter.m_maxRange = 50f;
            emitter.m_rangeStep = 1f;
            // Default target, shape and event apply to the players, zone and present values of
            // their enums.
            emitter.m_defaultTarget = BCSPresenceSignalTarget.Players;
            emitter.m_defaultShape = BCSPresenceSignalShape.Zone;
            emitter.m_defaultEvent = BCSPresenceSignalEvent.Present;
            emitter.m_stateCheckInterval = 0.75f;
            emitter.m_stopConfirmTime = 0.5f;
            emitter.m_moveDistanceThreshold = 0.03f;

            emitter.m_zoneTriggerObject = BCSPrefabFind.FindGameObjectDeep(prefab, "ZoneDetectorTrigger");
            emitter.m_directionalTriggerObject = BCSPrefabFind.FindGameObjectDeep(prefab, "DirectionDetectorTrigger");

            emitter.m_disabledObject = BCSPrefabFind.FindGameObjectDeep(prefab, "disabled");
            emitter.m_enabledObject = BCSPrefabFind.FindGameObjectDeep(prefab, "enabled");
            emitter.m_signalObject = BCSPrefabFind.FindGameObjectDeep(prefab, "signal");

            GameObject areaMarker = BCSPrefabFind.FindGameObjectDeep(prefab, "AreaMarker");
            emitter.m_areaMarker = areaMarker != null ? areaMarker.GetComponent<CircleProjector>() : null;

            emitter.m_zoneMarkerObject = BCSPrefabFind.FindGameObjectDeep(prefab, "ZoneMarker");
            emitter.m_directionMarkerObject = BCSPrefabFind.FindGameObjectDeep(prefab, "DirectionMarker");

            // Both marker children are switched off on the prefab itself, so copies made from it
            // start with them inactive.
            if (emitter.m_zoneMarkerObject != null)
            {
                emitter.m_zoneMarkerObject.SetActive(false);
            }

            if (emitter.m_directionMarkerObject != null)
            {
                emitter.m_directionMarkerObject.SetActive(false);
            }

            // Unlike ConfigureSignalRelay, this helper searches for the child again by name rather
            // than reusing the fields set above, so these names must match the earlier lookups.
            ConfigurePresenceSignalRelay(prefab, "ZoneDetectorTrigger", BCSPresenceSignalTriggerType.Zone);
            ConfigurePresenceSignalRelay(prefab, "DirectionDetectorTrigger", BCSPresenceSignalTriggerType.Directional);

            ConfigureDisableInPlacementGhost(prefab, emitter);
        }

        private static void ConfigurePresenceSignalRelay(GameObject prefab, string childName, BCSPresenceSignalTriggerType relayType)
        {
            GameObject triggerObject = BCSPrefabFind.FindGameObjectDeep(prefab, childName);
            if (triggerObject == null)
            {
                Debug.LogWarning("[BCS] ConfigurePresenceSignalRelay: missing " + childName + " on " + prefab.name);
                return;
            }

            Collider col = triggerObject.GetComponent<Collider>();
            if (col == null)
            {
                Debug.LogWarning("[BCS] ConfigurePresenceSignalRelay: collider missing on " + childName + " in " + prefab.name);
            }
            else
            {
                col.isTrigger = true;
            }

            BCSPresenceSignalTriggerRelay relay = BCSPrefabFind.GetOrAdd<BCSPresenceSignalTriggerRelay>(triggerObject);
            relay.m_type = relayType;
        }

        /// <summary>
        /// One component type serves both the lamp and the speaker prefab; only the display name
        /// differs, chosen by exact prefab name.
        /// </summary>
        private static void ConfigureSignalStateReceiver(GameObject prefab)
        {
            BCSSignalStateReceiver receiver = BCSPrefabFind.GetOrAdd<BCSSignalStateReceiver>(prefab);
            receiver.m_name = prefab.name == "railtrackSpeakerReciver_bal"
                ? "Signal Audio Receiver"
                : "Signal Light Receiver";
            // Durations run 0 to 120 in steps of 1 with a default of 0, and the preview is on with
            // m_previewSeconds set to 2.
            receiver.m_defaultEventDuration = 0f;
            receiver.m_durationStep = 1f;
            receiver.m_minDuration = 0f;
            receiver.m_maxDuration = 120f;
            receiver.m_enableCtrlPreview = true;
            receiver.m_previewSeconds = 2f;

            // The states root is looked up only to warn when it is absent; it is not stored on the
            // receiver.
            Transform statesRoot = BCSPrefabFind.FindTransformDeep(prefab, "states") ??
                                   BCSPrefabFind.FindTransformDeep(prefab, "States");
            if (statesRoot == null)
            {
                Debug.LogWarning("[BCS] ConfigureSignalStateReceiver: missing states/States object on " + prefab.name);
            }

            ConfigureDisableInPlacementGhost(prefab, receiver);
        }

        /// <summary>
        /// The receiver goes on the GameObject that carries the Door. That may be a child, found
        /// even if inactive, rather than the prefab root. Without any Door the method returns
        /// before adding anything.
        /// </summary>
        private static void ConfigureSignalDoorReceiver(GameObject prefab)
        {
            Door door = prefab.GetComponent<Door>();
            if (door == null)
            {
                door = prefab.GetComponentInChildren<Door>(true);
            }

            if (door == null)
            {
                Debug.LogWarning("[BCS] ConfigureSignalDoorReceiver: Door missing on " + prefab.name);
                return;
            }

            BCSSignalDoorReceiver receiver = door.GetComponent<BCSSignalDoorReceiver>();
            if (receiver == null)
            {
                receiver = door.gameObject.AddComponent<BCSSignalDoorReceiver>();
            }
            receiver.m_name = "Signal Door Receiver";
            receiver.m_defaultEventDuration = 0f;
            receiver.m_durationStep = 1f;
            receiver.m_minDuration = 0f;
            receiver.m_maxDuration = 120f;

            // Marker objects are searched across the whole prefab, not only under the Door's
            // object, first by snake_case and then by PascalCase name.
            receiver.m_signalConfiguredObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "signal_configured") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "SignalConfigured");

            receiver.m_signalActiveObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "signal_recived") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "SignalReceived");

            ConfigureDisableInPlacementGhost(prefab, receiver);
        }

        /// <summary>
        /// Adds a lift gate to the prefab root and replaces any Door found on the root or its
        /// children. The door's open and close effects are copied to the gate's start effects
        /// before the door is destroyed, so those effects carry over.
        /// </summary>
        private static void ConfigureSignalLiftGateReceiver(GameObject prefab)
        {
            BrivovelLiftGate gate = BCSPrefabFind.GetOrAdd<BrivovelLiftGate>(prefab);

            gate.m_name = "Lift Gate";
            gate.m_enabled = true;
            gate.m_defaultOpen = false;

            // Three pivot names are tried in order; if none exists, m_gatePivot stays null.
            gate.m_gatePivot = BCSPrefabFind.FindTransformDeep(prefab, "gate_pivot") ??
                               BCSPrefabFind.FindTransformDeep(prefab, "GatePivot") ??
                               BCSPrefabFind.FindTransformDeep(prefab, "pivot");

            // The gate turns about the local X axis through 85 degrees over 2 seconds.
            gate.m_gateAxis = Vector3.right;
            gate.m_openAngle = 85f;
            gate.m_animationSeconds = 2f;
            gate.m_openDirection = 1f;

            gate.m_gearStatic = BCSPrefabFind.FindTransformDeep(prefab, "m_gearStatic") ??
                                BCSPrefabFind.FindTransformDeep(prefab, "gear_static") ??
                                BCSPrefabFind.FindTransformDeep(prefab, "gear_A_static");

            gate.m_gearBridge = BCSPrefabFind.FindTransformDeep(prefab, "m_gearBridge") ??
                                BCSPrefabFind.FindTransformDeep(prefab, "gear_bridge") ??
                                BCSPrefabFind.FindTransformDeep(prefab, "gear_A_bridge");

            gate.m_gearAxis = Vector3.right;
            gate.m_gearDegreesPerGateDegree = 4f;

            // Four animation-audio names are tried in order, and the first hit is switched off on
            // the prefab so copies start with it inactive.
            gate.m_animationActiveObject = BCSPrefabFind.FindGameObjectDeep(prefab, "drawbridge_animation_audio") ??
                                           BCSPrefabFind.FindGameObjectDeep(prefab, "gate_animation_audio") ??
                                           BCSPrefabFind.FindGameObjectDeep(prefab, "liftgate_animation_audio") ??
                                           BCSPrefabFind.FindGameObjectDeep(prefab, "animation_audio");

            if (gate.m_animationActiveObject != null)
            {
                gate.m_animationActiveObject.SetActive(false);
            }

            Door existingDoor = prefab.GetComponent<Door>();
            if (existingDoor == null)
            {
                existingDoor = prefab.GetComponentInChildren<Door>(true);
            }

            if (existingDoor != null)
            {
                gate.m_openStartEffects = existingDoor.m_openEffects;
                gate.m_closeStartEffects = existingDoor.m_closeEffects;

                // The effects must be copied before this destroy, since they are read from the
                // door being removed.
                BCSPrefabFind.DestroyIfExists(existingDoor);
            }

            // This receiver sits on the prefab root, unlike the door receiver, which sits on the
            // Door's object.
            BCSSignalLiftGateReceiver receiver = BCSPrefabFind.GetOrAdd<BCSSignalLiftGateReceiver>(prefab);
            receiver.m_signalConfiguredObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "signal_configured") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "SignalConfigured");

            receiver.m_signalActiveObject =
                BCSPrefabFind.FindGameObjectDeep(prefab, "signal_recived") ??
                BCSPrefabFind.FindGameObjectDeep(prefab, "SignalReceived");
                
            receiver.m_name = "Signal Lift Gate Receiver";
            receiver.m_defaultEventDuration = 0f;
            receiver.m_durationStep = 1f;
            receiver.m_minDuration = 0f;
            receiver.m_maxDuration = 120f;

            ConfigureDisableInPlacementGhost(prefab, gate);
            ConfigureDisableInPlacementGhost(prefab, receiver);
        }

        /// <summary>
        /// Keeps one DisableInPlacementGhost per prefab and one list entry per behaviour. The
        /// component and its list are created on first use, and the Contains check stops repeat
        /// calls, such as configuring the same prefab twice, from adding duplicates. A null prefab
        /// or behaviour returns without changes.
        /// </summary>
        private static void ConfigureDisableInPlacementGhost(GameObject prefab, Behaviour behaviour)
        {
            if (prefab == null || behaviour == null)
            {
                return;
            }

            DisableInPlacementGhost ghost = prefab.GetComponent<DisableInPlacementGhost>();
            if (ghost == null)
            {
                ghost = prefab.AddComponent<DisableInPlacementGhost>();
            }

            if (ghost.m_components == null)
            {
                ghost.m_components = new List<Behaviour>();
            }

            if (!ghost.m_components.Contains(behaviour))
            {
                ghost.m_components.Add(behaviour);
            }
        }
    }
}
