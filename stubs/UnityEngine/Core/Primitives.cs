// Stand-in for the Unity engine: GameObject.CreatePrimitive (mesh filter with a bounds-only mesh, renderer, collider).
namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5,
    }

    public sealed partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Vector3 size = type switch
            {
                PrimitiveType.Capsule => new Vector3(1f, 2f, 1f),
                PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                _ => Vector3.one,
            };
            // Each call builds its own Mesh. In Unity, all primitives of one type share a single
            // built-in mesh.
            var mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>();
                    break;
            }
            return go;
        }
    }
}
