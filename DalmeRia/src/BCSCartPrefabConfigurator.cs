/*
 * Turns a prefab built from vanilla Smelter, StationExtension and Fermenter parts into a rail cart
 * by copying their switches, points, objects and effects into cart components, then destroying
 * those vanilla components. Configure is the only entry point. It adds BCSCartRoot and the
 * placement snap, runs the shared setup (base fields, wheels, sensor collider), then picks a
 * per-type method by the exact prefab name. The powered variant adds runtime, run-damage and
 * control components that all point at the same cart. The cargo, utility and passenger variants
 * strip those three components. Cleanup runs last, after every step that reads Smelter or
 * Fermenter fields.
 */
using UnityEngine;

namespace DalmeRia
{
	public static class BCSCartPrefabConfigurator
	{
		/// <summary>
		/// Each source component is looked up first on the root, then anywhere in the children,
		/// including inactive objects.
		/// </summary>
		public static void Configure(GameObject prefab)
		{
			if (prefab == null)
			{
				Debug.LogWarning("[BCS] ConfigureTrainCart: prefab == null");
				return;
			}

			// The cart root is obtained before any source component is read, so every later step
			// writes into this one instance.
			BCSCartRoot cart = BCSPrefabFind.GetOrAdd<BCSCartRoot>(prefab);
			BCSPrefabFind.GetOrAdd<BCSCartRailPlacementSnap>(prefab);
			Smelter smelter = prefab.GetComponent<Smelter>();
			if (smelter == null)
			{
				smelter = prefab.GetComponentInChildren<Smelter>(true);
			}

			StationExtension stationExtension = prefab.GetComponent<StationExtension>();
			if (stationExtension == null)
			{
				stationExtension = prefab.GetComponentInChildren<StationExtension>(true);
			}

			Fermenter fermenter = prefab.GetComponent<Fermenter>();
			if (fermenter == null)
			{
				fermenter = prefab.GetComponentInChildren<Fermenter>(true);
			}

			ZNetView rootNview = prefab.GetComponent<ZNetView>();

			// Without a Smelter, the vanilla components are still removed. The cart root and snap
			// added above stay on the prefab unconfigured.
			if (smelter == null)
			{
				Debug.LogWarning("[BCS] ConfigureTrainCart: Smelter missing on " + prefab.name);
				CleanupVanillaReferenceComponents(prefab);
				return;
			}

			ConfigureCartBase(cart, smelter, stationExtension);
			ConfigureCartWheels(cart, smelter);
			ConfigureCartSensorCollider(prefab);
			// The Fermenter is optional; without it m_haltingStartEffects keeps whatever value it
			// already had.
			if (fermenter != null)
			{
				cart.m_haltingStartEffects = fermenter.m_tapEffects;
			}

			// Matching is exact and case-sensitive. Any other name, such as one with a suffix,
			// hits default and keeps only the shared setup, with no cart type assigned here.
			switch (prefab.name)
			{
				case "RailPowerWagon_bal":
					ConfigurePoweredCart(prefab, cart, smelter, fermenter);
					break;
				case "RailCargoWagon_bal":
					ConfigureCargoCart(prefab, cart, smelter, rootNview);
					break;
				case "RailTableWagon_bal":
					ConfigureUtilityWorkbenchCart(prefab, cart, smelter, rootNview);
					break;
					case "RailPersonelWagon_bal":
						ConfigurePassengerCart(prefab, cart);
						break;
					default:
						Debug.LogWarning("[BCS] ConfigureTrainCart: unknown cart prefab: " + prefab.name);
						break;
			}

			// Must stay after the per-type methods, because they read fields of the Smelter and
			// Fermenter that this call destroys.
			CleanupVanillaReferenceComponents(prefab);
		}
			/// <summary>
			/// Reuses the Smelter's parts: ore switch becomes the back coupler, wood switch the
			/// front coupler, output point the front pose, roof check point the back pose. A null
			/// switch yields a null point instead of an exception. Jump launch and land both get
			/// the same produce effects.
			/// </summary>
			private static void ConfigureCartBase(BCSCartRoot cart, Smelter smelter, StationExtension stationExtension)
			{
			cart.m_backCouplerPoint = smelter.m_addOreSwitch != null ? smelter.m_addOreSwitch.transform : null;
			cart.m_backCouplerSwitch = smelter.m_addOreSwitch;
			cart.m_frontCouplerPoint = smelter.m_addWoodSwitch != null ? smelter.m_addWoodSwitch.transform : null;
			cart.m_frontCouplerSwitch = smelter.m_addWoodSwitch;
			cart.m_frontPosePoint = smelter.m_outputPoint;
			cart.m_backPosePoint = smelter.m_roofCheckPoint;
			cart.m_isMovingObject = smelter.m_haveFuelObject;
			cart.m_isHaltingObject = smelter.m_noOreObject;
			cart.m_moveStartEffects = smelter.m_oreAddedEffects;
			cart.m_moveStopEffects = smelter.m_fuelAddedEffects;
			cart.m_jumpLaunchRiderEffects = smelter.m_produceEffects;
			cart.m_jumpLandRiderEffects = smelter.m_produceEffects;
			cart.m_connectionPrefab = stationExtension != null ? stationExtension.m_connectionPrefab : null;
			cart.m_allowRuntimeAdditions = true;
		}

