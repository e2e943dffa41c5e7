// Stand-in for Unity's physics components (Collider, BoxCollider): they hold their values; nothing
// is simulated.
namespace UnityEngine;

public class Collider : Component
{
}

public class BoxCollider : Collider
{
    [field: SerializeField]
    public Vector3 center { get; set; }

    [field: SerializeField]
    public Vector3 size { get; set; } = Vector3.one;
}
