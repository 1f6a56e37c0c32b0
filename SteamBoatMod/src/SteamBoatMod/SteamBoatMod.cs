using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace SteamBoatMod
{
    /// <summary>
    /// Registers a Karve with a steam engine as a hammer piece. SteamEngine goes on the root, next to
    /// Ship, ZNetView and Rigidbody; the boiler is a child with a collider so it can be hovered.
    /// </summary>
    [BepInPlugin("com.talvotor.steamboat", "SteamBoat Mod", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class SteamBoatMod : BaseUnityPlugin
    {
        private const string PiecePrefabName = "SteamBoat_Piece";
        private const string SourcePrefabName = "Karve";

        private void Awake()
        {
            Logger.LogInfo("[SteamBoatMod] Starter dampbåd baseret på Karve.");
            PrefabManager.OnPrefabsRegistered += RegisterSteamBoat;
        }

        private void OnDestroy()
        {
            PrefabManager.OnPrefabsRegistered -= RegisterSteamBoat;
        }

        private void RegisterSteamBoat()
        {
            // The event comes once per world load; the clone is kept, so it is made only once.
            if (PrefabManager.Instance.GetPrefab(PiecePrefabName) != null)
                return;

            var boat = PrefabManager.Instance.CreateClonedPrefab(PiecePrefabName, SourcePrefabName);
            if (boat == null)
            {
                Logger.LogError($"[SteamBoatMod] Kunne ikke finde source prefab: {SourcePrefabName}");
                return;
            }

            boat.AddComponent<SteamEngine>();

            var boiler = new GameObject("SteamBoiler");
            boiler.layer = boat.layer;
            boiler.transform.SetParent(boat.transform, false);
            boiler.transform.localPosition = new Vector3(0f, 1f, 1f);
            boiler.AddComponent<BoxCollider>();
            boiler.AddComponent<SteamEngineInteractable>();

            var pieceConfig = new Jotunn.Configs.PieceConfig
            {
                Name = "Dampbåd",
                Description = "En Karve med dampmaskine. Fyres med kul.",
                PieceTable = "Hammer",
                Category = "Misc",
                Requirements = new[]
                {
                    new Jotunn.Configs.RequirementConfig { Item = "FineWood", Amount = 30, Recover = true },
                    new Jotunn.Configs.RequirementConfig { Item = "BronzeNails", Amount = 80, Recover = true },
                    new Jotunn.Configs.RequirementConfig { Item = "Iron", Amount = 10, Recover = true }
                }
            };

            PieceManager.Instance.AddPiece(new CustomPiece(boat, true, pieceConfig));
        }
    }
}
