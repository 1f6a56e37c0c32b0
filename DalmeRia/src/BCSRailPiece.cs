/*
 * Represents one placed piece of track. The networked ZDO holds the piece's identity, neighbour
 * links, switch direction, stop mode and stop timer, and the piece answers geometry queries
 * (length, pose at a distance, nearest point) expressed as distance along itself. Awake registers
 * the RPCs and adds the piece to BCSRailRegistry; Start then links neighbours by matching node
 * transforms within a search radius and schedules periodic neighbour and visual refreshes. Player
 * input arrives through Interact, UseItem and SetText, and an enabled signal receiver on the same
 * object takes over hover and interaction. Otherwise switch, stop-mode, timer and spawn requests
 * go out as RPCs that only the ZDO owner applies. Straight, curved, switch, crossroad and jump
 * paths all sit behind the same distance-to-pose methods.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    /// <summary>
    /// Works as a hoverable, interactable text receiver, so the game routes hover text, use and
    /// item use to it, and the stop-timer text dialog returns its input through GetText and
    /// SetText.
    /// </summary>
    public class BCSRailPiece : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        [Header("Rail")]
        public BCSRailPieceType m_pieceType = BCSRailPieceType.Straight;
        /// <summary>
        /// Takes effect only together with m_isControlRail, because CanSpawnCart requires both.
        /// </summary>
        public bool m_canSpawnCart = true;
        /// <summary>
        /// Gives the stop state used while no valid ZDO exists. Each stop-mode write keeps it equal
        /// to "mode is not None", and EnsureRailId uses it to seed the networked stop keys.
        /// </summary>
        public bool m_shouldStop = false;
        /// <summary>
        /// Like spawning, align and flip need a control rail as well as this flag.
        /// </summary>
        public bool m_canAlignAndFlip = true;
        /// <summary>
        /// Gates stop modes, the stop timer, spawning, align/flip and the unloader/transfer
        /// controls; a rail without it ignores all of them.
        /// </summary>
        public bool m_isControlRail = false;

        [Header("Speed Rail")]
        public bool m_isSpeedRail = false;
        /// <summary>
        /// Read only when BCSConfig is not initialized. Otherwise the configured speed-rail
        /// multiplier replaces it.
        /// </summary>
        public float m_speedMultiplier = 1.75f;

        [Header("Switch Rail")]
        public bool m_isSwitchRail = false;
        /// <summary>
        /// The starting switch direction before any ZDO value exists. Each direction change also
        /// writes the new value here, so it holds the last locally set direction.
        /// </summary>
        public BCSRailSwitchDirection m_defaultSwitchDirection = BCSRailSwitchDirection.Left;

        [Header("Spawn - Cart Prefabs")]
        public string m_poweredCartPrefabName = "RailPowerWagon_bal";
        public string m_cargoCartPrefabName = "RailCargoWagon_bal";
        public string m_tableCartPrefabName = "RailTableWagon_bal";
        public string m_personelCartPrefabName = "RailPersonelWagon_bal";

        [Header("Spawn - Item Prefabs")]
        public string m_poweredCartItemPrefabName = "WagonBundlePower_bal";
        public string m_cargoCartItemPrefabName = "WagonBundleCargo_bal";
        public string m_tableCartItemPrefabName = "WagonBundleTable_bal";
        public string m_personelCartItemPrefabName = "WagonBundlePersonel_bal";

        /// <summary>
        /// RPC names must be identical on every peer, because Awake registers handlers under these
        /// strings and the senders invoke them by the same strings.
        /// </summary>
        private const string RpcSpawnCart = "RPC_SpawnCart";
        private const string RpcToggleSwitch = "RPC_ToggleSwitch";
        private const string RpcSetStopMode = "RPC_SetStopMode";
        private const string RpcSetStopTimerSeconds = "RPC_SetStopTimerSeconds";

        [Range(0f, 1f)]
        public float m_spawnDistanceNormalized = 0.5f;
        public LayerMask m_spawnBlockMask = Physics.DefaultRaycastLayers;
        /// <summary>
        /// Half size of the box tested for blocking carts at the spawn pose. Negative components
        /// are turned positive before use.
        /// </summary>
        public Vector3 m_spawnOverlapHalfExtents = new Vector3(0.75f, 0.75f, 0.75f);
        /// <summary>
        /// Maximum distance between one of this piece's nodes and another piece's node for the two
        /// to count as neighbours.
        /// </summary>
        public float m_nodeSearchRadius = 0.5f;
        private const int CartBlockBufferSize = 16;
        /// <summary>
        /// Shared by every rail piece because it is static. An overlap query fills at most 16
        /// colliders, so any further hits are not examined.
        /// </summary>
        private static readonly Collider[] CartBlockBuffer = new Collider[CartBlockBufferSize];
        /// <summary>
        /// Reused lists that each registry scan refills, so their contents are valid only until the
        /// next scan on this piece.
        /// </summary>
        private readonly List<BCSCartRoot> _cartScanScratch = new List<BCSCartRoot>(64);
        private readonly List<BCSRailPiece> _railScanScratch = new List<BCSRailPiece>(128);
        /// <summary>
        /// Four slots are enough because FillAvailableNodes reports at most four nodes (a
        /// crossroad's A, B, C and curve point).
        /// </summary>
        private readonly Transform[] _nodeScratch4 = new Transform[4];

        [Header("Centering")]
        public float m_defaultCartCenterDistance = 0f;

        [Header("Auto Refresh")]
        public bool m_enableAutoNeighborRefresh = true;
        public float m_neighborRefreshInterval = 1.0f;
        public float m_visualRefreshInterval = 0.5f;
        /// <summary>
        /// When set, the periodic neighbour scan runs only on the peer that owns this piece's ZDO.
        /// </summary>
        public bool m_refreshOnlyWhenOwner = true;

        public EffectList m_spawnCartEffect = new EffectList();
        public EffectList m_cartActionEffect = new EffectList();
        public EffectList m_toggleActionEffect = new EffectList();

        [Header("Jump Arc")]
        public BCSJumpRailArcMode m_jumpArcMode = BCSJumpRailArcMode.Auto;
        public float m_jumpFlatLiftMultiplier = 1.0f;
        public float m_jumpUpLiftMultiplier = 1.35f;
        public float m_jumpDownLiftMultiplier = 0.75f;
        public float m_jumpDropLiftMultiplier = 0.25f;
        public float m_jumpFlatTangentMultiplier = 1.0f;
        public float m_jumpUpTangentMultiplier = 1.15f;
        public float m_jumpDownTangentMultiplier = 0.9f;
        public float m_jumpDropTangentMultiplier = 0.65f;
        /// <summary>
        /// JumpUp lift never falls below this minimum, while JumpDown and Drop lift are capped by
        /// the two maxima below.
        /// </summary>
        public float m_jumpUpMinExtraLift = 0.8f;
        public float m_jumpDownMaxExtraLift = 1.2f;
        public float m_jumpDropMaxExtraLift = 0.45f;

        [Header("Debug")]
        public bool m_enableDebugLogs = false;
        public bool m_enableVerboseNeighborLogs = false;
        public bool m_enableVerboseSpawnLogs = false;
        public bool m_enableVisualLogs = false;

        private ZNetView _nview;
        private bool _destroying;
        /// <summary>
        /// Last known rail ID. It holds the ZDO value after any successful read, or a locally
        /// generated ID when no ZDO exists.
        /// </summary>
        private string _cachedRailId = string.Empty;
        private BCSDrawbridgeRail _drawbridge;
        /// <summary>
        /// The crossroad path currently in use. It lives only in this instance and is not written
        /// to the ZDO; it starts as A to B and changes only through EnsureCrossroadTraversalPath.
        /// </summary>
        private BCSRailNodeSide _runtimeCrossroadStart = BCSRailNodeSide.A;
        private BCSRailNodeSide _runtimeCrossroadEnd = BCSRailNodeSide.B;
        /// <summary>
        /// Last applied visual flags. UpdateVisualStateImmediate compares against them and returns
        /// early when nothing has changed.
        /// </summary>
        private bool _visualStateInitialized;
        private bool _lastShowGeneralStop;
        private bool _lastShowSideA;
        private bool _lastShowSideB;
        private bool _lastShowCanSpawn;
        private bool _lastShowSwitchLeft;
        private bool _lastShowSwitchRight;

        [Header("Path")]
        public Transform m_pointA;
        public Transform m_pointB;
        public Transform m_pointC;
        /// <summary>
        /// Serves several roles: the control point of curved and branch-curve paths, the fourth
        /// node (side D) of a crossroad, and the end of the arc on a jump rail.
        /// </summary>
        public Transform m_curvePoint;

        [Header("Snap / Neighbors")]
        public Transform m_nodeA;
        public Transform m_nodeB;
        public Transform m_nodeC;

        [Header("Visual State Objects")]
        public GameObject m_stopRailObject;
        public GameObject m_stopSideAObject;
        public GameObject m_stopSideBObject;
        public GameObject m_canSpawnCartObject;
        public GameObject m_switchLeftObject;
        public GameObject m_switchRightObject;

        private void Awake()
        {
            // A placement ghost disables itself before registering anything, so previews never
            // join the registry or link to real track.
            if (IsPlacementGhostSafe())
            {
                enabled = false;
                return;
            }

            _nview = GetComponent<ZNetView>();

            // Handlers are registered only when a ZNetView exists. Without one, RPC requests sent
            // from this piece have no handler here.
            if (_nview != null)
            {
                _nview.Register(RpcToggleSwitch, RPC_ToggleSwitch);
                _nview.Register<int>(RpcSetStopMode, RPC_SetStopMode);
                _nview.Register<string, float, bool>(RpcSpawnCart, RPC_SpawnCart);
                _nview.Register<int>(RpcSetStopTimerSeconds, RPC_SetStopTimerSeconds);
            }

            _drawbridge = GetComponent<BCSDrawbridgeRail>();

            // Node fallbacks must be in place before EnsureRailId and registration, so that
            // neighbour scans by other pieces already see usable nodes.
            EnsureNodeFallbacks();
            EnsureRailId();
            // Registering after EnsureRailId means lookups by ID can find this piece as soon as it
            // is in the registry.
            BCSRailRegistry.Register(this);
            UpdateVisualStateImmediate();
        }

        private void Start()
        {
            if (IsPlacementGhostSafe())
            {
                enabled = false;
                return;
            }

            EnsureNodeFallbacks();
            SafeRefreshNeighborsAndAdjacent("Start");

            if (m_enableAutoNeighborRefresh)
            {
                // The refresh period is never shorter than 0.5 seconds, and 3 seconds is the
                // fallback when the configured value fails sanitizing.
                float interval = Mathf.Max(0.5f, BCSCommonUtility.SanitizeFloat(m_neighborRefreshInterval, 3.0f));
                // Spreads the first tick of many pieces over 0.15–0.35 seconds based on instance
                // ID, so pieces loaded together do not all scan in the same frame.
                float delay = GetStaggeredDelay(0.15f, 0.35f);
                InvokeRepeating("InvokeRefreshNeighborsTick", delay, interval);
            }

            // Visual polling is scheduled only for pieces with a drawbridge, receiver, unloader or
            // container transfer; other pieces update visuals only when their own methods call
            // UpdateVisualStateImmediate.
            if (ShouldUseVisualRefreshPolling())
            {
                float visualInterval = Mathf.Max(0.5f, BCSCommonUtility.SanitizeFloat(m_visualRefreshInterval, 1.0f));
                float visualDelay = GetStaggeredDelay(0.10f, 0.25f);
                InvokeRepeating("InvokeVisualRefreshTick", visualDelay, visualInterval);
            }

            UpdateVisualStateImmediate();
        }

        private void OnDisable()
        {
            // Stops both repeating ticks. Start, which scheduled them, does not run again.
            CancelInvoke();
        }

        private void OnDestroy()
        {
            // Set before unregistering so any tick that still fires sees the flag and does
            // nothing.
            _destroying = true;
            CancelInvoke();

            BCSRailRegistry.Unregister(this);
        }

        /// <summary>
        /// Returns true when an attached component can change what this piece shows. The
        /// switch-receiver check uses GetComponent directly, so that component counts even when it
        /// is disabled.
        /// </summary>
        private bool ShouldUseVisualRefreshPolling()
        {
            if (IsPlacementGhostSafe()) return false;

            BCSDrawbridgeRail drawbridge = GetDrawbridge();
            if (drawbridge != null && drawbridge.IsDrawbridgeRail())
                return true;

            if (GetSignalStopReceiverOverride() != null)
                return true;

            if (GetComponent<BCSRailSignalSwitchReceiver>() != null)
                return true;

            if (GetSignalSpeedReceiverOverride() != null)
                return true;

            if (GetUnloader() != null)
                return true;

            if (GetContainerTransfer() != null)
                return true;

            return false;
        }

        public string GetHoverName()
        {
            // Receivers are checked in a fixed order (stop, switch, drawbridge, speed). The first
            // enabled one supplies the name, and the same order is used in GetHoverText and
            // Interact.
            BCSRailSignalStopReceiver signalReceiver = GetSignalStopReceiverOverride();

            if (signalReceiver != null)
                return signalReceiver.GetHoverName();
            BCSRailSignalSwitchReceiver switchSignalReceiver = GetSignalSwitchReceiverOverride();
            if (switchSignalReceiver != null)
                return switchSignalReceiver.GetHoverName();

            BCSRailSignalDrawbridgeReceiver drawbridgeSignalReceiver = GetSignalDrawbridgeReceiverOverride();
            if (drawbridgeSignalReceiver != null)
                return drawbridgeSignalReceiver.GetHoverName();
            BCSRailSignalSpeedReciver speedReceiver = GetSignalSpeedReceiverOverride();
            if (speedReceiver != null)
                return speedReceiver.GetHoverName();

            return "Rail";
        }
        public float GetHoverOffset()
        {
            return 0.0f;
        }

        public string GetHoverText()
        {
            BCSRailSignalStopReceiver signalReceiver = GetSignalStopReceiverOverride();

            if (signalReceiver != null)
                return signalReceiver.GetHoverText();
            BCSRailSignalSwitchReceiver switchSignalReceiver = GetSignalSwitchReceiverOverride();
            if (switchSignalReceiver != null)
                return switchSignalReceiver.GetHoverText();

            BCSRailSignalDrawbridgeReceiver drawbridgeSignalReceiver = GetSignalDrawbridgeReceiverOverride();
            if (drawbridgeSignalReceiver != null)
                return drawbridgeSignalReceiver.GetHoverText();
            BCSRailSignalSpeedReciver speedReceiver = GetSignalSpeedReceiverOverride();
            if (speedReceiver != null)
                return speedReceiver.GetHoverText();

            string text = "Rail";



            // Switch rails show only the toggle hint and the current path. Left maps to branch B
            // and is labelled Straight, while Right maps to C and is labelled Branch.
            if (IsSwitchRail())
            {
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] Toggle switch path";
                text += GetActiveBranchSide() == BCSRailNodeSide.B ? "\nPath: Straight" : "\nPath: Branch";

                // Localize turns tokens such as $KEY_Use into the bound key; the raw text is used
                // when no Localization instance exists.
                return Localization.instance != null ? Localization.instance.Localize(text) : text;
            }

            BCSRailUnloader unloader = GetUnloader();
            BCSRailContainerTransfer transfer = GetContainerTransfer();

            // An unloader takes priority over a container transfer, so a control rail with both
            // shows only the unloader controls.
            if (IsControlRail() && unloader != null)
            {
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + unloader.GetEnabledText();
                text += "\n[<color=orange><b>Shift+$KEY_Use</b></color>] Filter: " + unloader.GetUnloadFilterText();
                text += "\n[<color=orange><b>Alt+$KEY_Use</b></color>] Stop: " + GetStopModeText();
                text += "\n[<color=orange><b>Ctrl+$KEY_Use</b></color>] Duration: " + GetStopTimerHoverText();
                text += "\n[<color=orange><b>Use Item</b></color>] Unique Item Filter";

                return Localization.instance != null ? Localization.instance.Localize(text) : text;
            }

            if (IsControlRail() && transfer != null)
            {
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] Mode: " + transfer.GetModeText();
                text += "\n[<color=orange><b>Shift+$KEY_Use</b></color>] Filter: " + transfer.GetFilterText();
                text += "\n[<color=orange><b>Alt+$KEY_Use</b></color>] Stop: " + GetStopModeText();
                text += "\n[<color=orange><b>Ctrl+$KEY_Use</b></color>] Duration: " + GetStopTimerHoverText();
                text += "\n[<color=orange><b>Use Item</b></color>] Unique Item Filter";

                // The lock note matches Interact and UseItem, which refuse mode, filter and item
                // changes while a transfer is running.
                if (transfer.IsTransferRunning())
                {
                    text += "\n<color=orange>Locked / transfer in progress</color>";
                }

                return Localization.instance != null ? Localization.instance.Localize(text) : text;
            }

            // A plain control rail shows each available action, so the hint lines depend on the
            // align, control and spawn flags separately.
            if (CanAlignAndFlip())
            {
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] Align cart";
                text += "\n[<color=orange><b>Shift+$KEY_Use</b></color>] Flip direction";
            }

            if (IsControlRail())
                text += "\n[<color=blue><b>Alt+$KEY_Use</b></color>] Stop mode";

            if (IsControlRail())
                text += "\n[<color=orange><b>Ctrl+$KEY_Use</b></color>] Set Timer (" + GetStopTimerHoverText() + ")";

            if (IsControlRail())
                text += "\nStop: " + GetStopModeText();

            // Only the hint is shown here; spawning itself happens through UseItem with a cart
            // item.
            if (CanSpawnCart())
                text += "\n[<color=orange><b>1-8</b></color>] Spawn Cart";

            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the use key does nothing, so each press acts once.
            if (hold || IsPlacementGhostSafe()) return false;

            Player player = user as Player;
            if (player == null) return false;
            // Every branch below may send an RPC or change ZDO state, so a valid network view is
            // required before any of them.
            if (_nview == null || !_nview.IsValid() || _nview.GetZDO() == null) return false;

            // An enabled receiver takes over the whole interaction, including the modifier keys,
            // and its result is returned unchanged.
            BCSRailSignalStopReceiver signalReceiver = GetSignalStopReceiverOverride();
            if (signalReceiver != null)
            {
                return signalReceiver.Interact(user, hold, alt);
            }
            BCSRailSignalSwitchReceiver switchSignalReceiver = GetSignalSwitchReceiverOverride();
            if (switchSignalReceiver != null)
            {
                return switchSignalReceiver.Interact(user, hold, alt);
            }

            BCSRailSignalDrawbridgeReceiver drawbridgeSignalReceiver = GetSignalDrawbridgeReceiverOverride();
            if (drawbridgeSignalReceiver != null)
            {
                return drawbridgeSignalReceiver.Interact(user, hold, alt);
            }
            BCSRailSignalSpeedReciver speedReceiver = GetSignalSpeedReceiverOverride();
            if (speedReceiver != null)
            {
                return speedReceiver.Interact(user, hold, alt);
            }
            if (IsSwitchRail())
            {
                // The message is built from the predicted next direction, because the RPC may be
                // applied later on the owner.
                BCSRailSwitchDirection newDirection = GetSwitchDirection() == BCSRailSwitchDirection.Left ? BCSRailSwitchDirection.Right : BCSRailSwitchDirection.Left;
                _nview.InvokeRPC(RpcToggleSwitch);
                player.Message(MessageHud.MessageType.Center, newDirection == BCSRailSwitchDirection.Left ? "Switch: Straight" : "Switch: Branch");
                return true;
            }


            // Rails that are neither switches nor control rails have no interaction, so returning
            // false lets the game treat the use as unhandled.
            if (!IsControlRail())
            {
                return false;
            }

            // Ctrl has priority over Alt and Shift. It opens a text dialog of up to 8 characters
            // whose result comes back through SetText.
            if (IsCtrlHeld())
            {
                if (TextInput.instance == null)
                {
                    player.Message(MessageHud.MessageType.Center, "Text input unavailable");
                    return true;
                }
                
                TextInput.instance.RequestText(this, "Stop timer seconds", 8);
                return true;
            }

            // Alt cycles the stop mode. The next mode is computed here from the current ZDO value
            // and applied on the owner by RPC_SetStopMode.
            if (IsAltHeld())
            {
                BCSRailStopMode next = GetNextStopMode();
                _nview.InvokeRPC(RpcSetStopMode, (int)next);
                player.Message(MessageHud.MessageType.Center, "Stop: " + GetStopModeText(next));
                return true;
            }

            // With an unloader, Shift cycles its filter and plain use toggles it on or off. The
            // new state is read before the request, so the message reports the value the toggle
            // produces.
            BCSRailUnloader unloader = GetUnloader();
            if (unloader != null)
            {
                if (IsShiftHeld())
                {
                    string next = unloader.GetNextUnloadFilterText();
                    unloader.RequestToggleUnloadFilter();
                    player.Message(MessageHud.MessageType.Center, "Unload filter: " + next);
                    return true;
                }

                string nextState = unloader.IsUnloadEnabled() ? "Disabled" : "Enabled";
                unloader.RequestToggleUnloadEnabled();
                player.Message(MessageHud.MessageType.Center, "Unloader: " + nextState);
                return true;
            }

            // Container transfer controls mirror the unloader's, but all changes are refused with
            // a message while a transfer is running.
            BCSRailContainerTransfer transfer = GetContainerTransfer();
            if (transfer != null)
            {
                if (transfer.IsTransferRunning())
                {
                    player.Message(MessageHud.MessageType.Center, "Container transfer locked");
                    return true;
                }

                if (IsShiftHeld())
                {
                    string next = transfer.GetNextFilterText();
                    transfer.RequestToggleFilter();
                    player.Message(MessageHud.MessageType.Center, "Transfer filter: " + next);
                    return true;
                }

                string nextMode = transfer.GetNextModeText();
                transfer.RequestToggleMode();
                player.Message(MessageHud.MessageType.Center, "Transfer mode: " + nextMode);
                return true;
            }

            // Align and flip need the align flag. Without it the use is left unhandled.
            if (!CanAlignAndFlip())
            {
                return false;
            }

            // Align and flip act on a single cart; with two or more carts on this rail the action
            // is refused rather than choosing one.
            if (HasMultipleCartsOnThisRail())
            {
                player.Message(MessageHud.MessageType.Center, "More than one cart is on this rail");
                return true;
            }

            BCSCartRoot cart = FindNearestCartOnThisRail();
            if (cart == null)
            {
                player.Message(MessageHud.MessageType.Center, "No cart on this rail");
                return true;
            }

            // Shift flips the cart. The effect plays only when the cart reports success, and that
            // success becomes the return value.
            if (IsShiftHeld())
            {
                bool success = cart.RequestFlipDisconnected(player);
                if (success)
                {
                    PlayCartActionEffects();
                }
                return success;
            }

            // Plain use aligns the cart to this rail. A failed request returns false without a
            // message.
            if (cart.RequestAlignToCurrentRail(player))
            {
                PlayCartActionEffects();
                player.Message(MessageHud.MessageType.Center, "Cart aligned");
                return true;
            }

            return false;
        }

        private BCSRailContainerTransfer GetContainerTransfer()
        {
            return GetComponent<BCSRailContainerTransfer>();
        }

        private void RPC_ToggleSwitch(long sender)
        {
            // Only the owner applies the toggle, so the ZDO switch direction has a single writer.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            ToggleSwitchOwned();
        }

        private void ToggleSwitchOwned()
        {
            if (!IsSwitchRail()) return;

            BCSRailSwitchDirection newDirection = GetSwitchDirection() == BCSRailSwitchDirection.Left ? BCSRailSwitchDirection.Right : BCSRailSwitchDirection.Left;

            // The new direction is written first, so that the visual update and the neighbour
            // rescans that follow see the new branch.
            SetSwitchDirectionOwned(newDirection);
            UpdateVisualStateImmediate();
            // Asks each linked neighbour to rescan its own links. The neighbours are not asked to
            // refresh further.
            RefreshAdjacentNeighbors();
            PlayToggleActionEffects();

            if (m_enableDebugLogs || BCSConfig.DebugLoggingEnabled)
            {
                Debug.Log(Prefix() + "ToggleSwitchOwned direction=" + newDirection);
            }
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (IsPlacementGhostSafe()) return false;

            Player player = user as Player;
            if (player == null || item == null) return false;

            // An unloader takes the held item as its unique filter. A rail with an unloader never
            // reaches the transfer or spawn branches, even when the filter is rejected.
            BCSRailUnloader unloader = GetUnloader();
            if (unloader != null)
            {
                if (unloader.RequestSetUniqueItemFilter(item))
                {
                    string uniqueItemKey;
                    string uniqueItemName;
                    // The lookup result is not checked; it only provides the display name for the
                    // message after the unloader has accepted the item.
                    BCSRailItemFilterUtility.TryGetUniqueItemData(item, out uniqueItemKey, out uniqueItemName);
                    player.Message(MessageHud.MessageType.Center, "Unique filter: " + (Localization.instance != null ? Localization.instance.Localize(uniqueItemName) : uniqueItemName));
                    return true;
                }

                return false;
            }
            BCSRailContainerTransfer transfer = GetContainerTransfer();
            if (transfer != null)
            {
                if (transfer.IsTransferRunning())
                {
                    player.Message(MessageHud.MessageType.Center, "Container transfer locked");
                    return true;
                }

                if (transfer.RequestSetUniqueItemFilter(item))
                {
                    string uniqueItemKey;
                    string uniqueItemName;
                    BCSRailItemFilterUtility.TryGetUniqueItemData(item, out uniqueItemKey, out uniqueItemName);
                    player.Message(MessageHud.MessageType.Center, "Unique filter: " + (Localization.instance != null ? Localization.instance.Localize(uniqueItemName) : uniqueItemName));
                    return true;
                }

                return false;
            }

            // Only spawn-capable control rails use other items, and those items are treated as
            // cart bundles.
            if (!CanSpawnCart())
            {
                return false;
            }

            return TrySpawnCart(player, item);
        }

        private BCSRailUnloader GetUnloader()
        {
            return GetComponent<BCSRailUnloader>();
        }

        public string GetRailId()
        {
            ZDO zdo = GetValidZdo();
            if (zdo != null)
            {
                // An empty ZDO value does not overwrite the cache, so a locally generated ID stays
                // in use until the ZDO provides a real one.
                string value = zdo.GetString("hl_rail_id", string.Empty);
                if (!string.IsNullOrEmpty(value))
                {
                    _cachedRailId = value;
                }
            }

            return _cachedRailId ?? string.Empty;
        }

        public bool CanSpawnCart()
        {
            // A spawn flag on a non-control rail has no effect.
            return IsControlRail() && m_canSpawnCart;
        }

        public bool CanAlignAndFlip()
        {
            return IsControlRail() && m_canAlignAndFlip;
        }

        public bool IsControlRail()
        {
            return m_isControlRail;
        }

        public bool IsDrawbridgeRail()
        {
            // Needs both the drawbridge piece type and an attached BCSDrawbridgeRail component.
            return m_pieceType == BCSRailPieceType.Drawbridge && GetDrawbridge() != null;
        }

        public BCSDrawbridgeRail GetDrawbridge()
        {
            // Looks the component up again while the cached reference is null, so a component
            // added after Awake is still found.
            if (_drawbridge == null) _drawbridge = GetComponent<BCSDrawbridgeRail>();
            return _drawbridge;
        }
        public bool IsSwitchRail()
        {
            return m_isSwitchRail;
        }

        public bool IsSpeedRail()
        {
            // The piece type and the flag each make a rail a speed rail.
            return m_pieceType == BCSRailPieceType.Speed || m_isSpeedRail;
        }

        public float GetSpeedMultiplier()
        {
            if (!IsSpeedRail()) return 1.0f;
            // Non-speed rails always give 1. The local multiplier is kept at 0.01 or more, so it
            // never stops or reverses a cart.
            return BCSConfig.IsInitialized ? BCSConfig.SpeedRailMultiplier : Mathf.Max(0.01f, BCSCommonUtility.SanitizeFloat(m_speedMultiplier, 1.75f));
        }

        public bool IsCrossroadRail()
        {
            return m_pieceType == BCSRailPieceType.Crossroad;
        }

        public bool IsJumpRail()
        {
            return m_pieceType == BCSRailPieceType.Jump;
        }
        public bool HasNeighborA()
        {
            return !string.IsNullOrEmpty(GetNeighborRailId(BCSRailNodeSide.A));
        }

        public bool HasNeighborB()
        {
            return !string.IsNullOrEmpty(GetNeighborRailId(BCSRailNodeSide.B));
        }

        public bool HasNeighborC()
        {
            return !string.IsNullOrEmpty(GetNeighborRailId(BCSRailNodeSide.C));
        }

        public bool HasNeighborD()
        {
            return !string.IsNullOrEmpty(GetNeighborRailId(BCSRailNodeSide.D));
        }

        public bool HasActiveBranchNeighbor()
        {
            if (!IsSwitchRail()) return HasNeighborB();
            // On a switch, only the neighbour on the active branch counts, so a missing link on
            // the inactive branch does not matter.
            return GetActiveBranchSide() == BCSRailNodeSide.B ? HasNeighborB() : HasNeighborC();
        }

        public BCSRailStopMode GetStopMode()
        {
            if (!IsControlRail())
            {
                return BCSRailStopMode.None;
            }

            ZDO zdo = GetValidZdo();
            if (zdo == null)
            {
                // Without a ZDO, only the plain stop flag is known, and it maps to Both or None.
                return m_shouldStop ? BCSRailStopMode.Both : BCSRailStopMode.None;
            }

            // When the mode key is absent, the boolean forced-stop key decides: true becomes Both
            // and false becomes None.
            int raw = zdo.GetInt("hl_rail_stop_mode", zdo.GetBool("hl_rail_forced_stop", m_shouldStop) ? (int)BCSRailStopMode.Both : (int)BCSRailStopMode.None);
            // Any stored integer that is not a known mode reads as None.
            switch (raw)
            {
                case (int)BCSRailStopMode.Both: return BCSRailStopMode.Both;
                case (int)BCSRailStopMode.SideA: return BCSRailStopMode.SideA;
                case (int)BCSRailStopMode.SideB: return BCSRailStopMode.SideB;
                default: return BCSRailStopMode.None;
            }
        }

        private void SetStopModeOwned(BCSRailStopMode mode)
        {
            if (!IsControlRail()) return;

            ZDO zdo = GetValidZdo();
            // Without a ZDO, only the local flag can be kept, so the side-specific modes collapse
            // to a plain stop.
            if (zdo == null)
            {
                m_shouldStop = mode != BCSRailStopMode.None;
                return;
            }

            // Both keys are written, so the boolean key stays equal to "any stop mode is set" for
            // readers that use it.
            zdo.Set("hl_rail_stop_mode", (int)mode);
            zdo.Set("hl_rail_forced_stop", mode != BCSRailStopMode.None);
            m_shouldStop = mode != BCSRailStopMode.None;
        }

        /// <summary>
        /// Cycles None → Both → SideA → SideB → None, so four presses return to the starting mode.
        /// </summary>
        public BCSRailStopMode GetNextStopMode()
        {
            BCSRailStopMode current = GetStopMode();
            if (current == BCSRailStopMode.None) return BCSRailStopMode.Both;
            if (current == BCSRailStopMode.Both) return BCSRailStopMode.SideA;
            if (current == BCSRailStopMode.SideA) return BCSRailStopMode.SideB;
            return BCSRailStopMode.None;
        }

        public bool ShouldStopForEntry(string previousRailId)
        {
            if (!IsControlRail()) return false;

            BCSRailStopMode mode = GetStopMode();
            if (mode == BCSRailStopMode.None) return false;
            // Both stops every entry regardless of direction. Only SideA and SideB depend on where
            // the cart came from.
            if (mode == BCSRailStopMode.Both) return true;

            string entry = previousRailId ?? string.Empty;
            // In a side mode, an unknown previous rail never stops the cart.
            if (string.IsNullOrEmpty(entry)) return false;

            // The entry side is found by comparing the previous rail's ID with the stored A and B
            // neighbour IDs. A cart arriving via C or D never matches.
            bool entryIsA = GetNeighborRailId(BCSRailNodeSide.A) == entry;
            bool entryIsB = GetNeighborRailId(BCSRailNodeSide.B) == entry;

            if (mode == BCSRailStopMode.SideA) return entryIsA;
            if (mode == BCSRailStopMode.SideB) return entryIsB;
            return false;
        }

        private void RPC_SetStopMode(long sender, int rawMode)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            if (!IsControlRail()) return;

            // Any value other than Both, SideA or SideB from the RPC becomes None.
            BCSRailStopMode mode = BCSRailStopMode.None;
            if (rawMode == (int)BCSRailStopMode.Both) mode = BCSRailStopMode.Both;
            else if (rawMode == (int)BCSRailStopMode.SideA) mode = BCSRailStopMode.SideA;
            else if (rawMode == (int)BCSRailStopMode.SideB) mode = BCSRailStopMode.SideB;

            SetStopModeOwned(mode);
            UpdateVisualStateImmediate();
            PlayToggleActionEffects();
        }

        private string GetStopModeText()
        {
            return GetStopModeText(GetStopMode());
        }

        private string GetStopModeText(BCSRailStopMode mode)
        {
            if (mode == BCSRailStopMode.Both) return "Both";
            if (mode == BCSRailStopMode.SideA) return "Side A";
            if (mode == BCSRailStopMode.SideB) return "Side B";
            return "None";
        }



        public BCSRailSwitchDirection GetSwitchDirection()
        {
            ZDO zdo = GetValidZdo();
            if (zdo == null)
            {
                return m_defaultSwitchDirection;
            }

            int raw = zdo.GetInt("hl_rail_switch_direction", (int)m_defaultSwitchDirection);
            // Any stored value other than Right reads as Left.
            return raw == (int)BCSRailSwitchDirection.Right ? BCSRailSwitchDirection.Right : BCSRailSwitchDirection.Left;
        }

        /// <summary>
        /// Writes without claiming ownership; it is called only from the owner-checked toggle path.
        /// </summary>
        private void SetSwitchDirectionOwned(BCSRailSwitchDirection direction)
        {
            ZDO zdo = GetValidZdo();
            if (zdo == null)
            {
                m_defaultSwitchDirection = direction;
                return;
            }

            zdo.Set("hl_rail_switch_direction", (int)direction);
            m_defaultSwitchDirection = direction;
        }

        public void SetSwitchDirection(BCSRailSwitchDirection direction)
        {
            ZDO zdo = GetValidZdo();
            if (zdo == null)
            {
                m_defaultSwitchDirection = direction;
                return;
            }

            // Unlike the owned variant, this one claims ownership first, because callers such as
            // carts and receivers may run on a peer that does not own the ZDO.
            ClaimOwnershipIfNeeded();
            zdo.Set("hl_rail_switch_direction", (int)direction);
            m_defaultSwitchDirection = direction;
        }

        public bool ShouldStop()
        {
            if (IsPlacementGhostSafe())
            {
                return false;
            }

            if (IsControlRail() && GetStopMode() != BCSRailStopMode.None)
            {
                return true;
            }

            // A rail with no A neighbour is the end of the line, so carts stop even on non-control
            // rails.
            if (!HasNeighborA())
            {
                return true;
            }

            // A switch stops carts only when its active branch leads nowhere.
            if (IsSwitchRail())
            {
                return !HasActiveBranchNeighbor();
            }

            if (IsCrossroadRail())
            {
                // A crossroad stops carts unless B, C and D all have neighbours, whatever path is
                // in use.
                return !(HasNeighborB() && HasNeighborC()) || !HasNeighborD();
            }

            return !HasNeighborB();
        }

        public float GetLength()
        {
            Transform startPoint;
            Transform endPoint;

            if (!TryGetTraversalPoints(out startPoint, out endPoint))
            {
                return 0.0f;
            }

            if (IsJumpRail())
            {
                return GetJumpLength(startPoint, endPoint);
            }

            // A switch set to branch C follows a curve only when a curve point exists. Without one
            // the branch is a straight line to point C (or B).
            bool isCurveRail = IsCurveRailType() || (IsSwitchRail() && GetActiveBranchSide() == BCSRailNodeSide.C && m_curvePoint != null);

            if (isCurveRail)
            {
                Vector3 p0 = startPoint.position;
                Vector3 p1 = m_curvePoint != null ? m_curvePoint.position : (p0 + endPoint.position) * 0.5f;
                Vector3 p2 = endPoint.position;

                // Curve length is the two-leg distance through the control point. For example,
                // (0,0,0) → (2,0,2) → (4,0,0) gives about 2.83 + 2.83 = 5.66.
                return Vector3.Distance(p0, p1) + Vector3.Distance(p1, p2);
            }

            return Vector3.Distance(startPoint.position, endPoint.position);
        }

        public bool GetPose(float distance, out Vector3 pos, out Quaternion rot)
        {
            pos = transform.position;
            rot = transform.rotation;

            float trackLength = GetLength();
            if (trackLength <= 0.001f)
            {
                return false;
            }

            // Distance is converted to a 0–1 fraction of the length. For example, distance 2 on a
            // length of 8 gives t = 0.25; negative distances clamp to 0 and overlong ones to 1.
            float t = Mathf.Clamp01(BCSCommonUtility.SanitizeFloat(distance, 0.0f) / trackLength);
            return GetNormalizedPose(t, out pos, out rot);
        }

        public bool GetNormalizedPose(float t, out Vector3 pos, out Quaternion rot)
        {
            pos = transform.position;
            rot = transform.rotation;

            Transform startPoint;
            Transform endPoint;

            if (!TryGetTraversalPoints(out startPoint, out endPoint))
            {
                return false;
            }

            // The fraction is used directly as the curve parameter, so on curves equal steps of t
            // are not exactly equal steps of distance.
            t = Mathf.Clamp01(BCSCommonUtility.SanitizeFloat(t, 0.0f));

            if (IsJumpRail())
            {
                return GetJumpPose(startPoint, endPoint, t, out pos, out rot);
            }

            bool isCurveRail = IsCurveRailType() || (IsSwitchRail() && GetActiveBranchSide() == BCSRailNodeSide.C && m_curvePoint != null);

            if (isCurveRail)
            {
                Vector3 p0 = startPoint.position;
                Vector3 p1 = m_curvePoint != null ? m_curvePoint.position : (p0 + endPoint.position) * 0.5f;
                Vector3 p2 = endPoint.position;

                pos = EvaluateQuadraticBezier(p0, p1, p2, t);

                Vector3 tangent = EvaluateQuadraticBezierTangent(p0, p1, p2, t);
                // The tangent can vanish when the control point coincides with an end point, so
                // the chord from start to end is used instead.
                if (tangent.sqrMagnitude <= 0.0001f)
                {
                    tangent = (p2 - p0).normalized;
                }

                // Start and end at the same spot leave no direction, so the pose is reported as
                // unusable.
                if (tangent.sqrMagnitude <= 0.0001f)
                {
                    return false;
                }

                // Rotations keep the piece's own up vector, so carts bank with the piece instead
                // of the world.
                rot = Quaternion.LookRotation(tangent.normalized, transform.up);
                return true;
            }

            Vector3 start = startPoint.position;
            Vector3 end = endPoint.position;
            Vector3 dir = end - start;

            pos = Vector3.Lerp(start, end, t);

            // With coincident start and end, the position is still valid and the piece's rotation
            // is kept, so true is returned.
            if (dir.sqrMagnitude > 0.0001f)
            {
                rot = Quaternion.LookRotation(dir.normalized, transform.up);
            }

            return true;
        }

        /// <summary>
        /// Spawn-capable rails always centre at the spawn fraction, and other rails at the fixed
        /// centre distance when one is set; it is 0 by default, so they keep the raw distance. For
        /// example, a length of 4 with a fraction of 0.5 gives 2.
        /// </summary>
        public float GetClosestCenteredDistance(float rawDistance)
        {
            // Degenerate pieces always return 0, whatever distance was passed in.
            float length = GetLength();
            if (length <= 0.001f)
            {
                return 0.0f;
            }

            float sanitized = BCSCommonUtility.SanitizeFloat(rawDistance, 0.0f);

            if (CanSpawnCart())
            {
                return Mathf.Clamp(length * Mathf.Clamp01(m_spawnDistanceNormalized), 0.0f, length);
            }

            if (m_defaultCartCenterDistance > 0.0f)
            {
                return Mathf.Clamp(m_defaultCartCenterDistance, 0.0f, length);
            }

            return Mathf.Clamp(sanitized, 0.0f, length);
        }

        public string GetNeighborRailId(BCSRailNodeSide side)
        {
            ZDO zdo = GetValidZdo();
            if (zdo == null)
            {
                return string.Empty;
            }

            if (side == BCSRailNodeSide.A)
            {
                return zdo.GetString("hl_neighbor_a", string.Empty);
            }

            if (side == BCSRailNodeSide.B)
            {
                return zdo.GetString("hl_neighbor_b", string.Empty);
            }

            if (side == BCSRailNodeSide.C)
            {
                return zdo.GetString("hl_neighbor_c", string.Empty);
            }

            // Every side other than A, B and C reads the D key.
            return zdo.GetString("hl_neighbor_d", string.Empty);
        }

        public string GetResolvedNeighborRailId(BCSRailNodeSide side)
        {
            // A crossroad reports all four raw links, because its path depends on the entry side
            // and not on a switch.
            if (IsCrossroadRail())
            {
                if (side == BCSRailNodeSide.A)
                {
                    return GetNeighborRailId(BCSRailNodeSide.A);
                }

                if (side == BCSRailNodeSide.B)
                {
                    return GetNeighborRailId(BCSRailNodeSide.B);
                }

                if (side == BCSRailNodeSide.C)
                {
                    return GetNeighborRailId(BCSRailNodeSide.C);
                }

                return GetNeighborRailId(BCSRailNodeSide.D);
            }

            if (!IsSwitchRail())
            {
                return GetNeighborRailId(side);
            }

            BCSRailNodeSide activeBranch = GetActiveBranchSide();

            if (side == BCSRailNodeSide.A)
            {
                return GetNeighborRailId(BCSRailNodeSide.A);
            }

            if (side == BCSRailNodeSide.B)
            {
                // On a switch, the inactive branch reads as empty, so traversal treats it as
                // unconnected even though its link is stored.
                return activeBranch == BCSRailNodeSide.B ? GetNeighborRailId(BCSRailNodeSide.B) : string.Empty;
            }

            return activeBranch == BCSRailNodeSide.C ? GetNeighborRailId(BCSRailNodeSide.C) : string.Empty;
        }

        public void EnsureSwitchTraversalBranch(BCSRailNodeSide branchSide)
        {
            if (!IsSwitchRail()) return;

            // B selects Left and C selects Right, matching GetActiveBranchSide. Any other side
            // leaves the switch unchanged.
            if (branchSide == BCSRailNodeSide.B)
            {
                SetSwitchDirection(BCSRailSwitchDirection.Left);
                UpdateVisualStateImmediate();
                return;
            }

            if (branchSide == BCSRailNodeSide.C)
            {
                SetSwitchDirection(BCSRailSwitchDirection.Right);
                UpdateVisualStateImmediate();
            }
        }

        public void EnsureCrossroadTraversalPath(BCSRailNodeSide entrySide)
        {
            if (!IsCrossroadRail())
            {
                return;
            }

            // Entering from A or B runs along the A–B line, and entering from C or D runs along
            // the C–D line. Any side other than A, B or C is treated as D.
            if (entrySide == BCSRailNodeSide.A)
            {
                _runtimeCrossroadStart = BCSRailNodeSide.A;
                _runtimeCrossroadEnd = BCSRailNodeSide.B;
                return;
            }

            if (entrySide == BCSRailNodeSide.B)
            {
                _runtimeCrossroadStart = BCSRailNodeSide.B;
                _runtimeCrossroadEnd = BCSRailNodeSide.A;
                return;
            }

            if (entrySide == BCSRailNodeSide.C)
            {
                _runtimeCrossroadStart = BCSRailNodeSide.C;
                _runtimeCrossroadEnd = BCSRailNodeSide.D;
                return;
            }

            _runtimeCrossroadStart = BCSRailNodeSide.D;
            _runtimeCrossroadEnd = BCSRailNodeSide.C;
        }

        public Transform GetTraversalNode(BCSRailNodeSide side)
        {
            if (side == BCSRailNodeSide.A)
            {
                return m_nodeA;
            }

            if (side == BCSRailNodeSide.B)
            {
                return m_nodeB;
            }

            if (side == BCSRailNodeSide.C)
            {
                return m_nodeC;
            }

            // Side D uses the curve point, which serves as a crossroad's fourth node.
            return m_curvePoint;
        }

        public void RefreshNeighbors()
        {
            if (IsPlacementGhostSafe())
            {
                return;
            }

            EnsureNodeFallbacks();
            RefreshNeighborForSide(BCSRailNodeSide.A);
            RefreshNeighborForSide(BCSRailNodeSide.B);

            // A switch or crossroad also scans C, and only a crossroad scans D. Other pieces keep
            // whatever C and D links they already hold.
            if (IsSwitchRail() || IsCrossroadRail())
            {
                RefreshNeighborForSide(BCSRailNodeSide.C);
            }

            if (IsCrossroadRail())
            {
                RefreshNeighborForSide(BCSRailNodeSide.D);
            }

            UpdateVisualStateImmediate();
        }

        public bool TrySpawnCart(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null || IsPlacementGhostSafe())
            {
                return false;
            }

            if (!CanSpawnCart())
            {
                return false;
            }

            if (_nview == null || !_nview.IsValid() || _nview.GetZDO() == null)
            {
                return false;
            }

            // "Rail occupied" returns true, so the use counts as handled.
            if (!HasSpaceForCart())
            {
                player.Message(MessageHud.MessageType.Center, "Rail occupied");
                // Reporting handled stops the game from trying other uses of the item.
                return true;
            }

            string prefabName;
            if (!TryResolveCartPrefabName(item, out prefabName))
            {
                player.Message(MessageHud.MessageType.Center, "You can't use that item on Rail");
                return true;
            }

            // The fraction is sanitized and clamped here, and the owner clamps it again in
            // RPC_SpawnCart because any peer can send it.
            float normalized = Mathf.Clamp01(BCSCommonUtility.SanitizeFloat(m_spawnDistanceNormalized, 0.5f));
            _nview.InvokeRPC(RpcSpawnCart, prefabName, normalized, false);

            Inventory inventory = player.GetInventory();
            if (inventory != null)
            {
                inventory.RemoveOneItem(item);
            }

            return true;
        }

        public bool HasSpaceForCart()
        {
            Vector3 pos;
            Quaternion rot;
            // The box is tested at the spawn pose, so blocking is judged where the cart would
            // actually appear.
            if (!GetNormalizedPose(m_spawnDistanceNormalized, out pos, out rot))
            {
                return false;
            }

			Vector3 halfExtents = new Vector3(Mathf.Abs(m_spawnOverlapHalfExtents.x), Mathf.Abs(m_spawnOverlapHalfExtents.y), Mathf.Abs(m_spawnOverlapHalfExtents.z));
			// The query fills the static shared buffer; only the first count entries come from
			// this call.
			int count = Physics.OverlapBoxNonAlloc(pos, halfExtents, CartBlockBuffer, rot, m_spawnBlockMask);

			// A cart blocks only if its root lies within 1.25 of the spawn point. A cart root 2
			// units away does not block, even when its collider reaches into the box.
			float ignoreDistance = 1.25f;

			for (int i = 0; i < count; i++)
			{
				Collider hit = CartBlockBuffer[i];

				// Trigger volumes and colliders without a cart in their parents never block
				// spawning.
				if (hit == null || hit.isTrigger)
					continue;

				BCSCartRoot otherCart = hit.GetComponentInParent<BCSCartRoot>();
				if (otherCart == null)
					continue;

				float dist = Vector3.Distance(otherCart.transform.position, pos);

				if (dist < ignoreDistance)
					return false;
			}

			return true;
        }

        private void RPC_SpawnCart(long sender, string prefabName, float normalizedDistance, bool reversed)
        {
            if (IsPlacementGhostSafe())
            {
                return;
            }

            if (_nview == null || !_nview.IsValid() || _nview.GetZDO() == null)
            {
                return;
            }

            // Spawning happens only on the owner, so one peer instantiates the cart.
            if (!_nview.IsOwner())
            {
                return;
            }

            if (!CanSpawnCart())
            {
                return;
            }

            // Space is checked again on the owner, because the sender's check ran earlier on
            // another peer.
            if (!HasSpaceForCart())
            {
                return;
            }

            string safePrefabName = prefabName ?? string.Empty;
            if (string.IsNullOrEmpty(safePrefabName))
            {
                return;
            }

            // Only the four configured cart prefabs may be instantiated, whatever name the RPC
            // carries.
            if (!IsConfiguredCartPrefabName(safePrefabName))
            {
                return;
            }

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(safePrefabName) : null;
            if (prefab == null)
            {
                return;
            }

            float safeNormalized = Mathf.Clamp01(BCSCommonUtility.SanitizeFloat(normalizedDistance, 0.5f));
            Vector3 pos;
            Quaternion rot;
            if (!GetNormalizedPose(safeNormalized, out pos, out rot))
            {
                return;
            }

            GameObject cartObject = UnityEngine.Object.Instantiate(prefab, pos, rot);
            if (cartObject == null)
            {
                return;
            }

            BCSCartRoot cart = cartObject.GetComponent<BCSCartRoot>();
            // An object without a cart root is destroyed at once, so no object is left off the
            // rail.
            if (cart == null)
            {
                UnityEngine.Object.Destroy(cartObject);
                return;
            }

            // The fraction is converted back to distance. For example, 0.5 on a 6-unit piece
            // places the cart at 3.
            float distance = GetLength() * safeNormalized;
            distance = BCSCommonUtility.SanitizeFloat(distance, 0.0f);
            cart.SetRailPosition(GetRailId(), distance, reversed);
            // After the rail position is set, the cart aligns to this rail and then attempts to
            // couple with nearby carts.
            cart.AlignToCurrentRail();
            cart.TryAutoCoupleAfterSpawn();


            PlaySpawnEffects();
        }

        private BCSCartRoot FindNearestCartOnThisRail()
        {
            string currentRailId = GetRailId();
            if (string.IsNullOrEmpty(currentRailId))
            {
                return null;
            }

            // Every registered cart is checked, and a cart counts when its current rail ID equals
            // this piece's ID.
            BCSCartRegistry.FillAll(_cartScanScratch);

            float best = float.MaxValue;
            BCSCartRoot result = null;

            for (int i = 0; i < _cartScanScratch.Count; i++)
            {
                BCSCartRoot candidate = _cartScanScratch[i];
                if (candidate == null)
                {
                    continue;
                }

                if (candidate.GetCurrentRailId() != currentRailId)
                {
                    continue;
                }

                // Squared distance to the piece's origin is enough to compare candidates, so no
                // square root is taken.
                float dist = (candidate.transform.position - transform.position).sqrMagnitude;
                if (dist < best)
                {
                    best = dist;
                    result = candidate;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns 0 when this piece has no ID yet, since no cart can then name it as its rail.
        /// </summary>
        public int CountCartsOnThisRail()
        {
            string currentRailId = GetRailId();
            if (string.IsNullOrEmpty(currentRailId))
            {
                return 0;
            }

            BCSCartRegistry.FillAll(_cartScanScratch);

            int count = 0;
            for (int i = 0; i < _cartScanScratch.Count; i++)
            {
                BCSCartRoot candidate = _cartScanScratch[i];
                if (candidate == null)
                {
                    continue;
                }

                if (candidate.GetCurrentRailId() == currentRailId)
                {
                    count++;
                }
            }

            return count;
        }

        public bool HasMultipleCartsOnThisRail()
        {
            return CountCartsOnThisRail() > 1;
        }

        public bool ToggleSwitchFromCart()
        {
            return ToggleSwitchFromCart(0.0f);
        }

        /// <summary>
        /// With an enabled switch receiver, the receiver decides and gets the override duration.
        /// Otherwise a toggle RPC goes to the owner and true is returned before it is applied.
        /// </summary>
        public bool ToggleSwitchFromCart(float manualOverrideSeconds)
        {
            if (!IsSwitchRail()) return false;
            if (_nview == null || !_nview.IsValid() || _nview.GetZDO() == null) return false;

            BCSRailSignalSwitchReceiver switchSignalReceiver = GetSignalSwitchReceiverOverride();
            if (switchSignalReceiver != null)
            {
                return switchSignalReceiver.RequestManualToggleFromCart(manualOverrideSeconds);
            }

            _nview.InvokeRPC(RpcToggleSwitch);
            return true;
        }

        public void RefreshVisualState()
        {
            UpdateVisualStateImmediate();
        }

        private bool TryResolveCartPrefabName(ItemDrop.ItemData item, out string prefabName)
        {
            prefabName = string.Empty;

            if (item == null)
            {
                return false;
            }

            string safeItemPrefabName = SafeItemDropPrefabName(item);

            // The item's drop prefab may match either the bundle item name or the cart name
            // itself. Types are tried in the order powered, cargo, table, personel, and the first
            // match wins.
            if (MatchesName(safeItemPrefabName, m_poweredCartItemPrefabName) || MatchesName(safeItemPrefabName, m_poweredCartPrefabName))
            {
                prefabName = m_poweredCartPrefabName;
                return !string.IsNullOrEmpty(prefabName);
            }

            if (MatchesName(safeItemPrefabName, m_cargoCartItemPrefabName) || MatchesName(safeItemPrefabName, m_cargoCartPrefabName))
            {
                prefabName = m_cargoCartPrefabName;
                return !string.IsNullOrEmpty(prefabName);
            }

            if (MatchesName(safeItemPrefabName, m_tableCartItemPrefabName) || MatchesName(safeItemPrefabName, m_tableCartPrefabName))
            {
                prefabName = m_tableCartPrefabName;
                return !string.IsNullOrEmpty(prefabName);
            }

            if (MatchesName(safeItemPrefabName, m_personelCartItemPrefabName) || MatchesName(safeItemPrefabName, m_personelCartPrefabName))
            {
                prefabName = m_personelCartPrefabName;
                return !string.IsNullOrEmpty(prefabName);
            }


            return false;
        }

        private bool IsConfiguredCartPrefabName(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return false;
            }

            // Exact, case-sensitive comparison, unlike the item-name matching used when a player
            // uses an item.
            return string.Equals(prefabName, m_poweredCartPrefabName, StringComparison.Ordinal) ||
                   string.Equals(prefabName, m_cargoCartPrefabName, StringComparison.Ordinal) ||
                   string.Equals(prefabName, m_tableCartPrefabName, StringComparison.Ordinal) ||
                   string.Equals(prefabName, m_personelCartPrefabName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns null for a disabled receiver, so disabling the component returns control to the
        /// rail itself.
        /// </summary>
        private BCSRailSignalStopReceiver GetSignalStopReceiverOverride()
        {
            BCSRailSignalStopReceiver receiver = GetComponent<BCSRailSignalStopReceiver>();
            if (receiver == null || !receiver.enabled)
            {
                return null;
            }

            return receiver;
        }
        private BCSRailSignalDrawbridgeReceiver GetSignalDrawbridgeReceiverOverride()
        {
            BCSRailSignalDrawbridgeReceiver receiver = GetComponent<BCSRailSignalDrawbridgeReceiver>();
            if (receiver == null || !receiver.enabled)
            {
                return null;
            }

            return receiver;
        }

        private void RefreshNeighborForSide(BCSRailNodeSide side)
        {
            Transform anchor = GetNodeForSide(side);
            // Without a node on this side, the stored link is cleared.
            if (anchor == null)
            {
                SetNeighborRailId(side, string.Empty);
                return;
            }

            BCSRailPiece best = null;
            float bestSqr = float.MaxValue;
            // The radius is at least 0.01, with 0.5 as the sanitizing fallback. Distances are
            // compared squared, so a radius of 0.5 accepts nodes up to 0.25 squared, such as one
            // 0.3 away (0.09).
            float radius = Mathf.Max(0.01f, BCSCommonUtility.SanitizeFloat(m_nodeSearchRadius, 0.5f));
            float radiusSqr = radius * radius;

            BCSRailRegistry.FillAll(_railScanScratch);

            for (int i = 0; i < _railScanScratch.Count; i++)
            {
                BCSRailPiece candidate = _railScanScratch[i];
                if (candidate == null || candidate == this)
                {
                    continue;
                }

                // Each candidate supplies only the nodes its type uses, so a straight piece's
                // unused C transform never creates a link.
                int count = candidate.FillAvailableNodes(_nodeScratch4);
                for (int n = 0; n < count; n++)
                {
                    Transform node = _nodeScratch4[n];
                    if (node == null)
                    {
                        continue;
                    }

                    float dist = (anchor.position - node.position).sqrMagnitude;
                    // The single closest node across all pieces wins, and on equal distances the
                    // first found is kept.
                    if (dist <= radiusSqr && dist < bestSqr)
                    {
                        bestSqr = dist;
                        best = candidate;
                    }
                }
            }

            // No match stores an empty ID, which clears any earlier link on this side.
            string railId = best != null ? best.GetRailId() : string.Empty;
            SetNeighborRailId(side, railId);

            if (m_enableVerboseNeighborLogs)
            {
                Debug.Log(Prefix() + "RefreshNeighborForSide " + side + " => " + BCSCommonUtility.SafeString(railId));
            }
        }

        /// <summary>
        /// Each linked neighbour rescans once; RefreshNeighbors does not call back into this
        /// method, so the refresh does not spread further.
        /// </summary>
        private void RefreshAdjacentNeighbors()
        {
            RefreshNeighborById(GetNeighborRailId(BCSRailNodeSide.A));
            RefreshNeighborById(GetNeighborRailId(BCSRailNodeSide.B));
            RefreshNeighborById(GetNeighborRailId(BCSRailNodeSide.C));
            RefreshNeighborById(GetNeighborRailId(BCSRailNodeSide.D));
        }

        private static void RefreshNeighborById(string railId)
        {
            if (string.IsNullOrEmpty(railId))
            {
                return;
            }

            // IDs with no registered piece, such as pieces not loaded, are skipped.
            BCSRailPiece neighbor = BCSRailRegistry.FindById(railId);
            if (neighbor != null)
            {
                neighbor.RefreshNeighbors();
            }
        }

        private void SetNeighborRailId(BCSRailNodeSide side, string railId)
        {
            ZDO zdo = GetValidZdo();
            if (zdo == null) return;

            string safeRailId = railId ?? string.Empty;
            string key;
            if (side == BCSRailNodeSide.A) key = "hl_neighbor_a";
            else if (side == BCSRailNodeSide.B) key = "hl_neighbor_b";
            else if (side == BCSRailNodeSide.C) key = "hl_neighbor_c";
            else key = "hl_neighbor_d";

            string current = zdo.GetString(key, string.Empty);
            // Unchanged values are not written, so ownership is claimed only when a link actually
            // changes.
            if (current == safeRailId) return;

            ClaimOwnershipIfNeeded();
            zdo.Set(key, safeRailId);
        }

        private void EnsureRailId()
        {
            ZDO zdo = GetValidZdo();
            // Without a ZDO, a local 32-character hex GUID keeps GetRailId non-empty.
            if (zdo == null)
            {
                if (string.IsNullOrEmpty(_cachedRailId))
                {
                    _cachedRailId = Guid.NewGuid().ToString("N");
                }

                return;
            }

            // Ownership is claimed whenever a ZDO exists, because the writes below run on every
            // Awake.
            ClaimOwnershipIfNeeded();

            string railId = zdo.GetString("hl_rail_id", string.Empty);
            // A new ID is created only when none is stored, so a piece keeps its ID across
            // reloads.
            if (string.IsNullOrEmpty(railId))
            {
                railId = Guid.NewGuid().ToString("N");
                zdo.Set("hl_rail_id", railId);
            }

            // The type and platform flag are always overwritten from this prefab's settings.
            zdo.Set("hl_rail_type", (int)m_pieceType);
            zdo.Set("hl_is_platform", CanSpawnCart());
            zdo.Set("hl_rail_forced_stop", zdo.GetBool("hl_rail_forced_stop", m_shouldStop));
            zdo.Set("hl_rail_switch_direction", zdo.GetInt("hl_rail_switch_direction", (int)m_defaultSwitchDirection));
            // The existing stop mode is written back unchanged. When missing, it is seeded from
            // the boolean key: true gives Both, false gives None.
            zdo.Set("hl_rail_stop_mode", zdo.GetInt("hl_rail_stop_mode", zdo.GetBool("hl_rail_forced_stop", m_shouldStop) ? (int)BCSRailStopMode.Both : (int)BCSRailStopMode.None));

            _cachedRailId = railId;
        }

        private void UpdateVisualStateImmediate()
        {
            bool stop = ShouldStop();
            bool canSpawn = CanSpawnCart();
            BCSRailSwitchDirection direction = GetSwitchDirection();
            BCSRailStopMode stopMode = GetStopMode();
            bool isControlRail = IsControlRail();
            bool hasSignalStopReceiver = false;

            // An enabled signal stop receiver replaces the rail's own stop mode for display.
            BCSRailSignalStopReceiver signalReceiver = GetSignalStopReceiverOverride();
            if (signalReceiver != null)
            {
                hasSignalStopReceiver = true;
                stopMode = signalReceiver.GetCurrentStopMode();
                stop = stopMode != BCSRailStopMode.None;
            }
            
            BCSDrawbridgeRail drawbridge = GetDrawbridge();
            bool blockedByDrawbridge = drawbridge != null && drawbridge.IsDrawbridgeRail() && drawbridge.IsBlockedForTrain();

            // The general marker shows for a drawbridge that blocks trains, for Both mode, or for
            // an ordinary rail that stops carts because it has a dead end. Control rails and
            // receivers show stops only through their mode.
            bool showGeneralStop = blockedByDrawbridge || stopMode == BCSRailStopMode.Both || ((!hasSignalStopReceiver && !isControlRail) && stop);
            bool showSideA = stopMode == BCSRailStopMode.SideA;
            bool showSideB = stopMode == BCSRailStopMode.SideB;
            bool isSwitchRail = IsSwitchRail();
            bool showSwitchStraight = isSwitchRail && GetActiveBranchSide() == BCSRailNodeSide.B;
            bool showSwitchBranch = isSwitchRail && GetActiveBranchSide() == BCSRailNodeSide.C;

            // Objects are changed only when a flag differs from the last applied set, so frequent
            // polling costs little.
            if (_visualStateInitialized &&
                _lastShowGeneralStop == showGeneralStop &&
                _lastShowSideA == showSideA &&
                _lastShowSideB == showSideB &&
                _lastShowCanSpawn == canSpawn &&
                _lastShowSwitchLeft == showSwitchStraight &&
                _lastShowSwitchRight == showSwitchBranch)
            {
                return;
            }

            _visualStateInitialized = true;
            _lastShowGeneralStop = showGeneralStop;
            _lastShowSideA = showSideA;
            _lastShowSideB = showSideB;
            _lastShowCanSpawn = canSpawn;
            _lastShowSwitchLeft = showSwitchStraight;
            _lastShowSwitchRight = showSwitchBranch;

            if (m_stopRailObject != null && m_stopRailObject.activeSelf != showGeneralStop)
            {
                m_stopRailObject.SetActive(showGeneralStop);
            }

            if (m_stopSideAObject != null && m_stopSideAObject.activeSelf != showSideA)
            {
                m_stopSideAObject.SetActive(showSideA);
            }

            if (m_stopSideBObject != null && m_stopSideBObject.activeSelf != showSideB)
            {
                m_stopSideBObject.SetActive(showSideB);
            }

            if (m_canSpawnCartObject != null && m_canSpawnCartObject.activeSelf != canSpawn)
            {
                m_canSpawnCartObject.SetActive(canSpawn);
            }

            if (m_switchLeftObject != null && m_switchLeftObject.activeSelf != showSwitchStraight)
            {
                m_switchLeftObject.SetActive(showSwitchStraight);
            }

            if (m_switchRightObject != null && m_switchRightObject.activeSelf != showSwitchBranch)
            {
                m_switchRightObject.SetActive(showSwitchBranch);
            }

            if (m_enableVisualLogs)
            {
                Debug.Log(Prefix() + "Visual stop=" + stop + " stopMode=" + stopMode + " signalReceiver=" + hasSignalStopReceiver + " drawbridgeBlocked=" + blockedByDrawbridge + " generalStop=" + showGeneralStop + " sideA=" + showSideA + " sideB=" + showSideB + " canSpawn=" + canSpawn + " switch=" + direction + " switchStraight=" + showSwitchStraight + " switchBranch=" + showSwitchBranch);
            }
        }

        private int FillAvailableNodes(Transform[] result)
        {
            // Requires at least four slots; a smaller array gives 0 nodes.
            if (result == null || result.Length < 4)
            {
                return 0;
            }

            result[0] = null;
            result[1] = null;
            result[2] = null;
            result[3] = null;

            result[0] = m_nodeA;
            result[1] = m_nodeB;
            int index = 2;

            // A switch reports A, B and C, giving 3 nodes.
            if (IsSwitchRail())
            {
                result[index] = m_nodeC;
                index++;
                return index;
            }

            // A crossroad reports A, B, C and the curve point (side D), giving 4 nodes; every
            // other type gives 2.
            if (IsCrossroadRail())
            {
                result[index] = m_nodeC;
                index++;
                result[index] = m_curvePoint;
                index++;
            }

            return index;
        }

        private void InvokeRefreshNeighborsTick()
        {
            // Ticks can still arrive during teardown or while inactive, so each one checks again
            // before doing work.
            if (_destroying || !isActiveAndEnabled || IsPlacementGhostSafe())
            {
                return;
            }

            // With owner-only refresh, non-owners skip the scan, and the ZDO links written by the
            // owner reach them through the network.
            if (m_refreshOnlyWhenOwner && !IsOwnerSafe())
            {
                return;
            }

            SafeRefreshNeighborsAndAdjacent("InvokeRepeating");
        }

        private void InvokeVisualRefreshTick()
        {
            if (_destroying || !isActiveAndEnabled || IsPlacementGhostSafe())
            {
                return;
            }

            UpdateVisualStateImmediate();
        }

        private void SafeRefreshNeighborsAndAdjacent(string source)
        {
            try
            {
                EnsureNodeFallbacks();

                // A piece without both A and B nodes cannot link, so no scan is run.
                if (m_nodeA == null || m_nodeB == null)
                {
                    return;
                }

                // The view is fetched again in case it was not yet available in Awake.
                if (_nview == null)
                {
                    _nview = GetComponent<ZNetView>();
                }

                if (_nview == null || !_nview.IsValid() || _nview.GetZDO() == null)
                {
                    return;
                }

                RefreshNeighbors();
                RefreshAdjacentNeighbors();
            }
            catch (Exception ex)
            {
                // Errors are logged with the caller's tag ("Start" or "InvokeRepeating") instead
                // of being rethrown, so one bad piece does not break the repeating tick.
                Debug.LogError(Prefix() + source + " exception\n" + ex);
            }
        }

        /// <summary>
        /// Only empty nodes are filled, so nodes set in the prefab always win over path points.
        /// </summary>
        private void EnsureNodeFallbacks()
        {
            if (m_pointA != null && m_nodeA == null)
            {
                m_nodeA = m_pointA;
            }

            if (m_pointB != null && m_nodeB == null)
            {
                m_nodeB = m_pointB;
            }

            if (m_pointC != null && m_nodeC == null)
            {
                m_nodeC = m_pointC;
            }
        }

        private bool TryGetTraversalPoints(out Transform startPoint, out Transform endPoint)
        {
            startPoint = m_pointA;
            endPoint = m_pointB;

            // A crossroad uses the runtime start and end sides, so its length and poses follow the
            // path chosen for the entering cart.
            if (IsCrossroadRail())
            {
                startPoint = GetTraversalNode(_runtimeCrossroadStart);
                endPoint = GetTraversalNode(_runtimeCrossroadEnd);
                return startPoint != null && endPoint != null;
            }

            if (!IsSwitchRail())
            {
                return startPoint != null && endPoint != null;
            }

            BCSRailNodeSide activeBranch = GetActiveBranchSide();
            // The active branch point falls back to the other branch point when its own transform
            // is missing.
            Transform branchPoint = activeBranch == BCSRailNodeSide.B
                ? (m_pointB != null ? m_pointB : m_pointC)
                : (m_pointC != null ? m_pointC : m_pointB);

            // With no usable branch point, the switch falls back to the plain A-to-B path.
            if (startPoint == null || branchPoint == null)
            {
                endPoint = m_pointB;
                return startPoint != null && endPoint != null;
            }

            endPoint = branchPoint;
            return true;
        }
        public BCSRailNodeSide GetActiveCrossroadStartSide()
        {
            return _runtimeCrossroadStart;
        }

        public BCSRailNodeSide GetActiveCrossroadEndSide()
        {
            return _runtimeCrossroadEnd;
        }

        private Transform GetNodeForSide(BCSRailNodeSide side)
        {
            if (side == BCSRailNodeSide.A)
            {
                return m_nodeA;
            }

            if (side == BCSRailNodeSide.B)
            {
                return m_nodeB;
            }

            if (side == BCSRailNodeSide.C)
            {
                return m_nodeC;
            }

            // Side D maps to the curve point, as in GetTraversalNode.
            return m_curvePoint;
        }

        /// <summary>
        /// Allocates a new array on each call, sized by type: four nodes for a crossroad, three for
        /// a switch, two otherwise.
        /// </summary>
        private Transform[] GetAllAvailableNodes()
        {
            if (IsCrossroadRail())
            {
                return new Transform[] { m_nodeA, m_nodeB, m_nodeC, m_curvePoint };
            }

            if (IsSwitchRail())
            {
                return new Transform[] { m_nodeA, m_nodeB, m_nodeC };
            }

            return new Transform[] { m_nodeA, m_nodeB };
        }

        private BCSRailNodeSide GetActiveBranchSide()
        {
            if (!IsSwitchRail()) return BCSRailNodeSide.B;
            // Left is the B branch and Right is the C branch. Non-switch pieces always report B.
            return GetSwitchDirection() == BCSRailSwitchDirection.Left ? BCSRailNodeSide.B : BCSRailNodeSide.C;
        }

        /// <summary>
        /// Effects are created at the piece's own transform, not at the cart.
        /// </summary>
        private void PlaySpawnEffects()
        {
            m_spawnCartEffect.Create(transform.position, transform.rotation);
        }

        private void PlayCartActionEffects()
        {
            m_cartActionEffect.Create(transform.position, transform.rotation);
        }

        private void PlayToggleActionEffects()
        {
            m_toggleActionEffect.Create(transform.position, transform.rotation);
        }

        /// <summary>
        /// Reads the local keyboard, so modifiers reflect the player interacting on this client.
        /// </summary>
        private static bool IsShiftHeld()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        private static bool IsAltHeld()
        {
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        }

        private static bool IsCtrlHeld()
        {
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        }

        public BCSRailNodeSide GetNearTraversalSide()
        {
            return BCSRailNodeSide.A;
        }

        /// <summary>
        /// The far end is B, or the active branch on a switch.
        /// </summary>
        public BCSRailNodeSide GetFarTraversalSide()
        {
            if (!IsSwitchRail())
            {
                return BCSRailNodeSide.B;
            }

            return GetActiveBranchSide();
        }

        public bool ShouldStopForEntrySide(BCSRailNodeSide entrySide)
        {
            if (!IsControlRail()) return false;

            BCSRailStopMode mode = GetStopMode();
            if (mode == BCSRailStopMode.None) return false;
            if (mode == BCSRailStopMode.Both) return true;

            if (mode == BCSRailStopMode.SideA)
            {
                return entrySide == BCSRailNodeSide.A;
            }

            // SideB stops carts entering from the far end, which on a switch is whichever branch
            // is active.
            if (mode == BCSRailStopMode.SideB)
            {
                return entrySide == GetFarTraversalSide();
            }

            return false;
        }
        /// <summary>
        /// These wrappers pass this piece's network view or game object to BCSCommonUtility.
        /// </summary>
        private void ClaimOwnershipIfNeeded()
        {
            BCSCommonUtility.ClaimOwnershipIfNeeded(_nview);
        }

        private ZDO GetValidZdo()
        {
            return BCSCommonUtility.GetValidZdo(_nview);
        }

        private bool IsOwnerSafe()
        {
            return BCSCommonUtility.IsOwnerSafe(_nview);
        }

        private bool IsPlacementGhostSafe()
        {
            return BCSCommonUtility.IsPlacementGhostSafe(gameObject);
        }

        private static bool MatchesName(string a, string b)
        {
            return BCSCommonUtility.MatchesName(a, b);
        }

        private static float GetNetworkTimeSeconds()
        {
            return BCSCommonUtility.GetNetworkTimeSecondsFloat();
        }

        private float GetStaggeredDelay(float min, float max)
        {
            // Maps the instance ID to one of 100 points between min and max. For example, ID −1234
            // gives 1234 % 100 = 34, t = 0.34, and Lerp(0.15, 0.35, 0.34) = 0.218.
            int hash = Mathf.Abs(GetInstanceID());
            float t = (hash % 100) / 100f;
            return Mathf.Lerp(min, max, t);
        }

        /// <summary>
        /// Standard quadratic Bezier with c as control point. At t = 0.5 the result is 0.25a + 0.5c
        /// + 0.25b.
        /// </summary>
        private static Vector3 EvaluateQuadraticBezier(Vector3 a, Vector3 c, Vector3 b, float t)
        {
            float omt = 1f - t;
            return (omt * omt * a) + (2f * omt * t * c) + (t * t * b);
        }

        /// <summary>
        /// Derivative of the curve above. At t = 0 it points from a to c, and at t = 1 from c to b.
        /// </summary>
        private static Vector3 EvaluateQuadraticBezierTangent(Vector3 a, Vector3 c, Vector3 b, float t)
        {
            return 2f * (1f - t) * (c - a) + 2f * t * (b - c);
        }

        /// <summary>
        /// Only the four turn types use the curve path; every other type is straight unless it is a
        /// switch, crossroad or jump.
        /// </summary>
        private bool IsCurveRailType()
        {
            return m_pieceType == BCSRailPieceType.Turn15 ||
                   m_pieceType == BCSRailPieceType.Turn30 ||
                   m_pieceType == BCSRailPieceType.Turn45 ||
                   m_pieceType == BCSRailPieceType.Turn90;
        }

        private float GetJumpLength(Transform startPoint, Transform endPoint)
        {
            if (startPoint == null || endPoint == null)
            {
                return 0.0f;
            }

            Vector3 launch = startPoint.position;
            Vector3 landing = endPoint.position;
            // Without explicit points, the arc starts 15% and ends 85% of the way from launch to
            // landing.
            Vector3 control = m_pointC != null ? m_pointC.position : Vector3.Lerp(launch, landing, 0.15f);
            Vector3 middle = m_curvePoint != null ? m_curvePoint.position : Vector3.Lerp(launch, landing, 0.85f);
            Vector3 launchDir = GetSafeDirection(control - launch, middle - control);
            Vector3 landingDir = GetSafeDirection(landing - middle, middle - control);
            // The mode is judged from the arc's own endpoints (control and middle), not from
            // launch and landing.
            BCSJumpRailArcMode mode = ResolveJumpArcMode(control, middle);
            float firstLength = Vector3.Distance(launch, control);
            // The path is a straight run, a 48-sample arc estimate, then a straight run.
            float arcLength = EstimateBallisticJumpLength(control, middle, launchDir, landingDir, mode, 48);
            float landingLength = Vector3.Distance(middle, landing);
            return firstLength + arcLength + landingLength;
        }

        private bool GetJumpPose(Transform startPoint, Transform endPoint, float t, out Vector3 pos, out Quaternion rot)
        {
            pos = transform.position;
            rot = transform.rotation;

            if (startPoint == null || endPoint == null)
            {
                return false;
            }

            Vector3 launch = startPoint.position;
            Vector3 landing = endPoint.position;
            Vector3 control = m_pointC != null ? m_pointC.position : Vector3.Lerp(launch, landing, 0.15f);
            Vector3 middle = m_curvePoint != null ? m_curvePoint.position : Vector3.Lerp(launch, landing, 0.85f);
            Vector3 launchDir = GetSafeDirection(control - launch, middle - control);
            Vector3 landingDir = GetSafeDirection(landing - middle, middle - control);
            BCSJumpRailArcMode mode = ResolveJumpArcMode(control, middle);
            float firstLength = Vector3.Distance(launch, control);
            float arcLength = EstimateBallisticJumpLength(control, middle, launchDir, landingDir, mode, 48);
            float thirdLength = Vector3.Distance(middle, landing);
            float totalLength = firstLength + arcLength + thirdLength;

            if (totalLength <= 0.001f)
            {
                return false;
            }

            // The fraction is turned into distance along the whole three-part path and then placed
            // in the straight, arc or landing segment.
            float remaining = Mathf.Clamp01(t) * totalLength;

            // First straight segment, from launch to the arc start.
            if (remaining <= firstLength && firstLength > 0.001f)
            {
                float localT = Mathf.Clamp01(remaining / firstLength);
                pos = Vector3.Lerp(launch, control, localT);

                Vector3 tangent = GetSafeDirection(control - launch, middle - control);
                rot = Quaternion.LookRotation(tangent, transform.up);
                return true;
            }

            // The distance is moved past the first segment, so what remains is measured from the
            // arc start.
            remaining -= firstLength;

            if (remaining <= arcLength && arcLength > 0.001f)
            {
                // Arc length is converted back to the arc's own parameter, so the cart moves at
                // even speed through the arc.
                float localT = GetBallisticJumpTAtArcLength(control, middle, launchDir, landingDir, mode, remaining, arcLength, 48);
                pos = EvaluateBallisticJump(control, middle, launchDir, landingDir, mode, localT);

                Vector3 tangent = EvaluateBallisticJumpTangent(control, middle, launchDir, landingDir, mode, localT);
                if (tangent.sqrMagnitude <= 0.0001f)
                {
                    tangent = middle - control;
                }

                if (tangent.sqrMagnitude <= 0.0001f)
                {
                    return false;
                }

                rot = Quaternion.LookRotation(tangent.normalized, transform.up);
                return true;
            }

            remaining -= arcLength;

            // Landing straight, reached only after the arc's length is used up.
            if (thirdLength > 0.001f)
            {
                float localT = Mathf.Clamp01(remaining / thirdLength);
                pos = Vector3.Lerp(middle, landing, localT);

                Vector3 tangent = GetSafeDirection(landing - middle, middle - control);
                rot = Quaternion.LookRotation(tangent, transform.up);
                return true;
            }

            // With no landing segment, the pose is placed at the landing point facing along the
            // last direction.
            pos = landing;
            rot = Quaternion.LookRotation(GetSafeDirection(landing - middle, middle - control), transform.up);
            return true;
        }

        private Vector3 EvaluateBallisticJump(Vector3 launch, Vector3 landing, Vector3 launchDir, Vector3 landingDir, BCSJumpRailArcMode mode, float s)
        {
            s = Mathf.Clamp01(s);

            Vector3 delta = landing - launch;
            // The Hermite tangents are scaled by a length derived from the arc's span and mode.
            float tangentLength = GetJumpTangentLength(launch, landing, mode);

            Vector3 P0 = launch;
            // P1 and P3 are tangent vectors, not points. The arc therefore leaves along the launch
            // direction and arrives along the landing direction, joining the straight runs
            // smoothly.
            Vector3 P1 = GetSafeDirection(launchDir, delta) * tangentLength;
            Vector3 P2 = landing;
            Vector3 P3 = GetSafeDirection(landingDir, delta) * tangentLength;

            float s2 = s * s;
            float s3 = s2 * s;

            // Cubic Hermite weights. At s = 0 the result is exactly P0 and at s = 1 exactly P2.
            float h00 = 2f * s3 - 3f * s2 + 1f;
            float h10 = s3 - 2f * s2 + s;
            float h01 = -2f * s3 + 3f * s2;
            float h11 = s3 - s2;

            Vector3 pos = h00 * P0 + h10 * P1 + h01 * P2 + h11 * P3;

            // Lift is added on top of the Hermite curve as sin²(πs). It is 0 at both ends and has
            // zero slope there, so the end points and their directions stay unchanged.
            float extraLift = GetJumpExtraLift(launch, landing, mode);
            float bell = Mathf.Sin(Mathf.PI * s);
            bell *= bell;

            // Lift fades in over the first 28% of the arc. At s = 0.14, smoothstep gives 0.5 and
            // the bell gives about 0.18, so about 9% of the lift applies; at s = 0.5 it is full.
            float launchBlend = Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01(s / 0.28f));
            pos.y += extraLift * bell * launchBlend;

            return pos;
        }

        private Vector3 EvaluateBallisticJumpTangent(Vector3 launch, Vector3 landing, Vector3 launchDir, Vector3 landingDir, BCSJumpRailArcMode mode, float s)
        {
            s = Mathf.Clamp01(s);

            // Central difference over ±0.01. Near either end the clamp makes it one-sided but
            // still non-zero.
            float eps = 0.01f;
            Vector3 pA = EvaluateBallisticJump(launch, landing, launchDir, landingDir, mode, Mathf.Clamp01(s - eps));
            Vector3 pB = EvaluateBallisticJump(launch, landing, launchDir, landingDir, mode, Mathf.Clamp01(s + eps));

            return pB - pA;
        }

        private float EstimateBallisticJumpLength(Vector3 launch, Vector3 landing, Vector3 launchDir, Vector3 landingDir, BCSJumpRailArcMode mode, int steps)
        {
            // At least 2 steps. The result is a polyline length, so it slightly underestimates the
            // true arc length.
            steps = Mathf.Max(2, steps);

            float length = 0.0f;
            // Starting from launch is exact, because the arc evaluates to launch at s = 0.
            Vector3 previous = launch;

            for (int i = 1; i <= steps; i++)
            {
                float s = i / (float)steps;
                Vector3 current = EvaluateBallisticJump(launch, landing, launchDir, landingDir, mode, s);
                length += Vector3.Distance(previous, current);
                previous = current;
            }

            return length;
        }

        private float GetBallisticJumpTAtArcLength(Vector3 launch, Vector3 landing, Vector3 launchDir, Vector3 landingDir, BCSJumpRailArcMode mode, float targetDistance, float totalLength, int steps)
        {
            steps = Mathf.Max(2, steps);
            targetDistance = Mathf.Clamp(targetDistance, 0.0f, Mathf.Max(0.0f, totalLength));

            float accumulated = 0.0f;
            Vector3 previous = launch;

            for (int i = 1; i <= steps; i++)
            {
                float s = i / (float)steps;
                Vector3 current = EvaluateBallisticJump(launch, landing, launchDir, landingDir, mode, s);
                float seg = Vector3.Distance(previous, current);

                // Walks the same polyline as the length estimate and interpolates inside the
                // segment that crosses the target, so distances map consistently to parameters.
                if (accumulated + seg >= targetDistance)
                {
                    float local = seg > 0.0001f ? Mathf.Clamp01((targetDistance - accumulated) / seg) : 0.0f;
                    return Mathf.Lerp((i - 1) / (float)steps, s, local);
                }

                accumulated += seg;
                previous = current;
            }

            // A target at or beyond the sampled length gives the arc end.
            return 1.0f;
        }

        private BCSJumpRailArcMode ResolveJumpArcMode(Vector3 launch, Vector3 landing)
        {
            if (m_jumpArcMode != BCSJumpRailArcMode.Auto)
            {
                return m_jumpArcMode;
            }

            // Thresholds on height change: more than 0.35 is JumpUp, below −1.25 is Drop, below
            // −0.35 is JumpDown, and anything else is Flat. For example, a rise of 0.5 gives
            // JumpUp and a fall of 2 gives Drop.
            float levelDifference = landing.y - launch.y;
            if (levelDifference > 0.35f)
            {
                return BCSJumpRailArcMode.JumpUp;
            }

            if (levelDifference < -1.25f)
            {
                return BCSJumpRailArcMode.Drop;
            }

            if (levelDifference < -0.35f)
            {
                return BCSJumpRailArcMode.JumpDown;
            }

            return BCSJumpRailArcMode.Flat;
        }

        private float GetJumpTangentLength(Vector3 launch, Vector3 landing, BCSJumpRailArcMode mode)
        {
            Vector3 delta = landing - launch;
            float horizontalDistance = new Vector3(delta.x, 0.0f, delta.z).magnitude;
            float levelDifference = Mathf.Abs(delta.y);
            // Base length 0.55 × horizontal span + 0.45 × height difference, kept within 0.35–10.
            // For example, span 6 and height 1 give 3.75, and JumpUp's default 1.15 makes about
            // 4.31.
            float baseTangent = Mathf.Clamp(horizontalDistance * 0.55f + levelDifference * 0.45f, 0.35f, 10.0f);

            float multiplier = 1.0f;
            switch (mode)
            {
                case BCSJumpRailArcMode.JumpUp:
                    multiplier = Mathf.Max(0.05f, BCSCommonUtility.SanitizeFloat(m_jumpUpTangentMultiplier, 1.15f));
                    break;
                case BCSJumpRailArcMode.JumpDown:
                    multiplier = Mathf.Max(0.05f, BCSCommonUtility.SanitizeFloat(m_jumpDownTangentMultiplier, 0.9f));
                    break;
                case BCSJumpRailArcMode.Drop:
                    multiplier = Mathf.Max(0.05f, BCSCommonUtility.SanitizeFloat(m_jumpDropTangentMultiplier, 0.65f));
                    break;
                default:
                    multiplier = Mathf.Max(0.05f, BCSCommonUtility.SanitizeFloat(m_jumpFlatTangentMultiplier, 1.0f));
                    break;
            }

            // The mode multiplier is at least 0.05, and the final length is kept within 0.1–20.
            return Mathf.Clamp(baseTangent * multiplier, 0.1f, 20.0f);
        }

        private float GetJumpExtraLift(Vector3 launch, Vector3 landing, BCSJumpRailArcMode mode)
        {
            Vector3 delta = landing - launch;
            float horizontalDistance = new Vector3(delta.x, 0.0f, delta.z).magnitude;
            float levelDifference = Mathf.Abs(delta.y);
            // Base lift 0.16 × horizontal span + 0.5 × height difference, kept within 0.05–5.5.
            // For example, span 6 and height 1 give 1.46.
            float baseLift = Mathf.Clamp(horizontalDistance * 0.16f + levelDifference * 0.50f, 0.05f, 5.5f);

            switch (mode)
            {
                // From the base of 1.46, JumpUp gives max(1.97, 0.8) = 1.97, JumpDown gives
                // min(1.095, 1.2) = 1.095, and Drop gives min(0.365, 0.45) = 0.365.
                case BCSJumpRailArcMode.JumpUp:
                    {
                        float lifted = baseLift * Mathf.Max(0.0f, BCSCommonUtility.SanitizeFloat(m_jumpUpLiftMultiplier, 1.35f));
                        return Mathf.Max(lifted, Mathf.Max(0.0f, BCSCommonUtility.SanitizeFloat(m_jumpUpMinExtraLift, 0.8f)));
                    }
                case BCSJumpRailArcMode.JumpDown:
                    {
                        float lifted = baseLift * Mathf.Max(0.0f, BCSCommonUtility.SanitizeFloat(m_jumpDownLiftMultiplier, 0.75f));
                        return Mathf.Min(lifted, Mathf.Max(0.0f, BCSCommonUtility.SanitizeFloat(m_jumpDownMaxExtraLift, 1.2f)));
                    }
                case BCSJumpRailArcMode.Drop:
                    {
                        float lifted = baseLift * Mathf.Max(0.0f, BCSCommonUtility.SanitizeFloat(m_jumpDropLiftMultiplier, 0.25f));
                        return Mathf.Min(lifted, Mathf.Max(0.0f, BCSCommonUtility.SanitizeFloat(m_jumpDropMaxExtraLift, 0.45f)));
                    }
                default:
                    return baseLift * Mathf.Max(0.0f, BCSCommonUtility.SanitizeFloat(m_jumpFlatLiftMultiplier, 1.0f));
            }
        }
        
        public float GetJumpLaunchDistance()
        {
            return GetJumpLaunchDistance(false);
        }

        /// <summary>
        /// Distance from point A where the arc begins for the given travel direction. Forward
        /// travel meets the arc start first, while reversed travel meets it at first straight plus
        /// arc length.
        /// </summary>
        public float GetJumpLaunchDistance(bool travelReversed)
        {
            if (!IsJumpRail() || m_pointA == null)
            {
                return 0.0f;
            }

            Vector3 launch = m_pointA.position;
            // Reads the A and B path points directly instead of the traversal points, and a
            // missing B collapses landing onto launch.
            Vector3 landing = m_pointB != null ? m_pointB.position : launch;
            Vector3 control = m_pointC != null ? m_pointC.position : Vector3.Lerp(launch, landing, 0.15f);
            Vector3 middle = m_curvePoint != null ? m_curvePoint.position : Vector3.Lerp(launch, landing, 0.85f);
            Vector3 launchDir = GetSafeDirection(control - launch, middle - control);
            Vector3 landingDir = GetSafeDirection(landing - middle, middle - control);
            BCSJumpRailArcMode mode = ResolveJumpArcMode(control, middle);
            float firstLength = Vector3.Distance(launch, control);
            float arcLength = EstimateBallisticJumpLength(control, middle, launchDir, landingDir, mode, 48);

            // The distances match the segment boundaries GetJumpPose uses, so callers can compare
            // them with cart distances on this piece.
            if (!travelReversed)
            {
                return firstLength;
            }

            return firstLength + arcLength;
        }

        public float GetJumpLandingDistance()
        {
            return GetJumpLandingDistance(false);
        }

        /// <summary>
        /// Mirror of the launch distance: forward travel lands at first straight plus arc, and
        /// reversed travel lands at the arc start.
        /// </summary>
        public float GetJumpLandingDistance(bool travelReversed)
        {
            if (!IsJumpRail() || m_pointA == null)
            {
                return 0.0f;
            }

            Vector3 launch = m_pointA.position;
            Vector3 landing = m_pointB != null ? m_pointB.position : launch;
            Vector3 control = m_pointC != null ? m_pointC.position : Vector3.Lerp(launch, landing, 0.15f);
            Vector3 middle = m_curvePoint != null ? m_curvePoint.position : Vector3.Lerp(launch, landing, 0.85f);
            Vector3 launchDir = GetSafeDirection(control - launch, middle - control);
            Vector3 landingDir = GetSafeDirection(landing - middle, middle - control);
            BCSJumpRailArcMode mode = ResolveJumpArcMode(control, middle);
            float firstLength = Vector3.Distance(launch, control);
            float arcLength = EstimateBallisticJumpLength(control, middle, launchDir, landingDir, mode, 48);

            if (!travelReversed)
            {
                return firstLength + arcLength;
            }

            return firstLength;
        }

        /// <summary>
        /// Returns an empty string when the item has no drop prefab, and such items then match no
        /// configured cart.
        /// </summary>
        private string SafeItemDropPrefabName(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null)
            {
                return string.Empty;
            }

            return item.m_dropPrefab.name ?? string.Empty;
        }

        /// <summary>
        /// Tries the preferred vector, then the fallback, then world forward, so the result is
        /// always a unit vector that LookRotation can use.
        /// </summary>
        private static Vector3 GetSafeDirection(Vector3 preferred, Vector3 fallback)
        {
            if (preferred.sqrMagnitude > 0.0001f)
            {
                return preferred.normalized;
            }

            if (fallback.sqrMagnitude > 0.0001f)
            {
                return fallback.normalized;
            }

            return Vector3.forward;
        }

        /// <summary>
        /// Log tag with the object name and rail ID, used by every debug message on this piece.
        /// </summary>
        private string Prefix()
        {
            return "[BCSRailPiece][" + gameObject.name + "][" + BCSCommonUtility.SafeString(GetRailId()) + "] ";
        }

        /// <summary>
        /// Pre-fills the timer dialog with the stored duration in seconds.
        /// </summary>
        public string GetText()
        {
            return GetStopTimerSeconds().ToString();
        }

        public void SetText(string text)
        {
            if (!IsControlRail()) return;
            int seconds;
            BCSRailUnloader configuredUnloader = GetUnloader();

            // Unparseable input is ignored, except that an enabled unloader falls back to its
            // minimum stop time.
            if (!TryParseTimerSecondsStrict(text, out seconds))
            {
                if (configuredUnloader != null && configuredUnloader.IsUnloadEnabled())
                {
                    seconds = BCSRailUnloader.MinUnloadStopTimerSeconds;
                }
                else
                {
                    return;
                }
            }

            // The unloader normalizes the value before sending; the owner normalizes it again
            // through both the unloader and the container transfer.
            if (configuredUnloader != null)
            {
                seconds = configuredUnloader.NormalizeStopTimerSeconds(seconds);
            }

            if (_nview == null || !_nview.IsValid() || _nview.GetZDO() == null) return;

            // The value is applied on the owner by RPC_SetStopTimerSeconds.
            _nview.InvokeRPC(RpcSetStopTimerSeconds, seconds);
        }
        /// <summary>
        /// Accepts only ASCII digits: no sign, spaces or separators. Empty or null input fails, and
        /// on failure the output is 0.
        /// </summary>
        private static bool TryParseTimerSecondsStrict(string text, out int value)
        {
            value = 0;

            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c < '0' || c > '9')
                {
                    value = 0;
                    return false;
                }

                int digit = c - '0';

                // Rejects values that would exceed int.MaxValue. "2147483647" passes because
                // 214748364 is not greater than 2147483640 / 10, but "2147483648" fails because
                // 214748364 is greater than 2147483639 / 10 = 214748363.
                if (value > (int.MaxValue - digit) / 10)
                {
                    value = 0;
                    return false;
                }

                value = value * 10 + digit;
            }

            return true;
        }
        private void RPC_SetStopTimerSeconds(long sender, int seconds)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
                return;

            if (!IsControlRail())
                return;

            // Negative values from the RPC become 0, which disables the timer.
            seconds = Mathf.Max(0, seconds);

            BCSRailUnloader unloader = GetUnloader();
            if (unloader != null)
            {
                // When both are attached, the transfer's normalization runs after the unloader's,
                // so its rules have the final say.
                seconds = unloader.NormalizeStopTimerSeconds(seconds);
            }
            BCSRailContainerTransfer transfer = GetContainerTransfer();
            if (transfer != null)
            {
                seconds = transfer.NormalizeStopTimerSeconds(seconds);
            }

            ZDO zdo = GetValidZdo();
            if (zdo == null)
                return;

            zdo.Set("hl_stop_timer_seconds", seconds);
            // Resetting the end time cancels any countdown already running under the old duration.
            zdo.Set("hl_stop_timer_end_time", 0.0f);

            UpdateVisualStateImmediate();
        }

        public int GetStopTimerSeconds()
        {
            ZDO zdo = GetValidZdo();
            if (zdo == null)
                return 0;

            return Mathf.Max(0, zdo.GetInt("hl_stop_timer_seconds", 0));
        }

        public void StartStopTimerCountdown(int seconds)
        {
            if (!IsControlRail())
                return;

            // A non-positive duration clears the countdown instead of starting one.
            if (seconds <= 0)
            {
                ClearStopTimerCountdown();
                return;
            }

            ZDO zdo = GetValidZdo();
            if (zdo == null)
                return;

            ClaimOwnershipIfNeeded();
            // Stores the absolute network end time, so every peer derives the same remaining time
            // from the shared clock.
            zdo.Set("hl_stop_timer_end_time", GetNetworkTimeSeconds() + seconds);
        }

        /// <summary>
        /// An end time of 0 means no countdown.
        /// </summary>
        public void ClearStopTimerCountdown()
        {
            ZDO zdo = GetValidZdo();
            if (zdo == null)
                return;

            ClaimOwnershipIfNeeded();
            zdo.Set("hl_stop_timer_end_time", 0.0f);
        }

        public float GetStopTimerRemainingSeconds()
        {
            ZDO zdo = GetValidZdo();
            if (zdo == null)
                return 0.0f;

            // Zero or negative end times mean no countdown, and a countdown that has expired also
            // reads as 0.
            float endTime = zdo.GetFloat("hl_stop_timer_end_time", 0.0f);
            if (endTime <= 0.0f)
                return 0.0f;

            return Mathf.Max(0.0f, endTime - GetNetworkTimeSeconds());
        }
        private BCSRailSignalSwitchReceiver GetSignalSwitchReceiverOverride()
        {
            BCSRailSignalSwitchReceiver receiver = GetComponent<BCSRailSignalSwitchReceiver>();
            if (receiver == null || !receiver.enabled)
            {
                return null;
            }

            return receiver;
        }
        public void RefreshVisualStateFromReceiver()
        {
            UpdateVisualStateImmediate();
        }

        /// <summary>
        /// Ownership is claimed here because receivers may call from a peer that does not own the
        /// ZDO, and SetStopModeOwned does not claim it.
        /// </summary>
        public void SetStopModeFromReceiver(BCSRailStopMode mode)
        {
            if (!IsControlRail()) return;

            ClaimOwnershipIfNeeded();

            if (mode != BCSRailStopMode.Both &&
                mode != BCSRailStopMode.SideA &&
                mode != BCSRailStopMode.SideB)
            {
                mode = BCSRailStopMode.None;
            }

            SetStopModeOwned(mode);
            UpdateVisualStateImmediate();
        }

        /// <summary>
        /// Like a player toggle, a receiver change also asks the linked neighbours to rescan.
        /// </summary>
        public void SetSwitchDirectionFromReceiver(BCSRailSwitchDirection direction)
        {
            if (!IsSwitchRail()) return;

            SetSwitchDirection(direction);
            UpdateVisualStateImmediate();
            RefreshAdjacentNeighbors();
        }
        public bool TryGetClosestDistanceOnRail(Vector3 worldPosition, out float distance, out Vector3 closestPoint)
        {
            distance = 0.0f;
            closestPoint = transform.position;

            float length = GetLength();
            if (length <= 0.001f)
            {
                return false;
            }

            float bestDistance = 0.0f;

            Vector3 bestPoint = transform.position;
            float bestSqr = float.MaxValue;

            // Samples 33 evenly spaced points (both ends included), so the result is only as
            // precise as one thirty-second of the length. For example, a piece of length 8 is
            // sampled every 0.25.
            int samples = 32;

            for (int i = 0; i <= samples; i++)
            {
                float localT = i / (float)samples;
                float sampleDistance = length * localT;

                Vector3 pos;
                Quaternion rot;
                if (!GetPose(sampleDistance, out pos, out rot))
                {
                    continue;
                }

                float diff = (pos - worldPosition).sqrMagnitude;
                if (diff < bestSqr)
                {
                    bestSqr = diff;
                    bestDistance = sampleDistance;
                    bestPoint = pos;
                }
            }

            distance = Mathf.Clamp(bestDistance, 0.0f, length);
            closestPoint = bestPoint;
            return true;
        }

        public bool TryGetForwardAtDistance(float distance, out Vector3 forward)
        {
            forward = transform.forward;

            Vector3 pos;
            Quaternion rot;
            if (!GetPose(distance, out pos, out rot))
            {
                return false;
            }

            // Forward comes from the pose rotation, so it follows the curve or arc tangent at that
            // distance.
            forward = rot * Vector3.forward;
            return forward.sqrMagnitude > 0.0001f;
        }
        public bool ToggleDrawbridgeFromCart(Player player)
        {
            if (player == null)
            {
                return false;
            }

            // An enabled drawbridge receiver handles the toggle first. Otherwise the attached
            // drawbridge does, if it really is a drawbridge rail.
            BCSRailSignalDrawbridgeReceiver signalDrawbridgeReceiver = GetSignalDrawbridgeReceiverOverride();
            if (signalDrawbridgeReceiver != null)
            {
                return signalDrawbridgeReceiver.RequestManualToggleFromCart(player);
            }

            BCSDrawbridgeRail drawbridge = GetDrawbridge();
            if (drawbridge == null || !drawbridge.IsDrawbridgeRail())
            {
                return false;
            }

            return drawbridge.RequestManualToggle(player);
        }
        private BCSRailSignalSpeedReciver GetSignalSpeedReceiverOverride()
        {
            BCSRailSignalSpeedReciver receiver = GetComponent<BCSRailSignalSpeedReciver>();
            if (receiver == null || !receiver.enabled)
            {
                return null;
            }

            return receiver;
        }
        /// <summary>
        /// Shows "0" when no duration is set, "remaining/total s" during a countdown, and "total s"
        /// otherwise. For example, 4.2 seconds left of 10 rounds up to "5/10s".
        /// </summary>
        private string GetStopTimerHoverText()
        {
            int total = GetStopTimerSeconds();

            if (total <= 0)
                return "0";

            float remaining = GetStopTimerRemainingSeconds();

            if (remaining > 0.0f)
            {
                return Mathf.CeilToInt(remaining).ToString() + "/" + total.ToString() + "s";
            }

            return total.ToString() + "s";
        }
    }
}