		/// <summary>
		/// Uses the first two Smelter animators as front and rear wheels and ignores any beyond
		/// index 1. With fewer than two, or a null entry, it only warns and m_wheelAnimators is
		/// left as it was.
		/// </summary>
		private static void ConfigureCartWheels(BCSCartRoot cart, Smelter smelter)
		{
			if (cart == null || smelter == null || smelter.m_animators == null || smelter.m_animators.Length < 2)
			{
				Debug.LogWarning("[BCS] ConfigureCartWheels: missing wheel animators");
				return;
			}
			GameObject frontWheel = smelter.m_animators[0] != null ? smelter.m_animators[0].gameObject : null;
			GameObject rearWheel = smelter.m_animators[1] != null ? smelter.m_animators[1].gameObject : null;
			if (frontWheel == null || rearWheel == null)
			{
				Debug.LogWarning("[BCS] ConfigureCartWheels: wheel object missing");
				return;
			}
			// The Animator components are removed and only the wheel transforms are kept in
			// m_wheelAnimators.
			BCSPrefabFind.DestroyIfExists(frontWheel.GetComponent<Animator>());
			BCSPrefabFind.DestroyIfExists(rearWheel.GetComponent<Animator>());
			cart.m_wheelAnimators = new Transform[] { frontWheel.transform, rearWheel.transform };
		}

			/// <summary>
			/// The Smelter's empty-ore switch becomes the engine switch and its have-ore object
			/// becomes the seat with its Chair. The disabled object serves as both the container
			/// object and the power-off indicator. Runtime is created before run damage and
			/// controls because both receive a reference to it.
			/// </summary>
			private static void ConfigurePoweredCart(GameObject prefab, BCSCartRoot cart, Smelter smelter, Fermenter fermenter)
			{
				cart.m_cartType = BCSCartType.Powered;
				cart.m_engineSwitch = smelter.m_emptyOreSwitch;
				cart.m_seatObject = smelter.m_haveOreObject;
				cart.m_chair = smelter.m_haveOreObject != null ? smelter.m_haveOreObject.GetComponent<Chair>() : null;
				cart.m_containerObject = smelter.m_disabledObject;
				cart.m_container = smelter.m_disabledObject != null ? smelter.m_disabledObject.GetComponent<Container>() : null;
				cart.m_powerEnabledObject = smelter.m_enabledObject;
				cart.m_powerDisabledObject = smelter.m_disabledObject;
				BCSTrainRuntime runtime = BCSPrefabFind.GetOrAdd<BCSTrainRuntime>(prefab);
				ConfigurePoweredRuntime(runtime, cart);
				BCSCartRunDamage runDamage = BCSPrefabFind.GetOrAdd<BCSCartRunDamage>(prefab);
				ConfigureRunDamage(prefab, cart, runtime, runDamage);
				BCSPowerCartControls controls = BCSPrefabFind.GetOrAdd<BCSPowerCartControls>(prefab);
				ConfigurePowerCartControls(controls, cart, runtime, fermenter);
			ConfigureMovingChair(cart.m_chair, 2f);
		}

