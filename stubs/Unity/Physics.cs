// Stand-in for Unity's physics (UnityEngine: Collider, SphereCollider, Rigidbody, Physics, LayerMask).
// Not Unity: velocities move their objects, sphere overlaps raise trigger messages, rays hit spheres;
// gravity pulls bodies that use it down to a flat floor at y = 0; no other collision response.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration }

    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                m_Enabled = value;
                if (!value) Physics.Forget(c => ReferenceEquals(c, this));
            }
        }
    }

    /// <summary>Its radius is scaled by its object's localScale.x.</summary>
    public class SphereCollider : Collider
    {
        public float radius = 0.5f;

        internal float WorldRadius => radius * transform.localScale.x;
    }

    public class CharacterController : Collider { }

    public class Rigidbody : Component
    {
        public bool useGravity = true;
        public Vector3 velocity { get; set; }

        /// <summary>A unit mass: the force acts over one physics step.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => velocity += force * Time.fixedDeltaTime;

        /// <summary>Pushes away from the explosion with the whole force, as a Force over one step.</summary>
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0) =>
            AddForce((transform.position - explosionPosition).normalized * explosionForce);
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
    }

    public struct LayerMask
    {
        static readonly Dictionary<string, int> s_layers = new()
        {
            ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5,
        };

        public static int NameToLayer(string layerName) => s_layers.TryGetValue(layerName, out var layer) ? layer : -1;

        /// <summary>The host names a user layer, as Unity's tag manager does.</summary>
        public static void NameLayer(int layer, string layerName) => s_layers[layerName] = layer;
    }

    public static class Physics
    {
        static HashSet<(SphereCollider, SphereCollider)> s_pairs = new();

        internal static void Clear() => s_pairs.Clear();

        /// <summary>Drops the pairs of colliders switched off or deactivated, without exit messages.</summary>
        internal static void Forget(Func<Collider, bool> leaves) => s_pairs.RemoveWhere(p => leaves(p.Item1) || leaves(p.Item2));

        internal static void Forget(GameObject deactivated) =>
            Forget(c => c.transform == deactivated.transform || IsUnder(c.transform, deactivated.transform));

        static bool IsUnder(Transform t, Transform ancestor) => t.parent is not null && (t.parent == ancestor || IsUnder(t.parent, ancestor));

        static Transform Root(Transform t) => t.parent is null ? t : Root(t.parent);

        static List<SphereCollider> Active() =>
            Engine.SceneComponents<SphereCollider>().Where(c => c.enabled).ToList();

        internal static void Step()
        {
            foreach (var body in Engine.SceneComponents<Rigidbody>())
            {
                if (body.useGravity) body.velocity += new Vector3(0, -9.81f, 0) * Time.fixedDeltaTime;
                body.transform.position += body.velocity * Time.fixedDeltaTime;
                if (!body.useGravity || body.transform.position.y >= 0) continue;
                body.transform.position = new Vector3(body.transform.position.x, 0, body.transform.position.z);
                body.velocity = new Vector3(body.velocity.x, 0, body.velocity.z);
            }

            var colliders = Active();
            var now = new HashSet<(SphereCollider, SphereCollider)>();
            for (int i = 0; i < colliders.Count; i++)
            for (int j = i + 1; j < colliders.Count; j++)
            {
                SphereCollider a = colliders[i], b = colliders[j];
                if (Root(a.transform) != Root(b.transform) &&
                    Vector3.Distance(a.transform.position, b.transform.position) < a.WorldRadius + b.WorldRadius)
                    now.Add(a._id < b._id ? (a, b) : (b, a));
            }

            var entered = now.Except(s_pairs).ToList();
            var exited = s_pairs.Except(now).Where(p => colliders.Contains(p.Item1) && colliders.Contains(p.Item2)).ToList();
            s_pairs = now;
            foreach (var (a, b) in entered)
            {
                Notify(a, "OnTriggerEnter", b);
                Notify(b, "OnTriggerEnter", a);
            }
            foreach (var (a, b) in exited)
            {
                Notify(a, "OnTriggerExit", b);
                Notify(b, "OnTriggerExit", a);
            }
        }

        static void Notify(Collider collider, string message, Collider other)
        {
            foreach (var behaviour in collider.gameObject._components.OfType<MonoBehaviour>().ToList())
                Engine.Send(behaviour, message, other);
        }

        /// <summary>The nearest collider the ray enters within maxDistance, skipping those that hold the origin.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity)
        {
            hitInfo = default;
            var dir = direction.normalized;
            // Only SphereColliders are tested and no layer mask is taken, so a CharacterController
            // is never hit, unlike Unity.
            foreach (var collider in Active())
            {
                float r = collider.WorldRadius;
                var offset = origin - collider.transform.position;
                if (offset.sqrMagnitude <= r * r) continue;
                float b = Vector3.Dot(offset, dir), disc = b * b - (offset.sqrMagnitude - r * r);
                if (disc < 0) continue;
                float distance = -b - MathF.Sqrt(disc);
                if (distance < 0 || distance > maxDistance || (hitInfo.collider != null && distance >= hitInfo.distance)) continue;
                hitInfo = new RaycastHit { collider = collider, distance = distance, point = origin + dir * distance };
            }
            return hitInfo.collider != null;
        }
    }
}
