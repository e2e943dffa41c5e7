// Stand-in for Unity's UnityEngine.GameObject and UnityEngine.Component: a plain hierarchy of
// components with Unity's lookups and activation, no renderer or physics.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();
    internal bool m_Active = true;
    private readonly Transform m_Transform;

    public GameObject(string name)
    {
        this.name = name;
        m_Transform = (Transform)Attach(typeof(Transform));
        Frame.objects.Add(this);
    }

    public Transform transform => m_Transform;
    /// <summary>
    /// Any number is stored here, while Unity accepts only layers 0 to 31 and reports an error
    /// otherwise.
    /// </summary>
    public int layer { get; set; }
    public bool activeSelf => m_Active;
    public bool activeInHierarchy => m_Active && (m_Transform.m_Parent is null || m_Transform.m_Parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (m_Active != value && !destroyed)
        {
            m_Active = value;
            Refresh();
        }
    }

    internal void Refresh()
    {
        foreach (Component c in components.ToArray())
        {
            (c as MonoBehaviour)?.Refresh();
        }
        foreach (Transform child in m_Transform.children.ToArray())
        {
            child.gameObject.Refresh();
        }
    }

    internal Component Attach(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.m_GameObject = this;
        components.Add(component);
        if (component is MonoBehaviour behaviour)
        {
            Frame.behaviours.Add(behaviour);
        }
        return component;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>
    /// The type is attached as it is, with no [RequireComponent] or [DisallowMultipleComponent]
    /// handling, whereas Unity adds required components first and refuses a disallowed second copy.
    /// </summary>
    public Component AddComponent(Type componentType)
    {
        Component component = Attach(componentType);
        (component as MonoBehaviour)?.Refresh();
        return component;
    }

    public T GetComponent<T>()
    {
        foreach (Component c in components)
        {
            if (c is T found)
            {
                return found;
            }
        }
        return default;
    }

    public T[] GetComponents<T>()
    {
        var found = new List<T>();
        Collect(this, false, true, found);
        return found.ToArray();
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        T[] found = GetComponentsInChildren<T>(includeInactive);
        return found.Length > 0 ? found[0] : default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(this, true, includeInactive, found);
        return found.ToArray();
    }

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = m_Transform; t is not null; t = t.m_Parent)
        {
            if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T found && found != null)
            {
                return found;
            }
        }
        return default;
    }

    private static void Collect<T>(GameObject go, bool children, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !go.activeInHierarchy)
        {
            return;
        }
        foreach (Component c in go.components)
        {
            if (c is T match)
            {
                found.Add(match);
            }
        }
        if (children)
        {
            foreach (Transform child in go.m_Transform.children)
            {
                Collect(child.gameObject, true, includeInactive, found);
            }
        }
    }

    internal List<GameObject> Subtree(List<GameObject> list)
    {
        list.Add(this);
        foreach (Transform child in m_Transform.children)
        {
            child.gameObject.Subtree(list);
        }
        return list;
    }

    internal override void Retire()
    {
        List<GameObject> tree = Subtree(new List<GameObject>());
        var behaviours = new List<MonoBehaviour>();
        foreach (GameObject go in tree)
        {
            go.dying = true;
            foreach (Component c in go.components)
            {
                c.dying = true;
                if (c is MonoBehaviour b)
                {
                    behaviours.Add(b);
                }
            }
        }
        foreach (MonoBehaviour b in behaviours)
        {
            b.Disable();
        }
        foreach (MonoBehaviour b in behaviours)
        {
            if (b.awoken)
            {
                Frame.Send(b, "OnDestroy");
            }
        }
    }

    internal override void Release()
    {
        m_Transform.m_Parent?.children.Remove(m_Transform);
        m_Transform.m_Parent = null;
        foreach (GameObject go in Subtree(new List<GameObject>()))
        {
            Frame.objects.Remove(go);
            foreach (Component c in go.components)
            {
                c.Release();
                c.destroyed = true;
            }
            go.destroyed = true;
        }
    }
}

public class Component : Object
{
    internal GameObject m_GameObject;

    public GameObject gameObject => m_GameObject;
    public Transform transform => m_GameObject?.transform;

    public override string name
    {
        get => m_GameObject.name;
        set => m_GameObject.name = value;
    }

    public T GetComponent<T>() => m_GameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);

    internal override void Release()
    {
        if (m_GameObject is not null && !m_GameObject.dying)
        {
            m_GameObject.components.Remove(this);
        }
        Frame.behaviours.Remove(this as MonoBehaviour);
    }
}