		/// <summary>
		/// Speeds start at the base value 8, inside the 4 to 16 range. A straight-direction dot
		/// threshold of 0.985 corresponds to an angle of about 10 degrees between directions.
		/// </summary>
		private static void ConfigurePoweredRuntime(BCSTrainRuntime runtime, BCSCartRoot cart)
		{
			runtime.m_engineRoot = cart;
			runtime.m_baseSpeed = 8f;
			runtime.m_currentSpeed = 8f;
			runtime.m_minSpeed = 4f;
			runtime.m_maxSpeed = 16f;
			runtime.m_speedChangeRate = 2f;
			runtime.m_useStraightRunAcceleration = true;
			runtime.m_straightRunRequiredMeters = 4f;
			runtime.m_straightRunBonusPerMeter = 0.35f;
			runtime.m_maxStraightRunBonus = 4f;
			runtime.m_straightRunResetRate = 8f;
			runtime.m_straightDirectionDotThreshold = 0.985f;
			runtime.m_useSlopeSpeed = true;
			runtime.m_slopeSampleDistance = 0.25f;
			runtime.m_uphillSlowdownFactor = 1.2f;
			runtime.m_downhillBoostFactor = 1f;
			runtime.m_maxUphillNormalized = 0.3f;
			runtime.m_maxDownhillNormalized = 0.3f;
			runtime.m_minSpeedMultiplierUphill = 0.8f;
			runtime.m_maxSpeedMultiplierDownhill = 1.5f;
			runtime.m_useSlopeMomentum = true;
			runtime.m_slopeMomentumBuildRate = 1.35f;
			runtime.m_slopeMomentumDecayRate = 0.55f;
			runtime.m_maxSlopeMomentum = 1.5f;
			runtime.m_slopeMomentumSpeedInfluence = 1f;
			runtime.m_slopeMomentumDeadzone = 0.01f;
			runtime.m_useSoftStopBraking = true;
			runtime.m_softStopBrakeStartDistance = 1.25f;
			runtime.m_softStopMinApproachSpeed = 0.2f;
			runtime.m_softStopBrakeExponent = 1.5f;
		}

		/// <summary>
		/// Transform.Find with a plain name searches only direct children, so RunHitDamage must sit
		/// directly under the root. If it is absent, every tuning value is still set and only a
		/// warning is logged.
		/// </summary>
		private static void ConfigureRunDamage(GameObject prefab, BCSCartRoot cart, BCSTrainRuntime runtime, BCSCartRunDamage runDamage)
		{
			runDamage.m_cart = cart;
			runDamage.m_runtime = runtime;
			Transform runDamageTransform = prefab.transform.Find("RunHitDamage");
			runDamage.m_runDamageObject = runDamageTransform != null ? runDamageTransform.gameObject : null;
			runDamage.m_runDamageObjectName = "RunHitDamage";
			runDamage.m_attachToLeadingCoupler = true;
			runDamage.m_speedThreshold = 6f;
			// Full damage speed 16 equals the runtime's m_maxSpeed set in ConfigurePoweredRuntime.
			runDamage.m_fullDamageSpeed = 16f;
			runDamage.m_minDamageMultiplierAtThreshold = 0.75f;
			runDamage.m_maxDamageMultiplierAtFullSpeed = 2f;
			runDamage.m_extraDamageMultiplierPerAttachedCart = 0.25f;
			runDamage.m_maxAttachedCartDamageBonus = 1f;
			runDamage.m_minForceMultiplierAtThreshold = 1f;
			runDamage.m_maxForceMultiplierAtFullSpeed = 3f;
			runDamage.m_extraForceMultiplierPerAttachedCart = 0.35f;
			runDamage.m_maxAttachedCartForceBonus = 1.5f;
			if (runDamage.m_runDamageObject == null)
			{
				Debug.LogWarning("[BCS] ConfigurePoweredCart: RunHitDamage object missing on " + prefab.name);
			}
		}

		private static void ConfigurePowerCartControls(BCSPowerCartControls controls, BCSCartRoot cart, BCSTrainRuntime runtime, Fermenter fermenter)
		{
			controls.m_cart = cart;
			controls.m_runtime = runtime;
			controls.m_modifierSwitch = KeyCode.LeftShift;
			controls.m_modifierCamera = KeyCode.LeftAlt;
			controls.m_switchSearchRadius = 5f;
			// Toggle effects are copied only when a Fermenter exists; otherwise the controls keep
			// their existing value.
			if (fermenter != null)
			{
				controls.m_switchToggleEffects = fermenter.m_spawnEffects;
			}
		}

