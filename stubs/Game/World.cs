// Stand-in for the game's world services: words and languages (Localization), the day cycle
// (EnvMan), sound mixing (AudioMan), the start screen (FejdStartup), the text box (TextInput), ships
// and their helm (Ship, ShipControlls) and the water level (Floating).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;

public class TextAsset : UnityEngine.Object
{
    public string text = "";
}

public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";
    /// <summary>The game's own words, by language.</summary>
    public static readonly Dictionary<string, Dictionary<string, string>> s_gameWords = new Dictionary<string, Dictionary<string, string>>
    {
        ["English"] = new Dictionary<string, string> { ["KEY_Use"] = "E", ["piece_use"] = "Use", ["piece_container_open"] = "Open", ["piece_container_empty"] = "Empty", ["piece_door_open"] = "Open", ["piece_door_close"] = "Close" },
    };

    /// <summary>The language the player picked, before it is set up.</summary>
    public Localization(string selectedLanguage = "English") { m_language = selectedLanguage; }

    public string GetSelectedLanguage() => m_language;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        LoadCSV(new TextAsset { name = "game_words" }, language);
        return true;
    }

    /// <summary>Adds the game's words for the language; the asset stands for the game's word table.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LoadCSV(TextAsset textAsset, string language)
    {
        if (!s_gameWords.TryGetValue(language, out Dictionary<string, string> words)) s_gameWords.TryGetValue("English", out words);
        foreach (KeyValuePair<string, string> word in words) if (!m_translations.ContainsKey(word.Key)) AddWord(word.Key, word.Value);
        return true;
    }

    public void AddWord(string key, string text) => m_translations[key] = text;

    /// <summary>Replaces each $token with its word; unknown tokens stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    private void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupGui() { }
}

/// <summary>The game's sound mixing: the mixer group sounds play through (set by the game's scene; Awake makes one).</summary>
public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixerGroup m_ambientMixer;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (m_ambientMixer == null) m_ambientMixer = new AudioMixerGroup { name = "Ambient" };
    }
}

/// <summary>The day cycle: a day lasts m_dayLengthSec; day runs from 0.25 to 0.75 of it.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    public bool m_alwaysDark;
    private void Awake() => instance = this;
    public float GetDayFraction()
    {
        double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        return (float)(t % m_dayLengthSec / m_dayLengthSec);
    }
    /// <summary>Sets the world clock to a fraction of the current day.</summary>
    public void SetDayFraction(float fraction)
    {
        if (ZNet.instance == null) return;
        double day = Math.Floor(ZNet.instance.m_netTime / m_dayLengthSec);
        ZNet.instance.m_netTime = (day + fraction) * m_dayLengthSec;
    }
    public static bool IsDay() { float f = instance != null ? instance.GetDayFraction() : 0.5f; return f >= 0.25f && f <= 0.75f; }
    public static bool IsNight() => !IsDay();
    public static bool IsDaylight() => IsDay() && (instance == null || !instance.m_alwaysDark);
}

/// <summary>The text box: keeps the request; the host answers it by calling the receiver's SetText.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public TextReceiver m_queuedSign;
    public string m_topic;
    public int m_charLimit;
    private void Awake() => instance = this;
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign; m_topic = topic; m_charLimit = charLimit;
    }
    /// <summary>What the game's OK button does.</summary>
    public void Submit(string text)
    {
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        if (text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        sign?.SetText(text);
    }
}

public enum LiquidType { Water, Tar, All = 10 }

/// <summary>The sea: a flat water surface at m_waterLevel.</summary>
public class Floating : MonoBehaviour
{
    public static float m_waterLevel = 30f;
    public static float GetLiquidLevel(Vector3 point, float waveFactor = 1f, LiquidType type = LiquidType.All) => m_waterLevel;
}

/// <summary>A ship: floats on the water surface and is pushed by its sail.</summary>
public class Ship : MonoBehaviour
{
    public ShipControlls m_shipControlls;
    public float m_sailForceFactor = 0.1f;
    public float m_waterLevelOffset;
    public float m_floatForce = 2f;
    private Rigidbody m_body;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        if (m_shipControlls == null) m_shipControlls = GetComponentInChildren<ShipControlls>(true);
    }

    /// <summary>Buoyancy: below the surface the sea lifts the hull, damped.</summary>
    private void FixedUpdate()
    {
        if (m_body == null) return;
        float depth = Floating.GetLiquidLevel(transform.position) + m_waterLevelOffset - transform.position.y;
        if (depth > 0f)
        {
            m_body.AddForce(Vector3.up * depth * m_floatForce * 9.81f, ForceMode.Acceleration);
            m_body.AddForce(-m_body.velocity * 0.5f, ForceMode.Acceleration);
        }
    }
}

/// <summary>The helm: the player who takes it is written as the ship's ZDO "user".</summary>
public class ShipControlls : MonoBehaviour, Hoverable, Interactable
{
    public Ship m_ship;
    public Transform m_attachPoint;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_ship == null) m_ship = GetComponentInParent<Ship>();
    }

    public bool HaveValidUser()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        long user = m_nview.GetZDO().GetLong(ZDOVars.s_user);
        return user != 0L && Player.GetAllPlayers().Exists(p => p != null && p.GetPlayerID() == user && p.IsAttached());
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || m_nview == null || !m_nview.IsValid()) return false;
        if (HaveValidUser()) return false;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_user, player.GetPlayerID());
        player.AttachStart(m_attachPoint != null ? m_attachPoint : transform, null, false, false, true, "attach_ship", Vector3.up);
        player.StartShipControl(this);
        return true;
    }
    /// <summary>The player let go of the helm.</summary>
    public void OnUseStop(Player player)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => "[$KEY_Use] Steer";
    public string GetHoverName() => "Rudder";
}
