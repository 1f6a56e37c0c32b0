// Stand-in for the engine's (UnityEngine) input, logging, rendering data, audio and animation
// components: plain data and state, no rendering or sound. Input key states are set by the host.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps key, log, shader, material, renderer, audio and resource state as plain data in
    /// memory; keys change only through SetKey and the per-frame clear.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Minus = 45, Equals = 61,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadMinus = 269, KeypadPlus = 270, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2
    }

    /// <summary>Keys held now; a key pressed this frame reads as down until the frame ends.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        /// <summary>Called by the host (or a test) to press or release a key.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held && s_held.Add(key)) s_down.Add(key);
            else if (!held) s_held.Remove(key);
        }
        public static void ReleaseAll() { foreach (KeyCode k in s_held.ToList()) SetKey(k, false); }
        internal static void EndFrame() => s_down.Clear();
    }

    public static class Debug
    {
        /// <summary>Every line logged, for a run to read back.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static bool Echo = true;
        private static void Write(string level, object message)
        {
            string line = level + message;
            lock (Lines) Lines.Add(line);
            if (Echo) Console.WriteLine(line);
        }
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("[Warning] ", message);
        public static void LogError(object message) => Write("[Error] ", message);
        public static void LogException(Exception e) => Write("[Exception] ", e);
    }

    public class Shader : Object
    {
        public Shader(string name) { this.name = name; }
        /// <summary>
        /// Only shaders registered with Resources are found here, while Unity also finds built-in
        /// shaders by name.
        /// </summary>
        public static Shader Find(string name) => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name);
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; color = source.color; name = source.name; }
    }

    public class Texture : Object { }
    public class Texture2D : Texture { public Texture2D(int width, int height) { } }
    public class Sprite : Object { }
    public class Mesh : Object { }

    public class Renderer : Component
    {
        [SerializeField] private Material[] m_Materials = new Material[0];
        [SerializeField] private bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material[] sharedMaterials { get => m_Materials; set => m_Materials = value ?? new Material[0]; }
        public Material sharedMaterial { get => m_Materials.FirstOrDefault(); set => m_Materials = new[] { value }; }
        public Material[] materials { get => m_Materials; set => m_Materials = value ?? new Material[0]; }
        /// <summary>
        /// Here material and materials return the shared materials, so a change reaches every
        /// renderer using them, while Unity gives this renderer its own copies.
        /// </summary>
        public Material material { get => m_Materials.FirstOrDefault(); set => m_Materials = new[] { value }; }
        /// <summary>
        /// These bounds are just the transform's position and scale, not the world box around the
        /// mesh that Unity gives.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }
    public class MeshRenderer : Renderer { }
    public class Light : Behaviour { public float intensity { get; set; } = 1f; public Color color { get; set; } = Color.white; }


    public class AudioClip : Object { public float length { get; set; } = 1f; }

    /// <summary>Keeps its play state; the clock advances while it plays.</summary>
    public class AudioSource : Behaviour
    {
        [SerializeField] private bool m_Loop;
        [SerializeField] private bool m_PlayOnAwake = true;
        [SerializeField] private float m_Volume = 1f;
        [SerializeField] private float m_Pitch = 1f;
        [SerializeField] private AudioClip m_Clip;
        [SerializeField] private Audio.AudioMixerGroup m_OutputAudioMixerGroup;
        private float m_startedAt;
        private bool m_playing;

        public bool loop { get => m_Loop; set => m_Loop = value; }
        public float volume { get => m_Volume; set => m_Volume = value; }
        public float pitch { get => m_Pitch; set => m_Pitch = value; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get => m_OutputAudioMixerGroup; set => m_OutputAudioMixerGroup = value; }
        /// <summary>
        /// Pitch is ignored here, so the clip plays for its length in game time, while in Unity
        /// pitch changes playback speed.
        /// </summary>
        public bool isPlaying => m_playing && isActiveAndEnabled && (m_Loop || Time.time - m_startedAt < (m_Clip != null ? m_Clip.length : 1f));
        public float time { get => m_playing ? Time.time - m_startedAt : 0f; set => m_startedAt = Time.time - value; }
        public void Play() { m_playing = true; m_startedAt = Time.time; }
        public void Stop() => m_playing = false;
        private void OnEnable() { if (m_PlayOnAwake && m_Clip != null) Play(); }
        private void OnDisable() => m_playing = false;
    }

    public class Animator : Behaviour { }

    public static class Resources
    {
        internal static readonly List<Object> s_loaded = new List<Object>();
        /// <summary>Objects that exist outside the scene (bundles, shaders) and the scene's components.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => s_loaded.OfType<T>().Where(o => o).Concat(Engine.SceneObjects().SelectMany(g => g.m_components).OfType<T>()).Distinct().ToArray();
        public static void Register(Object obj) { if (!s_loaded.Contains(obj)) s_loaded.Add(obj); }
        public static T Load<T>(string path) where T : Object => s_loaded.OfType<T>().FirstOrDefault(o => o.name == path);
    }

    public class Camera : Behaviour
    {
        public static Camera main { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name { get; internal set; } }
}
