// Stand-in for Unity's UnityEngine.Object: identity, fake-null for destroyed objects, Destroy and the
// Instantiate deep copy of a GameObject tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public class Object
{
    private static int lastId;
    private int id = ++lastId;
    private string m_Name = "";
    internal bool destroyed, dying;

    public virtual string name
    {
        get => m_Name;
        set => m_Name = value;
    }

    public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
    public static bool operator ==(Object a, Object b) => !a && !b || ReferenceEquals(a, b) && a;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => id;

    internal void Kill()
    {
        if (dying || destroyed)
        {
            return;
        }
        dying = true;
        try
        {
            Retire();
        }
        finally
        {
            Release();
            destroyed = true;
        }
    }

    internal virtual void Retire()
    {
    }

    internal virtual void Release()
    {
    }

    public static void Destroy(Object obj, float t = 0f)
    {
        // A Transform is skipped silently here and in DestroyImmediate, while Unity logs an error
        // that destroying a transform is not permitted.
        if (!obj || obj.dying || obj is Transform)
        {
            return;
        }
        if (t > 0f)
        {
            Frame.delayedDestroys.Add((obj, Time.timeAsDouble + t));
        }
        else if (Frame.inStep)
        {
            Frame.pendingDestroys.Add(obj);
        }
        else
        {
            // Outside a step the object dies at once. Unity's Destroy always waits until the end
            // of the current frame.
            obj.Kill();
        }
    }

    public static void DestroyImmediate(Object obj)
    {
        if (obj is not Transform)
        {
            obj?.Kill();
        }
    }

    public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, default, default);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Clone(original, null, true, position, rotation);

    private static T Clone<T>(T original, Transform parent, bool placed, Vector3 position, Quaternion rotation) where T : Object
    {
        if (!original)
        {
            throw new ArgumentException("The Object you want to instantiate is null.");
        }
        GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        GameObject root = CopyTree(source, map);
        root.name = source.name + "(Clone)";
        Transform t = root.transform;
        if (parent)
        {
            t.Link(parent);
        }
        if (placed)
        {
            t.position = position;
            t.rotation = rotation;
        }
        else if (!parent)
        {
            t.position = source.transform.position;
            t.rotation = source.transform.rotation;
        }
        foreach (KeyValuePair<Object, Object> pair in map)
        {
            if (pair.Key is Component c && c is not Transform)
            {
                CopyFields(c, pair.Value, map);
            }
        }
        root.SetActive(source.activeSelf);
        return (T)map[original];
    }

    private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(source.name) { layer = source.layer };
        copy.m_Active = false;
        map[source] = copy;
        Transform from = source.transform, to = copy.transform;
        map[from] = to;
        to.localPosition = from.localPosition;
        to.localRotation = from.localRotation;
        to.localScale = from.localScale;
        foreach (Component c in source.components)
        {
            if (c is not Transform)
            {
                map[c] = copy.Attach(c.GetType());
            }
        }
        foreach (Transform child in from.children)
        {
            GameObject childCopy = CopyTree(child.gameObject, map);
            childCopy.transform.Link(to);
            childCopy.m_Active = child.gameObject.activeSelf;
        }
        return copy;
    }

    private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

    private static FieldInfo[] SerializedFields(Type type)
    {
        if (!fieldCache.TryGetValue(type, out FieldInfo[] fields))
        {
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)))
                    {
                        list.Add(f);
                    }
                }
            }
            fieldCache[type] = fields = list.ToArray();
        }
        return fields;
    }

    private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
    {
        foreach (FieldInfo f in SerializedFields(from.GetType()))
        {
            f.SetValue(to, CopyValue(f.GetValue(from), map));
        }
    }

    private static object CopyValue(object value, Dictionary<Object, Object> map)
    {
        if (value is null || value is string || value.GetType().IsValueType)
        {
            return value;
        }
        if (value is Object obj)
        {
            return map.TryGetValue(obj, out Object copy) ? copy : obj;
        }
        Type type = value.GetType();
        if (value is Array array && array.Rank == 1)
        {
            Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
            for (int i = 0; i < array.Length; i++)
            {
                copy.SetValue(CopyValue(array.GetValue(i), map), i);
            }
            return copy;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var copy = (IList)Activator.CreateInstance(type);
            foreach (object item in (IList)value)
            {
                copy.Add(CopyValue(item, map));
            }
            return copy;
        }
        if (type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? "").StartsWith("System") && value is not Delegate)
        {
            object copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, copy, map);
            return copy;
        }
        // Types with no case above, such as a Dictionary in a public field, come back as the same
        // instance, so the clone shares it. Unity does not serialize a Dictionary, so there the
        // clone keeps the field's own initial value.
        return value;
    }
}
