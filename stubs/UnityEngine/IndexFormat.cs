// Stand-in for Unity's UnityEngine.Rendering.IndexFormat: the width of a mesh's vertex indices.
namespace UnityEngine.Rendering;

public enum IndexFormat
{
    UInt16,
    UInt32
}
