// Stand-in for the Unity engine (UnityEngine): objects, components, the frame loop, coroutines and time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName;
        public virtual string name { get => objectName; set => objectName = value; }
        internal bool destroyed;
        internal bool keep;

        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keep = true;
        }

        /// <summary>
        /// Destruction takes effect at once here, with children and components torn down and
        /// OnDestroy sent during the call, unlike Unity, which defers Destroy to the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToArray()) Destroy(c);
                go.destroyed = true;
                go.transform.SetParent(null);
                GameObject.scene.Remove(go);
            }
            else if (o is Component c)
            {
                c.destroyed = true;
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour mb && mb.awoken) mb.Call("OnDestroy");
            }
            else o.destroyed = true;
        }

        /// <summary>Copies the object with its children and components: their public fields, with references inside the copy pointing into it.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Only public fields are carried over and the rotation argument is ignored, unlike
            // Unity, which also copies private serialized fields and applies the rotation; public
            // fields of other reference types, such as lists, keep the values the new instance was
            // constructed with.
            var map = new Dictionary<object, object>();
            GameObject copy = Copy(original, null, map);
            foreach (var pair in map)
            {
                if (!(pair.Key is Component from)) continue;
                foreach (FieldInfo f in Fields(from.GetType()))
                {
                    object v = f.GetValue(from);
                    if (v is Array a) v = a.Clone();
                    else if (v is Object && map.TryGetValue(v, out object mapped)) v = mapped;
                    else if (v != null && !(v is Object) && !(v is string) && !(v is Type) && !v.GetType().IsValueType) continue;
                    f.SetValue(pair.Value, v);
                }
            }
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.Activate();
            return copy;
        }

        private static GameObject Copy(GameObject from, Transform parent, Dictionary<object, object> map)
        {
            var go = new GameObject(from.name, true) { activeSelf = from.activeSelf };
            go.transform.SetParent(parent);
            go.transform.position = from.transform.position;
            map[from] = go;
            map[from.transform] = go.transform;
            foreach (Component c in from.components)
            {
                if (c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType());
                n.gameObject = go;
                go.components.Add(n);
                map[c] = n;
            }
            foreach (Transform child in from.transform.children) Copy(child.gameObject, go.transform, map);
            return go;
        }

        // The fields that a copy takes over: the public ones, as the engine serializes them.
        private static IEnumerable<FieldInfo> Fields(Type t)
        {
            return t.GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(f => f.Name != nameof(Component.gameObject));
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool prefab;
        public Transform transform;
        public bool activeSelf = true;

        public GameObject(string name = "GameObject") : this(name, false)
        {
            scene.Add(this);
        }

        internal GameObject(string name, bool detached)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        /// <summary>An asset of the game: in no scene, its components never run, Instantiate copies it.</summary>
        public static GameObject CreatePrefab(string name) => new GameObject(name, true) { prefab = true };

        internal void Activate()
        {
            foreach (Transform t in transform.GetComponentsInChildren<Transform>(true))
            {
                scene.Add(t.gameObject);
                foreach (Component c in t.gameObject.components.ToArray()) (c as MonoBehaviour)?.SendAwake();
            }
        }

        public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes and no OnEnable, OnDisable or Awake is sent, unlike Unity, which
        /// sends them when an object is activated or deactivated.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            if (!prefab && transform.root.gameObject.IsInScene) (c as MonoBehaviour)?.SendAwake();
            return c;
        }

        private bool IsInScene => scene.Contains(this);

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components) if (c is T t && c) return t;
            return null;
        }

        public T[] GetComponents<T>() where T : class => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !go.activeSelf) return;
            foreach (Component c in go.components) if (c is T t && c) found.Add(t);
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent;
        /// <summary>
        /// A plain field, so moving a parent leaves its children's positions unchanged, unlike
        /// Unity, where position is in world space and follows the parent.
        /// </summary>
        public Vector3 position;

        public Transform root => parent == null ? this : parent.root;

        public void SetParent(Transform p)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        /// <summary>
        /// Only direct children are matched, by exact name, unlike Unity, which also accepts a path
        /// of names separated by slashes.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool awoken, started;

        internal void SendAwake()
        {
            if (awoken) return;
            awoken = true;
            Call("Awake");
        }

        internal void Call(string message)
        {
            if (!messages.TryGetValue((GetType(), message), out MethodInfo m))
            {
                for (Type t = GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(GetType(), message)] = m;
            }
            try
            {
                m?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // As in the engine, an exception in a message is logged and the frame goes on.
                Console.WriteLine("[Error  :     Unity] " + e.InnerException);
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this, routine = routine };
            if (co.MoveNext()) Loop.coroutines.Add(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine) => Loop.coroutines.Remove(routine);
    }

    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> all = new List<ScriptableObject>();

        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var o = new T();
            all.Add(o);
            return o;
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Only instances made with ScriptableObject.CreateInstance are found, unlike Unity, which
        /// returns every loaded object of the type, game objects and components included.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => ScriptableObject.all.OfType<T>().Where(o => o).ToArray();
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;
        internal int resumeFrame;

        /// <summary>Runs to the next yield: null waits for the next frame, WaitForSeconds for that much game time.</summary>
        internal bool MoveNext()
        {
            if (!routine.MoveNext()) return false;
            resumeFrame = Time.frameCount + 1;
            // Any other yielded value, a Coroutine included, just resumes on the next frame,
            // unlike Unity, which waits for a yielded coroutine to finish.
            resumeAt = routine.Current is WaitForSeconds w ? Time.time + w.seconds : 0f;
            return true;
        }

        internal bool Due => Time.frameCount >= resumeFrame && Time.time >= resumeAt - 1e-4f;
    }

    public static class Time
    {
        /// <summary>
        /// Each frame is exactly one Step of game time, unlike Unity, where time follows the real
        /// frame durations.
        /// </summary>
        public static float time => frameCount * Loop.Step;
        public static float fixedTime => time;
        public static float fixedDeltaTime => Loop.Step;
        public static int frameCount { get; internal set; }
    }

    /// <summary>The engine's frame loop, stepped by the host.</summary>
    public static class Loop
    {
        public const float Step = 0.02f;
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        public static void Frame()
        {
            Time.frameCount++;
            Run("FixedUpdate");
            Run("Update");
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) coroutines.Remove(co);
                else if (co.Due && coroutines.Contains(co) && !co.MoveNext()) coroutines.Remove(co);
            }
            GUI.drawn.Clear();
            Run("OnGUI");
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        public static void Seconds(float s) => Frames(Mathf.CeilToInt(s / Step - 1e-3f));

        /// <summary>Loads a new scene: every object not kept with DontDestroyOnLoad goes.</summary>
        public static void ResetScene()
        {
            foreach (GameObject go in GameObject.scene.ToArray()) if (!go.keep && go.transform.parent == null) Object.Destroy(go);
        }

        // Start comes before a behaviour's first FixedUpdate, Update or OnGUI.
        private static void Run(string message)
        {
            foreach (MonoBehaviour b in GameObject.scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList())
            {
                if (!b || !b.enabled) continue;
                if (!b.started)
                {
                    b.started = true;
                    b.Call("Start");
                }
                b.Call(message);
            }
        }
    }
}
