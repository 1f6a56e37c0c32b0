// Stand-in for the engine's (UnityEngine) Instantiate: copies a GameObject hierarchy in memory. Each
// component is a new instance (so private fields keep their initial values); public and
// [SerializeField] fields are copied, data classes deep, and references to objects inside the copied
// hierarchy are pointed at their copies. Delegates, dictionaries and [NonSerialized] fields are not copied.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool place, Vector3 position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopyFields(so, copy, new Dictionary<object, object>(new IdentityComparer()));
                copy.name = so.name + "(Clone)";
                return copy;
            }
            GameObject source = original is Component comp ? comp.gameObject : (GameObject)original;
            var map = new Dictionary<object, object>(new IdentityComparer());
            GameObject root = CreateTree(source, map);
            root.name = source.name + "(Clone)";
            root.transform.SetParentRaw(parent);
            if (place) { root.transform.position = position; root.transform.rotation = rotation; }
            else if (parent == null) { root.transform.localPosition = source.transform.position; root.transform.localRotation = source.transform.rotation; }
            foreach (var pair in map.ToList())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            if (root.activeInHierarchy) Lifecycle.ActiveChanged(root, true);
            return original is Component c ? (Object)map[c] : root;
        }

        private static GameObject CreateTree(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name, true) { layer = source.layer, tag = source.tag };
            go.m_activeSelf = source.m_activeSelf;
            map[source] = go;
            Transform st = source.transform, t = go.transform;
            map[st] = t;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            foreach (Component c in source.m_components.Skip(1))
            {
                if (c.m_destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_gameObject = go;
                go.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in st.Children)
            {
                GameObject childCopy = CreateTree(child.gameObject, map);
                childCopy.transform.SetParentRaw(t);
            }
            return go;
        }

        private sealed class IdentityComparer : IEqualityComparer<object>
        {
            bool IEqualityComparer<object>.Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }

        private static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!Serializable(f.FieldType)) continue;
                    list.Add(f);
                }
            return s_fields[type] = list.ToArray();
        }

        /// <summary>
        /// Any non-generic class type passes here whether or not it carries [Serializable], and
        /// arrays or lists nested in arrays or lists pass too. Unity skips fields of custom classes
        /// without [Serializable] and does not serialize nested arrays or lists.
        /// </summary>
        private static bool Serializable(Type t)
        {
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsPointer) return false;
            if (t.IsGenericType && t.GetGenericTypeDefinition() != typeof(List<>)) return false;
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType) return Serializable(t.GetGenericArguments()[0]);
            return t != typeof(object);
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum) return value;
            if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            Type type = value.GetType();
            if (type.IsValueType) return value;
            // A data object reached through two fields becomes one shared copy here. Unity, unless
            // [SerializeReference] is used, serializes such objects inline, so each field gets its
            // own separate copy.
            if (map.TryGetValue(value, out object done)) return done;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (object item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            object instance = Activator.CreateInstance(type, true);
            map[value] = instance;
            CopyFields(value, instance, map);
            return instance;
        }
    }
}
