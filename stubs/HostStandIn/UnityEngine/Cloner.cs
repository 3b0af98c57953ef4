// Stand-in for Unity's Instantiate (no such public type in Unity): not Unity itself. It copies what Unity
// serializes: the engine's own component state, and on other components the public and [SerializeField]
// fields (not readonly, not [NonSerialized]) of the types Unity serializes: primitives, enums, strings,
// Object references, structs, [Serializable] classes, and arrays or List<T> of those. References into the
// copied hierarchy point into the copy. Everything else (dictionaries, delegates, private state,
// auto-properties) starts as the constructor leaves it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine;

internal static class Cloner
{
    // Unity stops following nested serializable classes at this depth.
    private const int MaxDepth = 10;

    private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

    public static Object Clone(Object original, Transform parent, bool worldPositionStays) =>
        Clone(original, root => { if (parent != null) root.transform.SetParent(parent, worldPositionStays); });

    public static Object Clone(Object original, Transform parent, Vector3 position, Quaternion rotation) =>
        Clone(original, root =>
        {
            if (parent != null) root.transform.SetParent(parent, false);
            root.transform.position = position;
            root.transform.rotation = rotation;
        });

    // Built switched off so that nothing runs half-made, placed, then switched on as the original was.
    private static Object Clone(Object original, Action<GameObject> place)
    {
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject source = original as GameObject ?? (original as Component)?.gameObject;
        if (source == null) return original.CloneAsset();
        var map = new Dictionary<Object, Object>();
        GameObject copy = Build(source.transform, map);
        copy.activeSelfFlag = false;
        foreach (var pair in map.Where(p => p.Key is Component))
            CopyFields(pair.Key, pair.Value, pair.Key.GetType(), map, 0);
        copy.name = source.name + "(Clone)";
        place(copy);
        copy.SetActive(source.activeSelfFlag);
        return map[original];
    }

    private static GameObject Build(Transform from, Dictionary<Object, Object> map)
    {
        GameObject src = from.gameObject;
        var go = new GameObject(src.name, from is RectTransform) { layer = src.layer, activeSelfFlag = src.activeSelfFlag };
        map[src] = go;
        map[from] = go.transform;
        foreach (Component c in src.components.Where(c => !(c is Transform) && !c.destroyed))
        {
            var clone = (Component)Activator.CreateInstance(c.GetType(), true);
            go.Attach(clone);
            map[c] = clone;
        }
        foreach (Transform child in from.children)
        {
            Transform childCopy = Build(child, map).transform;
            childCopy.parentNode = go.transform;
            go.transform.children.Add(childCopy);
        }
        return go;
    }

    private static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map, int depth)
    {
        foreach (FieldInfo field in Serialized(type))
            field.SetValue(to, CopyValue(field.GetValue(from), field.FieldType, map, depth));
    }

    private static object CopyValue(object value, Type type, Dictionary<Object, Object> map, int depth)
    {
        if (value == null || type.IsPrimitive || type.IsEnum || value is string) return value;
        if (value is Object unityObject) return map.TryGetValue(unityObject, out Object inCopy) ? inCopy : unityObject;
        if (value is IList items && (type.IsArray || type.IsGenericType))
        {
            Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
            IList list = type.IsArray ? Array.CreateInstance(element, items.Count) : (IList)Activator.CreateInstance(type);
            for (int i = 0; i < items.Count; i++)
            {
                object item = CopyValue(items[i], element, map, depth);
                if (type.IsArray) list[i] = item;
                else list.Add(item);
            }
            return list;
        }
        if (depth >= MaxDepth) return type.IsValueType ? value : null;
        // A struct keeps its whole value (the boxed copy), then its serialized fields are copied over it.
        object copy = type.IsValueType ? value : New(type);
        if (!IsEngineType(type)) CopyFields(value, copy, type, map, depth + 1);
        return copy;
    }

    private static object New(Type type)
    {
        try { return Activator.CreateInstance(type, true); }
        catch (MissingMethodException) { return FormatterServices.GetUninitializedObject(type); }
    }

    // The fields Instantiate copies for a type, its bases' included (Object's own are handled apart).
    private static FieldInfo[] Serialized(Type type)
    {
        if (fieldCache.TryGetValue(type, out FieldInfo[] known)) return known;
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        var fields = new List<FieldInfo>();
        for (Type t = type; t != null && t != typeof(Object) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            fields.AddRange(t.GetFields(flags).Where(f => IsCopied(f, t)));
        return fieldCache[type] = fields.ToArray();
    }

    private static bool IsCopied(FieldInfo field, Type declaring) =>
        !field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute), false)
        && (field.IsPublic || field.IsDefined(typeof(SerializeField), false) || IsEngineType(declaring))
        && IsSerializable(field.FieldType, true);

    private static bool IsSerializable(Type type, bool containerAllowed)
    {
        if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)) return true;
        bool list = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        if (type.IsArray || list)
            return containerAllowed && (!type.IsArray || type.GetArrayRank() == 1)
                && IsSerializable(list ? type.GetGenericArguments()[0] : type.GetElementType(), false);
        // Framework types (dictionaries, Type, object, delegates) are never serialized, [Serializable] or not.
        if (type.IsInterface || type.IsAbstract || typeof(Delegate).IsAssignableFrom(type)
            || (type.Namespace ?? "").StartsWith("System")) return false;
        return type.IsValueType || type.IsDefined(typeof(SerializableAttribute), false);
    }

    // The stand-in's own engine types keep all their state through Instantiate, as Unity's native ones do.
    private static bool IsEngineType(Type type) =>
        type.Assembly == typeof(Object).Assembly && ((type.Namespace ?? "").StartsWith("UnityEngine") || type.Namespace == "TMPro");
}
