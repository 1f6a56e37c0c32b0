/*
 * Moves whole item stacks between a rail-side container and the containers of unpowered train
 * carts: Unload moves cart items into the chest, and Load moves chest items into carts. The mode,
 * the filter and the unique-item choice live on the networked ZDO. Request methods send RPCs, and
 * only the owner writes the new values. BeginTransfer locks the rail container and every cart
 * container it touches by marking them in use and making their pieces unremovable, recording the
 * prior state in TransferLock entries. After the stop timer, ReleaseLocks saves changed containers
 * and restores everything. A transfer and its release run one at a time per instance, guarded by
 * _transferActive.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    public class BCSRailContainerTransfer : MonoBehaviour
    {
        /// <summary>
        /// These defaults apply when there is no ZDO or the ZDO holds no value under the key.
        /// </summary>
        [Header("Container Transfer")]
        public BCSRailContainerTransferMode m_defaultMode = BCSRailContainerTransferMode.None;
        public BCSRailUnloadFilter m_defaultFilter = BCSRailUnloadFilter.All;

        [Header("Debug")]
        public bool m_enableDebugLogs = false;

        /// <summary>
        /// If left unassigned, this is filled with the first Container found in children, inactive
        /// ones included.
        /// </summary>
        public Container m_container;
        /// <summary>
        /// This is the lower bound for the stop timer while a transfer mode is enabled. It is read
        /// from config on every access.
        /// </summary>
        public static int MinTransferStopTimerSeconds =>
            BCSConfig.MinimumCargoOperationStopTime;
        const string RpcToggleMode = "RPC_ToggleContainerTransferMode";
        const string RpcToggleFilter = "RPC_ToggleContainerTransferFilter";
        const string RpcSetUniqueItemFilter = "RPC_SetContainerUniqueItemFilter";

        /// <summary>
        /// Shared by all instances and keyed by delay rounded to milliseconds, so each distinct
        /// delay allocates one WaitForSeconds once.
        /// </summary>
        static readonly Dictionary<float, WaitForSeconds> WaitCache =
            new Dictionary<float, WaitForSeconds>();

        private ZNetView _nview;
        /// <summary>
        /// Holds one entry per container this component has put in use. The entries stay until
        /// ReleaseLocks runs, immediately or after the stop delay.
        /// </summary>
        private readonly List<TransferLock> _locks = new List<TransferLock>(16);
        /// <summary>
        /// Holds a copy of an inventory's item list, so that RemoveItem calls during a transfer
        /// loop do not change the list being walked. It is reused and cleared after each pass.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _itemScratch = new List<ItemDrop.ItemData>(64);
        /// <summary>
        /// Set from the start of BeginTransfer until the locks are released, and it blocks a second
        /// BeginTransfer in that window.
        /// </summary>
        private bool _transferActive;
        private Coroutine _releaseLocksRoutine;

        /// <summary>
        /// Records what locking changed so ReleaseLocks can undo it: the piece's prior
        /// removability, whether the inventory changed and needs saving, and the cart's container
        /// active state to restore.
        /// </summary>
        private class TransferLock
        {
            public Container Container;
            public Piece Piece;
            public bool PreviousCanBeRemoved;
            public bool HasPiece;
            public bool Changed;
            public BCSCartRoot Cart;
            public bool RestoreActiveState;
            public bool PreviousActiveState;

            /// <summary>
            /// Drops references once a lock is released, so a released record holds no objects.
            /// </summary>
            public void Reset()
            {
                Container = null;
                Piece = null;
                PreviousCanBeRemoved = false;
                HasPiece = false;
                Changed = false;
                Cart = null;
                RestoreActiveState = false;
                PreviousActiveState = false;
            }
        }

        /// <summary>
        /// RPC handlers are registered here so they exist once the view is active. Start repeats
        /// the container lookup, which searches only while m_container is still null.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();

            if (_nview != null)
            {
                _nview.Register(RpcToggleMode, RPC_ToggleMode);
                _nview.Register(RpcToggleFilter, RPC_ToggleFilter);
                _nview.Register<string, string>(
                    RpcSetUniqueItemFilter,
                    RPC_SetUniqueItemFilter);
            }

            ResolveContainer();
        }

        private void Start()
        {
            ResolveContainer();
        }

        /// <summary>
        /// Cancels any pending delayed release and releases at once, so no container stays marked
        /// in use or any piece stays unremovable while this component is disabled.
        /// </summary>
        private void OnDisable()
        {
            if (_releaseLocksRoutine != null)
            {
                StopCoroutine(_releaseLocksRoutine);
                _releaseLocksRoutine = null;
            }

            ReleaseLocks();
            _transferActive = false;
            _itemScratch.Clear();
        }

        /// <summary>
        /// Resolves first so that it also works before Start. A null argument never matches, even
        /// when m_container is null.
        /// </summary>
        public bool OwnsContainer(Container container)
        {
            ResolveContainer();
            return container != null && m_container == container;
        }

        public bool IsTransferEnabled()
        {
            return GetMode() != BCSRailContainerTransferMode.None;
        }

        /// <summary>
        /// Unknown stored values become None through NormalizeMode. For example, a stored 7 reads
        /// as None.
        /// </summary>
        public BCSRailContainerTransferMode GetMode()
        {
            ZDO zdo = GetZdo();
            int raw = zdo == null
                ? (int)m_defaultMode
                : zdo.GetInt(
                    "hl_rail_container_transfer_mode",
                    (int)m_defaultMode);

            return NormalizeMode(raw);
        }

        /// <summary>
        /// Cycles None → Unload → Load → None. Any mode not listed goes back to None.
        /// </summary>
        public BCSRailContainerTransferMode GetNextMode()
        {
            BCSRailContainerTransferMode mode = GetMode();

            switch (mode)
            {
                case BCSRailContainerTransferMode.None:
                    return BCSRailContainerTransferMode.Unload;

                case BCSRailContainerTransferMode.Unload:
                    return BCSRailContainerTransferMode.Load;

                default:
                    return BCSRailContainerTransferMode.None;
            }
        }

        public string GetModeText()
        {
            BCSRailContainerTransferMode mode = GetMode();
            return mode == BCSRailContainerTransferMode.None
                ? "Disabled"
                : mode.ToString();
        }

        public string GetNextModeText()
        {
            return GetNextMode().ToString();
        }

        public BCSRailUnloadFilter GetFilter()
        {
            ZDO zdo = GetZdo();
            int raw = zdo == null
                ? (int)m_defaultFilter
                : zdo.GetInt(
                    "hl_rail_container_transfer_filter",
                    (int)m_defaultFilter);

            return BCSRailItemFilterUtility.Normalize(raw);
        }

        public BCSRailUnloadFilter GetNextFilter()
        {
            return BCSRailItemFilterUtility.GetNext(GetFilter());
        }

        /// <summary>
        /// The unique item's display name is passed here so the text can name the chosen item.
        /// GetNextFilterText passes none.
        /// </summary>
        public string GetFilterText()
        {
            return BCSRailItemFilterUtility.GetText(
                GetFilter(),
                GetUniqueItemDisplayName());
        }

        public string GetNextFilterText()
        {
            return BCSRailItemFilterUtility.GetText(GetNextFilter());
        }

        /// <summary>
        /// Returns empty when there is no ZDO or no item has been chosen.
        /// </summary>
        public string GetUniqueItemPrefabName()
        {
            ZDO zdo = GetZdo();
            return zdo != null
                ? zdo.GetString(
                    "hl_rail_container_transfer_unique_prefab",
                    string.Empty)
                : string.Empty;
        }

        public string GetUniqueItemDisplayName()
        {
            ZDO zdo = GetZdo();
            return zdo != null
                ? zdo.GetString(
                    "hl_rail_container_transfer_unique_name",
                    string.Empty)
                : string.Empty;
        }

        /// <summary>
        /// Returns true once the RPC is sent, not once it is applied. It fails when the item yields
        /// no unique prefab data or the view is not valid.
        /// </summary>
        public bool RequestSetUniqueItemFilter(ItemDrop.ItemData item)
        {
            if (!BCSRailItemFilterUtility.TryGetUniqueItemData(
                    item,
                    out string prefabName,
                    out string displayName))
                return false;

            if (_nview == null || !_nview.IsValid())
                return false;

            _nview.InvokeRPC(
                RpcSetUniqueItemFilter,
                prefabName,
                displayName);

            return true;
        }

        /// <summary>
        /// Worked example with the configured minimum at 10: disabled, -3 becomes 0; enabled, 4
        /// becomes 10 and 30 stays 30.
        /// </summary>
        public int NormalizeStopTimerSeconds(int seconds)
        {
            if (!IsTransferEnabled())
                return Mathf.Max(0, seconds);

            return Mathf.Max(MinTransferStopTimerSeconds, seconds);
        }

        /// <summary>
        /// The handler ignores the call on any instance that is not the owner, so only the owner
        /// changes the stored mode.
        /// </summary>
        public void RequestToggleMode()
        {
            if (_nview == null || !_nview.IsValid())
                return;

            _nview.InvokeRPC(RpcToggleMode);
        }

        public void RequestToggleFilter()
        {
            if (_nview == null || !_nview.IsValid())
                return;

            _nview.InvokeRPC(RpcToggleFilter);
        }

        /// <summary>
        /// The next mode is computed from the stored current mode. Switching to Unload or Load also
        /// raises the stored stop timer to the transfer minimum.
        /// </summary>
        private void RPC_ToggleMode(long sender)
        {
            if (!IsOwner())
                return;

            ZDO zdo = GetZdo();
            if (zdo == null)
                return;

            BCSRailContainerTransferMode nextMode = GetNextMode();
            zdo.Set(
                "hl_rail_container_transfer_mode",
                (int)nextMode);

            if (nextMode != BCSRailContainerTransferMode.None)
                EnsureRailTimerMinimum();
        }

        /// <summary>
        /// Any filter other than UniqueItem clears the stored item, so cycling back into UniqueItem
        /// by toggling starts with no item chosen.
        /// </summary>
        private void RPC_ToggleFilter(long sender)
        {
            if (!IsOwner())
                return;

            ZDO zdo = GetZdo();
            if (zdo == null)
                return;

            BCSRailUnloadFilter nextFilter = GetNextFilter();
            zdo.Set(
                "hl_rail_container_transfer_filter",
                (int)nextFilter);

            if (nextFilter != BCSRailUnloadFilter.UniqueItem)
            {
                zdo.Set(
                    "hl_rail_container_transfer_unique_prefab",
                    string.Empty);
                zdo.Set(
                    "hl_rail_container_transfer_unique_name",
                    string.Empty);
            }
        }

        /// <summary>
        /// Sets the filter straight to UniqueItem, whatever it was before. An empty prefab name is
        /// rejected, and a null display name falls back to the prefab name.
        /// </summary>
        private void RPC_SetUniqueItemFilter(
            long sender,
            string prefabName,
            string displayName)
        {
            if (!IsOwner())
                return;

            if (string.IsNullOrEmpty(prefabName))
                return;

            ZDO zdo = GetZdo();
            if (zdo == null)
                return;

            zdo.Set(
                "hl_rail_container_transfer_filter",
                (int)BCSRailUnloadFilter.UniqueItem);

            zdo.Set(
                "hl_rail_container_transfer_unique_prefab",
                prefabName ?? string.Empty);

            zdo.Set(
                "hl_rail_container_transfer_unique_name",
                displayName ?? prefabName ?? string.Empty);

            if (GetMode() != BCSRailContainerTransferMode.None)
                EnsureRailTimerMinimum();
        }

        /// <summary>
        /// Only ever raises the stored stop timer. Negative stored values count as 0. For example,
        /// with a stored 3 and a minimum of 10, the timer becomes 10 and the end time is reset to
        /// 0; a stored 15 is left untouched.
        /// </summary>
        private void EnsureRailTimerMinimum()
        {
            ZDO zdo = GetZdo();
            if (zdo == null)
                return;

            int currentSeconds = Mathf.Max(
                0,
                zdo.GetInt("hl_stop_timer_seconds", 0));

            if (currentSeconds >= MinTransferStopTimerSeconds)
                return;

            zdo.Set(
                "hl_stop_timer_seconds",
                MinTransferStopTimerSeconds);
            zdo.Set("hl_stop_timer_end_time", 0f);
        }

        /// <summary>
        /// Runs only on the owner, only when no transfer is active, only when a mode is enabled and
        /// only with at least one cart. The rail container must exist, have an inventory and not be
        /// in use. On success the locks are held for the normalized stop time; any exception
        /// releases them and is rethrown.
        /// </summary>
        public void BeginTransfer(
            List<BCSCartRoot> trainCarts,
            int stopTimerSeconds)
        {
            if (!IsOwner() || _transferActive || !IsTransferEnabled())
                return;

            if (trainCarts == null || trainCarts.Count == 0)
                return;

            ResolveContainer();

            if (m_container == null ||
                m_container.GetInventory() == null ||
                m_container.IsInUse())
            {
                return;
            }

            _transferActive = true;

            // Cancels any pending delayed release and drops leftover locks, so _locks holds only
            // this transfer's entries.
            if (_releaseLocksRoutine != null)
            {
                StopCoroutine(_releaseLocksRoutine);
                _releaseLocksRoutine = null;
            }

            ReleaseLocks();

            try
            {
                // The rail container's lock has no cart, so releasing it restores only the in-use
                // flag and the piece.
                if (!TryLockContainer(
                        m_container,
                        null,
                        false,
                        false,
                        out TransferLock railLock))
                {
                    _transferActive = false;
                    return;
                }

                BCSRailContainerTransferMode mode = GetMode();

                if (mode == BCSRailContainerTransferMode.Unload)
                {
                    TransferTrainToChest(
                        trainCarts,
                        railLock);
                }
                else if (mode == BCSRailContainerTransferMode.Load)
                {
                    TransferChestToTrain(
                        trainCarts,
                        railLock);
                }

                // The transfer is enabled here, so the minimum always applies. The
                // immediate-release branch runs only when both the requested seconds and the
                // configured minimum are 0 or less.
                int normalizedSeconds = NormalizeStopTimerSeconds(stopTimerSeconds);

                if (normalizedSeconds > 0)
                {
                    _releaseLocksRoutine = StartCoroutine(
                        ReleaseLocksAfterDelay(normalizedSeconds));
                }
                else
                {
                    ReleaseLocks();
                    _transferActive = false;
                }
            }
            catch
            {
                ReleaseLocks();
                _transferActive = false;
                throw;
            }
        }

        /// <summary>
        /// Waits at least 0.05 s, then releases everything and clears the routine handle so
        /// BeginTransfer sees no pending release.
        /// </summary>
        private IEnumerator ReleaseLocksAfterDelay(float seconds)
        {
            yield return GetWait(Mathf.Max(0.05f, seconds));

            ReleaseLocks();
            _transferActive = false;
            _releaseLocksRoutine = null;
        }

        /// <summary>
        /// Walks the carts in list order and skips null and powered ones. For each remaining cart,
        /// it prepares the cart container, which may change its active state, then locks it and
        /// moves every allowed stack that fits whole into the chest. Stacks that do not fit stay in
        /// the cart.
        /// </summary>
        private void TransferTrainToChest(
            List<BCSCartRoot> trainCarts,
            TransferLock railLock)
        {
            Inventory chestInventory = m_container.GetInventory();
            BCSRailUnloadFilter filter = GetFilter();
            string uniquePrefabName = GetUniqueItemPrefabName();

            for (int i = 0; i < trainCarts.Count; i++)
            {
                BCSCartRoot cart = trainCarts[i];

                if (cart == null || cart.IsPowered())
                    continue;

                if (!cart.TryPrepareContainerForUnload(
                        out Container sourceContainer,
                        out bool previousActive,
                        out bool restoreActive))
                {
                    continue;
                }

                // No lock will record this cart, so any active state changed by the prepare step
                // is undone here right away.
                if (sourceContainer == null ||
                    sourceContainer.GetInventory() == null ||
                    sourceContainer.IsInUse())
                {
                    if (restoreActive)
                        cart.RestoreContainerAfterUnload(previousActive);

                    continue;
                }

                if (!TryLockContainer(
                        sourceContainer,
                        cart,
                        previousActive,
                        restoreActive,
                        out TransferLock sourceLock))
                {
                    if (restoreActive)
                        cart.RestoreContainerAfterUnload(previousActive);

                    continue;
                }

                Inventory sourceInventory = sourceContainer.GetInventory();
                // Takes a snapshot of the cart's items before removals begin.
                FillItems(sourceInventory, _itemScratch);

                for (int s = 0; s < _itemScratch.Count; s++)
                {
                    ItemDrop.ItemData item = _itemScratch[s];

                    if (item == null || item.m_stack <= 0)
                        continue;

                    if (!BCSRailItemFilterUtility.AllowsItem(
                            item,
                            filter,
                            uniquePrefabName))
                        continue;

                    // Chest transfer intentionally does not split stacks.
                    // If the whole stack does not fit, skip it for now.
                    if (!CanMoveFullStack(chestInventory, item))
                        continue;

                    // The clone is added before the original is removed, so a failed add leaves
                    // the source untouched. The Changed flags make ReleaseLocks save both
                    // containers.
                    ItemDrop.ItemData clone = item.Clone();

                    if (!chestInventory.AddItem(clone))
                    {
                        continue;
                    }

                    sourceInventory.RemoveItem(item);
                    sourceLock.Changed = true;
                    railLock.Changed = true;
                }

                _itemScratch.Clear();
            }
        }

        /// <summary>
        /// Each chest stack goes to the first cart in list order whose container can take the whole
        /// stack, so earlier carts fill first. Stacks that no cart can take stay in the chest.
        /// </summary>
        private void TransferChestToTrain(
            List<BCSCartRoot> trainCarts,
            TransferLock railLock)
        {
            Inventory chestInventory = m_container.GetInventory();
            BCSRailUnloadFilter filter = GetFilter();
            string uniquePrefabName = GetUniqueItemPrefabName();

            FillItems(chestInventory, _itemScratch);

            for (int i = 0; i < _itemScratch.Count; i++)
            {
                ItemDrop.ItemData item = _itemScratch[i];

                if (item == null || item.m_stack <= 0)
                    continue;

                if (!BCSRailItemFilterUtility.AllowsItem(
                        item,
                        filter,
                        uniquePrefabName))
                    continue;

                // Searches the carts anew for every item, because a cart filled by earlier stacks
                // may no longer have room.
                if (!TryFindTargetCartInventory(
                        trainCarts,
                        item,
                        out TransferLock targetLock,
                        out Inventory targetInventory))
                {
                    continue;
                }

                ItemDrop.ItemData clone = item.Clone();

                if (!targetInventory.AddItem(clone))
                {
                    continue;
                }

                chestInventory.RemoveItem(item);
                targetLock.Changed = true;
                railLock.Changed = true;
            }

            _itemScratch.Clear();
        }

        /// <summary>
        /// Returns the first suitable cart container. Cart containers are prepared again on every
        /// call, and a container locked for an earlier item is reused through its existing lock. A
        /// cart that gets locked but has no room for this stack stays locked until ReleaseLocks.
        /// </summary>
        private bool TryFindTargetCartInventory(
            List<BCSCartRoot> trainCarts,
            ItemDrop.ItemData item,
            out TransferLock targetLock,
            out Inventory target)
        {
            targetLock = null;
            target = null;

            for (int i = 0; i < trainCarts.Count; i++)
            {
                BCSCartRoot cart = trainCarts[i];

                if (cart == null || cart.IsPowered())
                    continue;

                if (!cart.TryPrepareContainerForUnload(
                        out Container targetContainer,
                        out bool previousActive,
                        out bool restoreActive))
                {
                    continue;
                }

                // In-use is not checked here. A container this component already locked is in use,
                // and TryGetOrLockContainer accepts it through the existing lock, while
                // TryLockContainer rejects containers that are in use otherwise.
                if (targetContainer == null ||
                    targetContainer.GetInventory() == null)
                {
                    if (restoreActive)
                        cart.RestoreContainerAfterUnload(previousActive);

                    continue;
                }

                if (!TryGetOrLockContainer(
                        targetContainer,
                        cart,
                        previousActive,
                        restoreActive,
                        out TransferLock candidateLock))
                {
                    if (restoreActive)
                        cart.RestoreContainerAfterUnload(previousActive);

                    continue;
                }

                Inventory targetInventory = targetContainer.GetInventory();

                if (!CanMoveFullStack(targetInventory, item))
                    continue;

                targetLock = candidateLock;
                target = targetInventory;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reusing an existing lock matters because TryLockContainer would refuse a container this
        /// component has already marked in use.
        /// </summary>
        private bool TryGetOrLockContainer(
            Container container,
            BCSCartRoot cart,
            bool previousActive,
            bool restoreActive,
            out TransferLock lockRecord)
        {
            lockRecord = FindExistingLock(container);
            if (lockRecord != null)
                return true;

            return TryLockContainer(
                container,
                cart,
                previousActive,
                restoreActive,
                out lockRecord);
        }

        /// <summary>
        /// Matches by reference with a linear scan; _locks holds at most the rail container plus
        /// one entry per cart.
        /// </summary>
        private TransferLock FindExistingLock(Container container)
        {
            if (container == null)
                return null;

            for (int i = 0; i < _locks.Count; i++)
            {
                TransferLock candidate = _locks[i];
                if (candidate != null && candidate.Container == container)
                    return candidate;
            }

            return null;
        }

        /// <summary>
        /// For example, a stack of 50 with room for only 30 returns false, and the stack is not
        /// moved at all.
        /// </summary>
        private bool CanMoveFullStack(
            Inventory target,
            ItemDrop.ItemData item)
        {
            if (target == null || item == null || item.m_stack <= 0)
                return false;

            // Chest transfer must not split stacks.
            return target.CanAddItem(item, item.m_stack);
        }

        /// <summary>
        /// Fails on a container that is in use, so two transfers, or a player and a transfer, never
        /// hold the same container. On success, it marks the container in use, makes the parent
        /// piece unremovable while keeping its old setting, and adds the record to _locks.
        /// </summary>
        private bool TryLockContainer(
            Container container,
            BCSCartRoot cart,
            bool previousActive,
            bool restoreActive,
            out TransferLock lockRecord)
        {
            lockRecord = null;

            if (container == null ||
                container.GetInventory() == null ||
                container.IsInUse())
            {
                return false;
            }

            container.SetInUse(true);
            container.UpdateUseVisual();

            lockRecord = new TransferLock();
            lockRecord.Container = container;
            lockRecord.Cart = cart;
            lockRecord.PreviousActiveState = previousActive;
            lockRecord.RestoreActiveState = restoreActive;

            Piece piece = container.GetComponentInParent<Piece>();
            if (piece != null)
            {
                lockRecord.Piece = piece;
                lockRecord.PreviousCanBeRemoved = piece.m_canBeRemoved;
                lockRecord.HasPiece = true;
                piece.m_canBeRemoved = false;
            }

            _locks.Add(lockRecord);
            return true;
        }

        /// <summary>
        /// Walks _locks in reverse, so the rail container, locked first, is released last. Each
        /// container that changed is saved before its in-use flag is cleared. The piece
        /// removability and the cart active state are then restored. It does nothing on an empty
        /// list.
        /// </summary>
        private void ReleaseLocks()
        {
            for (int i = _locks.Count - 1; i >= 0; i--)
            {
                TransferLock transferLock = _locks[i];

                if (transferLock == null)
                    continue;

                if (transferLock.Container != null)
                {
                    if (transferLock.Changed)
                        transferLock.Container.Save();

                    transferLock.Container.SetInUse(false);
                    transferLock.Container.UpdateUseVisual();
                }

                if (transferLock.HasPiece && transferLock.Piece != null)
                    transferLock.Piece.m_canBeRemoved =
                        transferLock.PreviousCanBeRemoved;

                if (transferLock.Cart != null &&
                    transferLock.RestoreActiveState)
                {
                    transferLock.Cart.RestoreContainerAfterUnload(
                        transferLock.PreviousActiveState);
                }

                transferLock.Reset();
            }

            _locks.Clear();
        }

        /// <summary>
        /// The search runs only while m_container is unset, but initialization is ensured on every
        /// call.
        /// </summary>
        private void ResolveContainer()
        {
            if (m_container == null)
                m_container = GetComponentInChildren<Container>(true);

            if (m_container != null)
                BCSContainerInitUtility.EnsureInitialized(m_container);
        }

        /// <summary>
        /// Clears the result list first, so a null inventory yields an empty list rather than stale
        /// items.
        /// </summary>
        private static void FillItems(
            Inventory inventory,
            List<ItemDrop.ItemData> result)
        {
            result.Clear();

            if (inventory == null)
                return;

            List<ItemDrop.ItemData> source = inventory.GetAllItems();

            for (int i = 0; i < source.Count; i++)
                result.Add(source[i]);
        }

        /// <summary>
        /// Any int other than Unload or Load maps to None, which keeps corrupt ZDO values from
        /// enabling a transfer.
        /// </summary>
        private static BCSRailContainerTransferMode NormalizeMode(int raw)
        {
            switch (raw)
            {
                case (int)BCSRailContainerTransferMode.Unload:
                    return BCSRailContainerTransferMode.Unload;

                case (int)BCSRailContainerTransferMode.Load:
                    return BCSRailContainerTransferMode.Load;

                default:
                    return BCSRailContainerTransferMode.None;
            }
        }

        /// <summary>
        /// Rounds to milliseconds for the cache key. For example, 2.0004 becomes 2.0 and shares its
        /// instance; anything under 0.01 is raised to 0.01.
        /// </summary>
        private static WaitForSeconds GetWait(float seconds)
        {
            seconds = Mathf.Max(0.01f, seconds);
            seconds = Mathf.Round(seconds * 1000f) / 1000f;

            if (!WaitCache.TryGetValue(seconds, out WaitForSeconds wait))
            {
                wait = new WaitForSeconds(seconds);
                WaitCache[seconds] = wait;
            }

            return wait;
        }

        /// <summary>
        /// Also requires a ZDO, so the owner-only paths can read and write the ZDO after this
        /// check.
        /// </summary>
        private bool IsOwner()
        {
            return _nview != null &&
                   _nview.IsValid() &&
                   _nview.IsOwner() &&
                   _nview.GetZDO() != null;
        }

        private ZDO GetZdo()
        {
            return _nview != null && _nview.IsValid()
                ? _nview.GetZDO()
                : null;
        }

        /// <summary>
        /// Writes only when this instance's flag or the global debug setting is on.
        /// </summary>
        private void Log(string msg)
        {
            if (m_enableDebugLogs || BCSConfig.DebugLoggingEnabled)
                Debug.Log(
                    $"[BCSRailContainerTransfer][{gameObject.name}] {msg}");
        }

        /// <summary>
        /// The in-progress lines show while a transfer is active or any lock is still held.
        /// </summary>
        public string GetHoverStatusText()
        {
            string result = "Rail Container Transfer";

            result += "\nMode: " + GetModeText();
            result += "\nFilter: " + GetFilterText();

            if (IsTransferRunning())
            {
                result += "\n<color=orange>Transfer in progress</color>";
                result += "\n<color=orange>Container is in use</color>";
            }

            return result;
        }

        public bool IsTransferRunning()
        {
            return _transferActive || _locks.Count > 0;
        }
    }
}
