/*
 * Lets a player refuel a SteamEngine through the interact key. The engine is found on this object
 * or a parent at Awake. Hovering shows fuel and gear read from the engine, and a single press
 * passes the player to SteamEngine.AddCoal.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Extensions;
using BepInEx;
using UnityEngine;

namespace SteamBoatMod
{
    public class SteamEngineInteractable : MonoBehaviour, Hoverable, Interactable
    {
        private SteamEngine m_engine;

        private void Awake()
        {
            m_engine = GetComponentInParent<SteamEngine>();
        }

        public string GetHoverText()
        {
            // Without an engine the hover text is empty.
            if (m_engine == null) return "";
            
            float fuel = m_engine.GetFuel();
            string fuelStatus = fuel > 0 
                ? $"{Mathf.CeilToInt(fuel)}/{m_engine.m_maxFuel}" 
                : "<color=red>TOM!</color>";
                
            return "Dampkedel\nKul: " + fuelStatus + "\nGear: " + m_engine.GetThrottleText() + 
                   "\n[<color=yellow><b>E</b></color>] Tilføj kul (+ 20 brændstof per kul)";
        }

        public string GetHoverName()
        {
            return "Dampkedel";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing, so each press adds at most one coal instead of
            // repeating.
            if (hold) return false;

            Player player = user as Player;
            if (player == null || m_engine == null) return false;
            
            // Put Coal in engine
            return m_engine.AddCoal(player);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Using an item directly on the kettle isn't handled; returning false declines it.
            return false;
        }
    }
}
