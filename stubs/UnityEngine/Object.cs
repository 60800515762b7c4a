// Stand-in for Unity's engine (UnityEngine.dll), which can't be had here: the object model with
// GameObjects, components and their messages, and the host's frame loop. It holds only what the
// plugin, the example and the tests call; rotation, rendering, physics and scenes are not rebuilt.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        string objName = "";
        internal bool destroyed;

        public virtual string name { get { return objName; } set { objName = value; } }

        public int GetInstanceID() { return id; }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return id; }

        /// <summary>
        /// Does nothing, since no scenes are loaded here. In Unity it keeps the object alive
        /// through a scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object { return (T)Clone(original, null, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Clone(original, parent, null); }
        /// <summary>
        /// The rotation is ignored, unlike Unity, which applies it to the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Clone(original, null, position); }

        /// <summary>
        /// Acts at once and only on GameObjects. Unity waits until the end of the frame, and it
        /// also destroys a component or other object passed to it, which here is left untouched.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go == null) return;
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!b.awoken) continue;
                if (b.enabled && b.gameObject.activeInHierarchy) b.Send("OnDisable");
                b.Send("OnDestroy");
            }
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                foreach (Component c in t.gameObject.components) c.destroyed = true;
                t.gameObject.destroyed = true;
                GameObject.live.Remove(t.gameObject);
            }
            go.transform.SetParent(null, false);
        }

        /// <summary>
        /// sortMode is ignored and results come in creation order. Unity sorts them by instance ID
        /// when asked to.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.live)
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                    if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }

        /// <summary>
        /// Copies like Unity: new instances whose field initialisers run, with the public and
        /// [SerializeField] fields copied and references inside the cloned hierarchy pointed at the
        /// clones. A cloned GameObject that is active in the hierarchy gets Awake.
        /// </summary>
        static Object Clone(Object original, Transform parent, Vector3? position)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject source = original as GameObject;
            // A component is copied alone, with no GameObject. Unity instead clones the
            // component's whole GameObject and returns the copy's component.
            Object copy = source != null ? CloneTree(source, map) : NewLike(original, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                CopyFields(pair.Key, pair.Value, map);
            copy.name = original.name + "(Clone)";
            if (source == null) return copy;
            GameObject go = (GameObject)copy;
            go.transform.SetParent(parent, false);
            if (position.HasValue) go.transform.position = position.Value;
            go.activeSelf = source.activeSelf;
            go.AwakeTree();
            return copy;
        }

        static Object NewLike(Object original, Dictionary<Object, Object> map)
        {
            Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
            map[original] = copy;
            return copy;
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            // Inactive while it is built, so no component wakes before its fields are copied.
            go.activeSelf = false;
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (Component c in source.components)
                if (!(c is Transform)) go.Attach((Component)NewLike(c, map));
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.SetParent(go.transform, false);
                childCopy.activeSelf = child.gameObject.activeSelf;
            }
            return go;
        }

        static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    object v = f.GetValue(from);
                    Object o = v as Object;
                    Object mapped;
                    if ((object)o != null && map.TryGetValue(o, out mapped)) v = mapped;
                    f.SetValue(to, v);
                }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class ScriptableObject : Object
    {
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public int layer;
        public Transform transform { get; private set; }
        public bool activeSelf { get; internal set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            activeSelf = true;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            live.Add(this);
            foreach (Type t in components)
                if (t != typeof(RectTransform)) AddComponent(t);
        }

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            bool was = activeInHierarchy;
            activeSelf = value;
            // Waking again sends no OnEnable, unlike Unity, which sends it to every enabled
            // behaviour that becomes active.
            if (!was && activeInHierarchy) AwakeTree();
            if (was && !activeInHierarchy)
                foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>(true))
                    if (b.awoken && b.enabled) b.Send("OnDisable");
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        internal void AwakeTree()
        {
            foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>(false))
                if (!b.awoken) { b.awoken = true; b.Send("Awake"); }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            MonoBehaviour b = c as MonoBehaviour;
            // Only Awake is sent. Unity follows Awake with OnEnable and calls Start before the
            // first Update, and neither happens here.
            if (b != null && activeInHierarchy) { b.awoken = true; b.Send("Awake"); }
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in components)
                if (c is T t) return t;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : Component
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components)
                if (c is T t) found.Add(t);
            foreach (Transform child in go.transform.children)
                Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() where T : Component { return gameObject.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this sends neither OnEnable nor OnDisable, although Unity sends them.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();
        internal bool awoken;

        /// <summary>
        /// Calls a message method such as Update, private or inherited, as Unity does; an exception
        /// is printed and the frame goes on.
        /// </summary>
        internal void Send(string message)
        {
            string key = GetType().FullName + "." + message;
            MethodInfo m;
            if (!messages.TryGetValue(key, out m))
            {
                for (Type t = GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException ex) { Console.WriteLine(ex.InnerException); }
        }
    }

    public class Transform : Component
    {
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }

        // Neither rotation nor scale is modelled: a point's offset is the same in every space,
        // and every transform faces +Z.
        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
        public Vector3 TransformPoint(Vector3 point) { return position + point; }
        public Vector3 InverseTransformPoint(Vector3 point) { return point - position; }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
                if (t == other) return true;
            return false;
        }

        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, sizeDelta;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// Bottom left, top left, top right, bottom right, around the pivot.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            // The anchors are ignored and sizeDelta is taken as the full size, which in Unity
            // holds only when anchorMin equals anchorMax.
            float x0 = -pivot.x * sizeDelta.x, y0 = -pivot.y * sizeDelta.y;
            float x1 = x0 + sizeDelta.x, y1 = y0 + sizeDelta.y;
            corners[0] = TransformPoint(new Vector3(x0, y0, 0f));
            corners[1] = TransformPoint(new Vector3(x0, y1, 0f));
            corners[2] = TransformPoint(new Vector3(x1, y1, 0f));
            corners[3] = TransformPoint(new Vector3(x1, y0, 0f));
        }
    }

    /// <summary>
    /// The host's side of the engine: the example and the tests press keys and step frames here.
    /// </summary>
    public static class StubLoop
    {
        public static void Press(KeyCode key) { Input.next.Add(key); }

        /// <summary>
        /// One frame of dt seconds: keys pressed since the last frame are down during it, and
        /// every enabled behaviour on an active GameObject gets Update.
        /// </summary>
        public static void Step(float dt)
        {
            Time.time += dt;
            Time.deltaTime = dt;
            Input.down = Input.next;
            Input.next = new HashSet<KeyCode>();
            foreach (GameObject go in GameObject.live.ToArray())
                foreach (Component c in go.components.ToArray())
                {
                    MonoBehaviour b = c as MonoBehaviour;
                    if (b != null && !b.destroyed && b.enabled && go.activeInHierarchy) b.Send("Update");
                }
        }
    }
}