		/// <summary>
		/// Clears every powered-only field on the cart. Unlike the powered cart, it uses the
		/// Smelter's enabled object as the container.
		/// </summary>
		private static void ConfigureCargoCart(GameObject prefab, BCSCartRoot cart, Smelter smelter, ZNetView rootNview)
		{
			cart.m_cartType = BCSCartType.Cargo;
			cart.m_engineSwitch = null;
			cart.m_powerEnabledObject = null;
			cart.m_powerDisabledObject = null;
			cart.m_seatObject = null;
			cart.m_chair = null;
			cart.m_containerObject = smelter.m_enabledObject;
			cart.m_container = smelter.m_enabledObject != null ? smelter.m_enabledObject.GetComponent<Container>() : null;
			// The container's root override is pointed at the root ZNetView only when both exist.
			if (cart.m_container != null && rootNview != null)
			{
				cart.m_container.m_rootObjectOverride = rootNview;
			}
			BCSCargoCartAppearanceSelector appearanceSelector = BCSPrefabFind.GetOrAdd<BCSCargoCartAppearanceSelector>(prefab);
			appearanceSelector.m_name = "Cargo Wagon Appearance";
			appearanceSelector.m_statesRootName = "container_states";
			// Removes runtime, control and run-damage components that may already be on the
			// prefab.
			RemoveNonPoweredRuntime(prefab);
		}

			/// <summary>
			/// Shares the cargo cart's container wiring and adds a crafting station.
			/// </summary>
			private static void ConfigureUtilityWorkbenchCart(GameObject prefab, BCSCartRoot cart, Smelter smelter, ZNetView rootNview)
			{
				cart.m_cartType = BCSCartType.Utility;
				cart.m_engineSwitch = null;
				cart.m_powerEnabledObject = null;
				cart.m_powerDisabledObject = null;
				cart.m_seatObject = null;
				cart.m_chair = null;
				cart.m_containerObject = smelter.m_enabledObject;
				cart.m_container = smelter.m_enabledObject != null ? smelter.m_enabledObject.GetComponent<Container>() : null;
				if (cart.m_container != null && rootNview != null)
				{
					cart.m_container.m_rootObjectOverride = rootNview;
				}
				// Only the first CraftingStation found in the hierarchy, including inactive
				// objects, is configured.
				CraftingStation craftingStation = prefab.GetComponentInChildren<CraftingStation>(true);
				if (craftingStation != null)
				{
					BCSCartCraftingStation cartCraftingStation = craftingStation.GetComponent<BCSCartCraftingStation>();
					if (cartCraftingStation == null)
					{
						cartCraftingStation = craftingStation.gameObject.AddComponent<BCSCartCraftingStation>();
					}
					cartCraftingStation.m_useCartZNetView = true;
					cartCraftingStation.m_disableRoofRequirement = true;
					cartCraftingStation.m_disableFireRequirement = true;
					// Roof and fire requirements are turned off both on the vanilla station and
					// through flags on the BCSCartCraftingStation beside it.
					craftingStation.m_craftRequireRoof = false;
					craftingStation.m_craftRequireFire = false;
				}
				else
				{
					Debug.LogWarning("[BCS] ConfigureUtilityWorkbenchCart: CraftingStation missing on " + prefab.name);
				}
					RemoveNonPoweredRuntime(prefab);
				}

				/// <summary>
				/// The first Chair found becomes the cart's main chair and seat object, and every
				/// Chair found gets the moving-chair setup.
				/// </summary>
				private static void ConfigurePassengerCart(GameObject prefab, BCSCartRoot cart)
				{
					cart.m_cartType = BCSCartType.Passenger;
					cart.m_engineSwitch = null;
					cart.m_powerEnabledObject = null;
					cart.m_powerDisabledObject = null;
					cart.m_containerObject = null;
					cart.m_container = null;
					Chair[] chairs = prefab.GetComponentsInChildren<Chair>(true);
					cart.m_chair = chairs != null && chairs.Length > 0 ? chairs[0] : null;
					cart.m_seatObject = cart.m_chair != null ? cart.m_chair.gameObject : null;
					if (chairs != null)
					{
						for (int i = 0; i < chairs.Length; i++)
						{
							ConfigureMovingChair(chairs[i], 2f);
						}
					}
					RemoveNonPoweredRuntime(prefab);
					// With no chairs, m_chair and m_seatObject end up null. The warning comes
					// after the powered components have already been removed.
					if (chairs == null || chairs.Length == 0)
					{
						Debug.LogWarning("[BCS] ConfigurePassengerCart: no Chair components found on " + prefab.name);
					}
				}

