/*
 * Plugin entry point: Awake loads configuration, translations and mod resources, sets up audio
 * routing and then applies the Harmony patches nested in this class. The patches hook ObjectDB
 * setup to add items, status effects and recipes, ZNetScene.Awake to register prefabs and build
 * pieces, the game camera for a smoothed driver view, doors and containers for signal and transfer
 * behaviour, AudioMan, and crafting stations mounted on carts. Loaders and flags are static fields
 * so the static patch classes share the objects filled in Awake. BCSCartPendingLinkManager keeps
 * one pending coupler link per player id.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Brivovel.Shared;

namespace DalmeRia {
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Launch : BaseUnityPlugin {
        /// <summary>
        /// Loader, builder and factory instances are static so the nested static Harmony patch
        /// classes use the same objects and the data loaded in Awake.
        /// </summary>
        public static ModResourceLoader modResourceLoader = new ModResourceLoader();
        public static DatabaseAddMethods databaseAddMethods = new DatabaseAddMethods();
        public static BuildPieceBuilder buildPieceBuilder = new BuildPieceBuilder();
        public const string PluginGUID = "brivovel.beldevio.LorviRia";
        public const string PluginName = "LorviRia";
        public const string PluginVersion = "1.1.1";
        public static string projectName = "LorviRia";
        /// <summary>
        /// Set by the ZNetScene.Awake prefix; it lets the material fix run only on the first scene.
        /// </summary>
        public static bool hasSpawned = false;
        /// <summary>
        /// Keyed by the plugin GUID, so UnpatchSelf in OnDestroy removes only the patches applied
        /// through this id.
        /// </summary>
        private readonly Harmony harmony = new Harmony(PluginGUID);
        public static JsonLoader jsonLoader = new JsonLoader();
        public static RecipeFactory recipeFactory = new RecipeFactory();
        public static bool addedWidth = false;
        public static GameObject RootObject;
        public static GameObject PrefabContainer;
        public static Vector2 sizeDelta;

        /// <summary>
        /// Order matters: config is initialized first because the audio debug flag below is read
        /// from it, the prefab container is created before assets are loaded, and Harmony patches
        /// go in last, after the data the patches use is loaded.
        /// </summary>
        private void Awake() {
            BCSConfig.Initialize (this.Config);
            jsonLoader.loadJson();
            createPrefabContainer();
            modResourceLoader.loadAssets();
            // Audio routing logs through this plugin's BepInEx logger at debug, warning and error
            // levels.
            AudioRoutingService.ConfigureLogging(
                message => this.Logger.LogDebug(message),
                message => this.Logger.LogWarning(message),
                message => this.Logger.LogError(message));
            AudioRoutingService.DebugLogging = BCSConfig.AudioRoutingDebugLoggingEnabled;
            AudioRoutingService.Process(modResourceLoader.EnumerateAudioPrefabs());
            harmony.PatchAll();
        }
        /// <summary>
        /// The root survives scene loads; its Prefabs child is inactive, so anything parented under
        /// it stays inactive in the hierarchy while being kept as a template.
        /// </summary>
        public void createPrefabContainer() {
            RootObject = new GameObject("_ValheimReforgedRoot");
            DontDestroyOnLoad(RootObject);
            PrefabContainer = new GameObject("Prefabs");
            PrefabContainer.transform.parent = RootObject.transform;
            PrefabContainer.SetActive(value: false);
        }

        /// <summary>
        /// Diagnostic dump: logs each public static const string of BCSZdoKeys with its stable
        /// hash, then the name and integer value of each member of the listed enums.
        /// </summary>
        public static void debugvariabelcall () {
            Debug.LogWarning($"LorviRia DISPLAY ZDO KEYS HASHED NAMES:");
            FieldInfo[] zdoFields = typeof(BCSZdoKeys).GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            foreach (FieldInfo field in zdoFields)
            {
                // IsLiteral without IsInitOnly selects const fields; static readonly strings are
                // skipped.
                if (!field.IsLiteral || field.IsInitOnly || field.FieldType != typeof(string))
                {
                    continue;
                }

                string zdoName = field.GetRawConstantValue() as string;
                if (string.IsNullOrEmpty(zdoName))
                {
                    continue;
                }

                Debug.Log($"ZDO Field: {field.Name} | Name: {zdoName} | Encoded: {zdoName.GetStableHashCode()}");
            }

            Debug.LogWarning($"LorviRia DISPLAY ENUM VALUES:");
            System.Type[] enumTypes =
            {
                typeof(BCSRailStopMode),
                typeof(BCSDriverCameraMode),
                typeof(BCSRailPieceType),
                typeof(BCSJumpRailArcMode),
                typeof(BCSRailNodeSide),
                typeof(BCSRailSwitchDirection),
                typeof(BCSCartCouplerSide),
                typeof(BCSCartType),
                typeof(BCSRailUnloadSide),
                typeof(BCSSignalEmitterMode),
                typeof(BCSSignalDoorState),
                typeof(BCSRailContainerTransferMode),
                typeof(BCSRailUnloadFilter),
                typeof(BCSDrawbridgeState),
                typeof(BCSPresenceSignalTarget),
                typeof(BCSPresenceSignalShape),
                typeof(BCSPresenceSignalEvent),
                typeof(BCSDrawbridgeSignalState),
                typeof(BCSPresenceSignalTriggerType),
                typeof(BCSDayNightSignalMode),
                typeof(BCSRailSpeedModifierMode)
            };

            for (int t = 0; t < enumTypes.Length; t++)
            {
                System.Type enumType = enumTypes[t];
                Debug.LogWarning($"LorviRia Enum: {enumType.Name}");
                System.Array values = System.Enum.GetValues(enumType);
                for (int i = 0; i < values.Length; i++)
                {
                    object value = values.GetValue(i);
                    // Convert.ToInt32 turns the boxed enum into its underlying number, e.g. the
                    // third member of an enum with default numbering logs 2.
                    int encoded = System.Convert.ToInt32(value);
                    Debug.Log($"Enum: {enumType.Name} | Name: {value} | Value: {encoded}");
                }
            }

            Debug.LogWarning($"LorviRia DISPLAY ZDO KEYS AND ENUMS HASHED END");
        }

        /// <summary>
        /// Returns null for a null source; otherwise the copy is parented under PrefabContainer
        /// without keeping world position, renamed, given the source's materials and marked active,
        /// though it stays inactive in the hierarchy while PrefabContainer is inactive.
        /// </summary>
        public static GameObject cloneMe (GameObject source, string name) {
            if (source == null) {
                return null;
            }

            GameObject retObj = Object.Instantiate(source);
            if (PrefabContainer != null)
            {
                retObj.transform.SetParent(PrefabContainer.transform, false);
            }

            retObj.name = name;
            fixMaterials(retObj, source);
            retObj.SetActive(true);
            return retObj;
        }

        /// <summary>
        /// Renderers are matched by name: each source renderer gives its shared materials to the
        /// first clone renderer with the same name; clone renderers with no match keep their own.
        /// </summary>
        public static GameObject fixMaterials (GameObject clone, GameObject source) {
            MeshRenderer[] sourceRenderers = source.GetComponentsInChildren<MeshRenderer>();
            foreach (MeshRenderer sourceRenderer in sourceRenderers) {
                MeshRenderer[] cloneRenderers = clone.GetComponentsInChildren<MeshRenderer>();
                foreach (MeshRenderer cloneRenderer in cloneRenderers) {
                    if (sourceRenderer.name == cloneRenderer.name) {
                        cloneRenderer.materials = sourceRenderer.sharedMaterials;
                        // The sharedMaterials assignment comes last, so the clone ends up using
                        // the same material assets as the source renderer.
                        cloneRenderer.sharedMaterials = sourceRenderer.sharedMaterials;
                        break;
                    }
                }
            }
            return clone;
        }

        /// <summary>
        /// Removes the patches applied through this plugin's Harmony id when the plugin object is
        /// destroyed.
        /// </summary>
        private void OnDestroy() {
            harmony.UnpatchSelf();
        }

        /// <summary>
        /// The database counts as ready only when it has items and recipes and resolves an item
        /// prefab named Amber; both ObjectDB patches do nothing before that.
        /// </summary>
        private static bool IsObjectDBValid()
        {
            return ObjectDB.instance != null
                && ObjectDB.instance.m_items.Count > 0
                && ObjectDB.instance.m_recipes.Count > 0
                && ObjectDB.instance.GetItemPrefab("Amber") != null;
        }
        [HarmonyPatch(typeof(CraftingStation), "Start")]
        public static class BCSCartCraftingStation_Start_Patch
        {
            /// <summary>
            /// Runs after each CraftingStation.Start; stations without BCSCartCraftingStation are
            /// left untouched.
            /// </summary>
            private static void Postfix(CraftingStation __instance)
            {
                if (__instance == null)
                {
                    return;
                }

                BCSCartCraftingStation cartStation = __instance.GetComponent<BCSCartCraftingStation>();
                if (cartStation == null)
                {
                    return;
                }

                // Workbenches should be testable on rails without needing weather shelter.
                if (cartStation.m_disableRoofRequirement)
                {
                    __instance.m_craftRequireRoof = false;
                }

                if (cartStation.m_disableFireRequirement)
                {
                    __instance.m_craftRequireFire = false;
                }

                // Without the cart-network flag the station keeps its own ZNetView, and the roof
                // and fire changes above are all that apply.
                if (!cartStation.m_useCartZNetView)
                {
                    return;
                }

                BCSCartRoot cartRoot = __instance.GetComponentInParent<BCSCartRoot>();
                if (cartRoot == null)
                {
                    Debug.LogWarning("[BCS] Cart CraftingStation has no BCSCartRoot parent: " + __instance.name);
                    return;
                }

                ZNetView parentNetView = cartRoot.GetNetView();
                if (parentNetView == null)
                {
                    Debug.LogWarning("[BCS] Cart CraftingStation parent cart has no ZNetView: " + __instance.name);
                    return;
                }

                // The station switches to the parent cart's ZNetView and is added to
                // CraftingStation.m_allStations unless already present.
                __instance.m_nview = parentNetView;
                if (!CraftingStation.m_allStations.Contains(__instance))
                {
                    CraftingStation.m_allStations.Add(__instance);
                }
            }
        }
        [HarmonyPatch]
        public static class BCSPowerCartCameraPatches
        {
            /// <summary>
            /// Camera smoothing state shared across frames; Reset clears it so the next driving
            /// session starts with a snap instead of a glide.
            /// </summary>
            private static Vector3 _cameraVelocity;
            private static Quaternion _lastRotation = Quaternion.identity;
            private static bool _initialized;
            /// <summary>
            /// Returning false skips the game's own UpdateCamera while the local player drives with
            /// the camera locked; each other case returns true and resets the smoothing state.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
            private static bool GameCamera_UpdateCamera_Prefix(GameCamera __instance, float dt)
            {
                if (__instance == null)
                {
                    Reset();
                    return true;
                }

                BCSPowerCartControls controls = BCSPowerCartControls.GetLocalDrivingCameraLockControl();
                if (controls == null)
                {
                    Reset();
                    return true;
                }

                if (!controls.TryGetDriverViewCameraPose(out Vector3 cameraPosition, out Quaternion cameraRotation))
                {
                    Reset();
                    return true;
                }

                // Smooth time falls back to 0.12 through SanitizeFloat and is at least 0.01, so
                // the division below stays finite.
                float smoothTime = Mathf.Max(0.01f, BCSCommonUtility.SanitizeFloat(controls.m_driverViewSmoothTime, 0.12f));
                // A frame step of zero or less is replaced by the unscaled frame time.
                float time = dt > 0f ? dt : Time.unscaledDeltaTime;
                if (time <= 0f)
                {
                    time = Time.unscaledDeltaTime;
                }

                // The first locked frame places the camera directly on the pose, with zero
                // velocity.
                if (!_initialized)
                {
                    _initialized = true;
                    _cameraVelocity = Vector3.zero;
                    _lastRotation = cameraRotation;
                    __instance.transform.position = cameraPosition;
                    __instance.transform.rotation = cameraRotation;
                    return false;
                }

                // Position eases toward the pose with SmoothDamp, with speed capped at 999 units
                // per second.
                __instance.transform.position = Vector3.SmoothDamp(
                    __instance.transform.position,
                    cameraPosition,
                    ref _cameraVelocity,
                    smoothTime,
                    999f,
                    time);

                // Each frame rotates by time over smooth time: at 0.016 s and 0.12 s it covers
                // about 13% of the remaining angle, and a frame as long as the smooth time jumps
                // fully.
                float rotationStep = Mathf.Clamp01(time / smoothTime);
                _lastRotation = Quaternion.Slerp(_lastRotation, cameraRotation, rotationStep);
                __instance.transform.rotation = _lastRotation;
                return false;
            }

            private static void Reset()
            {
                _initialized = false;
                _cameraVelocity = Vector3.zero;
                _lastRotation = Quaternion.identity;
            }
        }
        [HarmonyPatch(typeof(AudioMan), "Awake")]
        private static class AudioMan_Awake_Patch
        {
            private static void Postfix(AudioMan __instance)
            {
                // Hands each AudioMan to the routing service right after its Awake.
                AudioRoutingService.OnAudioManAwake(__instance);
            }
        }
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        public static class ObjectDB_CopyOtherDB_Patch {
            /// <summary>
            /// Runs after ObjectDB.CopyOtherDB with the same steps as the Awake patch, but without
            /// sorting recipes.
            /// </summary>
            public static void Postfix() {
                if (!IsObjectDBValid())
                {
                    return;
                }

                //Find all build pieces, check if they match the key and add requirements to piece
                modResourceLoader.setupBuildPiecesListDB();
                //Sort all new recipes out of the asset files
                modResourceLoader.recipes = recipeFactory.createRecipes(
                    ObjectDB.instance.m_items,
                    modResourceLoader.itemPrefabs,
                    modResourceLoader.railwaytable
                );
                //Call methods to add new items to the ObjectDB
                databaseAddMethods.AddItems(modResourceLoader.itemPrefabs);
                databaseAddMethods.AddStatuseffects(modResourceLoader.statusEffects);
                databaseAddMethods.AddRecipes(modResourceLoader.recipes);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        public static class ObjectDB_Awake_Patch {
            public static void Postfix() {
                if (!IsObjectDBValid())
                {
                    return;
                }

                //Find all build pieces, check if they match the key and add requirements to piece
                modResourceLoader.setupBuildPiecesListDB();
                //Sort all new recipes out of the asset files
                modResourceLoader.recipes = recipeFactory.createRecipes(
                    ObjectDB.instance.m_items,
                    modResourceLoader.itemPrefabs,
                    modResourceLoader.railwaytable
                );
                //Call methods to add new items to the ObjectDB
                databaseAddMethods.AddItems(modResourceLoader.itemPrefabs);
                databaseAddMethods.AddStatuseffects(modResourceLoader.statusEffects);
                databaseAddMethods.AddRecipes(modResourceLoader.recipes);

                // After the mod recipes are added, the whole recipe list is sorted by item name,
                // so game and mod recipes interleave.
                ObjectDB.instance.m_recipes.Sort(SortByItemName);
            }

            /// <summary>
            /// Null recipes sort last, then recipes without an item, then the rest by ordinal item
            /// name, where uppercase comes before lowercase (e.g. "Bow" before "axe").
            /// </summary>
            private static int SortByItemName(Recipe p1, Recipe p2)
            {
                // The object casts compare plain references, bypassing Unity's == overload.
                if ((object)p1 == (object)p2)
                {
                    return 0;
                }

                if (p1 == null)
                {
                    return 1;
                }

                if (p2 == null)
                {
                    return -1;
                }

                if (p1.m_item == null)
                {
                    return p2.m_item == null ? 0 : 1;
                }

                if (p2.m_item == null)
                {
                    return -1;
                }

                return string.Compare(p1.m_item.name, p2.m_item.name, System.StringComparison.Ordinal);
            }
        }
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        public static class ZNetScene_Awake_Patch {
            /// <summary>
            /// As a Prefix this runs before ZNetScene.Awake, so mod prefabs and build pieces are
            /// added before the original method runs.
            /// </summary>
            public static void Prefix(ZNetScene __instance) {
                if (__instance == null) {
                    Debug.LogWarning(projectName + ": No ZnetScene found");
                    return;
                }

                //Add prefabs to ZnetScene on each Awake
                modResourceLoader.AddPrefabsToZnetScene(__instance);
                // firstRun is captured before hasSpawned flips, so the material fix below runs for
                // the first scene only, while prefab and build piece setup repeat on every Awake.
                bool firstRun = !hasSpawned;
                //Spawn add buildpieces from json and databases
                buildPieceBuilder.SetupBuildPieces(__instance.m_prefabs);
                hasSpawned = true;
                // Dedicated servers skip the material fix entirely.
                if (ZNet.instance && ZNet.instance.IsDedicated())
                {
                    return;
                }
                //call maerial fix to apply shader and color
                if (firstRun) {
                    ShaderReplacment.runMaterialFix();
                }
            }
        }

        [HarmonyPatch(typeof(Door), "Interact")]
        public static class BCSSignalDoorReceiver_Interact_Patch
        {
            /// <summary>
            /// Plain interaction (hold, or no modifier) falls through to the normal door behaviour.
            /// Shift renames the signal and Alt toggles the event state; both report success and
            /// skip the door's own Interact. Shift is checked first, so with both held only the
            /// rename happens.
            /// </summary>
            private static bool Prefix(Door __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                if (__instance == null || hold)
                {
                    return true;
                }

                BCSSignalDoorReceiver receiver = __instance.GetComponent<BCSSignalDoorReceiver>();
                if (receiver == null)
                {
                    return true;
                }

                if (IsShiftHeld())
                {
                    receiver.RequestSetSignalNameFromUser();
                    __result = true;
                    return false;
                }

                if (IsAltHeld())
                {
                    receiver.ToggleEventStateFromUser();
                    __result = true;
                    return false;
                }

                return true;
            }

            private static bool IsShiftHeld()
            {
                return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            }

            private static bool IsAltHeld()
            {
                return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            }
        }

        [HarmonyPatch(typeof(Door), "GetHoverText")]
        public static class BCSSignalDoorReceiver_Hover_Patch
        {
            /// <summary>
            /// Appends the receiver's extra text, localized when Localization exists, directly
            /// after the door's text; nothing is added when the extra text is empty.
            /// </summary>
            private static void Postfix(Door __instance, ref string __result)
            {
                if (__instance == null)
                {
                    return;
                }

                BCSSignalDoorReceiver receiver = __instance.GetComponent<BCSSignalDoorReceiver>();
                if (receiver == null)
                {
                    return;
                }

                string baseText = __result ?? string.Empty;
                string extra = receiver.GetExtraHoverText();
                if (string.IsNullOrEmpty(extra))
                {
                    return;
                }

                __result = baseText + (Localization.instance != null ? Localization.instance.Localize(extra) : extra);
            }
        }

        [HarmonyPatch(typeof(Container), "Interact")]
        public static class BCS_Container_Interact_Patch
        {
            /// <summary>
            /// Cart containers are initialized with the cart's ZNetView and then open normally.
            /// Containers owned by a rail transfer are initialized without one and refused with a
            /// centre message while a transfer runs.
            /// </summary>
            private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                if (__instance == null || hold || character == null)
                {
                    return true;
                }

                BCSCartRoot cartRoot = __instance.GetComponentInParent<BCSCartRoot>();
                if (cartRoot != null)
                {
                    BCSContainerInitUtility.EnsureInitialized(__instance, cartRoot.GetNetView());
                    return true;
                }

                BCSRailContainerTransfer transfer = __instance.GetComponentInParent<BCSRailContainerTransfer>();
                if (transfer == null)
                {
                    return true;
                }

                BCSContainerInitUtility.EnsureInitialized(__instance);
                // Containers nested under a transfer object but not owned by it open normally.
                if (!transfer.OwnsContainer(__instance))
                {
                    return true;
                }

                if (transfer.IsTransferRunning())
                {
                    __instance.UpdateUseVisual();
                    Player player = character as Player;
                    if (player != null)
                    {
                        player.Message(MessageHud.MessageType.Center, "Container transfer in progress");
                    }

                    // Reporting success and returning false stops the container from opening
                    // during the transfer.
                    __result = true;
                    return false;
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(Container), "GetHoverText")]
        public static class BCS_Container_InitHover_Patch
        {
            /// <summary>
            /// Runs before the hover text is built, so the container is initialized before the game
            /// reads its state.
            /// </summary>
            private static void Prefix(Container __instance)
            {
                if (__instance == null)
                {
                    return;
                }

                BCSCartRoot cartRoot = __instance.GetComponentInParent<BCSCartRoot>();
                if (cartRoot != null)
                {
                    BCSContainerInitUtility.EnsureInitialized(__instance, cartRoot.GetNetView());
                    return;
                }

                BCSRailContainerTransfer transfer = __instance.GetComponentInParent<BCSRailContainerTransfer>();
                if (transfer != null)
                {
                    BCSContainerInitUtility.EnsureInitialized(__instance);
                    __instance.UpdateUseVisual();
                }
            }

            /// <summary>
            /// Appends the transfer status on a new line, only for containers the transfer owns.
            /// </summary>
            private static void Postfix(Container __instance, ref string __result)
            {
                if (__instance == null)
                {
                    return;
                }

                BCSRailContainerTransfer transfer = __instance.GetComponentInParent<BCSRailContainerTransfer>();
                if (transfer == null || !transfer.OwnsContainer(__instance))
                {
                    return;
                }

                string status = transfer.GetHoverStatusText();
                if (!string.IsNullOrEmpty(status))
                {
                    __result = __result + "\n" + status;
                }
            }
        }
    }

    /// <summary>
    /// One pending coupler link per player id, held in a static dictionary for the whole process;
    /// setting again replaces the previous entry.
    /// </summary>
    public static class BCSCartPendingLinkManager
    {
        private static readonly Dictionary<long, BCSCartPendingLinkData> PendingLinks = new Dictionary<long, BCSCartPendingLinkData>();

        public static bool TryGet(long playerId, out BCSCartPendingLinkData data)
        {
            return PendingLinks.TryGetValue(playerId, out data);
        }

        public static void Set(long playerId, string cartId, BCSCartCouplerSide side)
        {
            // An empty cart id clears the player's pending link instead of storing it.
            if (string.IsNullOrEmpty(cartId))
            {
                PendingLinks.Remove(playerId);
                return;
            }

            BCSCartPendingLinkData data = new BCSCartPendingLinkData
            {
                CartId = cartId,
                Side = side
            };

            PendingLinks[playerId] = data;
        }

        public static bool Has(long playerId)
        {
            return PendingLinks.ContainsKey(playerId);
        }

        public static void Clear(long playerId)
        {
            PendingLinks.Remove(playerId);
        }

        public static void ClearByCartId(string cartId)
        {
            if (string.IsNullOrEmpty(cartId))
            {
                return;
            }

            // Keys are collected first because removing entries while enumerating a Dictionary
            // throws InvalidOperationException.
            List<long> toRemove = new List<long>();
            foreach (KeyValuePair<long, BCSCartPendingLinkData> pair in PendingLinks)
            {
                if (pair.Value.CartId == cartId)
                {
                    toRemove.Add(pair.Key);
                }
            }

            for (int i = 0; i < toRemove.Count; i++)
            {
                PendingLinks.Remove(toRemove[i]);
            }
        }

        public static void ClearAll()
        {
            PendingLinks.Clear();
        }
    }
}
