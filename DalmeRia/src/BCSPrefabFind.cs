/*
 * Small helpers for setting up prefabs: fetch or add a component, destroy an object immediately,
 * find a descendant by name, and warn when a lookup came back empty.
 */
using UnityEngine;

namespace DalmeRia
{
    public static class BCSPrefabFind
    {
        public static T GetOrAdd<T>(GameObject prefab) where T : Component
        {
            T component = prefab.GetComponent<T>();
            return component != null ? component : prefab.AddComponent<T>();
        }

        public static void DestroyIfExists(Object obj)
        {
            if (obj != null)
            {
                // DestroyImmediate removes the object at once rather than at frame end, so later
                // lookups in the same setup no longer see it.
                Object.DestroyImmediate(obj);
            }
        }

        public static Transform FindTransformDeep(GameObject prefab, string childName)
        {
            if (prefab == null || string.IsNullOrEmpty(childName))
            {
                return null;
            }

            // Includes inactive children and the root itself; the first name match in hierarchy
            // order wins, so with duplicate names the earliest one is returned.
            Transform[] all = prefab.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].name == childName)
                {
                    return all[i];
                }
            }

            return null;
        }

        public static GameObject FindGameObjectDeep(GameObject prefab, string childName)
        {
            Transform t = FindTransformDeep(prefab, childName);
            return t != null ? t.gameObject : null;
        }

        public static void WarnIfMissing(Object obj, GameObject prefab, string name)
        {
            // Stays silent when the prefab itself is null.
            if (obj == null && prefab != null)
            {
                Debug.LogWarning("[BCS] Missing " + name + " on " + prefab.name);
            }
        }
    }
}
