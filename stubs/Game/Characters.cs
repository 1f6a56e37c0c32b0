// Stand-in for the game's characters and player: hover and interaction through Hoverable and
// Interactable, an inventory, centre messages, sitting in a chair or holding a ship's helm (the
// player then follows the attach point), the placement ghost, and the camera.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
}

public class Character : MonoBehaviour, Hoverable
{
    public string m_name = "";
    public float m_health = 100f;
    public bool m_tamed;
    protected ZNetView m_nview;
    private readonly List<HitData> m_hits = new List<HitData>();

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed"));
    public List<HitData> GetHits() => m_hits;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    /// <summary>Takes the hit's damage and is pushed along the hit's direction by its force.</summary>
    public void Damage(HitData hit)
    {
        m_hits.Add(hit);
        // Damage comes off health at once in this stub, without the resistances and network
        // message the game applies first.
        m_health -= hit.GetTotalDamage();
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null && hit.m_pushForce > 0f) body.AddForce(hit.m_dir * hit.m_pushForce, ForceMode.VelocityChange);
        else transform.position += hit.m_dir * hit.m_pushForce * 0.1f;
    }

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public Transform m_eye;
    private long m_playerID = 1L;
    private bool m_attached;
    private Transform m_attachPoint;
    private ShipControlls m_shipControl;
    /// <summary>Centre messages shown, newest last.</summary>
    public readonly List<string> m_messages = new List<string>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (m_eye == null)
        {
            var eye = new GameObject("EyePos");
            eye.transform.SetParent(transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            m_eye = eye.transform;
        }
    }
    private void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long playerID) => m_playerID = playerID;
    public static List<Player> GetAllPlayers() => s_players;

    /// <summary>
    /// Messages are only logged and kept in m_messages for the host to read; the game shows them on
    /// the MessageHud instead.
    /// </summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        string text = Localization.instance != null ? Localization.instance.Localize(msg) : msg;
        m_messages.Add(text);
        Debug.Log($"[Message {type}] {text}");
    }
    public string LastMessage => m_messages.LastOrDefault();

    public bool IsAttached() => m_attached;
    /// <summary>
    /// Only the attach point is used in this stub; the other arguments, such as the animation and
    /// detach offset, are ignored, though the game uses them.
    /// </summary>
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        FollowAttachPoint();
    }
    public void AttachStop()
    {
        m_attached = false;
        m_attachPoint = null;
        if (m_shipControl != null) { m_shipControl.OnUseStop(this); m_shipControl = null; }
    }
    internal void StartShipControl(ShipControlls controls) { m_shipControl = controls; }
    private void FollowAttachPoint()
    {
        if (m_attachPoint == null) return;
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
    }
    private void LateUpdate()
    {
        if (m_attached && m_attachPoint == null) AttachStop();
        if (m_attached) FollowAttachPoint();
    }

    public static bool IsPlacementGhost(GameObject go) => go != null && go.name.StartsWith("ghost_");

    /// <summary>What the player looks at: the first Hoverable on the object or its parents.</summary>
    public static Hoverable FindHoverable(GameObject go) => go == null ? null : go.GetComponentInParent<Hoverable>();
    public static Interactable FindInteractable(GameObject go) => go == null ? null : go.GetComponentInParent<Interactable>();
}

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;

    public string GetHoverText() => m_name + "\n[$KEY_Use] $piece_use";
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player)) return false;
        if (Vector3.Distance(human.transform.position, m_attachPoint != null ? m_attachPoint.position : transform.position) > m_useDistance + 3f) return false;
        player.AttachStart(m_attachPoint != null ? m_attachPoint : transform, null, false, false, m_inShip, m_attachAnimation, m_detachOffset);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    private void Awake() => instance = this;
    private void LateUpdate() => UpdateCamera(Time.deltaTime);

    /// <summary>Follows the local player's eye.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        transform.position = player.m_eye.position - player.m_eye.forward * m_distance;
        transform.rotation = player.m_eye.rotation;
    }
}

public class BaseAI : MonoBehaviour { }
public class MonsterAI : BaseAI { }
