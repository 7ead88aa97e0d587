// Stand-in for the Unity engine's colliders, rigidbodies and raycasts: box colliders only, no simulation.
namespace UnityEngine
{
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
        public bool enabled { get; set; } = true;

        // The world axis-aligned box.
        public virtual Bounds bounds
        {
            // The base collider reports a zero-size box at its position, and Raycast only ever
            // tests BoxCollider, so other collider types are never hit here.
            get { return new Bounds(transform.position, Vector3.zero); }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 e = size * 0.5f;
                Vector3 min = Vector3.zero, max = Vector3.zero;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    Vector3 p = transform.TransformPoint(center + corner);
                    min = i == 0 ? p : Vector3.Min(min, p);
                    max = i == 0 ? p : Vector3.Max(max, p);
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public class Rigidbody : Component
    {
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        // Only an impulse changes anything: it adds force / mass to linearVelocity.
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (mode == ForceMode.Impulse) linearVelocity += force / mass;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Transform transform
        {
            get { return collider != null ? collider.transform : null; }
        }
    }

    public static class Physics
    {
        // Hits the world boxes of enabled BoxColliders on active objects, nearest first; a box holding the origin is not hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = new RaycastHit();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return false;

            float best = maxDistance;
            bool hit = false;
            foreach (BoxCollider bc in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
            {
                if (!bc.enabled || !bc.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << bc.gameObject.layer)) == 0) continue;
                // UseGlobal is handled like Collide, while the engine reads
                // Physics.queriesHitTriggers for it (true by default).
                if (bc.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;

                Bounds b = bc.bounds;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                if (!Slab(origin.x, d.x, b.min.x, b.max.x, ref enter, ref exit)) continue;
                if (!Slab(origin.y, d.y, b.min.y, b.max.y, ref enter, ref exit)) continue;
                if (!Slab(origin.z, d.z, b.min.z, b.max.z, ref enter, ref exit)) continue;
                if (enter < 0f || enter > best) continue;

                best = enter;
                hit = true;
                hitInfo = new RaycastHit { point = origin + d * enter, distance = enter, collider = bc };
            }
            return hit;
        }

        private static bool Slab(float o, float d, float min, float max, ref float enter, ref float exit)
        {
            if (Mathf.Abs(d) < 1e-8f) return o >= min && o <= max;
            float t1 = (min - o) / d, t2 = (max - o) / d;
            if (t1 > t2)
            {
                float t = t1;
                t1 = t2;
                t2 = t;
            }
            enter = Mathf.Max(enter, t1);
            exit = Mathf.Min(exit, t2);
            return enter <= exit;
        }
    }
}
