// Stand-in for Unity's UnityEngine.Transform: parent/child links and local values composed into
// world position, rotation and scale.
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component
{
    internal Transform m_Parent;
    internal readonly List<Transform> children = new List<Transform>();

    internal Transform()
    {
    }

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent => m_Parent;

    public int childCount => children.Count;

    public Vector3 position
    {
        get => m_Parent is null ? localPosition : m_Parent.TransformPoint(localPosition);
        set => localPosition = m_Parent is null ? value : Divide(Quaternion.Inverse(m_Parent.rotation) * (value - m_Parent.position), m_Parent.lossyScale);
    }

    public Quaternion rotation
    {
        get => m_Parent is null ? localRotation : m_Parent.rotation * localRotation;
        set => localRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
    }

    /// <summary>
    /// Scales multiply per axis with no regard for rotation. Unity derives lossyScale from the
    /// world matrix, so a rotated child under a non-uniformly scaled parent gives other values
    /// there.
    /// </summary>
    public Vector3 lossyScale => m_Parent is null ? localScale : Vector3.Scale(m_Parent.lossyScale, localScale);
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 TransformPoint(Vector3 position) => this.position + rotation * Vector3.Scale(lossyScale, position);
    public bool IsChildOf(Transform parent) => this == parent || m_Parent is not null && m_Parent.IsChildOf(parent);
    public Transform GetChild(int index) => children[index];

    public void SetSiblingIndex(int index)
    {
        // A root transform keeps its place here, while in Unity SetSiblingIndex also reorders root
        // objects in the scene.
        if (m_Parent is not null)
        {
            List<Transform> list = m_Parent.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }
    }

    public Transform Find(string n)
    {
        Transform found = this;
        foreach (string part in n.Split('/'))
        {
            found = found?.children.Find(c => c.name == part);
        }
        return found;
    }

    public void SetParent(Transform p, bool worldPositionStays = true)
    {
        if (p == m_Parent)
        {
            return;
        }
        if (p is not null && p.IsChildOf(this))
        {
            Debug.LogError("Cannot make " + name + " a child of its own descendant " + p.name + ".");
            return;
        }
        Vector3 worldPosition = position, worldScale = lossyScale;
        Quaternion worldRotation = rotation;
        Link(p);
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
            localScale = m_Parent is null ? worldScale : Divide(worldScale, m_Parent.lossyScale);
        }
        gameObject.Refresh();
        ParentChanged();
    }

    internal void Link(Transform p)
    {
        m_Parent?.children.Remove(this);
        m_Parent = p;
        p?.children.Add(this);
    }

    private void ParentChanged()
    {
        foreach (Component c in gameObject.components.ToArray())
        {
            if (c is MonoBehaviour b && b.awoken && !b.destroyed && gameObject.activeInHierarchy)
            {
                Frame.Send(b, "OnTransformParentChanged");
            }
        }
        foreach (Transform child in children.ToArray())
        {
            child.ParentChanged();
        }
    }

    private static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);
}
