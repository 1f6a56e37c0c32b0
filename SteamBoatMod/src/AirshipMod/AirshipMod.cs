/*
 * Turns the game's Karve ship into a flying ship by cloning its prefab twice once Jotunn reports
 * prefabs registered: one plain spawnable copy and one copy buildable from the hammer. Awake
 * subscribes to PrefabManager.OnPrefabsRegistered and OnDestroy unsubscribes. The handler confirms
 * the source prefab exists, then registers both clones, each skipped if a prefab of that name
 * already exists. SetupAirship zeroes each clone's sail force and attaches AirshipFlight.
 * AirshipFlight reads T/G/W/S/A/D while the local player is the ship's user or pilot and pushes
 * the rigidbody; otherwise it only lets the ship sink slowly toward the water.
 */
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace AirshipMod
{
    [BepInPlugin("com.talvotor.airship", "Airship Mod", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class AirshipMod : BaseUnityPlugin
    {
        /// <summary>
        /// SpawnPrefabName and PiecePrefabName are the names the two clones are registered under;
        /// SourcePrefabName is the existing prefab both are cloned from, and RegisterAirshipPrefab
        /// checks for it first.
        /// </summary>
        private const string SpawnPrefabName = "Airship";
        private const string PiecePrefabName = "Airship_Piece";
        private const string SourcePrefabName = "Karve";

        private void Awake()
        {
            Logger.LogInfo("[AirshipMod] Starter enkel airship-version baseret på Karve.");
            // If the event fires again, the name checks in RegisterSpawnPrefab and
            // RegisterHammerPiece skip clones that already exist instead of cloning a second time.
            PrefabManager.OnPrefabsRegistered += RegisterAirshipPrefab;
        }

        private void OnDestroy()
        {
            // Detaching the handler keeps the event from calling back into a destroyed plugin
            // instance.
            PrefabManager.OnPrefabsRegistered -= RegisterAirshipPrefab;
        }

        private void RegisterAirshipPrefab()
        {
            // Exceptions from cloning or registration are caught and logged so they don't
            // propagate out of the event handler.
            try
            {
                var source = PrefabManager.Instance.GetPrefab(SourcePrefabName);
                // Without the source prefab neither clone can be made, so both registrations are
                // skipped.
                if (source == null)
                {
                    Logger.LogError($"[AirshipMod] Kunne ikke finde source prefab: {SourcePrefabName}");
                    return;
                }

                RegisterSpawnPrefab();
                RegisterHammerPiece();
            }
            catch (System.Exception ex)
            {
                Logger.LogError($"[AirshipMod] Fejl under registrering: {ex}");
            }
        }

        /// <summary>
        /// Clones the source under SpawnPrefabName with no Piece component, so it can't be built
        /// from the hammer, and registers it with PrefabManager so it exists by name.
        /// </summary>
        private void RegisterSpawnPrefab()
        {
            if (PrefabManager.Instance.GetPrefab(SpawnPrefabName) != null)
                return;

            var spawn = PrefabManager.Instance.CreateClonedPrefab(SpawnPrefabName, SourcePrefabName);
            if (spawn == null)
            {
                Logger.LogError("[AirshipMod] Kunne ikke oprette airship spawn prefab.");
                return;
            }

            SetupAirship(spawn, asPiece: false);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(spawn, true));
        }

        /// <summary>
        /// Same clone-and-setup steps with asPiece true, then registered through PieceManager on
        /// the Hammer table under Misc; Recover = true on each requirement marks those materials as
        /// returned when the piece is removed.
        /// </summary>
        private void RegisterHammerPiece()
        {
            if (PrefabManager.Instance.GetPrefab(PiecePrefabName) != null)
                return;

            var piece = PrefabManager.Instance.CreateClonedPrefab(PiecePrefabName, SourcePrefabName);
            if (piece == null)
            {
                Logger.LogError("[AirshipMod] Kunne ikke oprette airship piece prefab.");
                return;
            }

            SetupAirship(piece, asPiece: true);

            var pieceConfig = new Jotunn.Configs.PieceConfig
            {
                Name = "Luftskib",
                Description = "En Karve ombygget til et luftskib.",
                PieceTable = "Hammer",
                Category = "Misc",
                Requirements = new[]
                {
                    new Jotunn.Configs.RequirementConfig { Item = "FineWood", Amount = 30, Recover = true },
                    new Jotunn.Configs.RequirementConfig { Item = "BronzeNails", Amount = 80, Recover = true },
                    new Jotunn.Configs.RequirementConfig { Item = "DeerHide", Amount = 10, Recover = true }
                }
            };

            PieceManager.Instance.AddPiece(new CustomPiece(piece, true, pieceConfig));
        }

        /// <summary>
        /// Zeroing m_sailForceFactor stops wind from driving the hull, so movement comes only from
        /// AirshipFlight. Each component add is guarded so a clone that already carries Piece or
        /// AirshipFlight doesn't get a second one.
        /// </summary>
        private void SetupAirship(GameObject airship, bool asPiece)
        {
            if (airship == null) return;

            var ship = airship.GetComponent<Ship>();
            if (ship != null)
                ship.m_sailForceFactor = 0f;

            if (asPiece && airship.GetComponent<Piece>() == null)
                airship.AddComponent<Piece>();

            if (airship.GetComponent<AirshipFlight>() == null)
                airship.AddComponent<AirshipFlight>();
        }
    }

    public class AirshipFlight : MonoBehaviour
    {
        /// <summary>
        /// VerticalForce, PassiveFallForce, NeutralLiftForce, ForwardForce and ReverseForce are
        /// accelerations in m/s² applied per physics step through ForceMode.Acceleration.
        /// VerticalImpulse is an instant velocity change in m/s, TurnSpeed is in degrees per
        /// second, and WaterHoverRange is metres above the liquid level.
        /// </summary>
        private const float VerticalForce = 18f;
        private const float VerticalImpulse = 6f;
        private const float PassiveFallForce = 0.15f;
        private const float NeutralLiftForce = 0.35f;
        private const float ForwardForce = 8f;
        private const float ReverseForce = 5f;
        private const float TurnSpeed = 55f;
        private const float WaterHoverRange = 1.5f;

        private Rigidbody m_rigidbody;
        private ZNetView m_nview;
        private Ship m_ship;

        private void Awake()
        {
            m_rigidbody = GetComponent<Rigidbody>();
            m_nview = GetComponent<ZNetView>();
            m_ship = GetComponent<Ship>();

            // Gravity stays on, so lift comes only from the forces added in FixedUpdate. Drag of
            // 0.45 and angularDrag of 2.5 damp drift and spin, and maxAngularVelocity caps
            // rotation at 2 rad/s.
            if (m_rigidbody != null)
            {
                m_rigidbody.useGravity = true;
                m_rigidbody.drag = 0.45f;
                m_rigidbody.angularDrag = 2.5f;
                m_rigidbody.maxAngularVelocity = 2f;
            }
        }

        /// <summary>
        /// The impulses run in Update because GetKeyDown is true only for the frame the key goes
        /// down, and FixedUpdate could miss that frame. Pressing T adds 6 m/s upward once, on top
        /// of the 18 m/s² FixedUpdate adds while T is held; if both keys go down in the same frame,
        /// T wins.
        /// </summary>
        private void Update()
        {
            if (!IsLocalPlayerControllingThisShip())
                return;

            // T=Op, G=Ned - tastatur styring når man sidder på styrepladsen
            if (Input.GetKeyDown(KeyCode.T))
            {
                // Ownership is claimed first so this client holds the ship's network object while
                // it moves it.
                EnsureOwnership();
                if (m_rigidbody != null)
                    m_rigidbody.AddForce(Vector3.up * VerticalImpulse, ForceMode.VelocityChange);
                ShowMessage("Airship op");
            }
            else if (Input.GetKeyDown(KeyCode.G))
            {
                EnsureOwnership();
                if (m_rigidbody != null)
                    m_rigidbody.AddForce(Vector3.down * VerticalImpulse, ForceMode.VelocityChange);
                ShowMessage("Airship ned");
            }
        }

        /// <summary>
        /// Non-pilots only get passive fall, while the pilot's client claims ownership every step
        /// and turns held keys into accelerations. Opposite keys cancel: T and G together fall back
        /// to passive fall, W and S together add no thrust, and A and D together give no turn.
        /// </summary>
        private void FixedUpdate()
        {
            if (m_rigidbody == null || m_nview == null || !m_nview.IsValid())
                return;

            if (!IsLocalPlayerControllingThisShip())
            {
                ApplyPassiveFall();
                return;
            }

            EnsureOwnership();

            bool up = Input.GetKey(KeyCode.T);
            bool down = Input.GetKey(KeyCode.G);
            bool forward = Input.GetKey(KeyCode.W);
            bool backward = Input.GetKey(KeyCode.S);
            bool left = Input.GetKey(KeyCode.A);
            bool right = Input.GetKey(KeyCode.D);

            if (up && !down)
            {
                m_rigidbody.AddForce(Vector3.up * VerticalForce, ForceMode.Acceleration);
            }
            else if (down && !up)
            {
                m_rigidbody.AddForce(Vector3.down * VerticalForce, ForceMode.Acceleration);
            }
            else
            {
                // With neither or both of T/G held and the ship more than 1.5 m above liquid, this
                // 0.15 m/s² pull and the 0.35 m/s² neutral lift below net to 0.2 m/s² upward, on
                // top of gravity.
                ApplyPassiveFall();
            }

            // Ekstra neutral-lift til at modvirke gravitation.
            m_rigidbody.AddForce(Vector3.up * NeutralLiftForce, ForceMode.Acceleration);

            // Thrust follows the hull's facing, and reverse is weaker than forward: 5 versus 8
            // m/s².
            if (forward && !backward)
            {
                m_rigidbody.AddForce(transform.forward * ForwardForce, ForceMode.Acceleration);
            }
            else if (backward && !forward)
            {
                m_rigidbody.AddForce(-transform.forward * ReverseForce, ForceMode.Acceleration);
            }

            // A/D drejer kun.
            float turn = 0f;
            if (left && !right) turn = -1f;
            else if (right && !left) turn = 1f;

            if (turn != 0f)
            {
                // With a 0.02 s fixed step, turning right gives 55 × 0.02 = 1.1° per step.
                // Multiplying onto the current rotation applies the yaw about the ship's own up
                // axis.
                Quaternion rotation = Quaternion.Euler(0f, turn * TurnSpeed * Time.fixedDeltaTime, 0f);
                m_rigidbody.MoveRotation(m_rigidbody.rotation * rotation);
            }
        }

        /// <summary>
        /// Pulls the ship down at 0.15 m/s² only while it is more than 1.5 m above the liquid level
        /// sampled at its position; at or below that height it adds nothing.
        /// </summary>
        private void ApplyPassiveFall()
        {
            float waterLevel = Floating.GetLiquidLevel(transform.position, 1f, LiquidType.All);
            if (transform.position.y <= waterLevel + WaterHoverRange)
                return;

            m_rigidbody.AddForce(Vector3.down * PassiveFallForce, ForceMode.Acceleration);
        }

        /// <summary>
        /// Returns true only when the local player is attached and their player ID matches the
        /// "user" or "pilot" long stored on this ship's ZDO. A missing local player, Ship, valid
        /// view or ZDO gives false. Being attached to something is not enough on its own; the ID
        /// match ties the player to this ship.
        /// </summary>
        private bool IsLocalPlayerControllingThisShip()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !player.IsAttached() || m_ship == null || m_nview == null || !m_nview.IsValid())
                return false;

            ZDO zdo = m_nview.GetZDO();
            if (zdo == null)
                return false;

            long playerId = player.GetPlayerID();
            long user = zdo.GetLong("user", 0L);
            long pilot = zdo.GetLong("pilot", 0L);
            return user == playerId || pilot == playerId;
        }

        /// <summary>
        /// Claims the network object only when the view is valid and not already owned here.
        /// </summary>
        private void EnsureOwnership()
        {
            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
                m_nview.ClaimOwnership();
        }

        /// <summary>
        /// Shows a centre-screen message to the local player; does nothing when there is no local
        /// player.
        /// </summary>
        private void ShowMessage(string message)
        {
            Player player = Player.m_localPlayer;
            if (player != null)
                player.Message(MessageHud.MessageType.Center, message);
        }
    }
}
