// Stand-in for the game's interactive pieces and their data: containers, doors, switches, smelters,
// fermenters, area damage, effects, the placement-ghost helper, wards and the marker components the
// plug-ins only look for.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
    /// <summary>How often any effect list was played, for a run to read back.</summary>
    public static int s_created;

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID zdoid = default)
    {
        // The stub ignores scale, variant and zdoid and only spawns and optionally parents each
        // enabled prefab, whereas the game's effect list also applies scale and variant to what it
        // spawns.
        s_created++;
        var spawned = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null) go.transform.SetParent(baseParent);
            spawned.Add(go);
        }
        return spawned.ToArray();
    }
}

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public float m_pushForce;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

/// <summary>Area damage: while active, characters and destructible things entering its trigger take
/// m_damage and are pushed by m_attackForce along its forward (or away from it).</summary>
public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_attackForce;
    public bool m_attackForceForward;
    public bool m_useTriggers;
    public bool m_triggerEnterOnly;
    public bool m_hitOnEnable;
    public float m_hitInterval = 1f;
    public float m_activationDelay;
    public bool m_hitCharacters = true;
    public bool m_hitProps = true;
    public bool m_hitTerrain;
    public bool m_hitOwner;
    public bool m_hitParent = true;
    public bool m_hitSame;
    public bool m_hitFriendly = true;
    public bool m_hitEnemy = true;
    public float m_radius = 1f;
    private Character m_owner;
    private readonly Dictionary<GameObject, float> m_hitTimes = new Dictionary<GameObject, float>();

    /// <summary>
    /// Only the owner is kept in this stub; velocity, noise, hit data, item and ammo are ignored,
    /// while the game's Setup uses the hit data and item for the damage it deals.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) => m_owner = owner;
    private void OnEnable() => m_hitTimes.Clear();
    private void OnTriggerEnter(Collider other) => Hit(other, true);
    private void OnTriggerStay(Collider other) { if (!m_triggerEnterOnly) Hit(other, false); }

    private void Hit(Collider other, bool enter)
    {
        if (!m_useTriggers) return;
        // Unlike the game's area damage, which also hits destructible props, this stub hits only
        // Characters, and m_hitProps, m_hitTerrain, m_hitFriendly, m_hitEnemy, m_radius and
        // m_activationDelay have no effect.
        Character character = other.GetComponentInParent<Character>();
        if (character == null || !m_hitCharacters || character == m_owner) return;
        if (!m_hitParent && character.transform.IsChildOf(transform.root)) return;
        GameObject target = character.gameObject;
        if (m_hitTimes.TryGetValue(target, out float last) && (m_triggerEnterOnly || Time.time - last < m_hitInterval)) return;
        m_hitTimes[target] = Time.time;
        Vector3 dir = m_attackForceForward ? transform.forward : (character.transform.position - transform.position).normalized;
        character.Damage(new HitData { m_damage = m_damage, m_pushForce = m_attackForce, m_dir = dir, m_point = other.ClosestPoint(transform.position) });
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chest";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public bool m_checkGuardStone = true;
    public ZNetView m_rootObjectOverride;
    public GameObject m_open;
    public GameObject m_closed;
    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;
    private string m_loadedData;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride.GetComponent<ZNetView>() : GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) { m_inUse = inUse; UpdateUseVisual(); }

    /// <summary>Reads the stacks saved on the network object, unless nothing changed since the last load or save.</summary>
    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid() || m_inventory == null) return;
        string data = m_nview.GetZDO().GetString("items");
        if (data == m_loadedData) return;
        m_loadedData = data;
        m_inventory.m_onChanged -= OnContainerChanged;
        m_inventory.Load(data);
        m_inventory.m_onChanged += OnContainerChanged;
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || m_inventory == null) return;
        m_loadedData = m_inventory.Save();
        m_nview.GetZDO().Set("items", m_loadedData);
    }

    public void OnContainerChanged() { if (m_nview != null && m_nview.IsOwner()) Save(); }
    public void UpdateUseVisual()
    {
        if (m_open != null) m_open.SetActive(m_inUse);
        if (m_closed != null) m_closed.SetActive(!m_inUse);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name + (m_inventory != null && m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "") + "\n[$KEY_Use] $piece_container_open";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }
    public string GetHoverName() => m_name;

    /// <summary>Opens the container unless it is in use: the player's open container, shown until closed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_inventory == null || m_inUse) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return true;
        m_nview.ClaimOwnership();
        Load();
        s_openContainer = this;
        SetInUse(true);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    /// <summary>The container the player has open, if any.</summary>
    public static Container s_openContainer;
}

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public GameObject m_doorObject;
    public bool m_canNotBeClosed;
    public bool m_checkGuardStone = true;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_doorObject == null && transform.childCount > 0) m_doorObject = transform.GetChild(0).gameObject;
        m_nview.Register<bool>("UseDoor", RPC_UseDoor);
        InvokeRepeating("UpdateState", 0f, 0.2f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid()) return "";
        string text = m_name + "\n[$KEY_Use] " + (m_nview.GetZDO().GetInt(ZDOVars.s_state) != 0 ? "$piece_door_close" : "$piece_door_open");
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return true;
        bool forward = Vector3.Dot(transform.forward, (character.transform.position - transform.position).normalized) < 0f;
        m_nview.InvokeRPC("UseDoor", forward);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        int state = m_nview.GetZDO().GetInt(ZDOVars.s_state);
        if (state == 0) { m_nview.GetZDO().Set(ZDOVars.s_state, forward ? 1 : -1); m_openEffects.Create(transform.position, transform.rotation); }
        else if (!m_canNotBeClosed) { m_nview.GetZDO().Set(ZDOVars.s_state, 0); m_closeEffects.Create(transform.position, transform.rotation); }
        UpdateState();
    }

    /// <summary>Swings the door leaf to the state kept on the network object (0 shut, 1 or -1 open).</summary>
    public void UpdateState()
    {
        if (m_nview == null || !m_nview.IsValid() || m_doorObject == null) return;
        int state = m_nview.GetZDO().GetInt(ZDOVars.s_state);
        // The game drives the door leaf through an animator; this stub sets its local rotation at
        // once, so a state of 1 turns it 90 degrees and -1 turns it -90.
        m_doorObject.transform.localRotation = Quaternion.Euler(0f, 90f * state, 0f);
    }
    public bool IsOpen() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_state) != 0;
}

