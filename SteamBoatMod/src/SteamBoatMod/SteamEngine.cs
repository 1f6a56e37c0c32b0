/*
 * Drives a ship with a coal-fired engine whose state lives on the ship's ZDO: an integer throttle
 * from -2 to 4 under "steam_throttle" and a fuel amount under "fuel". Writes go through
 * SetThrottle and SetFuel. These clamp the value, claim ownership and broadcast an RPC, and each
 * receiving handler clamps again and stores the value in the ZDO. Update lets the seated pilot
 * step the throttle with W/S/Space. FixedUpdate pushes the rigidbody by the throttle and, on the
 * owner only, burns one fuel unit per interval. AddCoal, called from SteamEngineInteractable,
 * turns one coal item into 20 fuel.
 */
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace SteamBoatMod
{
    public class SteamEngine : MonoBehaviour
    {
        private Ship m_ship;
        private ZNetView m_nview;
        private Rigidbody m_rigidbody;

        public float m_maxFuel = 100f;
        public float m_engineForce = 1.0f;
        
        /// <summary>
        /// Seconds accumulated since the last fuel unit burned; this timer is local to this client,
        /// is not synced, and resets to 0 after each burn.
        /// </summary>
        private float m_fuelTimer = 0f;

        // Throttle: -2 (baglæns) til 4 (fuld fart)
        private const int MinThrottle = -2;
        private const int MaxThrottle = 4;

        private void Awake()
        {
            m_ship = GetComponent<Ship>();
            m_nview = GetComponent<ZNetView>();
            m_rigidbody = GetComponent<Rigidbody>();

            // The RPC handlers are registered under the names SetThrottle and SetFuel invoke;
            // without a view neither value can change.
            if (m_nview != null)
            {
                m_nview.Register<int>("SetThrottleRPC", RPC_SetThrottle);
                m_nview.Register<float>("SetFuelRPC", RPC_SetFuel);
            }
        }

        private void Update()
        {
            if (m_nview == null || !m_nview.IsValid())
                return;

            if (m_ship == null)
                return;

            HandleThrottleInput();

            // Debug info med Left Ctrl + Left Shift + D
            if (Input.GetKey(KeyCode.LeftControl) && Input.GetKey(KeyCode.LeftShift) && Input.GetKeyDown(KeyCode.D))
            {
                ShowDebugInfo();
            }
        }

        private void FixedUpdate()
        {
            if (m_nview == null || !m_nview.IsValid())
                return;

            if (m_ship == null || m_rigidbody == null)
                return;

            ShipControlls controlls = m_ship.m_shipControlls;
            // With no valid user at the controls the throttle is reset to 0, so a ship left
            // running stops once the pilot leaves. This check runs every physics step but writes
            // only when the throttle isn't already 0.
            if (controlls == null || !controlls.HaveValidUser())
            {
                if (GetThrottle() != 0)
                    SetThrottle(0);
                return;
            }

            int throttle = GetThrottle();
            if (throttle == 0)
                return; // Stop

            // An empty tank forces the throttle to 0. Only the owner shows the message, so the
            // client driving fuel state is the one that reports it.
            if (GetFuel() <= 0)
            {
                SetThrottle(0);
                if (m_nview.IsOwner())
                    MessagePilot("Dampmotoren løb tør for kul.");
                return;
            }

            // Force is applied on every client that reaches here, but fuel burns only on the
            // owner, so fuel drops once per interval however many clients have the ship loaded.
            ApplyEngineForce(throttle);
            
            if (m_nview.IsOwner())
                BurnFuel(throttle);
        }

        /// <summary>
        /// Only the local player seated at this ship's controls can change the throttle, and
        /// ownership is claimed before any change. W and S step the throttle by one, clamped in
        /// SetThrottle, so W at gear 4 stays at 4; both keys refuse to act when the tank is empty.
        /// </summary>
        private void HandleThrottleInput()
        {
            if (!IsLocalPlayerPilot())
                return;

            Player player = Player.m_localPlayer;
            if (player == null) return;
            
            EnsureOwnership();

            // W = Speed Up
            if (Input.GetKeyDown(KeyCode.W))
            {
                float currentFuel = GetFuel();
                if (currentFuel <= 0f)
                {
                    MessagePilot("Dampmotoren har ikke kul. Tilføj kul ved at interagere med kedlen.");
                    return;
                }
                
                SetThrottle(GetThrottle() + 1);
                // Fuel is shown rounded up; for example, 12.3 displays as 13/100.
                MessagePilot($"Dampmotor: {GetThrottleText()} (Kul: {Mathf.CeilToInt(currentFuel)}/{m_maxFuel})");
            }
            // S = Slow Down
            if (Input.GetKeyDown(KeyCode.S))
            {
                float currentFuel = GetFuel();
                if (currentFuel <= 0f)
                {
                    MessagePilot("Dampmotoren har ikke kul. Tilføj kul ved at interagere med kedlen.");
                    return;
                }
                
                SetThrottle(GetThrottle() - 1);
                MessagePilot($"Dampmotor: {GetThrottleText()} (Kul: {Mathf.CeilToInt(currentFuel)}/{m_maxFuel})");
            }
            // Space = Stop
            if (Input.GetKeyDown(KeyCode.Space))
            {
                SetThrottle(0);
                MessagePilot("Dampmotor stoppet.");
            }
            // Q = Debug
            if (Input.GetKeyDown(KeyCode.Q))
            {
                // Q prints the parts IsLocalPlayerPilot is built from: the controls' valid-user
                // state and whether the player is attached, alongside the combined result.
                ShipControlls c = m_ship?.m_shipControlls;
                bool hasUser = c != null && c.HaveValidUser();
                bool isAttached = player.IsAttached();
                
                MessagePilot($"DEBUG: HasValidUser={hasUser}, IsAttached={isAttached}, IsPilot={IsLocalPlayerPilot()}");
            }
        }

        /// <summary>
        /// The acceleration along the hull's facing is direction × GetThrottlePower(|throttle|) ×
        /// m_engineForce × reverse factor. With m_engineForce at 1, throttle 3 gives 2.4 m/s² and
        /// throttle -2 gives -(1.5 × 0.5) = -0.75 m/s². Throttle 0 never reaches here because
        /// FixedUpdate returns first.
        /// </summary>
        private void ApplyEngineForce(int throttle)
        {
            float moveDir = throttle > 0 ? 1f : -1f;
            int absThrottle = Mathf.Abs(throttle);
            float power = GetThrottlePower(absThrottle);
            
            float reverseMultiplier = throttle < 0 ? 0.5f : 1.0f; // Halv kraft bagud

            Vector3 force = transform.forward * moveDir * power * m_engineForce * reverseMultiplier;
            m_rigidbody.AddForce(force, ForceMode.Acceleration);
        }

        /// <summary>
        /// ApplyEngineForce passes the absolute throttle, so only 1 to 4 arrive from there; power
        /// rises faster than the gear number, and the default 1.0 covers any other value.
        /// </summary>
        private float GetThrottlePower(int throttle)
        {
            switch (throttle)
            {
                case 1: return 0.8f;
                case 2: return 1.5f;
                case 3: return 2.4f;
                case 4: return 4.0f;
                default: return 1.0f;
            }
        }

        /// <summary>
        /// Inside FixedUpdate, Time.deltaTime is the fixed step, so the timer counts physics time.
        /// At gear 4 one unit burns every 2 s, so 100 fuel lasts about 200 s; at gear 1 it's every
        /// 8 s, about 800 s. The timer resets to 0 rather than subtracting the interval, so any
        /// overshoot is dropped.
        /// </summary>
        private void BurnFuel(int throttle)
        {
            float burnInterval = GetBurnInterval(throttle);
            m_fuelTimer += Time.deltaTime;
            
            if (m_fuelTimer >= burnInterval)
            {
                m_fuelTimer = 0f;
                SetFuel(GetFuel() - 1f);
                MessagePilot($"Dampmotor brugte 1 kul. Kul tilbage: {Mathf.CeilToInt(GetFuel())}/{m_maxFuel}");
                
                if (GetFuel() <= 0)
                {
                    SetThrottle(0);
                    MessagePilot("Dampmotoren stoppede. Ikke mere kul.");
                }
            }
        }

        /// <summary>
        /// Seconds per fuel unit by absolute gear, so reverse gear 2 burns at the same rate as
        /// forward gear 2, one unit every 5 s.
        /// </summary>
        private float GetBurnInterval(int throttle)
        {
            switch (Mathf.Abs(throttle))
            {
                case 1: return 8f;
                case 2: return 5f;
                case 3: return 3f;
                case 4: return 2f;
                default: return 8f;
            }
        }

        /// <summary>
        /// True when either the "user" or "pilot" long on the ZDO is non-zero, meaning someone is
        /// recorded at the controls; it doesn't check who.
        /// </summary>
        private bool HasPilot()
        {
            if (m_nview == null || !m_nview.IsValid()) return false;
            ZDO zdo = m_nview.GetZDO();
            if (zdo == null) return false;
            
            bool hasUser = zdo.GetLong("user", 0L) != 0L;
            bool hasPilot = zdo.GetLong("pilot", 0L) != 0L;
            return hasUser || hasPilot;
        }

        /// <summary>
        /// Unlike HasPilot, this matches the local player's ID against the "user" field only. It
        /// also requires HaveValidUser and that the player is attached.
        /// </summary>
        private bool IsLocalPlayerPilot()
        {
            Player player = Player.m_localPlayer;
            if (player == null || m_ship == null) return false;
            ShipControlls c = m_ship.m_shipControlls;
            if (c == null) return false;
            return c.HaveValidUser() && player.IsAttached() && m_nview.GetZDO().GetLong("user", 0L) == player.GetPlayerID();
        }

        /// <summary>
        /// Claims this view, and also the Ship's own ZNetView when that one isn't owned here.
        /// </summary>
        private void EnsureOwnership()
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            m_nview.ClaimOwnership();
            if (m_ship != null)
            {
                ZNetView shipNView = m_ship.GetComponent<ZNetView>();
                if (shipNView != null && !shipNView.IsOwner())
                    shipNView.ClaimOwnership();
            }
        }

        /// <summary>
        /// The message goes to the local player whenever anyone is recorded at the controls, not
        /// only when the local player is that pilot.
        /// </summary>
        private void MessagePilot(string message)
        {
            Player player = Player.m_localPlayer;
            if (player != null && HasPilot())
                player.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// Reads the synced ZDO value; it defaults to 0, meaning stopped, when the value is unset
        /// or the view is invalid.
        /// </summary>
        public int GetThrottle()
        {
            if (m_nview == null || !m_nview.IsValid()) return 0;
            return m_nview.GetZDO().GetInt("steam_throttle", 0);
        }

        /// <summary>
        /// The throttle is clamped to -2..4 before sending, so GetThrottle()+1 at 4 stays 4 and
        /// GetThrottle()-1 at -2 stays -2. The RPC goes to everybody, and each receiver writes the
        /// ZDO itself.
        /// </summary>
        public void SetThrottle(int throttle)
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            
            throttle = Mathf.Clamp(throttle, MinThrottle, MaxThrottle);
            
            m_nview.ClaimOwnership();
            if (m_ship != null)
            {
                ZNetView shipNView = m_ship.GetComponent<ZNetView>();
                if (shipNView != null)
                    shipNView.ClaimOwnership();
            }
            
            m_nview.InvokeRPC(ZNetView.Everybody, "SetThrottleRPC", throttle);
        }

        /// <summary>
        /// Clamps again because the value arrives over the network; the sender is not checked.
        /// </summary>
        private void RPC_SetThrottle(long sender, int throttle)
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            
            throttle = Mathf.Clamp(throttle, MinThrottle, MaxThrottle);
            m_nview.GetZDO().Set("steam_throttle", throttle);
        }

        // Debug: Show current state
        private void ShowDebugInfo()
        {
            // The lines are joined into one multi-line string and shown through MessagePilot, so
            // it appears only while someone is recorded at the controls.
            string info = "=== DAMPMOTOR DEBUG ===\n";
            info += $"Throttle: {GetThrottle()}\n";
            info += $"Kul: {Mathf.CeilToInt(GetFuel())}/{m_maxFuel}\n";
            info += $"HasPilot: {HasPilot()}\n";
            info += $"IsLocalPlayerPilot: {IsLocalPlayerPilot()}\n";
            info += $"IsOwner: {m_nview != null && m_nview.IsOwner()}\n";
            info += $"IsValid: {m_nview != null && m_nview.IsValid()}\n";
            
            if (m_nview != null && m_nview.IsValid())
            {
                ZDO zdo = m_nview.GetZDO();
                if (zdo != null)
                {
                    info += $"User ID: {zdo.GetLong("user", 0L)}\n";
                    info += $"Pilot ID: {zdo.GetLong("pilot", 0L)}\n";
                }
            }
            
            MessagePilot(info);
        }
        
        /// <summary>
        /// Examples: 3 gives "Frem 3/4", -1 gives "Bak 1/2", and 0 gives "Stop".
        /// </summary>
        public string GetThrottleText()
        {
            int throttle = GetThrottle();
            if (throttle == 0)
                return "Stop";
            else if (throttle > 0)
                return $"Frem {throttle}/{MaxThrottle}";
            else
                return $"Bak {Mathf.Abs(throttle)}/{Mathf.Abs(MinThrottle)}";
        }

        /// <summary>
        /// Fuel defaults to 0 when never set, so a freshly built ship starts empty until coal is
        /// added.
        /// </summary>
        public float GetFuel()
        {
            if (m_nview == null || !m_nview.IsValid()) return 0f;
            return m_nview.GetZDO().GetFloat("fuel", 0f);
        }

        /// <summary>
        /// Unlike SetThrottle, this claims only this view and not the Ship's.
        /// </summary>
        public void SetFuel(float fuel)
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            
            fuel = Mathf.Clamp(fuel, 0f, m_maxFuel);
            
            m_nview.ClaimOwnership();
            m_nview.InvokeRPC(ZNetView.Everybody, "SetFuelRPC", fuel);
        }

        /// <summary>
        /// Clamps again to 0..m_maxFuel before storing, since the value comes over the network.
        /// </summary>
        private void RPC_SetFuel(long sender, float fuel)
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            fuel = Mathf.Clamp(fuel, 0f, m_maxFuel);
            m_nview.GetZDO().Set("fuel", fuel);
        }

        /// <summary>
        /// Each call consumes exactly one coal item and adds 20 fuel. SetFuel clamps at m_maxFuel,
        /// so at 90/100 one coal fills the tank to 100 and the other 10 is lost. A full tank or no
        /// coal returns false without touching the inventory.
        /// </summary>
        public bool AddCoal(Player player)
        {
            if (player == null) return false;
            
            if (GetFuel() >= m_maxFuel)
            {
                player.Message(MessageHud.MessageType.Center, "Dampbåden er allerede fuld af kul.");
                return false;
            }

            // Find Coal fra inventory
            ItemDrop.ItemData coalItem = FindCoal(player);
            if (coalItem == null)
            {
                player.Message(MessageHud.MessageType.Center, "Du skal have kul i dit inventar.");
                return false;
            }

            // Fjern coal
            player.GetInventory().RemoveItem(coalItem, 1);
            
            // Tilføj fuel - 20 fuel per kul
            SetFuel(GetFuel() + 20f);
            player.Message(MessageHud.MessageType.Center, $"Dampbåd fyldt: {Mathf.CeilToInt(GetFuel())}/{m_maxFuel} kul");
            
            return true;
        }

        /// <summary>
        /// Returns the first inventory item whose drop prefab is named Coal, or whose shared name
        /// is "$item_coal", "Coal" or "Kul", all compared case-insensitively. Items without shared
        /// data are skipped, and null means nothing matched.
        /// </summary>
        private ItemDrop.ItemData FindCoal(Player player)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item == null || item.m_shared == null) continue;
                
                // Check drop prefab name (mest reliable)
                if (item.m_dropPrefab != null && item.m_dropPrefab.name.Equals("Coal", System.StringComparison.OrdinalIgnoreCase))
                    return item;
                
                // Check shared name
                if (item.m_shared.m_name.Equals("$item_coal", System.StringComparison.OrdinalIgnoreCase) ||
                    item.m_shared.m_name.Equals("Coal", System.StringComparison.OrdinalIgnoreCase) ||
                    item.m_shared.m_name.Equals("Kul", System.StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            
            return null;
        }
    }
}
