// Stand-in for Unity's physics and animation components (Collider, BoxCollider, MeshCollider,
// Rigidbody, Animator): they hold their values; nothing is simulated.
using System.Collections.Generic;

namespace UnityEngine;

public class Collider : Component
{
    [field: SerializeField]
    public bool enabled { get; set; } = true;
}

public class BoxCollider : Collider
{
    [field: SerializeField]
    public Vector3 center { get; set; }

    [field: SerializeField]
    public Vector3 size { get; set; } = Vector3.one;
}

public class MeshCollider : Collider
{
    [field: SerializeField]
    public Mesh sharedMesh { get; set; }
}

public class Rigidbody : Component
{
    [field: SerializeField]
    public bool isKinematic { get; set; }
    public Vector3 velocity { get; set; }
}

public class Animator : Behaviour
{
    private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();

    public void SetFloat(int id, float value) => floats[id] = value;
    public float GetFloat(int id) => floats.TryGetValue(id, out float value) ? value : 0f;
    public void SetBool(int id, bool value) => bools[id] = value;
    public bool GetBool(int id) => bools.TryGetValue(id, out bool value) && value;
}
