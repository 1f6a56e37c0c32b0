/*
 * After a short delay, a cart placed in the world snaps itself onto a rail once. Start waits, then
 * TrySnap finds the nearest rail point and chooses the facing from the cart's heading. If enabled,
 * it slides the spot along the rail away from other carts, then hands rail id, distance and
 * direction to the cart's BCSCartRoot. Rails are sought first by a downward ray through the cart,
 * then by a radius scan of BCSRailRegistry; spacing checks scan BCSCartRegistry. The two scratch
 * lists are reused across scans instead of creating new lists.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    public class BCSCartRailPlacementSnap : MonoBehaviour
    {
        [Header("Rail Snap")]
        public float m_snapDelay = 0.15f;
        /// <summary>
        /// Used only by the registry fallback: rails whose closest point lies farther than this
        /// from the cart are ignored.
        /// </summary>
        public float m_searchRadius = 1.25f;
        /// <summary>
        /// The ray starts this far above the cart and reaches m_verticalRayDown below it, so with
        /// the defaults it is 3 units long.
        /// </summary>
        public float m_verticalRayUp = 1.0f;
        public float m_verticalRayDown = 2.0f;

        [Header("Cart Spacing")]
        public bool m_preventOverlap = true;
        public float m_minCartSpacing = 1.75f;
        /// <summary>
        /// Number of forward/backward offset pairs FindNonOverlappingDistance tries; values below 1
        /// count as 1.
        /// </summary>
        public int m_spacingSearchSteps = 8;

        /// <summary>
        /// Set before TrySnap runs so this component snaps at most once.
        /// </summary>
        private bool _snapDone;
        private readonly List<BCSCartRoot> _cartScanScratch = new List<BCSCartRoot>(64);
        private readonly List<BCSRailPiece> _railScanScratch = new List<BCSRailPiece>(128);

        /// <summary>
        /// Runs as a coroutine, so the wait completes before the snap.
        /// </summary>
        private IEnumerator Start()
        {
            yield return new WaitForSeconds(Mathf.Max(0f, m_snapDelay));

            if (_snapDone)
            {
                yield break;
            }

            _snapDone = true;
            TrySnap();
        }

        private void TrySnap()
        {
            BCSCartRoot cart = GetComponent<BCSCartRoot>();
            if (cart == null)
            {
                return;
            }

            if (!TryFindRailBelowOrNear(out BCSRailPiece rail, out float distance))
            {
                return;
            }

            if (rail == null || string.IsNullOrEmpty(rail.GetRailId()))
            {
                return;
            }

            // The cart faces against the rail when its flat heading points away from the rail's
            // forward at the snap point.
            bool reversed = ShouldPlaceReversed(rail, distance);

            // Facing was decided at the found point, before any spacing shift moves the distance.
            if (m_preventOverlap)
            {
                distance = FindNonOverlappingDistance(rail, distance);
            }

            // Sets rail, distance and facing in one call, then aligns the cart and tries to couple
            // it with neighbours at the new spot.
            cart.SetRailPosition(rail.GetRailId(), distance, reversed);
            cart.AlignToCurrentRail();
            cart.TryAutoCoupleAfterManualPositionChange();
        }

        private bool TryFindRailBelowOrNear(out BCSRailPiece bestRail, out float bestDistance)
        {
            bestRail = null;
            bestDistance = 0f;

            // The ray runs straight down through the cart's own position; its length is at least
            // 0.1, and trigger colliders are included.
            Vector3 rayStart = transform.position + Vector3.up * Mathf.Max(0f, m_verticalRayUp);
            float rayLength = Mathf.Max(0.1f, m_verticalRayUp + m_verticalRayDown);

            RaycastHit[] hits = Physics.RaycastAll(
                rayStart,
                Vector3.down,
                rayLength,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Collide);

            // Among all ray hits the winner is the rail whose closest point is nearest the cart,
            // not the first collider hit; no radius limit applies in this stage.
            float bestSqDistance = float.MaxValue;

            for (int i = 0; i < hits.Length; i++)
            {
                BCSRailPiece rail = hits[i].collider != null
                    ? hits[i].collider.GetComponentInParent<BCSRailPiece>()
                    : null;

                if (rail == null)
                {
                    continue;
                }

                if (!rail.TryGetClosestDistanceOnRail(
                    transform.position,
                    out float railDistance,
                    out Vector3 closestPoint))
                {
                    continue;
                }

                float sqDistance = (closestPoint - transform.position).sqrMagnitude;

                if (sqDistance < bestSqDistance)
                {
                    bestSqDistance = sqDistance;
                    bestRail = rail;
                    bestDistance = railDistance;
                }
            }

            // A rail found by the ray wins outright; the registry scan below runs only when no hit
            // belonged to a rail that returned a closest point.
            if (bestRail != null)
            {
                return true;
            }

            // With the default radius 1.25 the squared limit is 1.5625, so a rail whose closest
            // point is 1.3 away (1.69 squared) is skipped.
            float radiusSqr = m_searchRadius * m_searchRadius;
            BCSRailRegistry.FillAll(_railScanScratch);

            for (int i = 0; i < _railScanScratch.Count; i++)
            {
                BCSRailPiece rail = _railScanScratch[i];
                if (rail == null)
                {
                    continue;
                }

                if (!rail.TryGetClosestDistanceOnRail(
                    transform.position,
                    out float distance,
                    out Vector3 closestPoint))
                {
                    continue;
                }

                float sqDistance = (closestPoint - transform.position).sqrMagnitude;

                if (sqDistance > radiusSqr)
                {
                    continue;
                }

                if (sqDistance < bestSqDistance)
                {
                    bestSqDistance = sqDistance;
                    bestRail = rail;
                    bestDistance = distance;
                }
            }

            return bestRail != null;
        }

        private bool ShouldPlaceReversed(BCSRailPiece rail, float distance)
        {
            if (!rail.TryGetForwardAtDistance(distance, out Vector3 railForward))
            {
                railForward = rail.transform.forward;
            }

            Vector3 cartForward = transform.forward;

            railForward.y = 0f;
            cartForward.y = 0f;

            // A nearly vertical heading (flat length of 0.01 or less) gives no usable direction,
            // so the cart is placed unreversed.
            if (railForward.sqrMagnitude <= 0.0001f ||
                cartForward.sqrMagnitude <= 0.0001f)
            {
                return false;
            }

            railForward.Normalize();
            cartForward.Normalize();

            // A negative dot means the headings differ by more than 90 degrees; exactly
            // perpendicular counts as not reversed.
            return Vector3.Dot(cartForward, railForward) < 0f;
        }

        private float FindNonOverlappingDistance(BCSRailPiece rail, float desiredDistance)
        {
            float railLength = rail.GetLength();

            // A rail with no measurable length skips both clamping and the search.
            if (railLength <= 0.001f)
            {
                return desiredDistance;
            }

            desiredDistance = Mathf.Clamp(desiredDistance, 0f, railLength);

            if (IsDistanceFree(rail, desiredDistance))
            {
                return desiredDistance;
            }

            // Example with desired 3, spacing 1.75, length 10: tries 4.75, then 1.25, then 6.5,
            // then -0.5 clamped to 0, and so on, returning the first free spot; near the rail ends
            // clamped candidates repeat.
            float step = Mathf.Max(0.25f, m_minCartSpacing);
            int searchSteps = Mathf.Max(1, m_spacingSearchSteps);

            for (int i = 1; i <= searchSteps; i++)
            {
                float offset = step * i;

                float forward = Mathf.Clamp(
                    desiredDistance + offset,
                    0f,
                    railLength);

                if (IsDistanceFree(rail, forward))
                {
                    return forward;
                }

                float backward = Mathf.Clamp(
                    desiredDistance - offset,
                    0f,
                    railLength);

                if (IsDistanceFree(rail, backward))
                {
                    return backward;
                }
            }

            // If no candidate is free, the cart keeps the clamped desired distance even though it
            // overlaps another cart.
            return desiredDistance;
        }

        private bool IsDistanceFree(BCSRailPiece rail, float distance)
        {
            string railId = rail.GetRailId();

            // Without a rail id no cart can be matched, so every distance counts as free.
            if (string.IsNullOrEmpty(railId))
            {
                return true;
            }

            // Refilled on each call, so every candidate distance is checked against the current
            // set of registered carts.
            BCSCartRegistry.FillAll(_cartScanScratch);

            for (int i = 0; i < _cartScanScratch.Count; i++)
            {
                BCSCartRoot other = _cartScanScratch[i];

                // The cart being placed is skipped by its GameObject so it does not block its own
                // spot.
                if (other == null || other.gameObject == gameObject)
                {
                    continue;
                }

                if (other.GetCurrentRailId() != railId)
                {
                    continue;
                }

                float otherDistance = other.GetDistanceOnRail();

                // Spacing below 0.1 is raised to 0.1; a cart exactly m_minCartSpacing away counts
                // as free.
                if (Mathf.Abs(otherDistance - distance) < Mathf.Max(0.1f, m_minCartSpacing))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
