using UnityEngine;

namespace Fitness;

/// <summary>
/// The treadmill's look: a wooden frame from the vanilla wood floor material and a belt of deer-hide
/// slats that Advance moves along the deck. The deck and rails carry the colliders to stand on.
/// </summary>
internal sealed class TreadmillVisual : MonoBehaviour {
  private const float BeltLength = 2f;
  private const float BeltHeight = 0.42f;
  private const int SlatCount = 10;
  /// <summary>
  /// One unit cube shared by every part; Shutdown destroys it.
  /// </summary>
  private static Mesh? cube;
  [SerializeField]
  private Transform[] slats = [];
  private float offset;

  internal static GameObject Build(GameObject prefab, Material wood, Material hide) {
    cube ??= CreateCube();
    GameObject visual = new("FitnessTreadmillVisual");
    visual.transform.SetParent(prefab.transform, false);
    Part(visual, "Deck", wood, new Vector3(0f, 0.2f, 0f), new Vector3(1f, 0.4f, 2.2f), true);
    Part(visual, "RailLeft", wood, new Vector3(-0.56f, 0.3f, 0f), new Vector3(0.12f, 0.6f, 2.2f), true);
    Part(visual, "RailRight", wood, new Vector3(0.56f, 0.3f, 0f), new Vector3(0.12f, 0.6f, 2.2f), true);
    Part(visual, "PostLeft", wood, new Vector3(-0.56f, 1f, 1.05f), new Vector3(0.1f, 1.2f, 0.1f), true);
    Part(visual, "PostRight", wood, new Vector3(0.56f, 1f, 1.05f), new Vector3(0.1f, 1.2f, 0.1f), true);
    Part(visual, "Handlebar", wood, new Vector3(0f, 1.6f, 1.05f), new Vector3(1.22f, 0.08f, 0.08f), true);
    TreadmillVisual belt = visual.AddComponent<TreadmillVisual>();
    belt.slats = new Transform[SlatCount];
    for (int i = 0; i < SlatCount; i++) {
      belt.slats[i] = Part(visual, "BeltSlat" + i, hide, Vector3.zero,
        new Vector3(0.96f, 0.04f, BeltLength / SlatCount * 0.9f), false).transform;
    }
    belt.Advance(0f, 0f);
    return visual;
  }

  /// <summary>
  /// The top of the belt runs back under the runner, towards -z, and each slat wraps round to the
  /// front once it passes the rear end. A speed of 6 for 0.5 s moves every slat 3 m, one and a half
  /// belt lengths.
  /// </summary>
  internal void Advance(float speed, float dt) {
    offset = Mathf.Repeat(offset + speed * dt, BeltLength);
    float spacing = BeltLength / slats.Length;
    for (int i = 0; i < slats.Length; i++) {
      float z = Mathf.Repeat(i * spacing - offset, BeltLength) - BeltLength / 2f + spacing / 2f;
      slats[i].localPosition = new Vector3(0f, BeltHeight, z);
    }
  }

  internal static void Shutdown() {
    if (cube) {
      Object.Destroy(cube);
    }
    cube = null;
  }

  private static GameObject Part(GameObject visual, string name, Material material, Vector3 position, Vector3 size, bool solid) {
    GameObject part = new(name);
    part.transform.SetParent(visual.transform, false);
    part.transform.localPosition = position;
    part.transform.localScale = size;
    part.AddComponent<MeshFilter>().sharedMesh = cube;
    part.AddComponent<MeshRenderer>().sharedMaterial = material;
    if (solid) {
      part.AddComponent<BoxCollider>();
    }
    return part;
  }

  /// <summary>
  /// A unit cube centred on the origin, four vertices per face so each face has its own normal and
  /// UVs.
  /// </summary>
  private static Mesh CreateCube() {
    Vector3[] axes = [Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back];
    Vector3[] vertices = new Vector3[24];
    Vector3[] normals = new Vector3[24];
    Vector2[] uv = new Vector2[24];
    int[] triangles = new int[36];
    for (int face = 0; face < 6; face++) {
      Vector3 normal = axes[face];
      Vector3 side = face < 4 ? Vector3.Cross(normal, Vector3.forward) : Vector3.Cross(normal, Vector3.up);
      Vector3 up = Vector3.Cross(side, normal);
      for (int corner = 0; corner < 4; corner++) {
        float u = corner == 1 || corner == 2 ? 1f : 0f, v = corner >= 2 ? 1f : 0f;
        vertices[face * 4 + corner] = (normal + side * (u * 2f - 1f) + up * (v * 2f - 1f)) * 0.5f;
        normals[face * 4 + corner] = normal;
        uv[face * 4 + corner] = new Vector2(u, v);
      }
      int[] quad = [0, 2, 1, 0, 3, 2];
      for (int i = 0; i < 6; i++) {
        triangles[face * 6 + i] = face * 4 + quad[i];
      }
    }
    return new Mesh { name = "FitnessTreadmillCube", vertices = vertices, normals = normals, uv = uv, triangles = triangles };
  }
}
