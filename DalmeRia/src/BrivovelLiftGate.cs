/*
 * Drives a networked lift gate that players toggle by interaction and that other code can open or
 * close through RequestSetOpen. State and the animation start time live in the object's ZDO, so
 * every peer reads the same Closed, Opening, Open or Closing value. Requests travel as RPCs, and
 * the handling peer claims ownership before writing. Each frame UpdateAnimationAndState turns the
 * shared start time and the network clock into a 0..1 progress, rotates the gate pivot and two
 * gears from it, and loops or silences the animation audio. Only the owner finishes Opening or
 * Closing once the duration has elapsed.
 */
using Brivovel.Shared;
using UnityEngine;

public class BrivovelLiftGate : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Renaming any of these strings orphans state stored in existing ZDOs and stops peers using
    /// the old name from answering the RPCs.
    /// </summary>
    private const string RpcToggle = "RPC_BrivovelLiftGate_Toggle";
    private const string RpcSetOpen = "RPC_BrivovelLiftGate_SetOpen";

    /// <summary>
    /// ZdoInitialized guards the one-time write of the default state, so m_defaultOpen only matters
    /// the first time the object's ZDO is seen.
    /// </summary>
    private const string ZdoState = "BrivovelLiftGate_State";
    private const string ZdoAnimStart = "BrivovelLiftGate_AnimStart";
    private const string ZdoInitialized = "BrivovelLiftGate_Initialized";

    [Header("Gate")]
    public string m_name = "Lift Gate";
    public bool m_enabled = true;
    public bool m_defaultOpen = false;

    [Header("Gate Animation")]
    public Transform m_gatePivot;
    public Vector3 m_gateAxis = Vector3.right;
    /// <summary>
    /// Degrees of swing at full progress; negative values are floored to 0 in ApplyVisual.
    /// </summary>
    public float m_openAngle = 85f;
    /// <summary>
    /// Only the sign is used; the magnitude does not scale the swing.
    /// </summary>
    public float m_openDirection = 1f;
    public float m_animationSeconds = 2f;

    [Header("Gears - One Side")]
    public Transform m_gearStatic;
    public Transform m_gearBridge;
    public Vector3 m_gearAxis = Vector3.right;
    /// <summary>
    /// Gear turn per degree of gate swing; a full 85-degree swing at the default of 4 turns each
    /// gear 340 degrees.
    /// </summary>
    public float m_gearDegreesPerGateDegree = 4f;

    [Header("Animation Audio")]
    public GameObject m_animationActiveObject;

    [Header("Effects")]
    public EffectList m_openStartEffects = new EffectList();
    public EffectList m_closeStartEffects = new EffectList();

    [Header("Debug")]
    public bool m_debugLogs = false;

    private ZNetView _nview;
    /// <summary>
    /// Gate pivot rotation at rest, captured once; the open angle is applied on top of it rather
    /// than replacing it.
    /// </summary>
    private Quaternion _closedLocalRotation;
    private bool _closedRotationCached;

    /// <summary>
    /// Registers the RPC handlers and seeds the ZDO with the default state on first spawn. It then
    /// snaps the visuals to the current state without animating.
    /// </summary>
    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        // Captured before ApplyVisual runs, so the pivot's authored pose becomes the closed pose.
        CacheClosedRotation();

        if (_nview != null && _nview.IsValid())
        {
            _nview.Register(RpcToggle, RPC_Toggle);
            _nview.Register<bool>(RpcSetOpen, RPC_SetOpen);

            ZDO zdo = _nview.GetZDO();
            // Only a peer that finds the ZDO uninitialized writes the defaults, claiming ownership
            // first as the other state writers do.
            if (zdo != null && !zdo.GetBool(ZdoInitialized, false))
            {
                ClaimOwnershipIfNeeded();

                BrivovelLiftGateState defaultState = m_defaultOpen ? BrivovelLiftGateState.Open : BrivovelLiftGateState.Closed;

                zdo.Set(ZdoState, (int)defaultState);
                zdo.Set(ZdoAnimStart, GetNetworkTime());
                zdo.Set(ZdoInitialized, true);
            }
        }

        BrivovelLiftGateState state = GetState();
        // GetVisualProgress maps Opening to fully open and Closing to closed, so a gate loaded
        // mid-animation starts at an end pose until the next Update computes the real progress.
        ApplyVisual(GetVisualProgress(state));
        UpdateAnimationActiveObject(state);
    }

    private void Update()
    {
        UpdateAnimationAndState();
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public string GetHoverText()
    {
        string text = m_name + " State: " + GetStateText(GetState());
        // The prompt says Close while the gate is open or opening, matching the target RPC_Toggle
        // would pick.
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (IsOpenOrOpening() ? "Close" : "Open");
        DalmeRia.BCSSignalLiftGateReceiver receiver = GetComponent<DalmeRia.BCSSignalLiftGateReceiver>();
        if (receiver != null)
        {
            text += receiver.GetExtraHoverText();
        }

        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_enabled)
        {
            return false;
        }

        Player player = user as Player;
        if (player == null)
        {
            return false;
        }

        // Denied access still returns true, consuming the interaction without changing the gate.
        if (!PrivateArea.CheckAccess(transform.position))
        {
            return true;
        }

        DalmeRia.BCSSignalLiftGateReceiver receiver = GetComponent<DalmeRia.BCSSignalLiftGateReceiver>();
        if (receiver != null)
        {
            // With a signal receiver attached, shift-use renames the signal instead of toggling;
            // without a receiver, shift is ignored and the gate toggles.
            if (IsShiftHeld())
            {
                receiver.RequestSetSignalNameFromUser();
                return true;
            }
        }

        if (_nview == null || !_nview.IsValid())
        {
            return false;
        }

        // Sent through the network view rather than applied locally; RPC_Toggle decides on the
        // receiving peer.
        _nview.InvokeRPC(RpcToggle);
        return true;
    }

    private static bool IsShiftHeld()
    {
        return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    }

    private static bool IsAltHeld()
    {
        return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public void RequestOpen()
    {
        RequestSetOpen(true);
    }

    public void RequestClose()
    {
        RequestSetOpen(false);
    }

    /// <summary>
    /// This path skips the access check Interact makes; RPC_SetOpen still ignores the request when
    /// m_enabled is false.
    /// </summary>
    public void RequestSetOpen(bool open)
    {
        if (_nview == null || !_nview.IsValid())
        {
            return;
        }

        _nview.InvokeRPC(RpcSetOpen, open);
    }

    public bool IsOpen()
    {
        return GetState() == BrivovelLiftGateState.Open;
    }

    public bool IsClosed()
    {
        return GetState() == BrivovelLiftGateState.Closed;
    }

    public bool IsAnimating()
    {
        BrivovelLiftGateState state = GetState();
        return state == BrivovelLiftGateState.Opening || state == BrivovelLiftGateState.Closing;
    }

    public bool IsOpenOrOpening()
    {
        BrivovelLiftGateState state = GetState();
        return state == BrivovelLiftGateState.Open || state == BrivovelLiftGateState.Opening;
    }

    /// <summary>
    /// Without a valid ZDO the gate reports its default end state; any stored integer that is not
    /// Opening, Open or Closing reads as Closed.
    /// </summary>
    public BrivovelLiftGateState GetState()
    {
        ZDO zdo = GetZdo();
        if (zdo == null)
        {
            return m_defaultOpen ? BrivovelLiftGateState.Open : BrivovelLiftGateState.Closed;
        }

        int stateInt = zdo.GetInt(ZdoState, m_defaultOpen ? (int)BrivovelLiftGateState.Open : (int)BrivovelLiftGateState.Closed);

        if (stateInt == (int)BrivovelLiftGateState.Opening)
        {
            return BrivovelLiftGateState.Opening;
        }

        if (stateInt == (int)BrivovelLiftGateState.Open)
        {
            return BrivovelLiftGateState.Open;
        }

        if (stateInt == (int)BrivovelLiftGateState.Closing)
        {
            return BrivovelLiftGateState.Closing;
        }

        return BrivovelLiftGateState.Closed;
    }

    /// <summary>
    /// A toggle is dropped while the gate is animating, so using it mid-swing does nothing rather
    /// than reversing it.
    /// </summary>
    private void RPC_Toggle(long sender)
    {
        if (!m_enabled)
        {
            return;
        }

        if (IsAnimating())
        {
            return;
        }

        SetTargetOpenOwned(!IsOpenOrOpening());
    }

    private void RPC_SetOpen(long sender, bool open)
    {
        if (!m_enabled)
        {
            return;
        }

        // Mid-animation requests are dropped inside SetTargetOpenOwned, not queued.
        SetTargetOpenOwned(open);
    }

    /// <summary>
    /// Claims ownership, then starts Opening or Closing only from the opposite rest state.
    /// Same-state or mid-animation requests return without playing effects. Start effects play on
    /// the peer that runs this method.
    /// </summary>
    private void SetTargetOpenOwned(bool open)
    {
        if (_nview == null || !_nview.IsValid())
        {
            return;
        }

        ClaimOwnershipIfNeeded();

        BrivovelLiftGateState state = GetState();

        if (state == BrivovelLiftGateState.Opening || state == BrivovelLiftGateState.Closing)
        {
            return;
        }

        if (open)
        {
            if (state == BrivovelLiftGateState.Open)
            {
                return;
            }

            SetStateOwned(BrivovelLiftGateState.Opening);
            CreateEffects(m_openStartEffects);
        }
        else
        {
            if (state == BrivovelLiftGateState.Closed)
            {
                return;
            }

            SetStateOwned(BrivovelLiftGateState.Closing);
            CreateEffects(m_closeStartEffects);
        }
    }

    /// <summary>
    /// Restarts the animation clock at the current time. SetStateNoRestartOwned writes only the
    /// state, so the finishing step keeps the original start time.
    /// </summary>
    private void SetStateOwned(BrivovelLiftGateState state)
    {
        ZDO zdo = GetZdo();
        if (zdo == null)
        {
            return;
        }

        ClaimOwnershipIfNeeded();

        zdo.Set(ZdoState, (int)state);
        zdo.Set(ZdoAnimStart, GetNetworkTime());
    }

    private void SetStateNoRestartOwned(BrivovelLiftGateState state)
    {
        ZDO zdo = GetZdo();
        if (zdo == null)
        {
            return;
        }

        ClaimOwnershipIfNeeded();

        zdo.Set(ZdoState, (int)state);
    }

    /// <summary>
    /// Runs on every peer each frame. With a duration of 2 and a start time of 10, raw is 0.5 at
    /// time 11, so Opening and Closing both show 0.5. At time 13 raw clamps to 1 and the owner
    /// writes Open or Closed. Non-owners keep showing the end pose until that state arrives.
    /// </summary>
    private void UpdateAnimationAndState()
    {
        if (!m_enabled)
        {
            return;
        }

        // Repeated here so a pivot assigned after Awake is captured on its first frame, using its
        // pose at that moment.
        CacheClosedRotation();

        BrivovelLiftGateState state = GetState();
        // Floored at 0.01 so a zero or negative m_animationSeconds cannot divide by zero; NaN or
        // infinity falls back to 2 seconds.
        float duration = Mathf.Max(0.01f, SanitizeFloat(m_animationSeconds, 2f));
        float start = GetAnimStartTime();
        float now = GetNetworkTime();

        float raw = Mathf.Clamp01((now - start) / duration);
        float progress = 0f;

        if (state == BrivovelLiftGateState.Closed)
        {
            progress = 0f;
        }
        else if (state == BrivovelLiftGateState.Open)
        {
            progress = 1f;
        }
        else if (state == BrivovelLiftGateState.Opening)
        {
            progress = raw;

            if (raw >= 1f && IsOwner())
            {
                SetStateNoRestartOwned(BrivovelLiftGateState.Open);
            }
        }
        else if (state == BrivovelLiftGateState.Closing)
        {
            progress = 1f - raw;

            if (raw >= 1f && IsOwner())
            {
                SetStateNoRestartOwned(BrivovelLiftGateState.Closed);
            }
        }

        ApplyVisual(progress);
        UpdateAnimationActiveObject(state);
    }

    private void ApplyVisual(float progress)
    {
        float p = Mathf.Clamp01(progress);
        float direction = Mathf.Sign(SanitizeFloat(m_openDirection, 1f));

        if (Mathf.Abs(direction) <= 0.001f)
        {
            direction = 1f;
        }

        // Progress 0.5, m_openAngle 85 and a negative m_openDirection give -42.5 degrees.
        float gateAngle = p * Mathf.Max(0f, SanitizeFloat(m_openAngle, 85f)) * direction;

        if (m_gatePivot != null)
        {
            Vector3 axis = GetSafeAxis(m_gateAxis, Vector3.right);
            // Applied relative to the cached closed rotation, so the gate keeps its authored
            // orientation.
            m_gatePivot.localRotation = _closedLocalRotation * Quaternion.AngleAxis(gateAngle, axis);
        }

        // Gears use the absolute gate angle, so either open direction spins them the same way;
        // 42.5 degrees at a factor of 4 gives 170, and the two gears turn in opposite directions.
        float visualGearDegrees = Mathf.Abs(gateAngle) * Mathf.Max(0f, SanitizeFloat(m_gearDegreesPerGateDegree, 4f));

        ApplyGear(m_gearStatic, -visualGearDegrees);
        ApplyGear(m_gearBridge, visualGearDegrees);
    }

    /// <summary>
    /// Looks for a transform named gear-pivot in this order: the root itself, a direct child, then
    /// any descendant including inactive ones. If none matches, it returns the root.
    /// </summary>
    private Transform GetGearRotationPivot(Transform gearRoot)
    {
        if (gearRoot == null)
        {
            return null;
        }

        if (gearRoot.name == "gear-pivot")
        {
            return gearRoot;
        }

        Transform direct = gearRoot.Find("gear-pivot");
        if (direct != null)
        {
            return direct;
        }

        Transform[] all = gearRoot.GetComponentsInChildren<Transform>(true);

        for (int i = 0; i < all.Length; i++)
        {
            Transform t = all[i];
            if (t != null && t.name == "gear-pivot")
            {
                return t;
            }
        }

        return gearRoot;
    }

    private void ApplyGear(Transform gearRoot, float angle)
    {
        Transform pivot = GetGearRotationPivot(gearRoot);
        if (pivot == null)
        {
            return;
        }

        Vector3 axis = GetSafeAxis(m_gearAxis, Vector3.right);
        // Overwrites the pivot's local rotation outright, so any authored rotation on it is
        // replaced even at progress 0.
        pivot.localRotation = Quaternion.AngleAxis(angle, axis);
    }

    /// <summary>
    /// Captures once, on the first call where the pivot is set.
    /// </summary>
    private void CacheClosedRotation()
    {
        if (_closedRotationCached || m_gatePivot == null)
        {
            return;
        }

        _closedLocalRotation = m_gatePivot.localRotation;
        _closedRotationCached = true;
    }

    private float GetVisualProgress(BrivovelLiftGateState state)
    {
        if (state == BrivovelLiftGateState.Open || state == BrivovelLiftGateState.Opening)
        {
            return 1f;
        }

        return 0f;
    }

    /// <summary>
    /// Runs every frame. Stopped sources are rewound to time 0 so each swing starts its audio from
    /// the beginning.
    /// </summary>
    private void UpdateAnimationActiveObject(BrivovelLiftGateState state)
    {
        bool shouldBeActive = state == BrivovelLiftGateState.Opening || state == BrivovelLiftGateState.Closing;

        if (m_animationActiveObject == null)
        {
            return;
        }

        if (m_animationActiveObject.activeSelf != shouldBeActive)
        {
            m_animationActiveObject.SetActive(shouldBeActive);
        }

        AudioSource[] sources = m_animationActiveObject.GetComponentsInChildren<AudioSource>(true);

        for (int i = 0; i < sources.Length; i++)
        {
            AudioSource source = sources[i];
            if (source == null)
            {
                continue;
            }

            source.loop = true;

            if (shouldBeActive)
            {
                if (!source.isPlaying)
                {
                    source.Play();
                }
            }
            else
            {
                if (source.isPlaying)
                {
                    source.Stop();
                }

                source.time = 0f;
            }
        }
    }

    private void CreateEffects(EffectList effects)
    {
        // Skips empty effect lists.
        if (effects == null || effects.m_effectPrefabs == null || effects.m_effectPrefabs.Length == 0)
        {
            return;
        }

        effects.Create(transform.position, transform.rotation, null, 1f);
    }

    /// <summary>
    /// A missing start time reads as the current time, which gives zero progress.
    /// </summary>
    private float GetAnimStartTime()
    {
        ZDO zdo = GetZdo();
        if (zdo == null)
        {
            return GetNetworkTime();
        }

        return zdo.GetFloat(ZdoAnimStart, GetNetworkTime());
    }

    private string GetStateText(BrivovelLiftGateState state)
    {
        if (state == BrivovelLiftGateState.Open)
        {
            return "Open";
        }

        if (state == BrivovelLiftGateState.Opening)
        {
            return "Opening";
        }

        if (state == BrivovelLiftGateState.Closing)
        {
            return "Closing";
        }

        return "Closed";
    }

    private ZDO GetZdo()
    {
        if (_nview == null || !_nview.IsValid())
        {
            return null;
        }

        return _nview.GetZDO();
    }

    private bool IsOwner()
    {
        return _nview != null && _nview.IsValid() && _nview.IsOwner();
    }

    private void ClaimOwnershipIfNeeded()
    {
        if (_nview != null && _nview.IsValid() && !_nview.IsOwner())
        {
            _nview.ClaimOwnership();
        }
    }

    /// <summary>
    /// Near-zero axes fall back so AngleAxis never receives a zero vector.
    /// </summary>
    private static Vector3 GetSafeAxis(Vector3 axis, Vector3 fallback)
    {
        if (axis.sqrMagnitude <= 0.0001f)
        {
            return fallback.normalized;
        }

        return axis.normalized;
    }

    private static float SanitizeFloat(float value, float fallback)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return fallback;
        }

        return value;
    }

    /// <summary>
    /// ZNet time is shared between peers, which keeps stored start times comparable; Time.time is
    /// local and is used only when there is no ZNet.
    /// </summary>
    private static float GetNetworkTime()
    {
        if (ZNet.instance != null)
        {
            return (float)ZNet.instance.GetTimeSeconds();
        }

        return Time.time;
    }

    private void Log(string msg)
    {
        if (m_debugLogs)
        {
            Debug.Log("[BrivovelLiftGate][" + gameObject.name + "] " + msg);
        }
    }
}
