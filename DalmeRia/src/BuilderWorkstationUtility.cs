/*
 * Extends CraftingStation's three static lookups with Harmony postfixes so that stations carrying
 * a BuilderWorkstation component also count. The two single-result lookups fall back to the
 * nearest supported station only when the original found none. The list lookup always appends
 * supported stations in range, skipping ones already listed. Each lookup scans
 * CraftingStation.m_allStations and keeps a station only when its BuilderWorkstation supports the
 * requested name.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DalmeRia
{
    [HarmonyPatch(typeof(CraftingStation), "HaveBuildStationInRange")]
    public static class BuilderWorkstation_HaveBuildStationInRange_Patch
    {
        /// <summary>
        /// Harmony binds these parameters by name to the original method. A station the original
        /// already returned wins, even when a supported station is nearer.
        /// </summary>
        private static void Postfix(string name, Vector3 point, ref CraftingStation __result)
        {
            if (__result != null)
            {
                return;
            }

            __result = BuilderWorkstationUtility.HaveBuildStationInRange(name, point);
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "FindClosestStationInRange")]
    public static class BuilderWorkstation_FindClosestStationInRange_Patch
    {
        private static void Postfix(string name, Vector3 point, float range, ref CraftingStation __result)
        {
            if (__result != null)
            {
                return;
            }

            __result = BuilderWorkstationUtility.FindClosestStationInRange(name, point, range);
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "FindStationsInRange")]
    public static class BuilderWorkstation_FindStationsInRange_Patch
    {
        /// <summary>
        /// Runs after the original has filled the list, so vanilla matches come first and supported
        /// stations follow.
        /// </summary>
        private static void Postfix(string name, Vector3 point, float range, List<CraftingStation> stations)
        {
            BuilderWorkstationUtility.FindStationsInRange(name, point, range, stations);
        }
    }

    public static class BuilderWorkstationUtility
    {
        public static CraftingStation HaveBuildStationInRange(string requiredStationName, Vector3 point)
        {
            CraftingStation best = null;
            // The best == null check below makes this starting value irrelevant to which station
            // wins.
            float bestDistance = 999999f;

            foreach (CraftingStation station in CraftingStation.m_allStations)
            {
                if (!IsValidSupportedStation(station, requiredStationName))
                {
                    continue;
                }

                // Each station's own build range applies here, not a caller-supplied range.
                float range = station.GetStationBuildRange();
                Vector3 flatPoint = point;
                // The point is lifted to the station's height, so only horizontal distance counts:
                // a point 40 units straight above a station measures 0 here.
                flatPoint.y = station.transform.position.y;

                // A station whose distance equals its range exactly is excluded, because only
                // distances strictly below the range pass.
                float distance = Vector3.Distance(station.transform.position, flatPoint);
                if (distance >= range)
                {
                    continue;
                }

                if (best == null || distance < bestDistance)
                {
                    best = station;
                    bestDistance = distance;
                }
            }

            return best;
        }

        public static CraftingStation FindClosestStationInRange(string requiredStationName, Vector3 point, float range)
        {
            CraftingStation best = null;
            float bestDistance = 999999f;

            foreach (CraftingStation station in CraftingStation.m_allStations)
            {
                if (!IsValidSupportedStation(station, requiredStationName))
                {
                    continue;
                }

                // This lookup uses full 3D distance, so the point 40 units above a station
                // measures 40 here against the caller's range.
                float distance = Vector3.Distance(station.transform.position, point);
                if (distance >= range)
                {
                    continue;
                }

                if (best == null || distance < bestDistance)
                {
                    best = station;
                    bestDistance = distance;
                }
            }

            return best;
        }

        public static void FindStationsInRange(string requiredStationName, Vector3 point, float range, List<CraftingStation> stations)
        {
            if (stations == null)
            {
                return;
            }

            foreach (CraftingStation station in CraftingStation.m_allStations)
            {
                if (!IsValidSupportedStation(station, requiredStationName))
                {
                    continue;
                }

                float distance = Vector3.Distance(station.transform.position, point);
                if (distance >= range)
                {
                    continue;
                }

                // A station the original already added is not added a second time.
                if (!stations.Contains(station))
                {
                    stations.Add(station);
                }
            }
        }

        private static bool IsValidSupportedStation(CraftingStation station, string requiredStationName)
        {
            // A null station or an empty required name never matches.
            if (station == null || string.IsNullOrEmpty(requiredStationName))
            {
                return false;
            }

            BuilderWorkstation bws = station.GetComponent<BuilderWorkstation>();
            if (bws == null)
            {
                return false;
            }

            // Whether a station counts is decided entirely by its BuilderWorkstation's Supports
            // for the requested name.
            return bws.Supports(requiredStationName);
        }
    }
}
