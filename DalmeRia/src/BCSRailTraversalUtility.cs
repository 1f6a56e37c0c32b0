/*
 * Moves a point along the rail network by a distance. The point's state is a rail id, a distance
 * from 0 to that rail's length, and a reversed flag. Overshoot past an end is carried into the
 * neighbour resolved on that exit side. Entry at A continues forward, and entry at another side
 * continues backward from the far end. Switch and crossroad pieces are told which side the
 * traveller entered on. TryGetPoseAtOffset uses this to find the world pose a signed distance
 * ahead of or behind a point.
 */
using UnityEngine;

namespace DalmeRia
{
    public static class BCSRailTraversalUtility
    {
        /// <summary>
        /// The caller's reversed value is not updated by this overload.
        /// </summary>
        public static bool TryMoveAlongRail(
            ref string railId,
            ref float distance,
            float deltaDistance,
            bool reversed)
        {
            bool tempReversed = reversed;
            return TryMoveAlongRail(ref railId, ref distance, deltaDistance, ref tempReversed);
        }

        /// <summary>
        /// Returns false on an empty id, a missing rail, a near-zero length, a missing neighbour,
        /// an unresolved entry side, or 256 hops. On failure, railId, distance and reversed may
        /// already reflect a partly completed move.
        /// </summary>
        public static bool TryMoveAlongRail(
            ref string railId,
            ref float distance,
            float deltaDistance,
            ref bool reversed)
        {
            railId = railId ?? string.Empty;
            distance = BCSCommonUtility.SanitizeFloat(distance, 0f);
            // Direction comes only from reversed; the sign of deltaDistance is dropped.
            deltaDistance = Mathf.Abs(BCSCommonUtility.SanitizeFloat(deltaDistance, 0f));

            if (string.IsNullOrEmpty(railId))
            {
                return false;
            }

            // A zero move only clamps the distance to the current rail's length.
            if (deltaDistance <= 0f)
            {
                BCSRailPiece currentRail = BCSRailRegistry.FindById(railId);
                if (currentRail == null)
                {
                    return false;
                }

                distance = Mathf.Clamp(distance, 0f, currentRail.GetLength());
                return true;
            }

            BCSRailPiece rail = BCSRailRegistry.FindById(railId);
            if (rail == null)
            {
                return false;
            }

            float length = rail.GetLength();
            if (length <= 0.001f)
            {
                return false;
            }

            // Example: length 10, distance 8, delta 5 forward gives next 13, so the loop crosses
            // the far end with overflow 3.
            float delta = reversed ? -deltaDistance : deltaDistance;
            float next = distance + delta;

            // Caps hops at 256 so very short or cyclic chains cannot loop forever.
            int guard = 0;
            while ((next < 0f || next > length) && guard < 256)
            {
                guard++;

                bool overNear = next < 0f;
                // Below 0 leaves through the near side; beyond length leaves through the far side.
                BCSRailNodeSide exitSide = overNear ? GetNearExitSide(rail) : GetFarExitSide(rail);
                string neighborId = rail.GetResolvedNeighborRailId(exitSide);

                if (string.IsNullOrEmpty(neighborId))
                {
                    return false;
                }

                BCSRailPiece nextRail = BCSRailRegistry.FindById(neighborId);
                if (nextRail == null)
                {
                    return false;
                }

                // Distance left over past the end crossed, always positive here.
                float overflow = overNear ? -next : (next - length);

                BCSRailNodeSide entrySide;
                if (!TryResolveConnectedEntrySide(rail, exitSide, nextRail, out entrySide))
                {
                    return false;
                }

                rail = nextRail;

                // Entering a switch from B or C tells it which branch side the traveller came in
                // on.
                if (rail.IsSwitchRail() && (entrySide == BCSRailNodeSide.B || entrySide == BCSRailNodeSide.C))
                {
                    rail.EnsureSwitchTraversalBranch(entrySide);
                }

                if (rail.IsCrossroadRail())
                {
                    rail.EnsureCrossroadTraversalPath(entrySide);
                }

                railId = rail.GetRailId();
                if (string.IsNullOrEmpty(railId))
                {
                    return false;
                }

                length = rail.GetLength();
                if (length <= 0.001f)
                {
                    return false;
                }

                // Crossroad uses two independent one-way internal paths.
                // A -> C means travel on C toward its C node.
                // B -> D means travel on D toward its D node.
                // Therefore crossroad never needs reverse traversal when crossing rails.
                if (rail.IsCrossroadRail())
                {
                    next = overflow;
                    reversed = false;
                }
                else if (entrySide == BCSRailNodeSide.A)
                {
                    // Entered at the start: overflow is measured from 0 and travel goes forward.
                    next = overflow;
                    reversed = false;
                }
                else
                {
                    // Entered at the far end: overflow is measured back from the length and travel
                    // is reversed. Example: new length 12, overflow 3 gives next 9 with reversed
                    // true.
                    next = length - overflow;
                    reversed = true;
                }
            }

            if (guard >= 256)
            {
                return false;
            }

            // Clamp guards the final value after float arithmetic.
            distance = Mathf.Clamp(next, 0f, length);
            return true;
        }

