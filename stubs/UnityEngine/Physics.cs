// Stand-in for UnityEngine's 3D physics: Rigidbody, Collider, BoxCollider, Collision, ContactPoint,
// RaycastHit and Physics. Plain rigid bodies on the 0.02 s step (semi-implicit Euler), oriented boxes
// for queries and contacts; contacts push bodies apart and send OnCollisionEnter once per new pair.
using System;
using System.Collections.Generic;
using UnityStandIn;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum CollisionDetectionMode { Discrete, ContinuousDynamic }
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        // Radians per second, world space.
        public Vector3 angularVelocity;
        public float mass = 1f;
        /// <summary>
        /// Kept but never read: bodies are stepped without interpolation and with plain discrete
        /// contact checks whatever these hold, while Unity uses them to smooth the drawn pose
        /// between steps and to sweep fast bodies.
        /// </summary>
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        Vector3 com;
        bool comSet;

        // Accumulated until the next step: velocity change per second, velocity change, both linear and angular.
        [NonSerialized] Vector3 accel, dv, angAccel, dw;

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        // Local; the box's centre until set.
        public Vector3 centerOfMass
        {
            get { return comSet ? com : TryGetComponent(out BoxCollider b) ? Vector3.Scale(b.center, transform.lossyScale) : Vector3.zero; }
            set { com = value; comSet = true; }
        }

        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;

        public Vector3 GetPointVelocity(Vector3 worldPoint) =>
            linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: accel += force / mass; break;
                case ForceMode.Acceleration: accel += force; break;
                case ForceMode.Impulse: dv += force / mass; break;
                default: dv += force; break;
            }
        }

        // Acceleration and VelocityChange ignore the inertia, as in Unity.
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: angAccel += InverseInertia(torque); break;
                case ForceMode.Acceleration: angAccel += torque; break;
                case ForceMode.Impulse: dw += InverseInertia(torque); break;
                default: dw += torque; break;
            }
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        // World torque to world angular acceleration: a diagonal inertia of the box (or a unit cube) in body space.
        internal Vector3 InverseInertia(Vector3 torque)
        {
            Vector3 s = Vector3.one;
            if (TryGetComponent(out BoxCollider b)) s = Vector3.Scale(b.size, transform.lossyScale);
            float k = mass / 12f;
            Quaternion r = transform.rotation;
            Vector3 l = Quaternion.Inverse(r) * torque;
            return r * new Vector3(l.x / (k * (s.y * s.y + s.z * s.z) + 1e-6f),
                l.y / (k * (s.x * s.x + s.z * s.z) + 1e-6f), l.z / (k * (s.x * s.x + s.y * s.y) + 1e-6f));
        }

        /// <summary>
        /// Gravity acts on every body, with no useGravity or isKinematic to opt out as in Unity,
        /// and the angular speed is never capped, unlike Unity's limit by maxAngularVelocity.
        /// </summary>
        internal void Integrate(float dt)
        {
            linearVelocity += (accel + Physics.gravity) * dt + dv;
            // Unity's default angular damping, 0.05.
            angularVelocity = (angularVelocity + angAccel * dt + dw) / (1f + 0.05f * dt);
            Vector3 c = worldCenterOfMass;
            Vector3 offset = c - transform.position;
            float w = angularVelocity.magnitude;
            Quaternion turn = w > 1e-6f ? Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, angularVelocity / w) : Quaternion.identity;
            transform.rotation = (turn * transform.rotation).normalized;
            transform.position = c + linearVelocity * dt - turn * offset;
            accel = dv = angAccel = dw = Vector3.zero;
        }

        // An impulse at a world point, applied at once (contacts).
        internal void Push(Vector3 impulse, Vector3 point)
        {
            linearVelocity += impulse / mass;
            angularVelocity += InverseInertia(Vector3.Cross(point - worldCenterOfMass, impulse));
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;

        // The Rigidbody on this object or its nearest parent.
        internal Rigidbody Body
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    var r = t.GetComponent<Rigidbody>();
                    if (r != null) return r;
                }
                return null;
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public class Collision
    {
        readonly ContactPoint contact;

        internal Collision(Vector3 relativeVelocity, Rigidbody rigidbody, ContactPoint contact)
        {
            this.relativeVelocity = relativeVelocity;
            this.rigidbody = rigidbody;
            this.contact = contact;
        }

        // The other's velocity minus the receiver's.
        public Vector3 relativeVelocity { get; }
        public Rigidbody rigidbody { get; }

        /// <summary>
        /// Only one contact point is kept per collision, so any index but 0 throws here, whereas
        /// Unity's Collision can carry several contacts (see its contactCount).
        /// </summary>
        public ContactPoint GetContact(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
            return contact;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider == null ? null : collider.Body;
    }

    public static class Physics
    {
        /// <summary>
        /// Fixed and hidden from scripts here, unlike Unity's Physics.gravity, which scripts can
        /// read and set; the value matches Unity's default.
        /// </summary>
        internal static readonly Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        static HashSet<(BoxCollider, BoxCollider)> contacts = new HashSet<(BoxCollider, BoxCollider)>();
        // Boxes this close stay in contact (no new OnCollisionEnter).
        const float Margin = 0.01f;
        const float Eps = 1e-4f;

        static Physics()
        {
            Host.ResetHooks.Add(contacts.Clear);
        }

        // The layer mask and trigger setting are ignored: every enabled box counts.
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, 0f, direction, maxDistance);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        // Boxes the sweep starts in give a hit at distance 0, as in Unity.
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, radius, direction, maxDistance);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        // Nearest first. A sphere is swept as a ray against each box grown by the radius.
        static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-6f) return hits;
            Vector3 d = direction / len;
            foreach (var col in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
            {
                if (!col.enabled) continue;
                Box b = new Box(col);
                Vector3 rel = origin - b.c;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                Vector3 normal = Vector3.zero;
                bool inside = true, miss = false;
                for (int k = 0; k < 3 && !miss; k++)
                {
                    float e = b.h[k] + radius, p = Vector3.Dot(rel, b.a[k]), q = Vector3.Dot(d, b.a[k]);
                    if (Math.Abs(p) > e + Eps) inside = false;
                    if (Math.Abs(q) < 1e-9f)
                    {
                        miss = Math.Abs(p) > e;
                        continue;
                    }
                    float t1 = (-e - p) / q, t2 = (e - p) / q;
                    if (Math.Min(t1, t2) > near)
                    {
                        near = Math.Min(t1, t2);
                        normal = q > 0f ? -b.a[k] : b.a[k];
                    }
                    far = Math.Min(far, Math.Max(t1, t2));
                    miss = near > far;
                }
                if (inside && radius > 0f)
                {
                    hits.Add(new RaycastHit { point = Vector3.zero, normal = -d, distance = 0f, collider = col });
                }
                else if (!inside && !miss && near >= 0f && near <= maxDistance)
                {
                    hits.Add(new RaycastHit { point = origin + d * near - normal * radius, normal = normal, distance = near, collider = col });
                }
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        // Called by the loop after FixedUpdate on every fixed step.
        internal static void Step(float dt)
        {
            foreach (var body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None)) body.Integrate(dt);

            BoxCollider[] boxes = Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None);
            var owners = new Rigidbody[boxes.Length];
            for (int i = 0; i < boxes.Length; i++) owners[i] = boxes[i].Body;
            var now = new HashSet<(BoxCollider, BoxCollider)>();
            var events = new List<(GameObject, Collision)>();
            for (int i = 0; i < boxes.Length; i++)
            {
                BoxCollider a = boxes[i];
                if (!a.enabled) continue;
                Rigidbody ra = owners[i];
                for (int j = i + 1; j < boxes.Length; j++)
                {
                    BoxCollider b = boxes[j];
                    Rigidbody rb = owners[j];
                    // Two boxes of one body, or two without a body, do not touch.
                    if (!b.enabled || ra == rb) continue;
                    Box A = new Box(a), B = new Box(b);
                    if (!Overlap(A, B, out Vector3 n, out float depth, out int axis)) continue;
                    bool was = contacts.Contains((a, b));
                    if (depth <= 0f && !was) continue;
                    now.Add((a, b));
                    now.Add((b, a));
                    if (depth <= 0f) continue;

                    List<Vector3> points = axis < 3 ? FacePoints(A, B, -n) : axis < 6 ? FacePoints(B, A, n)
                        : new List<Vector3> { (A.Closest(B.c) + B.Closest(A.c)) * 0.5f };
                    Vector3 p = Vector3.zero;
                    foreach (Vector3 q in points) p += q / points.Count;
                    Vector3 va = ra == null ? Vector3.zero : ra.linearVelocity;
                    Vector3 vb = rb == null ? Vector3.zero : rb.linearVelocity;
                    if (!was)
                    {
                        events.Add((ra != null ? ra.gameObject : a.gameObject, new Collision(vb - va, rb, new ContactPoint { point = p, normal = n })));
                        events.Add((rb != null ? rb.gameObject : b.gameObject, new Collision(va - vb, ra, new ContactPoint { point = p, normal = -n })));
                    }
                    // The mean point first, so a square hit gives no spurious spin.
                    points.Insert(0, p);
                    Resolve(ra, rb, points, n, depth);
                }
            }
            contacts = now;
            foreach (var (go, collision) in events)
            {
                // Only OnCollisionEnter is ever sent; Unity also sends OnCollisionStay and
                // OnCollisionExit, which never arrive from this stub.
                if (go != null) go.SendMagic("OnCollisionEnter", collision);
            }
        }

        // Pushes the bodies apart along n (from B to A) and removes the closing speed at the contact points:
        // a few passes of impulses, each point's total kept pushing only, so a box lying on a face rests on it.
        static void Resolve(Rigidbody ra, Rigidbody rb, List<Vector3> points, Vector3 n, float depth)
        {
            // Only impulses along the normal are applied, so contacts have no friction, while
            // Unity's default physic material has friction 0.6; boxes that would grip and stop in
            // Unity keep sliding here.
            bool da = ra != null, db = rb != null;
            float wa = da ? 1f / ra.mass : 0f, wb = db ? 1f / rb.mass : 0f;
            var total = new float[points.Count];
            for (int pass = 0; pass < 8; pass++)
            {
                for (int i = 0; i < points.Count; i++)
                {
                    Vector3 p = points[i];
                    float k = wa + wb, closing = 0f;
                    if (da)
                    {
                        closing += Vector3.Dot(ra.GetPointVelocity(p), n);
                        k += TurnTerm(ra, p, n);
                    }
                    if (db)
                    {
                        closing -= Vector3.Dot(rb.GetPointVelocity(p), n);
                        k += TurnTerm(rb, p, n);
                    }
                    float j = Math.Max(total[i] - closing / k, 0f) - total[i];
                    total[i] += j;
                    if (da) ra.Push(n * j, p);
                    if (db) rb.Push(-n * j, p);
                }
            }
            if (da) ra.transform.position += n * (depth * wa / (wa + wb));
            if (db) rb.transform.position -= n * (depth * wb / (wa + wb));
        }

        // What the body's turning adds to the inverse mass an impulse along n meets at the world point p.
        static float TurnTerm(Rigidbody body, Vector3 p, Vector3 n)
        {
            Vector3 r = p - body.worldCenterOfMass;
            return Vector3.Dot(Vector3.Cross(body.InverseInertia(Vector3.Cross(r, n)), r), n);
        }

        // A world box: centre, unit axes, half extents.
        class Box
        {
            public Vector3 c;
            public readonly Vector3[] a = new Vector3[3];
            public readonly float[] h = new float[3];

            public Box(BoxCollider col)
            {
                Transform t = col.transform;
                Quaternion r = t.rotation;
                Vector3 s = t.lossyScale;
                c = t.position + r * Vector3.Scale(col.center, s);
                a[0] = r * Vector3.right;
                a[1] = r * Vector3.up;
                a[2] = r * Vector3.forward;
                h[0] = Math.Abs(col.size.x * s.x) * 0.5f;
                h[1] = Math.Abs(col.size.y * s.y) * 0.5f;
                h[2] = Math.Abs(col.size.z * s.z) * 0.5f;
            }

            public float Radius(Vector3 axis) =>
                h[0] * Math.Abs(Vector3.Dot(axis, a[0])) + h[1] * Math.Abs(Vector3.Dot(axis, a[1])) + h[2] * Math.Abs(Vector3.Dot(axis, a[2]));

            public Vector3 Closest(Vector3 p)
            {
                Vector3 rel = p - c, q = c;
                for (int k = 0; k < 3; k++) q += a[k] * Math.Clamp(Vector3.Dot(rel, a[k]), -h[k], h[k]);
                return q;
            }

            public IEnumerable<Vector3> Corners()
            {
                for (int i = 0; i < 8; i++)
                {
                    yield return c + a[0] * ((i & 1) == 0 ? -h[0] : h[0]) + a[1] * ((i & 2) == 0 ? -h[1] : h[1])
                        + a[2] * ((i & 4) == 0 ? -h[2] : h[2]);
                }
            }
        }

        // Separating axes: false when apart by more than Margin; else depth (negative when only near) along n, from B to A,
        // and the axis (0-2 a face of A, 3-5 a face of B, else two edges). Face axes win unless an edge axis is clearly shallower.
        static bool Overlap(Box A, Box B, out Vector3 n, out float depth, out int best)
        {
            n = Vector3.up;
            best = 0;
            depth = float.PositiveInfinity;
            Vector3 d = A.c - B.c;
            float reach = A.h[0] + A.h[1] + A.h[2] + B.h[0] + B.h[1] + B.h[2] + Margin;
            if (d.sqrMagnitude > reach * reach) return false;
            for (int i = 0; i < 15; i++)
            {
                Vector3 axis = i < 3 ? A.a[i] : i < 6 ? B.a[i - 3] : Vector3.Cross(A.a[(i - 6) / 3], B.a[(i - 6) % 3]);
                float len = axis.magnitude;
                if (len < 1e-3f) continue;
                axis /= len;
                float dist = Vector3.Dot(d, axis);
                float overlap = A.Radius(axis) + B.Radius(axis) - Math.Abs(dist);
                if (overlap < -Margin) return false;
                if (i < 6 ? overlap < depth : overlap < depth * 0.95f - 1e-3f)
                {
                    depth = overlap;
                    best = i;
                    n = dist < 0f ? -axis : axis;
                }
            }
            return true;
        }

        // The corners of the other box past the face of this one (whose outward normal is n), brought within this box.
        static List<Vector3> FacePoints(Box face, Box other, Vector3 n)
        {
            var points = new List<Vector3>();
            float plane = Vector3.Dot(face.c, n) + face.Radius(n);
            foreach (Vector3 p in other.Corners())
            {
                if (Vector3.Dot(p, n) <= plane + Eps) points.Add(face.Closest(p));
            }
            if (points.Count == 0) points.Add(face.Closest(other.c));
            return points;
        }
    }
}
