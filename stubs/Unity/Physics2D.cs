// Stand-in for the game engine: plain 2D physics. Bodies fall and move by their velocity,
// colliders are world-space boxes, overlaps raise the trigger and collision messages, and a
// dynamic body is pushed out of static ground. Enough for the scripts to run, no more.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezeRotation = 4, FreezeAll = 7 }
    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode2D { Discrete, Continuous }
    public enum ForceMode2D { Force, Impulse }

    public struct LayerMask
    {
        int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int m) => new LayerMask { mask = m };
    }

    public class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType;
        public float mass = 1f;
        public float gravityScale = 1f;
        public float linearDamping;
        public float angularDamping = 0.05f;
        public Vector2 linearVelocity;
        /// <summary>Degrees per second.</summary>
        public float angularVelocity;
        public Vector2 centerOfMass;
        public RigidbodyConstraints2D constraints;
        public RigidbodyInterpolation2D interpolation;
        public CollisionDetectionMode2D collisionDetectionMode;
        Vector2? movePosition;
        float? moveRotation;
        /// <summary>How far the body really moved in the last step, per second (MovePosition included).</summary>
        internal Vector2 stepVelocity;

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        public float rotation
        {
            get
            {
                Vector3 right = transform.rotation * Vector3.right;
                return Mathf.Atan2(right.y, right.x) * Mathf.Rad2Deg;
            }
            set => transform.rotation = Quaternion.Euler(0f, 0f, value);
        }

        public Vector2 worldCenterOfMass => position + (Vector2)(transform.rotation * centerOfMass);

        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            linearVelocity += force / mass * (mode == ForceMode2D.Impulse ? 1f : Time.fixedDeltaTime);
        }

        public void AddTorque(float torque, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic || (constraints & RigidbodyConstraints2D.FreezeRotation) != 0) return;
            angularVelocity += torque / mass * (mode == ForceMode2D.Impulse ? 1f : Time.fixedDeltaTime);
        }

        public void MovePosition(Vector2 target) => movePosition = target;
        public void MoveRotation(float angle) => moveRotation = angle;

        internal void Integrate(float dt)
        {
            Vector2 before = position;
            if (moveRotation.HasValue) rotation = moveRotation.Value;
            moveRotation = null;
            if (bodyType == RigidbodyType2D.Dynamic)
            {
                linearVelocity += Physics2D.gravity * gravityScale * dt;
                linearVelocity *= 1f / (1f + dt * linearDamping);
                angularVelocity *= 1f / (1f + dt * angularDamping);
            }
            if (movePosition.HasValue)
            {
                // A dynamic body moved this way carries the velocity of that move afterwards.
                if (bodyType == RigidbodyType2D.Dynamic) linearVelocity = (movePosition.Value - before) / dt;
                position = movePosition.Value;
            }
            else if (bodyType != RigidbodyType2D.Static) position += linearVelocity * dt;
            movePosition = null;
            if (bodyType != RigidbodyType2D.Static && (constraints & RigidbodyConstraints2D.FreezeRotation) == 0 && angularVelocity != 0f)
                rotation += angularVelocity * dt;
            stepVelocity = (position - before) / dt;
        }
    }

    public class PhysicsMaterial2D : Object
    {
        public float friction = 0.4f;
        public float bounciness;
        public PhysicsMaterial2D(string name) { this.name = name; }
    }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger;
        public Vector2 offset;
        public PhysicsMaterial2D sharedMaterial;

        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();

        /// <summary>The collider's shape before scale and rotation, as half sizes.</summary>
        internal abstract Vector2 HalfSize { get; }

        /// <summary>The world-space box that holds the rotated, scaled shape.</summary>
        public Bounds bounds
        {
            get
            {
                // Every collider shape, circles and capsules included, is treated as this box in
                // the stub's contacts, raycasts and overlaps, where Unity uses the real shape.
                Vector3 s = transform.lossyScale;
                float hx = HalfSize.x * Mathf.Abs(s.x), hy = HalfSize.y * Mathf.Abs(s.y);
                Vector3 right = transform.rotation * Vector3.right;
                float c = Mathf.Abs(right.x), n = Mathf.Abs(right.y);
                return new Bounds(transform.TransformPoint(offset), new Vector3(2f * (c * hx + n * hy), 2f * (n * hx + c * hy), 0f));
            }
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;
        internal override Vector2 HalfSize => size / 2f;
    }

    public class CapsuleCollider2D : Collider2D
    {
        public Vector2 size = new Vector2(0.5f, 1f);
        internal override Vector2 HalfSize => size / 2f;
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;
        internal override Vector2 HalfSize => new Vector2(radius, radius);
    }

    public struct JointMotor2D
    {
        public float motorSpeed;
        public float maxMotorTorque;
    }

    public struct JointAngleLimits2D
    {
        public float min;
        public float max;
    }

    /// <summary>Holds the hinge settings; the plain physics does not solve joints.</summary>
    public class HingeJoint2D : Behaviour
    {
        public Vector2 anchor;
        public bool useMotor;
        public JointMotor2D motor;
        public bool useLimits;
        public JointAngleLimits2D limits;
    }

    public struct ContactPoint2D
    {
        public Vector2 point;
        public Vector2 normal;
    }

    public struct RaycastHit2D
    {
        public Collider2D collider;
        public float distance;
    }

    public class Collision2D
    {
        internal ContactPoint2D contact;
        public Collider2D collider { get; internal set; }
        public Vector2 relativeVelocity { get; internal set; }
        public GameObject gameObject => collider.gameObject;
        public Transform transform => collider.transform;
        /// <summary>
        /// The stub always reports one contact, taken from the box overlap, while Unity can report
        /// several points for one collision, such as two for a box resting on a flat box.
        /// </summary>
        public int contactCount => 1;
        /// <summary>
        /// The index is ignored and the one contact is returned.
        /// </summary>
        public ContactPoint2D GetContact(int index) => contact;

        public int GetContacts(ContactPoint2D[] contacts)
        {
            if (contacts.Length == 0) return 0;
            contacts[0] = contact;
            return 1;
        }
    }

    public static class Physics2D
    {
        public static Vector2 gravity = new Vector2(0f, -9.81f);
        static readonly HashSet<(Collider2D, Collider2D)> ignored = new HashSet<(Collider2D, Collider2D)>();
        static Dictionary<(Collider2D, Collider2D), bool> touching = new Dictionary<(Collider2D, Collider2D), bool>();

        internal static void Clear()
        {
            gravity = new Vector2(0f, -9.81f);
            ignored.Clear();
            touching.Clear();
        }

        static (Collider2D, Collider2D) Key(Collider2D a, Collider2D b) => a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);

        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true)
        {
            if (ignore) ignored.Add(Key(collider1, collider2));
            else ignored.Remove(Key(collider1, collider2));
        }

        static List<Collider2D> Colliders()
        {
            var list = new List<Collider2D>();
            foreach (GameObject go in Engine.objects)
                if (go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is Collider2D col && col.enabled) list.Add(col);
            return list;
        }

        static bool InMask(Collider2D c, int mask) => (mask & (1 << c.gameObject.layer)) != 0;

        static bool IsStatic(Rigidbody2D rb) => rb == null || rb.bodyType == RigidbodyType2D.Static;

        /// <summary>Nearest collider whose box the segment crosses.</summary>
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = -1)
        {
            // Unlike Unity, a miss returns a distance of infinity rather than the default zero,
            // and the default mask of -1 takes in every layer, where Unity's default leaves out
            // the Ignore Raycast layer.
            var best = new RaycastHit2D { distance = float.PositiveInfinity };
            Vector2 dir = direction.normalized;
            foreach (Collider2D c in Colliders())
            {
                if (!InMask(c, layerMask)) continue;
                Bounds b = c.bounds;
                float enter = 0f, exit = distance;
                if (!Slab(origin.x, dir.x, b.min.x, b.max.x, ref enter, ref exit) ||
                    !Slab(origin.y, dir.y, b.min.y, b.max.y, ref enter, ref exit) || enter >= best.distance) continue;
                best = new RaycastHit2D { collider = c, distance = enter };
            }
            return best;
        }

        static bool Slab(float origin, float dir, float min, float max, ref float enter, ref float exit)
        {
            if (Mathf.Abs(dir) < 1e-8f) return origin >= min && origin <= max;
            float t1 = (min - origin) / dir, t2 = (max - origin) / dir;
            enter = Mathf.Max(enter, Mathf.Min(t1, t2));
            exit = Mathf.Min(exit, Mathf.Max(t1, t2));
            return enter <= exit;
        }

        /// <summary>First collider whose box meets the circle.</summary>
        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask = -1)
        {
            foreach (Collider2D c in Colliders())
            {
                if (!InMask(c, layerMask)) continue;
                Bounds b = c.bounds;
                var closest = new Vector2(Mathf.Clamp(point.x, b.min.x, b.max.x), Mathf.Clamp(point.y, b.min.y, b.max.y));
                if (Vector2.Distance(closest, point) <= radius) return c;
            }
            return null;
        }

        /// <summary>One fixed step: move the bodies, raise the contact messages, push bodies out of static ground.</summary>
        internal static void Simulate(float dt)
        {
            foreach (GameObject go in Engine.objects.ToArray())
                if (go.activeInHierarchy && go.GetComponent<Rigidbody2D>() is Rigidbody2D rb) rb.Integrate(dt);

            List<Collider2D> colliders = Colliders();
            var now = new Dictionary<(Collider2D, Collider2D), bool>();
            var events = new List<(Collider2D a, Collider2D b, string stage)>();
            for (int i = 0; i < colliders.Count; i++)
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    Collider2D a = colliders[i], b = colliders[j];
                    Rigidbody2D ra = a.attachedRigidbody, rb = b.attachedRigidbody;
                    // Only pairs where both sides are static or have no body are skipped, so
                    // kinematic-kinematic and kinematic-static pairs that are not triggers still
                    // get OnCollision messages here, which Unity leaves out by default.
                    if ((ra != null && ra == rb) || (IsStatic(ra) && IsStatic(rb))) continue;
                    var key = Key(a, b);
                    if (ignored.Contains(key) || !Overlap(a.bounds, b.bounds, out _, out _)) continue;
                    now[key] = a.isTrigger || b.isTrigger;
                    events.Add((key.Item1, key.Item2, touching.ContainsKey(key) ? "Stay2D" : "Enter2D"));
                }
            foreach (var pair in touching)
                if (!now.ContainsKey(pair.Key)) events.Add((pair.Key.Item1, pair.Key.Item2, "Exit2D"));
            var previous = touching;
            touching = now;

            foreach ((Collider2D a, Collider2D b, string stage) in events)
            {
                bool trigger = now.TryGetValue((a, b), out bool t) ? t : previous[(a, b)];
                string message = (trigger ? "OnTrigger" : "OnCollision") + stage;
                // A pair ends too when one side is destroyed: only the one left hears of it.
                if (a != null) Engine.SendToObject(a.gameObject, message, trigger ? (object)b : Contact(a, b));
                if (b != null) Engine.SendToObject(b.gameObject, message, trigger ? (object)a : Contact(b, a));
            }

            // Only dynamic bodies are pushed, and only out of static or bodiless colliders; unlike
            // Unity, two overlapping dynamic bodies are never separated, and no friction or
            // bounciness from sharedMaterial is applied.
            foreach (Collider2D a in colliders)
            {
                Rigidbody2D ra = a.attachedRigidbody;
                if (a == null || a.isTrigger || ra == null || ra.bodyType != RigidbodyType2D.Dynamic) continue;
                foreach (Collider2D b in colliders)
                {
                    if (b == null || b.isTrigger || !IsStatic(b.attachedRigidbody) || ignored.Contains(Key(a, b))) continue;
                    if (!Overlap(a.bounds, b.bounds, out _, out Vector2 normal)) continue;
                    ra.position += normal;
                    Vector2 n = normal.normalized;
                    float into = Vector2.Dot(ra.linearVelocity, n);
                    if (into < 0f) ra.linearVelocity -= n * into;
                }
            }
        }

        /// <summary>
        /// Whether two boxes overlap; the point is the middle of the overlap and the push moves the
        /// first box out of the second along the axis of least overlap.
        /// </summary>
        static bool Overlap(Bounds a, Bounds b, out Vector2 point, out Vector2 push)
        {
            float minX = Mathf.Max(a.min.x, b.min.x), maxX = Mathf.Min(a.max.x, b.max.x);
            float minY = Mathf.Max(a.min.y, b.min.y), maxY = Mathf.Min(a.max.y, b.max.y);
            point = new Vector2((minX + maxX) / 2f, (minY + maxY) / 2f);
            float dx = maxX - minX, dy = maxY - minY;
            push = dx < dy
                ? new Vector2(a.center.x >= b.center.x ? dx : -dx, 0f)
                : new Vector2(0f, a.center.y >= b.center.y ? dy : -dy);
            return dx > 0f && dy > 0f;
        }

        static Collision2D Contact(Collider2D self, Collider2D other)
        {
            Overlap(self.bounds, other.bounds, out Vector2 point, out Vector2 push);
            Rigidbody2D rs = self.attachedRigidbody, ro = other.attachedRigidbody;
            return new Collision2D
            {
                collider = other,
                relativeVelocity = (ro != null ? ro.stepVelocity : Vector2.zero) - (rs != null ? rs.stepVelocity : Vector2.zero),
                contact = new ContactPoint2D { point = point, normal = push.normalized },
            };
        }
    }
}
