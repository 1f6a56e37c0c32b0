/*
 * Marks an object with a list of crafting station names it stands in for; Supports checks a given
 * name against that list.
 */
using UnityEngine;

namespace DalmeRia
{
    [DisallowMultipleComponent]
    public class BuilderWorkstation : MonoBehaviour
    {
        public string[] m_supportedBuildStations = new string[]
        {
            "$piece_workbench",
            "$piece_forge",
            "$piece_stonecutter",
            "$piece_artisanstation",
            "$tag_heavyworkbench_bal",
            "$tag_ironworks_bal"
        };

        /// <summary>
        /// Exact, case-sensitive comparison; a null or empty name always returns false.
        /// </summary>
        public bool Supports(string stationName)
        {
            if (string.IsNullOrEmpty(stationName))
            {
                return false;
            }

            for (int i = 0; i < m_supportedBuildStations.Length; i++)
            {
                if (m_supportedBuildStations[i] == stationName)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
