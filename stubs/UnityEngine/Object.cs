// Stand-in for the Unity engine (UnityEngine.dll): objects, components, GameObjects and the
// engine messages. Written from the plug-ins' and the host's calls; it only holds those members.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        // Every object that exists and is not destroyed, in creation order.
        internal static readonly List<Object> Live = new List<Object>();
        readonly int id = ++lastId;
        string objectName = "";
        internal bool destroyed;

        public Object() { Live.Add(this); }

        public virtual string name { get { return objectName; } set { objectName = value ?? ""; } }
        public int GetInstanceID() { return id; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object x, Object y)
        {
            if (ReferenceEquals(x, null)) return ReferenceEquals(y, null) || y.destroyed;
            if (ReferenceEquals(y, null)) return x.destroyed;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return id; }

        /// <summary>Takes effect at the end of the current frame.</summary>
        public static void Destroy(Object obj) { if (obj != null) PlayerLoop.PendingDestroy.Add(obj); }

        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }

        /// <summary>Components of active objects in loaded scenes.</summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            // Only components are returned here, so asking for GameObject gives an empty array,
            // unlike Unity, which also finds active GameObjects.
            return Live.Where(o => type.IsInstanceOfType(o) && o is Component c && c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid()).ToArray();
        }

        internal void MarkDestroyed() { destroyed = true; Live.Remove(this); }
        internal virtual void DestroyNow() { MarkDestroyed(); }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }
        public override string name { get { return owner.name; } set { owner.name = value; } }

        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }

        /// <summary>This object first, then each ancestor.</summary>
        public T GetComponentInParent<T>()
        {
            // This walk includes inactive ancestors and the object itself when inactive, unlike
            // Unity's GetComponentInParent without includeInactive, which looks only at active
            // GameObjects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.owner.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            foreach (GameObject go in transform.Subtree())
                if (includeInactive || go.activeInHierarchy) result.AddRange(go.GetComponents<T>());
            return result.ToArray();
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            PlayerLoop.Deactivate(this, true);
            owner.components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        bool enabledFlag = true;
        internal bool awoken, running;
        public bool enabled { get { return enabledFlag; } set { enabledFlag = value; PlayerLoop.Refresh(owner); } }
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Scene rootScene;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            rootScene = SceneManager.GetActiveScene();
            Attach(new Transform());
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public int layer { get; set; }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.owner.activeInHierarchy); } }
        /// <summary>The scene of the root object; a prefab lies in none.</summary>
        public Scene scene { get { return transform.Root().owner.rootScene; } }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            PlayerLoop.Refresh(this);
        }

        /// <summary>Awake and OnEnable run now when the object is active in a loaded scene.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            PlayerLoop.Refresh(this);
            return component;
        }

        void Attach(Component component) { component.owner = this; components.Add(component); }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T match) return match;
            return default(T);
        }

        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

        /// <summary>Children go with it; behaviours get OnDisable, then OnDestroy.</summary>
        internal override void DestroyNow()
        {
            if (destroyed) return;
            var tree = transform.Subtree().ToList();
            foreach (GameObject go in tree)
                foreach (Component c in go.components) PlayerLoop.Deactivate(c, false);
            foreach (GameObject go in tree)
                foreach (Component c in go.components) PlayerLoop.Deactivate(c, true);
            transform.Detach();
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.components) c.MarkDestroyed();
                go.MarkDestroyed();
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: scene objects, inactive ones and prefabs.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type) { return Object.Live.Where(type.IsInstanceOfType).ToArray(); }

        /// <summary>For the host, which loads the game's assets: the root becomes a prefab, in no scene.</summary>
        public static void AddPrefab(GameObject root)
        {
            root.rootScene = default(Scene);
            PlayerLoop.Refresh(root);
        }
    }

    public static class Application
    {
        /// <summary>
        /// This is a fixed string, unlike Unity, which gives the version of the running engine.
        /// </summary>
        public static string unityVersion { get { return "6000.0 (stand-in)"; } }
    }

    public static class Time
    {
        internal static double now, fixedNow, unscaledNow;
        internal static bool inFixedStep;
        static float frameDelta;
        public static float time { get { return (float)(inFixedStep ? fixedNow : now); } }
        public static float unscaledTime { get { return (float)unscaledNow; } }
        public static float deltaTime { get { return inFixedStep ? fixedDeltaTime : frameDelta; } internal set { frameDelta = value; } }
        /// <summary>
        /// This is fixed at 0.02 with no setter, unlike Unity, where fixedDeltaTime defaults to
        /// 0.02 but can be set.
        /// </summary>
        public static float fixedDeltaTime { get { return 0.02f; } }
    }

    /// <summary>
    /// The engine's frame, run by the host once a frame: FixedUpdate and a physics step for each
    /// 0.02 s that is due, then Update and LateUpdate, then the destroys asked for in the frame.
    /// Messages are private methods found by name, ordered by [DefaultExecutionOrder].
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        public static void RunFrame(float deltaTime)
        {
            Time.now += deltaTime; Time.unscaledNow += deltaTime; Time.deltaTime = deltaTime;
            while (Time.fixedNow + Time.fixedDeltaTime <= Time.now + 1e-6)
            {
                Time.fixedNow += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try { Broadcast("FixedUpdate"); Physics.Step(Time.fixedDeltaTime); }
                finally { Time.inFixedStep = false; }
            }
            Broadcast("Update");
            Broadcast("LateUpdate");
            FlushDestroys();
        }

        internal static void FlushDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (Object o in batch) o.DestroyNow();
            }
        }

        static void Broadcast(string message)
        {
            var running = Object.Live.OfType<MonoBehaviour>().Where(b => b.running)
                .OrderBy(b => Order(b.GetType()))
                .ThenBy(b => b.GetInstanceID()).ToArray();
            foreach (MonoBehaviour b in running) if (b.running) Send(b, message);
        }

        static int Order(Type type)
        {
            if (!orders.TryGetValue(type, out int order)) orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }

        static void Send(Behaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = b.GetType(); method == null && t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            if (method == null) return;
            // As in the engine, an exception is logged and the frame goes on.
            try { method.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error:Unity] " + message + " in " + b.GetType().Name + ": " + e.InnerException); }
        }

        /// <summary>Brings every behaviour under the object in line with its active state.</summary>
        internal static void Refresh(GameObject root)
        {
            foreach (GameObject go in root.transform.Subtree().ToList())
            {
                bool live = !go.destroyed && go.activeInHierarchy && go.scene.IsValid();
                foreach (Component c in go.components.ToArray())
                {
                    if (!(c is MonoBehaviour b) || b.destroyed) continue;
                    if (live && !b.awoken) { b.awoken = true; Send(b, "Awake"); }
                    bool run = live && b.awoken && b.enabled && !b.destroyed;
                    if (run == b.running) continue;
                    b.running = run;
                    Send(b, run ? "OnEnable" : "OnDisable");
                }
            }
        }

        /// <summary>OnDisable for a running behaviour; with destroy, OnDestroy for an awoken one.</summary>
        internal static void Deactivate(Component c, bool destroy)
        {
            if (!(c is MonoBehaviour b)) return;
            if (b.running) { b.running = false; Send(b, "OnDisable"); }
            if (destroy && b.awoken) { b.awoken = false; Send(b, "OnDestroy"); }
        }
    }
}
