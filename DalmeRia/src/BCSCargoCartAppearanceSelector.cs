/*
 * Shows exactly one of several child objects as the cart's look and keeps that choice in sync
 * across the network. The chosen index is stored in the ZDO of the networked object. Using the
 * cart sends an RPC with the next index, and the owner stores that index and applies it. Every
 * peer polls the ZDO in Update and reapplies whenever the stored index differs from the one last
 * shown, which is how peers that do not own the cart catch up. Variant indices map to the children
 * of a states root in sibling order, and every read is clamped to that child count.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    public class BCSCargoCartAppearanceSelector : MonoBehaviour, Hoverable, Interactable
    {
        public string m_name = "Cargo Wagon Appearance";

        [Header("States")]
        public string m_statesRootName = "container_states";

        [Header("Debug")]
        public bool m_debugLogs = false;

        /// <summary>
        /// The RPC is registered and the ZDO key is read by these names, so both must be the same
        /// on every peer.
        /// </summary>
        private const string RpcSetVariant = "RPC_SetCargoAppearanceVariant";
        private const string ZdoVariant = "BCS_CargoAppearanceVariant";

        private ZNetView _nview;
        private Transform _statesRoot;
        private readonly List<GameObject> _states = new List<GameObject>();
        /// <summary>
        /// No clamped index can equal this value, because clamping never returns below 0, so the
        /// first Update always applies a variant.
        /// </summary>
        private int _lastAppliedVariant = -999;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (_nview == null || !_nview.IsValid())
            {
                // Without a valid network view the component turns itself off, so Update never
                // runs and the RPC is never registered.
                enabled = false;
                return;
            }

            _nview.Register<int>(RpcSetVariant, RPC_SetVariant);
            CacheStates();
            ApplyCurrentVariant();
        }

        private void Start()
        {
            // Caching and applying again here rebuilds the list from the hierarchy as it stands at
            // Start.
            CacheStates();
            ApplyCurrentVariant();
        }

        private void Update()
        {
            // Polling the ZDO is what lets peers that do not own the object show a value the owner
            // wrote.
            int variant = GetVariantIndex();
            if (variant != _lastAppliedVariant)
            {
                ApplyVariant(variant);
            }
        }

        private void CacheStates()
        {
            _states.Clear();
            _statesRoot = null;

            // The search order is a direct child named m_statesRootName, then that name anywhere
            // below, then direct children named "states" and "States". The first hit wins.
            Transform root = transform.Find(m_statesRootName);
            if (root == null)
            {
                root = FindTransformDeep(transform, m_statesRootName);
            }
            if (root == null)
            {
                root = transform.Find("states");
            }
            if (root == null)
            {
                root = transform.Find("States");
            }

            _statesRoot = root;
            if (_statesRoot == null)
            {
                Log("CacheStates: states root missing");
                return;
            }

            // Child i becomes variant i, so reordering the children changes which look a stored
            // index selects.
            for (int i = 0; i < _statesRoot.childCount; i++)
            {
                Transform child = _statesRoot.GetChild(i);
                if (child != null)
                {
                    _states.Add(child.gameObject);
                }
            }

            Log("CacheStates count=" + _states.Count);
        }

        public string GetHoverName()
        {
            return m_name;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(128);
            sb.Append(m_name);
            sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] Variant: ");
            sb.Append(GetVariantName(GetVariantIndex()));

            return Localization.instance != null ? Localization.instance.Localize(sb.ToString()) : sb.ToString();
        }

        public bool Interact(Humanoid human, bool hold, bool alt)
        {
            // Holding the use key does nothing, and only a single press cycles the variant.
            if (hold)
            {
                return false;
            }

            Player player = human as Player;
            if (player == null)
            {
                return false;
            }

            // Without access the interaction counts as handled, but the variant stays the same.
            if (!PrivateArea.CheckAccess(transform.position))
            {
                return true;
            }

            // The message names the index after the current one, read before the RPC: on the
            // owner the RPC writes the ZDO at once.
            string message = "Cargo variant: " + GetVariantName(GetNextPreviewVariantIndex());
            SetVariant(GetNextVariantIndex());
            player.Message(MessageHud.MessageType.Center, message);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        private void SetVariant(int index)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            // RPC_SetVariant acts only on the owner, so when another peer already owns the object
            // the change depends on that owner handling it.
            if (!_nview.HasOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.InvokeRPC(RpcSetVariant, ClampVariantIndex(index));
        }

        private void RPC_SetVariant(long sender, int value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            int clamped = ClampVariantIndex(value);
            // Other peers pick up this ZDO write through their Update polling.
            _nview.GetZDO().Set(ZdoVariant, clamped);
            ApplyVariant(clamped);
        }

        private void ApplyCurrentVariant()
        {
            ApplyVariant(GetVariantIndex());
        }

        private void ApplyVariant(int index)
        {
            if (_states.Count == 0)
            {
                CacheStates();
            }

            int clamped = ClampVariantIndex(index);
            // The index is recorded after clamping. A stored 9 with 3 states is remembered as 2,
            // so Update's comparison with the clamped read does not reapply it every frame.
            _lastAppliedVariant = clamped;

            for (int i = 0; i < _states.Count; i++)
            {
                GameObject state = _states[i];
                if (state != null)
                {
                    // Every state except the chosen one is deactivated, so when any states exist
                    // exactly one non-null state is visible.
                    state.SetActive(i == clamped);
                }
            }
        }

        public int GetVariantIndex()
        {
            if (_nview != null && _nview.IsValid() && _nview.GetZDO() != null)
            {
                // A missing key reads as 0, so a fresh cart shows its first state.
                return ClampVariantIndex(_nview.GetZDO().GetInt(ZdoVariant, 0));
            }

            return 0;
        }

        private int GetNextVariantIndex()
        {
            return GetNextVariantIndex(GetVariantIndex());
        }

        private int GetNextPreviewVariantIndex()
        {
            return GetNextVariantIndex(GetVariantIndex());
        }

        private int GetNextVariantIndex(int current)
        {
            if (_states.Count == 0)
            {
                CacheStates();
            }

            if (_states.Count <= 0)
            {
                return 0;
            }

            // After the last state the index wraps to the first: with 3 states, current 2 gives (2
            // + 1) % 3 = 0.
            return (ClampVariantIndex(current) + 1) % _states.Count;
        }

        private int ClampVariantIndex(int value)
        {
            // With no states root, each call searches the hierarchy again, and that includes the
            // calls made from Update every frame.
            if (_states.Count == 0)
            {
                CacheStates();
            }

            if (_states.Count <= 0)
            {
                return 0;
            }

            // For example, 7 with 3 states becomes 2 and -1 becomes 0.
            return Mathf.Clamp(value, 0, _states.Count - 1);
        }

        private string GetVariantName(int index)
        {
            if (_states.Count == 0)
            {
                CacheStates();
            }

            int clamped = ClampVariantIndex(index);
            if (clamped < 0 || clamped >= _states.Count || _states[clamped] == null)
            {
                return "<none>";
            }

            return _states[clamped].name;
        }

        private static Transform FindTransformDeep(Transform root, string childName)
        {
            if (root == null || string.IsNullOrEmpty(childName))
            {
                return null;
            }

            // The search includes the root itself and inactive objects, and it returns the first
            // match in traversal order.
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].name == childName)
                {
                    return all[i];
                }
            }

            return null;
        }

        private void Log(string msg)
        {
            if (m_debugLogs)
            {
                Debug.Log("[BCSCargoCartAppearanceSelector][" + gameObject.name + "] " + msg);
            }
        }
    }
}
