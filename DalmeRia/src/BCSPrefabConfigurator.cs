/*
 * Static forwarders that hand a prefab to the cart, rail or signal configurator, so prefab setup
 * has one entry point.
 */
using DalmeRia;
using UnityEngine;

namespace DalmeRia
{
    public static class BCSPrefabConfigurator
    {
        public static void ConfigureTrainCart(GameObject prefab)
        {
            BCSCartPrefabConfigurator.Configure(prefab);
        }

        public static void ConfigureRail(GameObject prefab)
        {
            BCSRailPrefabConfigurator.Configure(prefab);
        }


        public static void ConfigureSignalPiece(GameObject prefab)
        {
            BCSSignalPrefabConfigurator.Configure(prefab);
        }
    }
}
