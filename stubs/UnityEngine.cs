// A plain stand-in for the Unity engine, which can't run here: only the members that the plugin,
// the other stand-ins, the example host and the tests call. Nothing is rendered or simulated; the
// host moves the player. Physics answers from the axis-aligned BoxColliders in the scene.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    }

    public struct Quaternion
    {
        private float _sin, _cos; // a turn about the up axis is all the plugin asks for

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float r = angle * MathF.PI / 180f * Math.Sign(axis.y);
            return new Quaternion { _sin = MathF.Sin(r), _cos = MathF.Cos(r) };
        }

        // positive angles turn clockwise seen from above: +z toward +x
        public static Vector3 operator *(Quaternion q, Vector3 v) =>
            new Vector3(v.x * q._cos + v.z * q._sin, v.y, v.z * q._cos - v.x * q._sin);
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    /// <summary>The host advances time once a frame.</summary>
    public static class Time
    {
        public static float time;
        public static float fixedDeltaTime = 0.02f;
    }

    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        /// <summary>The keys that went down this frame, set by the host.</summary>
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }

    public class Object
    {
        private static int _lastId;
        private readonly int _id = ++_lastId;
        private string _name;

        public string name
        {
            get => this is Component c ? c.gameObject.name : _name;
            set => _name = value;
        }

        public int GetInstanceID() => _id;

        /// <summary>A destroyed object's colliders leave the scene.</summary>
        public static void Destroy(Object obj) => Physics.Colliders.RemoveAll(c => c.gameObject == obj);
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            _components.Add(c);
            if (c is Collider col) Physics.Colliders.Add(col);
            Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in _components)
                if (c is T t) return t;
            return null;
        }

        public void SendMessage(string methodName)
        {
            foreach (var c in _components.ToArray()) Call(c, methodName);
        }

        private static void Call(Component c, string methodName) =>
            c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                Type.EmptyTypes)?.Invoke(c, null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return null;
        }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public Vector3 position;
        public Transform parent;

        public Transform root
        {
            get
            {
                var t = this;
                while (t.parent != null) t = t.parent;
                return t;
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
    }

    public class Collider : Component { }

    /// <summary>An axis-aligned box around its transform's position.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public static class LayerMask
    {
        private static readonly string[] Names =
        {
            "Default", "static_solid", "Default_small", "piece", "vehicle", "viewblock", "character",
            "character_net", "character_noenv"
        };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
                if (NameToLayer(n) >= 0) mask |= 1 << NameToLayer(n);
            return mask;
        }
    }

    public static class Physics
    {
        internal static readonly List<Collider> Colliders = new List<Collider>();
        private static readonly bool[,] Ignored = new bool[32, 32];

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => Ignored[layer1, layer2];

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) =>
            Ignored[layer1, layer2] = Ignored[layer2, layer1] = ignore;

        /// <summary>Each box met along the ray by the sphere, taken as the box grown by the radius;
        /// one that the sphere already overlaps comes back with distance 0.</summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            foreach (var col in Colliders)
            {
                if (n == results.Length) break;
                if (col is not BoxCollider box || (layerMask & (1 << col.gameObject.layer)) == 0) continue;
                if (Enter(box, origin, direction, radius, out float t, out Vector3 normal) && t <= maxDistance)
                    results[n++] = new RaycastHit
                    {
                        distance = t, normal = normal, collider = col,
                        point = origin + direction * t - normal * radius
                    };
            }
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new RaycastHit[Colliders.Count];
            int n = SphereCastNonAlloc(origin, 0f, direction, hits, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = default;
            for (int i = 0; i < n; i++)
                if (hits[i].distance > 0f && (hitInfo.collider == null || hits[i].distance < hitInfo.distance))
                    hitInfo = hits[i];
            return hitInfo.collider != null;
        }

        /// <summary>Whether the sphere overlaps a box: a cast of no length meets only those.</summary>
        public static bool CheckSphere(Vector3 position, float radius, int layerMask) =>
            SphereCastNonAlloc(position, radius, Vector3.up, new RaycastHit[1], 0f, layerMask,
                QueryTriggerInteraction.Ignore) > 0;

        // Slab test of the ray against the box grown by the radius: the distance at which it enters,
        // 0 when it starts inside, and the normal of the face it enters through.
        private static bool Enter(BoxCollider box, Vector3 o, Vector3 d, float r, out float t, out Vector3 normal)
        {
            Vector3 c = box.transform.position + box.center;
            float[] origin = { o.x, o.y, o.z }, dir = { d.x, d.y, d.z };
            float[] min = { c.x - box.size.x / 2 - r, c.y - box.size.y / 2 - r, c.z - box.size.z / 2 - r };
            float[] max = { c.x + box.size.x / 2 + r, c.y + box.size.y / 2 + r, c.z + box.size.z / 2 + r };
            float near = 0f, far = float.MaxValue;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-6f)
                {
                    if (origin[i] < min[i] || origin[i] > max[i]) { t = 0f; normal = default; return false; }
                    continue;
                }
                float t1 = (min[i] - origin[i]) / dir[i], t2 = (max[i] - origin[i]) / dir[i];
                if (Math.Min(t1, t2) > near) { near = Math.Min(t1, t2); axis = i; sign = -Math.Sign(dir[i]); }
                far = Math.Min(far, Math.Max(t1, t2));
            }
            t = near;
            float[] n = new float[3];
            if (axis >= 0) n[axis] = sign;
            // inside already: the normal faces back along the ray
            normal = axis >= 0 ? new Vector3(n[0], n[1], n[2]) : d * -1f;
            return near <= far;
        }
    }
}
