/*
 * Stand-in for Unity's physics and camera types (Collider, BoxCollider, SphereCollider,
 * Rigidbody, Physics.OverlapSphere, Camera). Nothing is simulated: a Rigidbody only holds its
 * velocities, a collider's bounds follow its transform, and OverlapSphere returns the enabled
 * colliders on active objects whose bounds reach into the sphere.
 */
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 center;
        public abstract Bounds bounds { get; }
        public virtual Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        public override Bounds bounds => new Bounds(transform.position + center, Vector3.Scale(size, transform.localScale));
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public override Bounds bounds => new Bounds(transform.position + center, Vector3.one * (radius * 2f));
        public override Vector3 ClosestPoint(Vector3 p)
        {
            var c = transform.position + center; var d = p - c;
            return d.magnitude <= radius ? p : c + d.normalized * radius;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public bool isKinematic;
    }

    public static class Physics
    {
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Object.FindObjectsOfType<Collider>()
                .Where(c => c.enabled && !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                    && Vector3.Distance(position, c.ClosestPoint(position)) <= radius)
                .ToArray();
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object tagged MainCamera.</summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    }
}
