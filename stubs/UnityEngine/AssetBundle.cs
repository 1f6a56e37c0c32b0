// Stand-in for the engine's (UnityEngine) AssetBundle. LoadFromStream reads the placeholder bundle,
// a plain text file (DalmeRia/Assets/brivovelcargosystem), and builds inert template prefabs:
// not in the scene, never awake. The format, one statement a line, nested by two-space indentation:
//   prefab <path>                   a prefab; its root is named after the file base name
//   child <name>                    a child object, its statements one level deeper
//   active false | layer <name> | pos (x,y,z) | rot (ex,ey,ez) | scale (x,y,z)
//   comp <Type> [field=value ...]   a component (game or engine type by simple name) and its fields
// Values: numbers, true/false, enum names, (x,y,z), text ("quoted" when it has spaces); @ is the
// prefab root and @a/b an object of the same prefab by child path, prefab:<name> another prefab of the
// bundle (a GameObject, Transform or component after the field's type); [a,b] an array or list;
// shader:<name> a material on that shader; a dotted field name goes into nested objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Always false in this stub, unlike Unity, which gives true for a bundle built from
        /// scenes.
        /// </summary>
        public bool isStreamedSceneAssetBundle => false;

        /// <summary>A bundle of ready objects (the game's own shaders, for one).</summary>
        public AssetBundle(string name, IEnumerable<Object> assets)
        {
            this.name = name;
            foreach (Object o in assets) m_assets[o.name] = o;
            Resources.Register(this);
        }
        private AssetBundle() { }

        public Object LoadAsset(string name) => LoadAsset<Object>(name);
        public T LoadAsset<T>(string name) where T : Object
        {
            // A null name gives null here, whereas Unity throws on a null asset name.
            if (name == null || !m_assets.TryGetValue(name, out Object asset)) return null;
            if (asset is T t) return t;
            return typeof(Component).IsAssignableFrom(typeof(T)) && asset is GameObject go ? (T)(object)go.GetComponent(typeof(T)) : null;
        }
        public T[] LoadAllAssets<T>() where T : Object => m_assets.Values.OfType<T>().Distinct().ToArray();
        /// <summary>
        /// Gives the keys as stored: prefab paths as written in the bundle file, or object names
        /// for a bundle built from ready objects. Unity gives lower-case asset paths instead.
        /// </summary>
        public string[] GetAllAssetNames() => m_assets.Keys.ToArray();
        /// <summary>
        /// The argument is ignored, so loaded objects are never destroyed, unlike Unity's
        /// Unload(true), which destroys them. The bundle only leaves Resources' list and is marked
        /// destroyed.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { Resources.s_loaded.Remove(this); m_destroyed = true; }

        public static AssetBundle LoadFromStream(Stream stream)
        {
            string text;
            using (var reader = new StreamReader(stream)) text = reader.ReadToEnd();
            var bundle = new AssetBundle { name = "bundle" };
            new Reader(bundle).Read(text);
            Resources.Register(bundle);
            return bundle;
        }

        private sealed class Reader
        {
            private readonly AssetBundle m_bundle;
            private readonly List<(GameObject root, Component comp, string field, string value)> m_fields = new List<(GameObject, Component, string, string)>();
            private readonly Dictionary<string, GameObject> m_byName = new Dictionary<string, GameObject>();
            internal Reader(AssetBundle bundle) { m_bundle = bundle; }

            internal void Read(string text)
            {
                var stack = new List<GameObject>();
                GameObject root = null;
                int lineNo = 0;
                foreach (string raw in text.Split('\n'))
                {
                    lineNo++;
                    string line = raw.TrimEnd('\r', ' ', '\t');
                    string trimmed = line.TrimStart(' ');
                    if (trimmed.Length == 0 || trimmed.StartsWith("#")) continue;
                    int level = (line.Length - trimmed.Length) / 2;
                    List<string> words = Split(trimmed);
                    string keyword = words[0], arg = words.Count > 1 ? words[1] : "";
                    if (keyword == "prefab")
                    {
                        root = new GameObject(Path.GetFileNameWithoutExtension(arg), false);
                        m_bundle.m_assets[arg] = root;
                        m_byName[root.name] = root;
                        stack.Clear(); stack.Add(null); stack.Add(root);
                        continue;
                    }
                    if (root == null || level >= stack.Count || level < 1) throw new FormatException($"bundle line {lineNo}: '{trimmed}' is outside a prefab block");
                    GameObject owner = stack[level];
                    stack.RemoveRange(level + 1, stack.Count - level - 1);
                    switch (keyword)
                    {
                        case "child":
                            var child = new GameObject(trimmed.Substring(6).Trim(), false);
                            child.transform.SetParentRaw(owner.transform);
                            stack.Add(child);
                            break;
                        case "active": owner.m_activeSelf = arg != "false"; break;
                        case "layer": owner.layer = Math.Max(0, LayerMask.NameToLayer(trimmed.Substring(6).Trim())); break;
                        case "pos": owner.transform.localPosition = Vec(arg); break;
                        case "rot": owner.transform.localRotation = Quaternion.Euler(Vec(arg)); break;
                        case "scale": owner.transform.localScale = Vec(arg); break;
                        case "comp":
                            Type type = FindType(arg) ?? throw new FormatException($"bundle line {lineNo}: unknown component type {arg}");
                            Component comp = owner.AddComponent(type);
                            foreach (string pair in words.Skip(2))
                            {
                                int eq = pair.IndexOf('=');
                                m_fields.Add((root, comp, pair.Substring(0, eq), Unquote(pair.Substring(eq + 1))));
                            }
                            break;
                        default: throw new FormatException($"bundle line {lineNo}: unknown statement {keyword}");
                    }
                }
                foreach (var f in m_fields) SetPath(f.comp, f.field.Split('.'), 0, f.value, f.root);
            }

            private static List<string> Split(string s)
            {
                var words = new List<string>();
                var cur = new System.Text.StringBuilder();
                bool quoted = false; int depth = 0;
                foreach (char ch in s)
                {
                    if (ch == '"') quoted = !quoted;
                    if (ch == '(' || ch == '[') depth++;
                    if (ch == ')' || ch == ']') depth--;
                    if (ch == ' ' && !quoted && depth == 0) { if (cur.Length > 0) words.Add(cur.ToString()); cur.Clear(); continue; }
                    cur.Append(ch);
                }
                if (cur.Length > 0) words.Add(cur.ToString());
                return words;
            }

            private static string Unquote(string s)
            {
                int eq = s.IndexOf('"');
                return eq == 0 && s.EndsWith("\"") && s.Length > 1 ? s.Substring(1, s.Length - 2) : s;
            }

            internal static Type FindType(string name)
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = a.GetType(name) ?? a.GetType("UnityEngine." + name);
                    if (t != null && typeof(Component).IsAssignableFrom(t)) return t;
                }
                return null;
            }

            private static Vector3 Vec(string s)
            {
                float[] v = s.Trim('(', ')').Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                return new Vector3(v[0], v[1], v.Length > 2 ? v[2] : 0f);
            }

            private object SetPath(object target, string[] path, int index, string value, GameObject root)
            {
                Type type = target.GetType();
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo field = null; PropertyInfo prop = null;
                for (Type t = type; t != null && field == null && prop == null; t = t.BaseType)
                {
                    field = t.GetField(path[index], flags | BindingFlags.DeclaredOnly);
                    if (field == null) prop = t.GetProperty(path[index], flags | BindingFlags.DeclaredOnly);
                }
                if (field == null && prop == null) throw new FormatException($"bundle: {type.Name} has no field {path[index]}");
                Type memberType = field?.FieldType ?? prop.PropertyType;
                object result;
                if (index == path.Length - 1) result = Convert(value, memberType, root);
                else
                {
                    object inner = field != null ? field.GetValue(target) : prop.GetValue(target);
                    if (inner == null) inner = Activator.CreateInstance(memberType, true);
                    result = SetPath(inner, path, index + 1, value, root);
                }
                if (field != null) field.SetValue(target, result); else prop.SetValue(target, result);
                return target;
            }

            private object Convert(string value, Type type, GameObject root)
            {
                if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
                {
                    Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    string inner = value.Trim().TrimStart('[').TrimEnd(']');
                    var items = inner.Length == 0 ? new List<object>() : inner.Split(',').Select(x => Convert(x.Trim(), element, root)).ToList();
                    if (type.IsArray)
                    {
                        Array array = Array.CreateInstance(element, items.Count);
                        for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                        return array;
                    }
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (object item in items) list.Add(item);
                    return list;
                }
                if (value.StartsWith("@") || value.StartsWith("prefab:"))
                {
                    GameObject go = value.StartsWith("prefab:") ? m_byName[value.Substring(7)]
                        : value == "@" ? root : root.transform.Find(value.Substring(1))?.gameObject;
                    if (go == null) throw new FormatException($"bundle: no object {value} in {root.name}");
                    if (type == typeof(GameObject) || type == typeof(Object)) return go;
                    if (type == typeof(Transform)) return go.transform;
                    return go.GetComponent(type) ?? throw new FormatException($"bundle: {value} in {root.name} has no {type.Name}");
                }
                if (type == typeof(Material)) return new Material(new Shader(value.Substring(value.IndexOf(':') + 1)));
                if (type == typeof(string)) return value;
                if (type == typeof(bool)) return value == "true";
                if (type == typeof(int)) return int.Parse(value, CultureInfo.InvariantCulture);
                if (type == typeof(float)) return float.Parse(value, CultureInfo.InvariantCulture);
                if (type == typeof(Vector3)) return Vec(value);
                if (type == typeof(Quaternion)) return Quaternion.Euler(Vec(value));
                if (type.IsEnum) return Enum.Parse(type, value);
                throw new FormatException($"bundle: cannot read '{value}' as {type.Name}");
            }
        }
    }
}
