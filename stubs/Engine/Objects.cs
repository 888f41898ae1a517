// Stand-in for the Unity engine's object model (Object, GameObject, Component, Transform and the
// frame loop), so the mod runs here. Plain and small: only what the mod and the stand-in game call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model: objects register with the static Host. Host runs the frame
    /// loop and the deferred destroys. It also finds Awake, FixedUpdate, Update and OnDestroy by
    /// reflection and calls them. Instantiate copies a whole tree and points the copy's fields at
    /// the copied parts.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        private string _name;
        internal bool m_destroyed;

        public virtual string name { get => _name; set => _name = value; }

        // Unity's null rule: a destroyed object equals null and is false as a bool.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;
        public override string ToString() => name;

        /// <summary>Deferred to the end of the current frame.</summary>
        public static void Destroy(Object o) => Host.Doom(o);

        /// <summary>
        /// The sort mode is ignored here, unlike Unity, which orders the result by instance ID when
        /// asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            Host.Live().SelectMany(g => g.m_components).OfType<T>().Where(c => !((Object)c).m_destroyed).ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, Vector3.zero, Quaternion.identity, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, true);

        private static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, bool place) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = GameObject.CloneTree(source, map);
            copy.name = source.name + "(Clone)";
            if (place)
            {
                copy.transform.position = position;
                copy.transform.rotation = rotation;
            }
            foreach (var c in map.Values.OfType<Component>().ToList())
                c.Remap(map);
            // Awake runs on every cloned MonoBehaviour here, even on an inactive object. Unity
            // waits until the object becomes active.
            foreach (var c in map.Values.OfType<Component>().ToList())
                Host.Awake(c);
            return (T)map[original];
        }

        internal Object CloneMembers() => (Object)MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        private bool _active = true;
        internal bool m_asset;

        public int layer;
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            Host.Objects.Add(this);
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
                AddComponent(type);
        }

        private GameObject(string name, Transform transform)
        {
            this.name = name;
            Attach(transform);
            Host.Objects.Add(this);
        }

        private void Attach(Transform t)
        {
            t.m_gameObject = this;
            transform = t;
            m_components.Add(t);
        }

        /// <summary>A prefab of the game's catalog: it lives outside the scene.</summary>
        internal static GameObject Asset(string name)
        {
            var go = new GameObject(name) { m_asset = true };
            return go;
        }

        internal bool IsAsset => transform.root.gameObject.m_asset;

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes. Unity would also call OnEnable or OnDisable on the object's
        /// behaviours, which this stub never does.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            // Awake runs at once here even on an inactive object. Unity defers it until the object
            // is activated.
            if (!IsAsset)
                Host.Awake(c);
            return c;
        }

        public T GetComponent<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                found.AddRange(go.m_components.Where(c => !c.m_destroyed).OfType<T>());
                foreach (var child in go.transform.m_children) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; !(t is null); t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var t = (Transform)source.transform.CloneMembers();
            t.m_parent = null;
            t.m_children = new List<Transform>();
            var copy = new GameObject(source.name, t) { layer = source.layer, _active = source._active };
            map[source] = copy;
            map[source.transform] = t;
            foreach (var c in source.m_components.Where(c => !(c is Transform) && !c.m_destroyed))
            {
                var clone = (Component)c.CloneMembers();
                clone.m_gameObject = copy;
                copy.m_components.Add(clone);
                map[c] = clone;
                clone.Cloned();
            }
            foreach (var child in source.transform.m_children)
            {
                var childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.m_parent = t;
                t.m_children.Add(childCopy.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Called on a fresh clone, before references are remapped.</summary>
        internal virtual void Cloned() { }

        /// <summary>References into the cloned tree point at the clone's own parts.</summary>
        internal void Remap(Dictionary<Object, Object> map)
        {
            for (var type = GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(this) is Object o && map.TryGetValue(o, out var to))
                        f.SetValue(this, to);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here: changing it calls no OnEnable or OnDisable as Unity's property does.
        /// A disabled behaviour only misses FixedUpdate and Update.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root => m_parent is null ? this : m_parent.root;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var pos = position;
            var rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            // Only position and rotation are kept. Unity's SetParent with worldPositionStays also
            // adjusts localScale to keep the world scale, which this stub leaves unchanged.
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
        }

        public Vector3 position
        {
            get => m_parent is null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent is null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale => m_parent is null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        /// <summary>True for the transform itself too.</summary>
        public bool IsChildOf(Transform p)
        {
            for (var t = this; !(t is null); t = t.m_parent)
                if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta, offsetMin, offsetMax;

        /// <summary>Screen pixels of the corners, for a rect anchored at the screen's top right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            // Pivot, anchors and offsets are ignored here. Unity derives the corners from the
            // rect's world transform.
            var centre = new Vector2(Screen.width, Screen.height) + anchoredPosition;
            var half = sizeDelta / 2f;
            corners[0] = centre - half;
            corners[1] = new Vector2(centre.x - half.x, centre.y + half.y);
            corners[2] = centre + half;
            corners[3] = new Vector2(centre.x + half.x, centre.y - half.y);
        }
    }

    public static class Time
    {
        /// <summary>
        /// Time moves only through Host.Step, 0.02 seconds a step. There is no time scale, so
        /// unscaledTime always equals time. fixedDeltaTime is fixed here, where Unity lets it be
        /// set.
        /// </summary>
        public static double timeAsDouble { get; internal set; }
        public static float time => (float)timeAsDouble;
        public static float unscaledTime => (float)timeAsDouble;
        public static float fixedDeltaTime => Host.FrameSeconds;
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 screen, unlike Unity, which reports the real window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>
    /// The stand-in host's own side: the scene's objects, the frame step, this frame's input, and
    /// where errors go. Not a Unity type; the example and the tests drive the world through it.
    /// </summary>
    public static class Host
    {
        public const float FrameSeconds = 0.02f;

        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Object> Doomed = new List<Object>();
        private static readonly HashSet<string> Down = new HashSet<string>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>What a MonoBehaviour threw, as the engine would log it.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        public static Action<string> ErrorOutput = _ => { };

        internal static IEnumerable<GameObject> Live() =>
            Objects.Where(g => !g.m_destroyed && !g.IsAsset && g.activeInHierarchy).ToList();

        /// <summary>One frame of game time: FixedUpdate on every active behaviour, then Update, then the destroys.</summary>
        public static void Step()
        {
            // Each step runs FixedUpdate exactly once, where Unity may run it zero or several
            // times per rendered frame.
            Time.timeAsDouble += FrameSeconds;
            Call("FixedUpdate");
            Call("Update");
            Flush();
            Down.Clear();
        }

        public static void Step(double seconds)
        {
            for (var n = (int)Math.Round(seconds / FrameSeconds); n > 0; n--)
                Step();
        }

        /// <summary>Holds a key (or a mouse or gamepad button) down for the next frame.</summary>
        public static void Press(KeyCode key) => Down.Add(key.ToString());
        public static void Press(string button) => Down.Add(button);
        internal static bool IsDown(string button) => Down.Contains(button);
        internal static bool IsDown(KeyCode key) => Down.Contains(key.ToString());
        internal static bool AnyKeyDown => Down.Any(k => Enum.TryParse<KeyCode>(k, out var code) && code != KeyCode.None && !k.StartsWith("Mouse"));

        /// <summary>Everything goes: the scene is empty after this, and time starts again.</summary>
        public static void Reset()
        {
            foreach (var go in Objects.ToList())
                Doom(go);
            Flush();
            Objects.Clear();
            Doomed.Clear();
            Down.Clear();
            Errors.Clear();
            Time.timeAsDouble = 0;
        }

        internal static void Doom(Object o)
        {
            if (!(o is null) && !o.m_destroyed && !Doomed.Contains(o))
                Doomed.Add(o);
        }

        /// <summary>Runs the destroys asked for so far.</summary>
        public static void Flush()
        {
            while (Doomed.Count > 0)
            {
                var o = Doomed[0];
                Doomed.RemoveAt(0);
                if (o.m_destroyed) continue;
                if (o is GameObject go) Kill(go);
                else if (o is Component c)
                {
                    c.gameObject.m_components.Remove(c);
                    End(c);
                }
                else o.m_destroyed = true;
            }
        }

        private static void Kill(GameObject go)
        {
            foreach (var child in go.transform.m_children.ToList())
                Kill(child.gameObject);
            foreach (var c in go.m_components.ToList())
                End(c);
            go.transform.m_parent?.m_children.Remove(go.transform);
            go.m_destroyed = true;
            Objects.Remove(go);
        }

        private static void End(Component c)
        {
            if (c.m_destroyed) return;
            if (c is MonoBehaviour && !c.gameObject.IsAsset) Invoke(c, "OnDestroy");
            c.m_destroyed = true;
        }

        internal static void Awake(Component c)
        {
            if (c is MonoBehaviour) Invoke(c, "Awake");
        }

        private static void Call(string method)
        {
            var behaviours = Live().SelectMany(g => g.m_components).OfType<MonoBehaviour>().ToList();
            foreach (var b in behaviours)
                if (b.enabled && !b.m_destroyed && b.gameObject.activeInHierarchy)
                    Invoke(b, method);
        }

        private static void Invoke(Component c, string method)
        {
            var key = (c.GetType(), method);
            if (!Methods.TryGetValue(key, out var m))
            {
                for (var t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e)
            {
                Errors.Add(e.InnerException);
                ErrorOutput(e.InnerException.ToString());
            }
        }
    }
}
