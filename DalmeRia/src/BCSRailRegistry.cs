/*
 * Keeps a static map from rail id to BCSRailPiece. Rails are stored under the id from GetRailId.
 * Lookups and listings evict entries whose component is destroyed or inactive, or whose ZNetView
 * has no valid ZDO. Periodic scans run at most once every CleanupInterval seconds of Time.time.
 * CleanupInvalidReferences and GetRailCount scan immediately. The map is shared by every caller
 * and no lock guards it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    public static class BCSRailRegistry
    {
        private static readonly Dictionary<string, BCSRailPiece> RailsById =
            new Dictionary<string, BCSRailPiece>();

        private static readonly List<string> RemoveKeysScratch =
            new List<string>(64);

        private static float _nextCleanupTime;
        private const float CleanupInterval = 5.0f;

        public static void Register(BCSRailPiece rail)
        {
            CleanupInvalidReferencesIfNeeded();

            if (!IsValidRail(rail))
                return;

            string railId = rail.GetRailId();
            if (string.IsNullOrEmpty(railId))
                return;

            // The indexer overwrites an existing entry, so a later rail with the same id replaces
            // the earlier one.
            RailsById[railId] = rail;
        }

        public static void Unregister(BCSRailPiece rail)
        {
            if (rail == null)
                return;

            string railId = rail.GetRailId();
            if (string.IsNullOrEmpty(railId))
                return;

            BCSRailPiece storedRail;
            // Removes the entry only if it is this exact instance, so an older rail with the same
            // id cannot drop a newer one.
            if (RailsById.TryGetValue(railId, out storedRail) && storedRail == rail)
                RailsById.Remove(railId);
        }

        public static BCSRailPiece FindById(string railId)
        {
            if (string.IsNullOrEmpty(railId))
                return null;

            BCSRailPiece rail;
            if (!RailsById.TryGetValue(railId, out rail))
                return null;

            // A stale entry is evicted at lookup time, without waiting for the periodic scan.
            if (!IsValidRail(rail))
            {
                RailsById.Remove(railId);
                return null;
            }

            return rail;
        }

        public static ICollection<BCSRailPiece> GetAll()
        {
            CleanupInvalidReferencesIfNeeded();
            // Returns the live Values view, not a copy. Changing the dictionary while a caller
            // enumerates it throws InvalidOperationException; FillAll copies instead.
            return RailsById.Values;
        }

        public static void FillAll(List<BCSRailPiece> result)
        {
            if (result == null)
                return;

            result.Clear();
            CleanupInvalidReferencesIfNeeded();

            foreach (BCSRailPiece rail in RailsById.Values)
            {
                if (rail != null)
                    result.Add(rail);
            }
        }

        public static void CleanupInvalidReferencesIfNeeded()
        {
            // _nextCleanupTime starts at 0, so the first call always scans. For example, a scan at
            // Time.time 12.3 makes calls skip until 17.3.
            if (Time.time < _nextCleanupTime)
                return;

            _nextCleanupTime = Time.time + CleanupInterval;
            CleanupInvalidReferences();
        }

        public static void CleanupInvalidReferences()
        {
            // Keys are collected first because removing from a Dictionary while enumerating it
            // would invalidate the enumerator.
            RemoveKeysScratch.Clear();

            foreach (KeyValuePair<string, BCSRailPiece> kv in RailsById)
            {
                if (!IsValidRail(kv.Value))
                    RemoveKeysScratch.Add(kv.Key);
            }

            for (int i = 0; i < RemoveKeysScratch.Count; i++)
                RailsById.Remove(RemoveKeysScratch[i]);

            RemoveKeysScratch.Clear();
        }

        public static void ClearAll()
        {
            RailsById.Clear();
            RemoveKeysScratch.Clear();
        }

        public static int GetRailCount()
        {
            // Forces a full scan, unlike GetRawRailCount, which may count stale entries.
            CleanupInvalidReferences();
            return RailsById.Count;
        }

        public static int GetRawRailCount()
        {
            return RailsById.Count;
        }

        private static bool IsValidRail(BCSRailPiece rail)
        {
            if (rail == null)
                return false;

            try
            {
                // Inactive rails count as invalid, so they are evicted, not just skipped.
                if (!rail.gameObject.activeInHierarchy)
                    return false;

                ZNetView nv = rail.GetComponent<ZNetView>();
                return nv != null && nv.IsValid() && nv.GetZDO() != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
