/*
 * Static helpers for the signal code: they turn null names and emitter ids into empty strings,
 * match names, check that a network view has a live ZDO, test distances and prune receivers the
 * registry no longer accepts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    public static class BCSSignalUtility
    {
        public static string SafeSignalName(string signalName)
        {
            return signalName ?? string.Empty;
        }

        public static string SafeEmitterId(string emitterId)
        {
            return emitterId ?? string.Empty;
        }

        public static bool SignalMatches(string ownSignalName, string incomingSignalName)
        {
            // Null or empty on either side never matches, so unnamed emitters and receivers never
            // link; otherwise the comparison is case-sensitive ordinal equality.
            if (string.IsNullOrEmpty(ownSignalName) || string.IsNullOrEmpty(incomingSignalName))
            {
                return false;
            }

            return string.Equals(ownSignalName, incomingSignalName, System.StringComparison.Ordinal);
        }

        public static bool IsValidZNetView(ZNetView nview)
        {
            return nview != null && nview.IsValid() && nview.GetZDO() != null;
        }

        public static bool IsInRange(Vector3 origin, Vector3 target, float range)
        {
            float safeRange = Mathf.Max(0f, BCSCommonUtility.SanitizeFloat(range, 0f));
            // Comparing squared lengths avoids a square root: range 5 gives 25, so a target at
            // offset (3,4,0) has sqrMagnitude 25 and is just in range.
            return (target - origin).sqrMagnitude <= safeRange * safeRange;
        }

        public static void RemoveNullReceivers(List<IBCSSignalReceiver> receivers)
        {
            if (receivers == null)
            {
                return;
            }

            // Walking backwards keeps the indexes of unvisited entries valid when RemoveAt shifts
            // later items down.
            for (int i = receivers.Count - 1; i >= 0; i--)
            {
                if (!BCSSignalRegistry.IsValidReceiver(receivers[i]))
                {
                    receivers.RemoveAt(i);
                }
            }
        }
    }
}
