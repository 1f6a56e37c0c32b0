/*
 * Provides static helpers used by the cart code. They sanitize floats, give null-safe name
 * strings, test whether a player sits at a chair, and build layer masks. Others walk carts linked
 * by front and back ids, detect obstacle components, read network time and check network-view
 * ownership. The helpers are independent except that the cart count builds on the graph walk and
 * the local-player chair check delegates to the general one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    public static class BCSCommonUtility
    {
        public static float SanitizeFloat(float value, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return fallback;
            }

            return value;
        }

        public static string SafeString(string value)
        {
            return string.IsNullOrEmpty(value) ? "<empty>" : value;
        }

        public static string SafeName(UnityEngine.Object obj)
        {
            return obj != null ? obj.name : "<null>";
        }

        public static string SafeTransformName(Transform t)
        {
            return t != null ? t.name : "<null>";
        }

        /// <summary>
        /// Any value other than Back, including out-of-range ones, decodes as Front.
        /// </summary>
        public static BCSCartCouplerSide DecodeCouplerSide(int raw)
        {
            return raw == (int)BCSCartCouplerSide.Back
                ? BCSCartCouplerSide.Back
                : BCSCartCouplerSide.Front;
        }

        /// <summary>
        /// Being attached to anything counts, and only the distance to this chair's attach point
        /// ties the player to it. The radius is clamped to at least 0.01.
        /// </summary>
        public static bool IsPlayerUsingChair(Chair chair, Player player, float radius = 0.35f)
        {
            if (chair == null || player == null || chair.m_attachPoint == null)
            {
                return false;
            }

            if (!player.IsAttached())
            {
                return false;
            }

            float d = Vector3.Distance(player.transform.position, chair.m_attachPoint.position);
            return d <= Mathf.Max(0.01f, radius);
        }

        /// <summary>
        /// Names that don't resolve give -1 and are skipped. For example, layers 8 and 9 give 256 |
        /// 512 = 768.
        /// </summary>
        public static int GetIgnoredLayersMask(string[] layerNames)
        {
            int mask = 0;
            if (layerNames == null)
            {
                return mask;
            }

            for (int i = 0; i < layerNames.Length; i++)
            {
                int layer = LayerMask.NameToLayer(layerNames[i]);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }

            return mask;
        }

        /// <summary>
        /// Same test as IsPlayerUsingChair, with the arguments in the other order and no default
        /// distance.
        /// </summary>
        public static bool IsPlayerAttachedToChair(Player player, Chair chair, float maxDistance)
        {
            if (player == null || chair == null || chair.m_attachPoint == null)
            {
                return false;
            }

            if (!player.IsAttached())
            {
                return false;
            }

            float d = Vector3.Distance(player.transform.position, chair.m_attachPoint.position);
            return d <= Mathf.Max(0.01f, maxDistance);
        }

        public static bool IsLocalPlayerAttachedToChair(Chair chair, float maxDistance)
        {
            return IsPlayerAttachedToChair(Player.m_localPlayer, chair, maxDistance);
        }

        /// <summary>
        /// Walks breadth-first from root through the front and back cart ids looked up in the
        /// registry. It first clears all three collections, so earlier contents are discarded. The
        /// visited set is keyed by cart id, so loops and carts reached from both sides are listed
        /// once. A cart with an empty id is dropped, and its neighbours are not followed.
        /// </summary>
        public static void BuildConnectedCartGraph(
            BCSCartRoot root,
            List<BCSCartRoot> result,
            Queue<BCSCartRoot> queue,
            HashSet<string> visited)
        {
            result.Clear();
            queue.Clear();
            visited.Clear();

            if (root == null)
            {
                return;
            }

            queue.Enqueue(root);

            while (queue.Count > 0)
            {
                BCSCartRoot current = queue.Dequeue();
                if (current == null)
                {
                    continue;
                }

                string cartId = current.GetCartId();
                if (string.IsNullOrEmpty(cartId))
                {
                    continue;
                }

                if (!visited.Add(cartId))
                {
                    continue;
                }

                result.Add(current);

                BCSCartRoot front = BCSCartRegistry.FindById(current.GetFrontCartId());
                BCSCartRoot back = BCSCartRegistry.FindById(current.GetBackCartId());

                if (front != null)
                {
                    queue.Enqueue(front);
                }

                if (back != null)
                {
                    queue.Enqueue(back);
                }
            }
        }

        /// <summary>
        /// Counts listed carts whose id differs from the root's. For a chain A-B-C walked from B,
        /// the result is B, A, C, giving 2. A root with an empty id yields an empty walk and 0.
        /// </summary>
        public static int CountConnectedCartsExcludingRoot(
            BCSCartRoot root,
            List<BCSCartRoot> result,
            Queue<BCSCartRoot> queue,
            HashSet<string> visited)
        {
            BuildConnectedCartGraph(root, result, queue, visited);

            if (root == null)
            {
                return 0;
            }

            string rootCartId = root.GetCartId();
            int count = 0;

            for (int i = 0; i < result.Count; i++)
            {
                BCSCartRoot entry = result[i];
                if (entry == null)
                {
                    continue;
                }

                if (entry.GetCartId() == rootCartId)
                {
                    continue;
                }

                count++;
            }

            return count;
        }

        /// <summary>
        /// Searches the collider's parent chain for any of five component types, and the first
        /// match returns true.
        /// </summary>
        public static bool HasObstacleStopComponent(Collider hit)
        {
            if (hit == null)
            {
                return false;
            }

            if (hit.GetComponentInParent<WearNTear>() != null)
            {
                return true;
            }

            if (hit.GetComponentInParent<MineRock5>() != null)
            {
                return true;
            }

            if (hit.GetComponentInParent<MineRock>() != null)
            {
                return true;
            }

            if (hit.GetComponentInParent<Destructible>() != null)
            {
                return true;
            }

            if (hit.GetComponentInParent<TreeBase>() != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Without a network instance, local Time.time is used, so the two sources do not share a
        /// baseline.
        /// </summary>
        public static double GetNetworkTimeSeconds()
        {
            if (ZNet.instance != null)
            {
                return ZNet.instance.GetTimeSeconds();
            }

            return Time.time;
        }

        public static float GetNetworkTimeSecondsFloat()
        {
            // Casting to float loses precision as the time grows large.
            return (float)GetNetworkTimeSeconds();
        }

        public static bool MatchesName(string a, string b)
        {
            // Either value empty gives false, even when both are empty. Otherwise the comparison
            // is case-sensitive ordinal.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return false;
            }

            return string.Equals(a, b, System.StringComparison.Ordinal);
        }

        public static ZDO GetValidZdo(ZNetView nview)
        {
            if (nview == null || !nview.IsValid())
            {
                return null;
            }

            return nview.GetZDO();
        }

        public static bool IsOwnerSafe(ZNetView nview)
        {
            return nview != null && nview.IsValid() && nview.IsOwner();
        }

        public static void ClaimOwnershipIfNeeded(ZNetView nview)
        {
            if (nview == null || !nview.IsValid())
            {
                return;
            }

            // Ownership is claimed only when not already held.
            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }
        }

        public static bool IsPlacementGhostSafe(GameObject gameObject)
        {
            // Any exception from the check is treated as "not a ghost".
            try
            {
                return Player.IsPlacementGhost(gameObject);
            }
            catch
            {
                return false;
            }
        }

        public static void SetActiveIfChanged(GameObject target, bool active)
        {
            if (target == null)
            {
                return;
            }

            // This compares activeSelf, so an object disabled only by its parent still counts as
            // active here.
            if (target.activeSelf == active)
            {
                return;
            }

            target.SetActive(active);
        }
    }
}