        /// <summary>
        /// A negative offset flips the direction for the move. Example: offset -2 with reversed
        /// false moves 2 toward the near end. The pose is then read from the resulting rail and
        /// distance.
        /// </summary>
        public static bool TryGetPoseAtOffset(
            string railId,
            float distance,
            bool reversed,
            float offset,
            out string outRailId,
            out float outDistance,
            out Vector3 pos,
            out Quaternion rot)
        {
            outRailId = railId ?? string.Empty;
            outDistance = BCSCommonUtility.SanitizeFloat(distance, 0f);
            pos = Vector3.zero;
            rot = Quaternion.identity;

            float signedOffset = BCSCommonUtility.SanitizeFloat(offset, 0f);
            bool adjustedReversed = signedOffset < 0f ? !reversed : reversed;

            if (!TryMoveAlongRail(ref outRailId, ref outDistance, Mathf.Abs(signedOffset), ref adjustedReversed))
            {
                return false;
            }

            BCSRailPiece rail = BCSRailRegistry.FindById(outRailId);
            if (rail == null)
            {
                return false;
            }

            return rail.GetPose(outDistance, out pos, out rot);
        }

        /// <summary>
        /// Crossroads exit through their active start side. Every other piece exits backward
        /// through A.
        /// </summary>
        private static BCSRailNodeSide GetNearExitSide(BCSRailPiece rail)
        {
            if (rail == null)
            {
                return BCSRailNodeSide.A;
            }

            if (rail.IsCrossroadRail())
            {
                return rail.GetActiveCrossroadStartSide();
            }

            // Switch rails do NOT route backwards through B/C.
            // Backward traversal across a switch always exits through A.
            return BCSRailNodeSide.A;
        }

        /// <summary>
        /// Crossroads use their active end side and plain rails B. Switches use B when set Left,
        /// otherwise C.
        /// </summary>
        private static BCSRailNodeSide GetFarExitSide(BCSRailPiece rail)
        {
            if (rail == null)
            {
                return BCSRailNodeSide.B;
            }

            if (rail.IsCrossroadRail())
            {
                return rail.GetActiveCrossroadEndSide();
            }

            if (!rail.IsSwitchRail())
            {
                return BCSRailNodeSide.B;
            }

            // Forward exit from a switch follows its current direction: Left leaves through B,
            // otherwise through C.
            return rail.GetSwitchDirection() == BCSRailSwitchDirection.Left
                ? BCSRailNodeSide.B
                : BCSRailNodeSide.C;
        }

        /// <summary>
        /// Picks the node of toRail closest to the exit node, within fromRail.m_nodeSearchRadius
        /// (floored at 0.01). C is checked only on switches and crossroads, D only on crossroads.
        /// Because an equal distance does not replace the best, ties keep the earlier side in A, B,
        /// C, D order.
        /// </summary>
        private static bool TryResolveConnectedEntrySide(
            BCSRailPiece fromRail,
            BCSRailNodeSide fromSide,
            BCSRailPiece toRail,
            out BCSRailNodeSide entrySide)
        {
            entrySide = BCSRailNodeSide.A;

            if (fromRail == null || toRail == null)
            {
                return false;
            }

            Transform fromNode = fromRail.GetTraversalNode(fromSide);
            if (fromNode == null)
            {
                return false;
            }

            float maxDistance = Mathf.Max(0.01f, fromRail.m_nodeSearchRadius);
            float maxDistanceSqr = maxDistance * maxDistance;
            float bestDist = float.MaxValue;
            bool found = false;

            TrySelectEntrySide(fromNode, toRail, BCSRailNodeSide.A, maxDistanceSqr, ref bestDist, ref found, ref entrySide);
            TrySelectEntrySide(fromNode, toRail, BCSRailNodeSide.B, maxDistanceSqr, ref bestDist, ref found, ref entrySide);

            if (toRail.IsSwitchRail() || toRail.IsCrossroadRail())
            {
                TrySelectEntrySide(fromNode, toRail, BCSRailNodeSide.C, maxDistanceSqr, ref bestDist, ref found, ref entrySide);
            }

            if (toRail.IsCrossroadRail())
            {
                TrySelectEntrySide(fromNode, toRail, BCSRailNodeSide.D, maxDistanceSqr, ref bestDist, ref found, ref entrySide);
            }

            return found;
        }

        private static void TrySelectEntrySide(
            Transform fromNode,
            BCSRailPiece toRail,
            BCSRailNodeSide candidateSide,
            float maxDistanceSqr,
            ref float bestDist,
            ref bool found,
            ref BCSRailNodeSide entrySide)
        {
            if (fromNode == null || toRail == null)
            {
                return;
            }

            Transform candidate = toRail.GetTraversalNode(candidateSide);
            if (candidate == null)
            {
                return;
            }

            Vector3 dist = fromNode.position - candidate.position;
            // Squared distance avoids a square root and is compared with the squared radius.
            float distSqr = (dist.x * dist.x) + (dist.y * dist.y) + (dist.z * dist.z);

            if (distSqr > maxDistanceSqr || distSqr >= bestDist)
            {
                return;
            }

            bestDist = distSqr;
            entrySide = candidateSide;
            found = true;
        }
    }
}
