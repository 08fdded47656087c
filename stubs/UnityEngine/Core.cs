// Stand-in for the Unity engine's object model and frame loop: plain objects, no renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        string nameValue = "";
        public virtual string name { get => nameValue; set => nameValue = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name;
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && destroyed);
        public override int GetHashCode() => id;
        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) { if (!IsNull(obj)) EngineLoop.pendingDestroy.Add(obj); }
        /// <summary>
        /// The delay is ignored here: the object is queued like a plain Destroy and goes at the end
        /// of the current frame, whereas Unity waits the given number of seconds first.
        /// </summary>
        public static void Destroy(Object obj, float delay) => Destroy(obj);
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) { go = go.transform.root.gameObject; go.persistent = true; go.sceneHandle = SceneManagement.SceneManager.DontDestroyHandle; }
        }
        /// <summary>
        /// The sort mode is ignored and results come in creation order, whereas Unity sorts them by
        /// instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => Find<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object => Find<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => Find<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => Find<T>(false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Find<T>(false).ToArray();
        internal static IEnumerable<T> Find<T>(bool inactive) where T : Object
        {
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (go.destroyed || (!inactive && !go.activeInHierarchy)) continue;
                if (go is T g) yield return g;
                foreach (Component c in go.components.ToArray()) if (c is T t && !c.destroyed) yield return t;
            }
            foreach (Object asset in Resources.assets) if (asset is T t && !asset.destroyed) yield return t;
        }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = Instantiate(original, null, false);
            GameObject go = clone as GameObject ?? (clone as Component)?.gameObject;
            if (go != null) { go.transform.position = position; go.transform.rotation = rotation; }
            return clone;
        }
        /// <summary>
        /// worldPositionStays is ignored: the copy is always parented keeping its local position,
        /// whereas Unity with true keeps the original's world position. The clone also keeps the
        /// original's name, where Unity appends "(Clone)".
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.Clone(parent);
            if (original is Component c) { GameObject copy = c.gameObject.Clone(parent); return (T)(Object)copy.components[c.gameObject.components.IndexOf(c)]; }
            Object o = (Object)original.MemberwiseClone(); o.id = ++nextId; return (T)o;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent, activeSelfValue = true;
        internal int sceneHandle;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneHandle = SceneManagement.SceneManager.activeHandle;
            all.Add(this);
            bool rect = components.Contains(typeof(RectTransform));
            AddInternal(rect ? new RectTransform() : new Transform(), false);
            foreach (Type type in components) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }
        public GameObject gameObject => this;
        public Transform transform => (Transform)components[0];
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => new SceneManagement.Scene(transform.root.gameObject.sceneHandle);
        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool before = activeInHierarchy; activeSelfValue = value;
            if (before != activeInHierarchy) foreach (Behaviour b in GetComponentsInChildren<Behaviour>(true)) b.ActiveChanged(!before);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform) || type == typeof(RectTransform)) return transform;
            Component c = (Component)Activator.CreateInstance(type, true);
            AddInternal(c, true);
            return c;
        }
        void AddInternal(Component c, bool wake)
        {
            c.gameObject = this; components.Add(c);
            if (wake && c is MonoBehaviour m && activeInHierarchy) m.Wake();
            if (wake && c is Behaviour b && activeInHierarchy && b.enabled) b.SendEnable(true);
        }
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            if (includeInactive || activeInHierarchy) result.AddRange(GetComponents<T>());
            foreach (Transform child in transform.children.ToArray()) result.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return result.ToArray();
        }
        public T GetComponentInParent<T>() { for (Transform t = transform; t != null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }
        public static GameObject Find(string path)
        {
            string[] parts = path.TrimStart('/').Split('/');
            foreach (GameObject go in all.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy || go.name != parts[parts.Length - 1]) continue;
                Transform t = go.transform; int i = parts.Length - 1;
                while (i > 0 && t.parent != null && t.parent.name == parts[i - 1]) { t = t.parent; i--; }
                if (i == 0 && (!path.StartsWith("/") || t.parent == null)) return go;
            }
            return null;
        }
        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name) { tag = tag, layer = layer };
            copy.activeSelfValue = activeSelfValue;
            copy.components.Clear();
            foreach (Component c in components)
            {
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                // Fields are copied shallowly, so a reference from the original to another object
                // in its own hierarchy still points at the original in the copy. Unity remaps such
                // references to the matching cloned objects.
                for (Type t = c.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.Name != "<gameObject>k__BackingField" && !f.IsInitOnly) f.SetValue(cc, f.GetValue(c));
                cc.gameObject = copy; copy.components.Add(cc);
            }
            Transform tr = copy.transform; tr.children.Clear(); tr.parentValue = null;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Clone(tr);
            if (parent != null) tr.SetParent(parent, false);
            foreach (Component c in copy.components.ToArray()) { if (c is MonoBehaviour m && copy.activeInHierarchy) m.Wake(); if (c is Behaviour b && copy.activeInHierarchy && b.enabled) b.SendEnable(true); }
            return copy;
        }
        internal bool dying;
        internal override void DestroyNow()
        {
            if (destroyed || dying) return;
            dying = true;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            Transform t = transform;
            foreach (Component c in components.Skip(1).Reverse().ToArray()) c.DestroyNow();
            t.parentValue?.children.Remove(t);
            t.destroyed = true; destroyed = true; all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform && gameObject != null && !gameObject.dying) { gameObject.DestroyNow(); return; }
            if (this is Behaviour b && b.enabled && gameObject.activeInHierarchy) b.SendEnable(false);
            if (this is MonoBehaviour m && m.awoken) m.Message("OnDestroy");
            destroyed = true; gameObject?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set { if (enabledValue == value) return; enabledValue = value; if (gameObject != null && gameObject.activeInHierarchy) SendEnable(value); }
        }
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
        internal void ActiveChanged(bool active) { if (this is MonoBehaviour m && active && !m.awoken) m.Wake(); if (enabled) SendEnable(active); }
        internal virtual void SendEnable(bool on) { }
    }

    public class Coroutine { internal IEnumerator routine; internal object waiting; }
    public class YieldInstruction { }
    /// <summary>
    /// The deadline is fixed when the object is built, so yielding a cached instance a second time
    /// does not wait. Unity starts counting each time it is yielded.
    /// </summary>
    public sealed class WaitForSeconds : YieldInstruction { internal float until; public WaitForSeconds(float seconds) { until = Time.time + seconds; } }
    /// <summary>
    /// A routine yielding this resumes at its next step in the following frame, whereas Unity
    /// resumes it at the end of the same frame.
    /// </summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public class CustomYieldInstruction : IEnumerator { public virtual bool keepWaiting => false; public object Current => null; public bool MoveNext() => keepWaiting; public void Reset() { } }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> predicate; public WaitUntil(Func<bool> predicate) { this.predicate = predicate; } public override bool keepWaiting => !predicate(); }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> routines = new List<Coroutine>();
        internal void Wake() { if (awoken) return; awoken = true; Message("Awake"); }
        internal override void SendEnable(bool on) { Message(on ? "OnEnable" : "OnDisable"); }
        internal void Message(string name)
        {
            MethodInfo m = Lookup(GetType(), name);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Lookup(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, name)] = found;
        }
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { routine = routine };
            routines.Add(c);
            if (!EngineLoop.Step(c)) routines.Remove(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routines.Remove(routine); }
        public void StopAllCoroutines() => routines.Clear();
        /// <summary>
        /// The delayed call runs as one of this component's coroutines, so StopAllCoroutines
        /// cancels it here. In Unity, StopAllCoroutines leaves pending Invoke calls alone.
        /// </summary>
        public void Invoke(string methodName, float time) => StartCoroutine(Delay(methodName, time));
        IEnumerator Delay(string methodName, float time) { yield return new WaitForSeconds(time); Message(methodName); }
        public static void print(object message) => Debug.Log(message);
    }

    /// <summary>The stand-in's frame driver, called by the launcher.</summary>
    public static class EngineLoop
    {
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        static readonly List<string> clicks = new List<string>();

        /// <summary>Holds key down for the next frame; it is released in the frame after.</summary>
        public static void PressKey(KeyCode key) { lock (pressed) pressed.Add(key); }
        /// <summary>The next button or toggle whose caption holds text is pressed.</summary>
        public static void Click(string text) { GUI.pendingClick = text; GUI.clickUsed = false; }
        public static string Screen() => GUI.Describe() + TMPro.TMP_Text.Describe();
        public static bool LastClickUsed => GUI.clickUsed;

        public static void Frame(float deltaSeconds)
        {
            KeyCode[] down; lock (pressed) { down = pressed.ToArray(); pressed.Clear(); }
            Input.BeginFrame(down);
            Time.Advance(deltaSeconds);
            Each(m => { if (!m.started) { m.started = true; m.Message("Start"); } });
            // FixedUpdate runs exactly once per frame here, and Time.deltaTime inside it is still
            // the frame delta. Unity runs it zero or more times per frame at fixedDeltaTime steps
            // and reports fixedDeltaTime as deltaTime inside it.
            Each(m => m.Message("FixedUpdate"));
            Each(m => m.Message("Update"));
            Each(m => { foreach (Coroutine c in m.routines.ToArray()) if (!Step(c)) m.routines.Remove(c); });
            Each(m => m.Message("LateUpdate"));
            Rendering.RenderPipelineManager.Render();
            GUI.BeginFrame();
            Each(m => m.Message("OnGUI"));
            GUI.EndFrame();
            if (GUI.pendingClick != null && UI.Button.PressVisible(GUI.pendingClick)) { GUI.pendingClick = null; GUI.clickUsed = true; }
            Flush();
        }
        public static void Shutdown()
        {
            Each(m => m.Message("OnApplicationQuit"));
            foreach (GameObject go in GameObject.all.ToArray()) go.DestroyNow();
        }
        internal static void Flush()
        {
            while (pendingDestroy.Count != 0) { Object[] batch = pendingDestroy.ToArray(); pendingDestroy.Clear(); foreach (Object o in batch) o.DestroyNow(); }
        }
        static void Each(Action<MonoBehaviour> action)
        {
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour m && !m.destroyed && m.enabled && m.gameObject.activeInHierarchy)
                    {
                        try { action(m); } catch (Exception e) { Debug.LogException(e); }
                    }
            }
        }
        internal static bool Step(Coroutine c)
        {
            // A yielded Coroutine, IEnumerator or other object only waits one frame here, whereas
            // Unity waits for a yielded Coroutine or nested routine to finish.
            if (c.waiting is WaitForSeconds w && Time.time < w.until) return true;
            if (c.waiting is CustomYieldInstruction y && y.keepWaiting) return true;
            try { if (!c.routine.MoveNext()) return false; c.waiting = c.routine.Current; return true; }
            catch (Exception e) { Debug.LogException(e); return false; }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// This is the sum of the deltas passed to Frame, not the elapsed wall-clock time that
        /// Unity reports.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        internal static void Advance(float dt) { unscaledDeltaTime = dt; deltaTime = dt * timeScale; time += deltaTime; unscaledTime += dt; frameCount++; }
    }

    public static class Input
    {
        static HashSet<KeyCode> down = new HashSet<KeyCode>(), held = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        internal static void BeginFrame(KeyCode[] pressed) { up = new HashSet<KeyCode>(held.Except(pressed)); down = new HashSet<KeyCode>(pressed.Except(held)); held = new HashSet<KeyCode>(pressed); }
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        /// <summary>
        /// This is always the origin, whereas Unity reports the pointer's pixel position.
        /// </summary>
        public static Vector3 mousePosition => Vector3.zero;
        public static bool anyKeyDown => down.Count != 0;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Unity exception] " + exception);
    }

    public static class Resources
    {
        internal static readonly List<Object> assets = new List<Object>();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Find<T>(true).ToArray();
        /// <summary>
        /// Only objects already in the asset list are searched, and their name is matched against
        /// the whole path. Unity loads from the project's Resources folders by path.
        /// </summary>
        public static T Load<T>(string path) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == path);
    }

    public static class Application
    {
        /// <summary>
        /// isPlaying is always true and version is a fixed string. persistentDataPath is the
        /// current working directory, whereas Unity gives a per-user data folder.
        /// </summary>
        public static bool isPlaying => true;
        public static string version => "1.0";
        public static int targetFrameRate { get; set; } = 60;
        public static string persistentDataPath => System.IO.Directory.GetCurrentDirectory();
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor { public static bool visible { get; set; } = true; public static CursorLockMode lockState { get; set; } }
    public static class Screen { public static int width { get; set; } = 1920; public static int height { get; set; } = 1080; }
}