				/// <summary>
				/// A null chair is ignored. A missing attach point falls back to the chair's own
				/// transform, so a rider always has somewhere to attach.
				/// </summary>
				private static void ConfigureMovingChair(Chair chair, float useDistance)
		{
			if (chair == null)
			{
				return;
			}
			if (chair.m_attachPoint == null)
			{
				chair.m_attachPoint = chair.transform;
			}
			chair.m_inShip = true;
			chair.m_attachAnimation = "emote_sit";
			chair.m_useDistance = useDistance;
		}

		/// <summary>
		/// Each of the three lookups is on the root object only, not on children.
		/// </summary>
		private static void RemoveNonPoweredRuntime(GameObject prefab)
		{
			BCSPrefabFind.DestroyIfExists(prefab.GetComponent<BCSTrainRuntime>());
			BCSPrefabFind.DestroyIfExists(prefab.GetComponent<BCSPowerCartControls>());
			BCSPrefabFind.DestroyIfExists(prefab.GetComponent<BCSCartRunDamage>());
		}

		/// <summary>
		/// The sensor must be a direct child named CartSensorCollider.
		/// </summary>
		private static void ConfigureCartSensorCollider(GameObject prefab)
		{

			Transform sensorColliderTransform = prefab.transform.Find("CartSensorCollider");
			if (sensorColliderTransform == null)
			{
				Debug.LogWarning("[BCS] ConfigureCartSensorCollider: CartSensorCollider missing on " + prefab.name);
				return;
			}

			GameObject sensorCollider = sensorColliderTransform.gameObject;
			int characterNoEnvLayer = LayerMask.NameToLayer("character_noenv");
			// NameToLayer returns -1 for an unknown layer name, so the layer is changed only when
			// character_noenv exists.
			if (characterNoEnvLayer >= 0)
			{
				sensorCollider.layer = characterNoEnvLayer;
			}
			else
			{
				Debug.LogWarning("[BCS] ConfigureCartSensorCollider: layer character_noenv missing on " + prefab.name);
			}

			Collider sensorTrigger = sensorCollider.GetComponent<Collider>();
			if (sensorTrigger == null)
			{
				Debug.LogWarning("[BCS] ConfigureCartSensorCollider: Collider missing on " + prefab.name);
				return;
			}
			// The collider is made a trigger only when one is found on the sensor object itself.
			sensorTrigger.isTrigger = true;

			DisableInPlacementGhost disableInPlacementGhost = sensorCollider.GetComponent<DisableInPlacementGhost>();
			if (disableInPlacementGhost != null)
			{
				// DestroyImmediate removes the component at once, rather than at the end of the
				// frame as Object.Destroy would.
				Object.DestroyImmediate(disableInPlacementGhost);
			}

		}

		/// <summary>
		/// Removes every StationExtension, Smelter and Fermenter in the hierarchy, including
		/// inactive children, not only the ones used for configuration.
		/// </summary>
		private static void CleanupVanillaReferenceComponents(GameObject prefab)
		{
			if (prefab == null)
			{
				return;
			}

			DestroyComponentsInChildren<StationExtension>(prefab);
			DestroyComponentsInChildren<Smelter>(prefab);
			DestroyComponentsInChildren<Fermenter>(prefab);
		}

		private static void DestroyComponentsInChildren<T>(GameObject prefab) where T : Component
		{
			if (prefab == null)
			{
				return;
			}
			// GetComponentsInChildren with true also returns components on inactive children.
			T[] components = prefab.GetComponentsInChildren<T>(true);
			if (components == null)
			{
				return;
			}
			// Walks the array from its last entry to its first. Entries that compare equal to null
			// are skipped.
			for (int i = components.Length - 1; i >= 0; i--)
			{
				T component = components[i];
				if (component == null)
				{
					continue;
				}
						Object.DestroyImmediate(component);
					}
				}
	}
}
