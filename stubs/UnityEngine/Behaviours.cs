// Stand-in for Unity's UnityEngine.Behaviour, MonoBehaviour and ScriptableObject: the enabled flag
// and the Awake/OnEnable/Start/OnDisable/OnDestroy messages at Unity's moments.
using System;

namespace UnityEngine;

public class Behaviour : Component
{
    [SerializeField]
    private bool m_Enabled = true;

    public bool enabled
    {
        get => m_Enabled;
        set
        {
            if (m_Enabled != value)
            {
                m_Enabled = value;
                (this as MonoBehaviour)?.Refresh();
            }
        }
    }

    public bool isActiveAndEnabled => m_Enabled && m_GameObject is not null && m_GameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool awoken, started, live;

    internal void Refresh()
    {
        if (dying || destroyed)
        {
            return;
        }
        if (!awoken && gameObject.activeInHierarchy)
        {
            awoken = true;
            Frame.Send(this, "Awake");
        }
        if (awoken && !live && !dying && !destroyed && isActiveAndEnabled)
        {
            live = true;
            if (!started && !Frame.pendingStarts.Contains(this))
            {
                Frame.pendingStarts.Add(this);
            }
            Frame.Send(this, "OnEnable");
        }
        else if (live && !isActiveAndEnabled)
        {
            Disable();
        }
    }

    internal void Disable()
    {
        if (live)
        {
            live = false;
            Frame.Send(this, "OnDisable");
        }
    }

    internal override void Retire()
    {
        Disable();
        if (awoken)
        {
            Frame.Send(this, "OnDestroy");
        }
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type)
    {
        var instance = (ScriptableObject)Activator.CreateInstance(type, true);
        Frame.Send(instance, "Awake");
        Frame.Send(instance, "OnEnable");
        return instance;
    }

    internal override void Retire()
    {
        Frame.Send(this, "OnDisable");
        Frame.Send(this, "OnDestroy");
    }
}
