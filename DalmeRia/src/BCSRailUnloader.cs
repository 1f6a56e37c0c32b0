/*
 * Empties the containers of a list of train carts by dropping each matching item stack as a world
 * pickup near a spawn point, one stack per wait, while its networked enabled flag is on. The
 * enabled flag, filter, unique item and stop timer are stored on the object's ZDO, and only the
 * owning peer changes them, through RPC handlers that the public Request methods invoke.
 * BeginUnload starts a coroutine that claims cart containers into the shared _jobs list, counts
 * matching stacks, and spreads the drops over the stop timer. Each stack is cloned, dropped,
 * removed and saved, and the claimed containers are released when the routine ends, when a new
 * unload replaces it, or when the component is disabled. Two optional objects are swapped to show
 * whether unloading is enabled.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    // This unloader toggles its level-2 visual, can be enabled/disabled,
    // and empties train container carts one stack at a time with Valheim item-drop physics.
    public class BCSRailUnloader : MonoBehaviour
    {
        /// <summary>
        /// These names link the handlers registered in Awake to the Request methods that invoke
        /// them, so each name must be the same on every peer.
        /// </summary>
        private const string RpcToggleUnloadEnabled = "RPC_ToggleUnloadEnabled";
        private const string RpcToggleUnloadFilter = "RPC_ToggleUnloadFilter";
        private const string RpcSetUniqueItemFilter = "RPC_SetUnloadUniqueItemFilter";

        /// <summary>
        /// Used when the ZDO holds no filter value, or when there is no valid ZDO to read.
        /// </summary>
        [Header("Unload")]
        public BCSRailUnloadFilter m_defaultUnloadFilter = BCSRailUnloadFilter.All;

        [Header("Timing")]
        // Unloading is planned to finish this many seconds before the stop timer ends.
        public float m_unloadFinishBeforeStopEnd = 1.0f;

        // Shortest delay between two drops.
        public float m_minUnloadInterval = 0.02f;

        // Longest delay between two drops.
        public float m_maxUnloadInterval = 1.0f;

        /// <summary>
        /// Radius of the horizontal disc that drops are scattered in; a negative value counts as
        /// zero.
        /// </summary>
        [Header("Spawn Randomization")]
        public float m_spawnRadius = 0.12f;
        /// <summary>
        /// Height added above the spawn point; a negative value counts as zero.
        /// </summary>
        public float m_spawnUpOffset = 0.05f;

        [Header("Debug")]
        public bool m_enableDebugLogs = false;

        /// <summary>
        /// Shown while unloading is enabled, with m_inactiveObject shown while it is disabled;
        /// either may be left null.
        /// </summary>
        [Header("Visuals")]
        public GameObject m_activeObject;
        public GameObject m_inactiveObject;

        [Header("Spawn Point")]
        public Transform m_spawnPoint;

        /// <summary>
        /// Read from the config on each access, so a config change applies to the next timer check.
        /// </summary>
        public static int MinUnloadStopTimerSeconds => BCSConfig.MinimumCargoOperationStopTime;

        private ZNetView _nview;
        private Coroutine _unloadRoutine;
        /// <summary>
        /// Static, so it is shared by every unloader; it holds one entry for each distinct interval
        /// after rounding to the millisecond in GetWait.
        /// </summary>
        private static readonly Dictionary<float, WaitForSeconds> WaitCache = new Dictionary<float, WaitForSeconds>();
        // Lists are reused between ticks so unload cleanup does not allocate briefly and then create GC work.
        private readonly List<UnloadContainerJob> _jobs = new List<UnloadContainerJob>(16);
        /// <summary>
        /// Holds a copy of an inventory's item list, so RemoveItem can change the inventory while
        /// the loop walks the copy. CountUnloadSlots and UnloadRoutine both use it, one after the
        /// other.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _itemScratch = new List<ItemDrop.ItemData>(64);
        /// <summary>
        /// Without this flag, the first UpdateVisualState call on a disabled unloader would match
        /// the default false of _lastVisualEnabled and skip setting the visuals.
        /// </summary>
        private bool _visualInitialized;
        private bool _lastVisualEnabled;

        private void Awake()
        {
            // Without a ZNetView no RPCs are registered, and every ZDO read falls back to its
            // default, so the unloader reads as disabled.
            _nview = GetComponent<ZNetView>();
            if (_nview != null)
            {
                _nview.Register(RpcToggleUnloadEnabled, RPC_ToggleUnloadEnabled);
                _nview.Register(RpcToggleUnloadFilter, RPC_ToggleUnloadFilter);
                _nview.Register<string, string>(RpcSetUniqueItemFilter, RPC_SetUniqueItemFilter);
            }

            UpdateVisualState();
        }

        private void Start()
        {
            // Called again here because the ZDO may not be valid in Awake. This call changes the
            // visuals only if the enabled flag now reads differently.
            UpdateVisualState();
        }

        private void OnDisable()
        {
            // Stops any running unload and returns every claimed container to its cart, so no
            // container stays marked in use while this object is disabled.
            if (_unloadRoutine != null)
            {
                StopCoroutine(_unloadRoutine);
                _unloadRoutine = null;
            }

            ReleaseJobs();
        }

        public bool IsUnloadEnabled()
        {
            ZDO zdo = GetZdo();
            if (zdo == null) return false;
            return zdo.GetBool("hl_rail_unload_enabled", false);
        }

        public string GetEnabledText()
        {
            return IsUnloadEnabled() ? "Enabled" : "Disabled";
        }

        public BCSRailUnloadFilter GetUnloadFilter()
        {
            ZDO zdo = GetZdo();
            if (zdo == null) return m_defaultUnloadFilter;

            // The filter is stored as an int and goes through Normalize before use. A missing key
            // yields the inspector default.
            return BCSRailItemFilterUtility.Normalize(zdo.GetInt("hl_rail_unload_filter", (int)m_defaultUnloadFilter));
        }

        public string GetUnloadFilterText()
        {
            return BCSRailItemFilterUtility.GetText(
                GetUnloadFilter(),
                GetUniqueItemDisplayName());
        }

        public BCSRailUnloadFilter GetNextUnloadFilter()
        {
            return BCSRailItemFilterUtility.GetNext(GetUnloadFilter());
        }

        public string GetNextUnloadFilterText()
        {
            // Unlike GetUnloadFilterText, no unique item name is passed here, so the next filter
            // is described without one.
            return BCSRailItemFilterUtility.GetText(GetNextUnloadFilter());
        }

        public string GetUniqueItemPrefabName()
        {
            ZDO zdo = GetZdo();
            return zdo != null ? zdo.GetString("hl_rail_unload_unique_prefab", string.Empty) : string.Empty;
        }

        public string GetUniqueItemDisplayName()
        {
            ZDO zdo = GetZdo();
            return zdo != null ? zdo.GetString("hl_rail_unload_unique_name", string.Empty) : string.Empty;
        }

        public void RequestToggleUnloadEnabled()
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcToggleUnloadEnabled);
        }

        /// <summary>
        /// Returns false when the item yields no unique data or the view is invalid. True only
        /// means the request was sent; the owner's handler applies it.
        /// </summary>
        public bool RequestSetUniqueItemFilter(ItemDrop.ItemData item)
        {
            if (!BCSRailItemFilterUtility.TryGetUniqueItemData(item, out string prefabName, out string displayName))
            {
                return false;
            }

            if (_nview == null || !_nview.IsValid())
            {
                return false;
            }

            _nview.InvokeRPC(RpcSetUniqueItemFilter, prefabName, displayName);
            return true;
        }

        /// <summary>
        /// With the minimum at, say, 10, an enabled unloader turns a value of 3 into 10. A disabled
        /// one only clamps negatives, so -5 becomes 0.
        /// </summary>
        public int NormalizeStopTimerSeconds(int seconds)
        {
            if (!IsUnloadEnabled())
            {
                return Mathf.Max(0, seconds);
            }

            return Mathf.Max(MinUnloadStopTimerSeconds, seconds);
        }

        public void RequestToggleUnloadFilter()
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(RpcToggleUnloadFilter);
        }

        private void RPC_ToggleUnloadEnabled(long sender)
        {
            // Handlers write only on the owning peer, and other peers read the result from the
            // ZDO.
            if (!IsOwner()) return;
            ZDO zdo = GetZdo();
            if (zdo == null) return;

            bool enabled = !zdo.GetBool("hl_rail_unload_enabled", false);
            zdo.Set("hl_rail_unload_enabled", enabled);

            // Enabling with the filter at None switches the filter to All, so enabling always has
            // something to unload. It also raises the stop timer to the minimum.
            if (enabled)
            {
                if (BCSRailItemFilterUtility.Normalize(zdo.GetInt("hl_rail_unload_filter", (int)m_defaultUnloadFilter)) == BCSRailUnloadFilter.None)
                {
                    zdo.Set("hl_rail_unload_filter", (int)BCSRailUnloadFilter.All);
                }

                EnsureRailTimerMinimum();
            }

            UpdateVisualState();
        }

        private void RPC_ToggleUnloadFilter(long sender)
        {
            if (!IsOwner()) return;
            ZDO zdo = GetZdo();
            if (zdo == null) return;

            BCSRailUnloadFilter next = BCSRailItemFilterUtility.GetNext(GetUnloadFilter());
            zdo.Set("hl_rail_unload_filter", (int)next);

            // Leaving UniqueItem clears the stored prefab and display name, so an old choice is
            // not shown as part of a later filter.
            if (next != BCSRailUnloadFilter.UniqueItem)
            {
                zdo.Set("hl_rail_unload_unique_prefab", string.Empty);
                zdo.Set("hl_rail_unload_unique_name", string.Empty);
            }

            if (IsUnloadEnabled())
            {
                EnsureRailTimerMinimum();
            }

            UpdateVisualState();
        }

        private void RPC_SetUniqueItemFilter(long sender, string prefabName, string displayName)
        {
            if (!IsOwner()) return;
            if (string.IsNullOrEmpty(prefabName)) return;

            ZDO zdo = GetZdo();
            if (zdo == null) return;

            // Choosing a unique item also turns unloading on, whatever the enabled flag was
            // before.
            zdo.Set("hl_rail_unload_enabled", true);
            zdo.Set("hl_rail_unload_filter", (int)BCSRailUnloadFilter.UniqueItem);
            zdo.Set("hl_rail_unload_unique_prefab", prefabName ?? string.Empty);
            // A null display name falls back to the prefab name.
            zdo.Set("hl_rail_unload_unique_name", displayName ?? prefabName ?? string.Empty);

            EnsureRailTimerMinimum();
            UpdateVisualState();
        }

        private void EnsureRailTimerMinimum()
        {
            ZDO zdo = GetZdo();
            if (zdo == null) return;

            // A negative stored timer counts as 0, so it is raised as well. With the minimum at
            // 10, a stored 4 becomes 10 and the end time is reset, while a stored 15 is left
            // alone.
            int currentTimer = Mathf.Max(0, zdo.GetInt("hl_stop_timer_seconds", 0));

            if (currentTimer < MinUnloadStopTimerSeconds)
            {
                zdo.Set("hl_stop_timer_seconds", MinUnloadStopTimerSeconds);
                // Clear any previously running/shorter end time so the native cart UI countdown
                // cannot be stuck on the old timer until the next arrival.
                zdo.Set("hl_stop_timer_end_time", 0f);
            }
        }

        /// <summary>
        /// Runs only on the owner while unloading is enabled. A running unload is stopped and its
        /// containers are released first, so CollectJobs can claim them again.
        /// </summary>
        public void BeginUnload(List<BCSCartRoot> trainCarts, int stopTimerSeconds)
        {
            if (!IsOwner() || !IsUnloadEnabled()) return;
            if (trainCarts == null || trainCarts.Count == 0) return;

            if (_unloadRoutine != null)
            {
                StopCoroutine(_unloadRoutine);
                _unloadRoutine = null;
                ReleaseJobs();
            }

            // A routine with nothing to drop ends on its first step and has already cleared the
            // handle in its finally block; only one still holding its jobs keeps the handle.
            Coroutine routine = StartCoroutine(UnloadRoutine(trainCarts, stopTimerSeconds));
            if (_jobs.Count > 0) _unloadRoutine = routine;
        }

        // Collects valid train cart containers before any unloading starts.
        // Stacks are removed one at a time during the routine.
        private IEnumerator UnloadRoutine(List<BCSCartRoot> trainCarts, int stopTimerSeconds)
        {
            _jobs.Clear();
            try
            {
                CollectJobs(trainCarts);

                BCSRailUnloadFilter filter = GetUnloadFilter();
                string uniquePrefabName = GetUniqueItemPrefabName();
                // Stacks are counted before any are dropped, so the interval is sized to the whole
                // train rather than to each cart.
                int slotCount = CountUnloadSlots(_jobs, filter, uniquePrefabName);
                if (slotCount <= 0)
                {
                    yield break;
                }

                // A positive timer is raised to the minimum; with the minimum at 10, a timer of 5
                // becomes 10. Zero or a negative timer becomes 0, which GetUnloadInterval treats
                // as having no time limit.
                int effectiveStopTimer = stopTimerSeconds > 0 ? Mathf.Max(MinUnloadStopTimerSeconds, stopTimerSeconds) : 0;
                float interval = GetUnloadInterval(effectiveStopTimer, slotCount);
                Transform spawnPoint = GetSpawnPoint();

                for (int cartIndex = 0; cartIndex < _jobs.Count; cartIndex++)
                {
                    UnloadContainerJob job = _jobs[cartIndex];
                    // A container destroyed during an earlier wait is skipped rather than read.
                    if (job == null || job.Container == null || job.Container.GetInventory() == null)
                    {
                        continue;
                    }

                    Inventory inv = job.Container.GetInventory();
                    FillItems(inv, _itemScratch);

                    for (int i = 0; i < _itemScratch.Count; i++)
                    {
                        ItemDrop.ItemData item = _itemScratch[i];
                        if (item == null || item.m_stack <= 0)
                        {
                            continue;
                        }

                        if (!BCSRailItemFilterUtility.AllowsItem(item, filter, uniquePrefabName))
                        {
                            continue;
                        }

                        // The drop gets its own copy of the item data, which leaves the original
                        // instance for RemoveItem to find and remove from the inventory.
                        ItemDrop.ItemData dropItem = item.Clone();
                        Vector3 pos = GetSpawnPosition(spawnPoint);
                        Quaternion rot = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

                        // Drops the full clone stack, then removes the real stack from the container.
                        ItemDrop.DropItem(dropItem, 0, pos, rot);
                        inv.RemoveItem(item);
                        // Saving after every stack keeps the stored inventory in step with what
                        // has already been dropped if the routine stops partway.
                        job.Container.Save();

                        if (interval > 0f)
                        {
                            yield return GetWait(interval);
                        }
                        else
                        {
                            // With a zero interval, each stack still waits one frame, so drops are
                            // never all spawned at once.
                            yield return null;
                        }
                    }

                    _itemScratch.Clear();
                }
            }
            finally
            {
                // This block runs when the routine finishes, breaks early or throws. It releases
                // every claim and clears the handle, which is what lets BeginUnload see an empty
                // _jobs list after a routine that had nothing to drop.
                _itemScratch.Clear();
                ReleaseJobs();
                _unloadRoutine = null;
            }
        }

        // Searches only the cart containers registered by BCSCartRoot.
        private void CollectJobs(List<BCSCartRoot> trainCarts)
        {
            for (int ci = 0; ci < trainCarts.Count; ci++)
            {
                BCSCartRoot cart = trainCarts[ci];
                if (cart == null) continue;

                // The cart reports whether preparing its container changed the container's active
                // state, and if so, the state to restore afterwards.
                if (!cart.TryPrepareContainerForUnload(out Container container, out bool previousActiveState, out bool restoreActiveState))
                    continue;

                // A container that is unusable or already in use is handed back at once, with its
                // active state restored if needed, rather than claimed.
                if (container == null || container.GetInventory() == null || container.IsInUse())
                {
                    if (restoreActiveState)
                    {
                        cart.RestoreContainerAfterUnload(previousActiveState);
                    }

                    continue;
                }

                // Marks the container in use (the same flag checked above, so it is not claimed
                // twice) until ReleaseJobs clears it.
                container.SetInUse(true);
                container.UpdateUseVisual();
                _jobs.Add(new UnloadContainerJob
                {
                    Cart = cart,
                    Container = container,
                    PreviousActiveState = previousActiveState,
                    RestoreActiveState = restoreActiveState
                });
            }
        }

        /// <summary>
        /// Counts stacks, not items. For example, two carts holding 3 and 2 matching stacks give 5,
        /// whatever the stack sizes.
        /// </summary>
        private int CountUnloadSlots(List<UnloadContainerJob> jobs, BCSRailUnloadFilter filter, string uniquePrefabName)
        {
            int slotCount = 0;

            for (int ji = 0; ji < jobs.Count; ji++)
            {
                UnloadContainerJob job = jobs[ji];
                if (job == null || job.Container == null || job.Container.GetInventory() == null)
                {
                    continue;
                }

                FillItems(job.Container.GetInventory(), _itemScratch);

                for (int i = 0; i < _itemScratch.Count; i++)
                {
                    ItemDrop.ItemData item = _itemScratch[i];
                    if (item != null && item.m_stack > 0 && BCSRailItemFilterUtility.AllowsItem(item, filter, uniquePrefabName))
                    {
                        slotCount++;
                    }
                }

                _itemScratch.Clear();
            }

            return slotCount;
        }

        private static void FillItems(Inventory inventory, List<ItemDrop.ItemData> result)
        {
            result.Clear();
            if (inventory == null) return;

            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                result.Add(items[i]);
            }
        }

        // 0 stop timer means unlimited: use the maximum interval scaled by the speed multiplier.
        // With a stop timer, spread the remaining time across all unloadable slots,
        // clamped between the minimum and maximum interval.
        private float GetUnloadInterval(int stopTimerSeconds, int slotCount)
        {
            if (slotCount <= 0) return 0f;

            // The maximum is kept at 0.01 or above, so it stays positive even if set to zero or
            // below.
            float maxInterval = Mathf.Max(0.01f, m_maxUnloadInterval);
            float minInterval = Mathf.Max(0f, m_minUnloadInterval);
            float speedMultiplier = BCSConfig.UnloaderSpeedMultiplier;

            if (stopTimerSeconds <= 0)
            {
                return Mathf.Clamp(maxInterval / speedMultiplier, minInterval, maxInterval);
            }

            float availableSeconds = Mathf.Max(0f, stopTimerSeconds - Mathf.Max(0f, m_unloadFinishBeforeStopEnd));
            if (availableSeconds <= 0f)
            {
                return 0f;
            }

            if (minInterval > 0f && minInterval * slotCount > availableSeconds)
            {
                return 0f;
            }

            float rawInterval = Mathf.Clamp(availableSeconds / slotCount, minInterval, maxInterval);
            return Mathf.Clamp(rawInterval / speedMultiplier, minInterval, maxInterval);
        }

        private Transform GetSpawnPoint()
        {
            return m_spawnPoint != null ? m_spawnPoint : transform;
        }

        /// <summary>
        /// Picks a random point in a horizontal disc around the spawn point and lifts it by the up
        /// offset.
        /// </summary>
        private Vector3 GetSpawnPosition(Transform spawnPoint)
        {
            Vector3 basePos = spawnPoint != null ? spawnPoint.position : transform.position;
            Vector2 randomCircle = Random.insideUnitCircle * Mathf.Max(0f, m_spawnRadius);
            return basePos + new Vector3(randomCircle.x, Mathf.Max(0f, m_spawnUpOffset), randomCircle.y);
        }

        /// <summary>
        /// For each job, the container's in-use mark is cleared and saved, and the cart's container
        /// active state is restored only when preparing changed it. The job's references are then
        /// reset and the list is emptied.
        /// </summary>
        private void ReleaseJobs()
        {
            for (int i = 0; i < _jobs.Count; i++)
            {
                UnloadContainerJob job = _jobs[i];
                if (job == null) continue;

                if (job.Container != null)
                {
                    job.Container.SetInUse(false);
                    job.Container.UpdateUseVisual();
                    job.Container.Save();
                }

                if (job.Cart != null && job.RestoreActiveState)
                {
                    job.Cart.RestoreContainerAfterUnload(job.PreviousActiveState);
                }

                job.Reset();
            }

            _jobs.Clear();
        }

        // Applies the Enabled visual state. This is intentionally callable
        // at any lifecycle moment (Awake, Start, or RPC handler) rather than
        // only from Start.
        public void UpdateVisualState()
        {
            bool enabled = IsUnloadEnabled();
            // After the first call, work is done only when the enabled flag has changed.
            if (_visualInitialized && _lastVisualEnabled == enabled)
            {
                return;
            }

            _visualInitialized = true;
            _lastVisualEnabled = enabled;

            if (m_activeObject != null && m_activeObject.activeSelf != enabled)
                m_activeObject.SetActive(enabled);
            if (m_inactiveObject != null && m_inactiveObject.activeSelf == enabled)
                m_inactiveObject.SetActive(!enabled);
        }

        /// <summary>
        /// Intervals are floored at 0.01 and rounded to the millisecond, so for example 0.24999 and
        /// 0.25001 share one cached wait of 0.25.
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

        private bool IsOwner()
        {
            // Owner checks also require a ZDO, so the handlers that follow can write to it.
            return _nview != null && _nview.IsValid() && _nview.IsOwner() && _nview.GetZDO() != null;
        }

        private ZDO GetZdo()
        {
            if (_nview == null || !_nview.IsValid()) return null;
            return _nview.GetZDO();
        }

        /// <summary>
        /// True while a routine handle exists or containers are still claimed.
        /// </summary>
        public bool IsUnloadRunning()
        {
            return _unloadRoutine != null || _jobs.Count > 0;
        }

        private void Log(string msg)
        {
            // Logs only when this component's flag or the global debug setting is on.
            if (m_enableDebugLogs || BCSConfig.DebugLoggingEnabled)
                Debug.Log($"[BCSRailUnloader][{gameObject.name}] {msg}");
        }

        /// <summary>
        /// One claimed container, together with what is needed to give it back: the cart, and
        /// whether and to what the cart's container active state must be restored.
        /// </summary>
        private class UnloadContainerJob
        {
            public BCSCartRoot Cart;
            public Container Container;
            public bool RestoreActiveState;
            public bool PreviousActiveState;

            public void Reset()
            {
                Cart = null;
                Container = null;
                RestoreActiveState = false;
                PreviousActiveState = false;
            }
        }
    }
}