public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();
    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_hoverText = "";
    public string m_name = "";

    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, character, null);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
    public string GetHoverText() => m_onHover != null ? m_onHover() : m_hoverText;
    public string GetHoverName() => m_name;
}

public class Smelter : MonoBehaviour
{
    public string m_name = "Smelter";
    public Switch m_addWoodSwitch;
    public Switch m_addOreSwitch;
    public Switch m_emptyOreSwitch;
    public Transform m_outputPoint;
    public Transform m_roofCheckPoint;
    public GameObject m_enabledObject;
    public GameObject m_disabledObject;
    public GameObject m_haveFuelObject;
    public GameObject m_haveOreObject;
    public GameObject m_noOreObject;
    public Animator[] m_animators = new Animator[0];
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_produceEffects = new EffectList();
}

public class Fermenter : MonoBehaviour
{
    public string m_name = "Fermentation barrel";
    public EffectList m_tapEffects = new EffectList();
    public EffectList m_spawnEffects = new EffectList();
}

public class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public ItemDrop m_fuelItem;
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}

/// <summary>The behaviours listed are turned off on the placement ghost.</summary>
public class DisableInPlacementGhost : MonoBehaviour
{
    public List<Behaviour> m_components = new List<Behaviour>();
    private void Awake()
    {
        if (!Player.IsPlacementGhost(transform.root.gameObject)) return;
        foreach (Behaviour b in m_components) if (b != null) b.enabled = false;
    }
}

/// <summary>Wards: the local player may use anything here unless a test places a ward that denies it.</summary>
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_denyLocalPlayer = true;
    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);
    /// <summary>
    /// Here the radius only widens each ward, and flash and wardCheck are ignored; the game checks
    /// the ward's list of permitted players and flashes the ward on denial.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
        => !m_allAreas.Any(a => a != null && a.m_denyLocalPlayer && Vector3.Distance(a.transform.position, point) < a.m_radius + radius);
}

public class WearNTear : MonoBehaviour { public float m_health = 100f; }
public class TreeBase : MonoBehaviour { }
public class Plant : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
