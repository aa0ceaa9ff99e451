// Stand-in for UnityEngine (the engine): graphics device, physics raycasts, cameras, rigidbodies
// and meshes, as far as the project uses them.
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        /// <summary>Settable here, so a host can run as a dedicated server without a device.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    /// <summary>A collider answers rays itself; the shapes that the game uses override Raycast.</summary>
    public partial class Collider : Component
    {
        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }
    }

    public static class Physics
    {
        /// <summary>The nearest hit among all live colliders; the layer mask is not modelled.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            bool any = false;
            var ray = new Ray(origin, direction);
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.gameObject.activeInHierarchy || !c.Raycast(ray, out var hit, maxDistance)) continue;
                if (any && hit.distance >= hitInfo.distance) continue;
                hitInfo = hit;
                any = true;
            }
            return any;
        }
    }

    public partial class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);
    }

    public partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public partial class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }
}
