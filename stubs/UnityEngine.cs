// Stand-in for the Unity engine (UnityEngine): objects with components in a transform hierarchy, a
// box raycast and a plain body step over a floor at y = 0, and input and time that the host sets
// each frame. There is no renderer: renderers and materials only hold their settings.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private string _name;
        private bool _destroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        private static bool Alive(Object o) => (object)o != null && !o._destroyed;

        /// <summary>A destroyed object equals null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Unity throws MissingReferenceException for a destroyed object; this stub throws
        /// ObjectDisposedException, and only from the position and rotation setters.
        /// </summary>
        internal void CheckAlive()
        {
            if (_destroyed) throw new ObjectDisposedException(_name, "The object has been destroyed but is still being accessed.");
        }

        /// <summary>A game object goes with its children and components; a component leaves its object.</summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            // Destruction takes effect at once here, whereas Unity defers it to the end of the
            // current frame.
            obj._destroyed = true;
            if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                return;
            }
            var g = (GameObject)obj;
            foreach (var child in g.transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var comp in g.components) comp._destroyed = true;
            g.transform.parent?.children.Remove(g.transform);
            GameObject.all.Remove(g);
        }

        /// <summary>Components of the type on every object, active ones only unless asked.</summary>
        public static Object[] FindObjectsOfType(Type type, bool includeInactive = false) =>
            GameObject.all.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components).Where(type.IsInstanceOfType).ToArray<Object>();

        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            all.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            return c;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        /// <summary>A unit cube with a box collider and a renderer.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<BoxCollider>();
            g.AddComponent<Renderer>();
            return g;
        }
    }

    public enum PrimitiveType
    {
        Cube = 3
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        /// <summary>This object's components, then its children's, depth first.</summary>
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            Collect(transform, type, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect(Transform t, Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.components.Where(type.IsInstanceOfType));
            foreach (var child in t.children) Collect(child, type, includeInactive, found);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();

        /// <summary>The first component of the type on this object or the nearest parent.</summary>
        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }
        public Transform root => parent == null ? this : parent.root;

        private N.Matrix4x4 LocalToWorld =>
            N.Matrix4x4.CreateScale(localScale) * N.Matrix4x4.CreateFromQuaternion(localRotation.Q)
            * N.Matrix4x4.CreateTranslation(localPosition) * (parent == null ? N.Matrix4x4.Identity : parent.LocalToWorld);

        public Vector3 position
        {
            get => parent == null ? localPosition : N.Vector3.Transform(localPosition, parent.LocalToWorld);
            set
            {
                CheckAlive();
                N.Matrix4x4.Invert(parent == null ? N.Matrix4x4.Identity : parent.LocalToWorld, out var toLocal);
                localPosition = N.Vector3.Transform(value, toLocal);
            }
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set
            {
                CheckAlive();
                localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
            }
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        /// <summary>True for this transform itself and for anything below parent.</summary>
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                if (t == parent) return true;
            }
            return false;
        }

        /// <summary>Keeps the world position and rotation.</summary>
        public void SetParent(Transform newParent)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            position = pos;
            rotation = rot;
        }

        /// <summary>The world-aligned box round a local box, through this transform.</summary>
        internal Bounds WorldBox(Vector3 center, Vector3 size)
        {
            N.Matrix4x4 m = LocalToWorld;
            var min = new N.Vector3(float.MaxValue);
            var max = new N.Vector3(float.MinValue);
            for (int i = 0; i < 8; i++)
            {
                var corner = new N.Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
                N.Vector3 p = N.Vector3.Transform((N.Vector3)center + (N.Vector3)size * corner, m);
                min = N.Vector3.Min(min, p);
                max = N.Vector3.Max(max, p);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            return b;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Camera : Behaviour
    {
    }

    public class Animator : Behaviour
    {
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        /// <summary>The local box the collider fills.</summary>
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>
        /// This is the collider's world-aligned box, so a raycast here tests that box and not
        /// Unity's oriented box; a rotated crate presents a larger target.
        /// </summary>
        public Bounds bounds => transform.WorldBox(center, size);
    }

    public class BoxCollider : Collider
    {
    }

    /// <summary>A 1 x 2 x 1 box standing on its object's position.</summary>
    public class CharacterController : Collider
    {
        public bool isGrounded;

        public CharacterController()
        {
            center = new Vector3(0f, 1f, 0f);
            size = new Vector3(1f, 2f, 1f);
        }

        /// <summary>Moves by motion and stops on the floor at y = 0.</summary>
        public void Move(Vector3 motion)
        {
            // Only the floor at y = 0 stops the move here; Unity also collides with every other
            // collider in the way.
            Vector3 p = transform.position + motion;
            isGrounded = p.y <= 0f;
            if (isGrounded) p.y = 0f;
            transform.position = p;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public bool useGravity = true;
        public float drag;
        public float angularDrag = 0.05f;

        public Vector3 position => transform.position;
        public Quaternion rotation => transform.rotation;
        public Vector3 worldCenterOfMass => transform.position;

        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        /// <summary>
        /// Bodies never sleep in this stub, so waking one does nothing.
        /// </summary>
        public void WakeUp()
        {
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool receiveShadows = true;
        public Material material;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

        /// <summary>The world box of a unit cube through the object's transform.</summary>
        public Bounds bounds => transform.WorldBox(Vector3.zero, Vector3.one);
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader, unlike Unity, which returns null for a name it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color;

        public Material(Shader shader) => this.shader = shader;
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// Every enabled collider whose world box the ray enters within maxDistance; a box the ray
        /// starts inside is not hit.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsOfType(typeof(Collider)))
            {
                if (!c.enabled) continue;
                Bounds b = c.bounds;
                float near = 0f, far = maxDistance;
                bool inside = true;
                for (int axis = 0; axis < 3 && near <= far; axis++)
                {
                    float o = Axis(ray.origin, axis), d = Axis(ray.direction, axis), lo = Axis(b.min, axis), hi = Axis(b.max, axis);
                    inside &= o > lo && o < hi;
                    if (Math.Abs(d) < 1e-9f)
                    {
                        if (o < lo || o > hi) far = -1f;
                        continue;
                    }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (!inside && near <= far) hits.Add(new RaycastHit { collider = c, distance = near });
            }
            return hits.ToArray();
        }

        private static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        /// <summary>
        /// Steps every non-kinematic body: gravity, drag, velocity into position, and a rest on the
        /// floor at y = 0 under its lowest solid collider.
        /// </summary>
        public static void Simulate(float step)
        {
            // Bodies never collide with each other or with other colliders here, only with the
            // floor, unlike Unity's simulation.
            foreach (Rigidbody rb in Object.FindObjectsOfType(typeof(Rigidbody)))
            {
                if (rb.isKinematic) continue;
                if (rb.useGravity) rb.velocity = rb.velocity + gravity * step;
                rb.velocity = rb.velocity * (1f / (1f + rb.drag * step));
                rb.transform.position = rb.position + rb.velocity * step;

                float bottom = 0f;
                foreach (Collider c in rb.GetComponentsInChildren(typeof(Collider), false))
                {
                    if (!c.isTrigger) bottom = Math.Min(bottom, c.bounds.min.y);
                }
                if (bottom < 0f)
                {
                    rb.transform.position = rb.position + new Vector3(0f, -bottom, 0f);
                    if (rb.velocity.y < 0f) rb.velocity.y = 0f;
                }
            }
        }
    }

    /// <summary>Set by the host for each frame.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        /// <summary>Keys pressed down this frame.</summary>
        public static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetMouseButtonDown(int button) => Down.Contains(KeyCode.Mouse0 + button);
        public static float GetAxis(string axisName) => Axes.TryGetValue(axisName, out float v) ? v : 0f;
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);
    }

    public enum KeyCode
    {
        Space = 32,
        G = 103,
        R = 114,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    /// <summary>Advanced by the host each frame.</summary>
    public static class Time
    {
        public static float time;
        public static float unscaledTime;
        public static float deltaTime = 0.02f;
        public static float fixedDeltaTime = 0.02f;
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        /// <summary>Moves the agent's object to the position.</summary>
        public bool Warp(Vector3 newPosition)
        {
            // Always moves and returns true here, whereas Unity's Warp returns false when no
            // NavMesh lies near the position.
            transform.position = newPosition;
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }
}
