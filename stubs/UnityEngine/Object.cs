// Stand-in for the Unity engine's object model (UnityEngine.Object, ScriptableObject, GameObject, Component,
// Behaviour, MonoBehaviour, coroutines and yield instructions, the FrameLoop that the host steps, Time),
// written from how the mod calls it. Objects live in one process-wide list;
// a destroyed object compares equal to null, as in the engine. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model within one process. A static list holds every live GameObject,
    /// and each GameObject keeps its components with the Transform first. MonoBehaviour messages
    /// and coroutines are found and run by name through reflection. The host calls FrameLoop.Step
    /// to advance Time and run, in order, Start, FixedUpdate, Update, due Invoke callbacks,
    /// coroutines and LateUpdate.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52 }

    public class Object
    {
        private static int nextInstanceId = 1;
        private int instanceId = nextInstanceId++;
        private string objectName = string.Empty;
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value ?? string.Empty; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => name;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? ReferenceEquals(this, o) : other == null && destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        internal virtual void DestroyNow() { destroyed = true; }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            // A zero or negative delay destroys the object at once, so it already compares equal
            // to null on the next line. Unity defers Destroy until after the current frame's
            // update loop.
            if (t <= 0f) obj.DestroyNow();
            else FrameLoop.Schedule(Time.time + t, () => { if (obj != null) obj.DestroyNow(); });
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Destroy(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keptOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T clone = (T)CloneObject(original, null);
            Transform t = clone is GameObject go ? go.transform : (clone as Component)?.transform;
            t?.SetParent(parent, worldPositionStays);
            return clone;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T clone = (T)CloneObject(original, null);
            Transform t = clone is GameObject go ? go.transform : (clone as Component)?.transform;
            if (t != null)
            {
                t.SetParent(parent, false);
                t.position = position;
                t.rotation = rotation;
            }
            return clone;
        }

        public static Object Instantiate(Object original) => CloneObject(original, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Instantiate<Object>(original, position, rotation);

        private static Object CloneObject(Object original, Transform parent)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go)
            {
                // As in the engine, references inside the cloned hierarchy point at the clone's own objects before it wakes.
                var map = new Dictionary<Object, Object>();
                var woken = new List<Component>();
                GameObject clone = go.CloneHierarchy(parent, map, woken);
                foreach (Object clonedObject in map.Values)
                {
                    if (!(clonedObject is MonoBehaviour component)) continue;
                    for (Type type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                    {
                        foreach (System.Reflection.FieldInfo field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                        {
                            if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(component) is Object target && map.TryGetValue(target, out Object mapped) && field.FieldType.IsInstanceOfType(mapped))
                            {
                                field.SetValue(component, mapped);
                            }
                        }
                    }
                }
                foreach (Component component in woken) component.Wake();
                return clone.ApplyCloneName(go.name);
            }
            if (original is Component c) return ((GameObject)CloneObject(c.gameObject, parent)).GetComponent(c.GetType());
            Object copy = original.CloneAsset();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        internal virtual Object CloneAsset()
        {
            // MemberwiseClone copies every field, private or not, and the copy shares any list,
            // array or other reference-type value with the original. Unity copies only serialized
            // fields and gives the clone its own collections.
            var copy = (Object)MemberwiseClone();
            copy.instanceId = nextInstanceId++;
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go == null || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (Component c in go.components) if (c != null && type.IsInstanceOfType(c)) found.Add(c);
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> Live = new List<ScriptableObject>();

        protected ScriptableObject() { Live.Add(this); }

        internal override Object CloneAsset()
        {
            var copy = (ScriptableObject)base.CloneAsset();
            Live.Add(copy);
            return copy;
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            // Only Awake is called here, while Unity also calls OnEnable on a ScriptableObject
            // when it is created.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(instance, null);
            return instance;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            AddComponentInternal(typeof(Transform), false);
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => components.Count > 0 ? components[0] as Transform : null;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>Stand-in only: marks a root as a prefab asset (a test's content), which belongs to no scene; its clones do.</summary>
        public bool isPrefabAsset { get; set; }
        internal bool keptOnLoad;
        public SceneManagement.Scene scene => transform.root.gameObject.isPrefabAsset ? default : SceneManagement.SceneManager.GetActiveScene();
        public bool CompareTag(string value) => tag == value;

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            if (was != activeInHierarchy) transform.NotifyActiveChanged(!was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) => AddComponentInternal(componentType, true);

        private Component AddComponentInternal(Type componentType, bool wake)
        {
            if (componentType == typeof(RectTransform) && transform != null) return transform as RectTransform ?? ReplaceTransform();
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            components.Add(component);
            component.AddRequiredComponents();
            if (wake && activeInHierarchy) component.Wake();
            return component;
        }

        private RectTransform ReplaceTransform()
        {
            Transform old = transform;
            var rect = new RectTransform();
            rect.Attach(this);
            rect.TakePlaceOf(old);
            components[0] = rect;
            return rect;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c != null && !c.destroyed && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => components.FirstOrDefault(c => c != null && !c.destroyed && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !component.Equals(null); }
        public T[] GetComponents<T>() => components.Where(c => c != null && !c.destroyed).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => c != null && !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => GetComponentsInChildren(type, false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).OfType<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var found = new List<Component>();
            Collect(transform, type, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect(Transform t, Type type, bool includeInactive, List<Component> found)
        {
            if (t == null || (!includeInactive && !t.gameObject.activeInHierarchy)) return;
            found.AddRange(t.gameObject.GetComponents(type));
            foreach (Transform child in t.children.ToArray()) Collect(child, type, includeInactive, found);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        /// <summary>
        /// includeInactive is ignored, so components on inactive parents are returned too. Unity
        /// skips inactive GameObjects unless includeInactive is true.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null && !c.Equals(null)) return c;
            }
            return default;
        }

        /// <summary>
        /// includeInactive is ignored here as well, so inactive parents always contribute their
        /// components.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.InvokeByName(methodName, value)) received = true;
            }
            if (!received && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // The options argument is ignored and no receiver is ever required, so a message
            // nobody handles logs nothing. Unity logs an error for RequireReceiver.
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) t.gameObject.SendMessage(methodName, value, SendMessageOptions.DontRequireReceiver);
        }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string[] parts = name.Trim('/').Split(new[] { '/' }, 2);
                GameObject root = All.FirstOrDefault(g => g != null && g.activeInHierarchy && g.transform.parent == null && g.name == parts[0]);
                return parts.Length == 1 || root == null ? root : root.transform.Find(parts[1])?.gameObject;
            }
            return All.FirstOrDefault(g => g != null && g.activeInHierarchy && g.name == name);
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) => All.FirstOrDefault(g => g != null && g.activeInHierarchy && g.tag == tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => All.Where(g => g != null && g.activeInHierarchy && g.tag == tag).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMesh(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>(); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        // The primitive's extents as a box of six outward faces (a cube is exact; round shapes keep their bounds).
        private static Mesh PrimitiveMesh(PrimitiveType type)
        {
            Vector3 size = type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule ? new Vector3(1f, 2f, 1f)
                : type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : Vector3.one;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                Vector3 u = n.x != 0f ? Vector3.forward : Vector3.right, v = Vector3.Cross(n, u);
                int start = vertices.Count;
                foreach (Vector2 corner in new[] { new Vector2(-1f, -1f), new Vector2(-1f, 1f), new Vector2(1f, 1f), new Vector2(1f, -1f) })
                    vertices.Add(Vector3.Scale(n + u * corner.x + v * corner.y, size * 0.5f));
                bool outward = Vector3.Dot(Vector3.Cross(u * 0f + v * 2f, u * 2f + v * 2f), n) > 0f;
                triangles.AddRange(outward ? new[] { start, start + 1, start + 2, start, start + 2, start + 3 } : new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            }
            var mesh = new Mesh { name = type.ToString(), vertices = vertices.ToArray() };
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            return mesh;
        }

        internal GameObject ApplyCloneName(string original)
        {
            name = original + "(Clone)";
            return this;
        }

        internal GameObject CloneHierarchy(Transform parent, Dictionary<Object, Object> cloned, List<Component> woken)
        {
            var copy = new GameObject(name);
            copy.layer = layer;
            copy.tag = tag;
            copy.activeSelfValue = activeSelfValue;
            copy.transform.CopyFrom(transform);
            if (transform is RectTransform) copy.ReplaceTransform().CopyFrom(transform);
            copy.transform.SetParent(parent, false);
            var map = new Dictionary<Component, Component>();
            foreach (Component c in components.Skip(1))
            {
                if (c == null || c.destroyed) continue;
                Component clone = c.CloneComponent();
                clone.Attach(copy);
                copy.components.Add(clone);
                map[c] = clone;
                cloned[c] = clone;
            }
            cloned[this] = copy;
            cloned[transform] = copy.transform;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.CloneHierarchy(copy.transform, cloned, woken);
            if (copy.activeInHierarchy) woken.AddRange(map.Values);
            return copy;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray().Reverse()) if (!(c is Transform)) c.DestroyNow();
            transform.SetParent(null, true);
            transform.destroyed = true;
            base.DestroyNow();
            All.Remove(this);
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        private GameObject owner;

        internal void Attach(GameObject go) { owner = go; destroyed = false; }
        internal virtual Component CloneComponent() => (Component)CloneAsset();
        internal virtual void Wake() { }

        /// <summary>Adds what the engine adds along with this kind of component (a RectTransform for UI, ...).</summary>
        internal virtual void AddRequiredComponents() { }

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name ?? base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string value) => owner.CompareTag(value);

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => owner.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName) => owner.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => owner.SendMessage(methodName, value);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => owner.SendMessage(methodName, value, options);
        public void SendMessage(string methodName, SendMessageOptions options) => owner.SendMessage(methodName, options);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform && owner != null && !owner.destroyed) { owner.DestroyNow(); return; }
            OnRemoved();
            base.DestroyNow();
            owner?.components.Remove(this);
        }

        internal virtual void OnRemoved() { }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (gameObject != null && gameObject.activeInHierarchy) OnEnabledChanged(value);
            }
        }

        public bool isActiveAndEnabled => enabledValue && gameObject != null && gameObject.activeInHierarchy;
        internal virtual void OnEnabledChanged(bool value) { }
    }

    public class MonoBehaviour : Behaviour
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        internal bool awoken, started;
        internal List<Coroutine> coroutines = new List<Coroutine>();

        public bool useGUILayout { get; set; } = true;

        internal override Component CloneComponent()
        {
            var copy = (MonoBehaviour)base.CloneComponent();
            copy.awoken = copy.started = false;
            copy.coroutines = new List<Coroutine>();
            return copy;
        }

        internal override void Wake()
        {
            if (awoken || destroyed) return;
            awoken = true;
            FrameLoop.Register(this);
            CallMessage("Awake");
            if (!destroyed && enabled) CallMessage("OnEnable");
        }

        internal override void OnEnabledChanged(bool value)
        {
            if (!awoken) { if (value) Wake(); return; }
            CallMessage(value ? "OnEnable" : "OnDisable");
            // Disabling the component drops its coroutines here, not only deactivating its
            // GameObject. In Unity, setting enabled to false leaves running coroutines alive.
            if (!value) coroutines.Clear();
        }

        internal void OnActiveChanged(bool active)
        {
            if (active && !awoken) { Wake(); return; }
            if (awoken && enabled) OnEnabledChanged(active);
        }

        internal override void OnRemoved()
        {
            if (awoken)
            {
                if (enabled && gameObject.activeInHierarchy) CallMessage("OnDisable");
                CallMessage("OnDestroy");
            }
            coroutines.Clear();
            FrameLoop.Unregister(this);
        }

        internal bool CallMessage(string method) => InvokeByName(method, null);

        internal bool InvokeByName(string methodName, object value)
        {
            for (Type type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (MethodInfo m in type.GetMethods(Flags | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != methodName) continue;
                    ParameterInfo[] p = m.GetParameters();
                    if (p.Length > 1 || (p.Length == 1 && value != null && !p[0].ParameterType.IsInstanceOfType(value))) continue;
                    object result = m.Invoke(this, p.Length == 0 ? null : new[] { value });
                    if (result is IEnumerator routine) StartCoroutine(routine);
                    return true;
                }
            }
            return false;
        }

        public void Invoke(string methodName, float time) => FrameLoop.Schedule(Time.time + time, () => { if (this != null) CallMessage(methodName); }, this, methodName);

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            void Run()
            {
                if (this == null) return;
                CallMessage(methodName);
                FrameLoop.Schedule(Time.time + repeatRate, Run, this, methodName);
            }
            FrameLoop.Schedule(Time.time + time, Run, this, methodName);
        }

        public void CancelInvoke() => FrameLoop.Cancel(this, null);
        public void CancelInvoke(string methodName) => FrameLoop.Cancel(this, methodName);
        public bool IsInvoking() => FrameLoop.IsScheduled(this, null);
        public bool IsInvoking(string methodName) => FrameLoop.IsScheduled(this, methodName);

        /// <summary>
        /// The coroutine starts even when the GameObject is inactive. Unity refuses to start it in
        /// that case and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine, this);
            coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = GetType().GetMethod(methodName, Flags);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in coroutines.Where(c => c.Routine == routine).ToArray()) StopCoroutine(c); }
        /// <summary>
        /// The body is empty, so a coroutine started by method name keeps running. Unity stops the
        /// coroutines that were started with that name.
        /// </summary>
        public void StopCoroutine(string methodName) { }
        public void StopAllCoroutines() { foreach (Coroutine c in coroutines.ToArray()) StopCoroutine(c); }

        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private readonly MonoBehaviour owner;
        private object waitingOn;
        internal bool done;
        internal IEnumerator Routine { get; }

        internal Coroutine(IEnumerator routine, MonoBehaviour owner)
        {
            Routine = routine;
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Ready()
        {
            switch (waitingOn)
            {
                case WaitForSeconds w: return Time.time >= w.until;
                case WaitForSecondsRealtime w: return Time.realtimeSinceStartup >= w.until;
                case Coroutine c: return c.done;
                case CustomYieldInstruction c: return !c.keepWaiting;
                case AsyncOperation a: return a.isDone;
                // yield null, WaitForEndOfFrame and WaitForFixedUpdate all resume in the coroutine
                // phase of the next Step. Unity resumes WaitForEndOfFrame at the end of the same
                // frame and WaitForFixedUpdate after a physics step.
                default: return true;
            }
        }

        internal void Advance()
        {
            if (done) return;
            waitingOn = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                if (current is WaitForSeconds w) w.until = Time.time + w.seconds;
                if (current is WaitForSecondsRealtime wr) wr.until = Time.realtimeSinceStartup + wr.waitTime;
                waitingOn = current;
                if (current is CustomYieldInstruction c && !c.keepWaiting) continue;
                return;
            }
            done = true;
            owner?.coroutines.Remove(this);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        internal float until;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        internal float until;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        /// <summary>
        /// progress is only ever 0 or 1 here, while Unity reports values in between while loading.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
    }

    // The stand-in's frame loop: what the engine's player loop does each frame, stepped by the host.
    public static class FrameLoop
    {
        private sealed class Scheduled
        {
            public float At;
            public Action Run;
            public MonoBehaviour Owner;
            public string Method;
        }

        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Scheduled> scheduled = new List<Scheduled>();

        internal static void Register(MonoBehaviour mb) { if (!behaviours.Contains(mb)) behaviours.Add(mb); }
        internal static void Unregister(MonoBehaviour mb) { behaviours.Remove(mb); scheduled.RemoveAll(s => s.Owner == (object)mb); }

        internal static void Schedule(float at, Action run, MonoBehaviour owner = null, string method = null) =>
            scheduled.Add(new Scheduled { At = at, Run = run, Owner = owner, Method = method });

        internal static void Cancel(MonoBehaviour owner, string method) =>
            scheduled.RemoveAll(s => ReferenceEquals(s.Owner, owner) && (method == null || s.Method == method));

        internal static bool IsScheduled(MonoBehaviour owner, string method) =>
            scheduled.Any(s => ReferenceEquals(s.Owner, owner) && (method == null || s.Method == method));

        /// <summary>Runs one frame: Start, Update, due Invokes and coroutines, LateUpdate.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            SceneManagement.SceneManager.FinishLoading();
            MonoBehaviour[] live = behaviours.Where(b => b != null && b.isActiveAndEnabled).ToArray();
            foreach (MonoBehaviour b in live)
            {
                if (b != null && !b.started && b.isActiveAndEnabled) { b.started = true; b.CallMessage("Start"); }
            }
            // FixedUpdate runs exactly once per Step, whatever fixedDeltaTime is. Unity runs it
            // zero or more times per frame to keep a fixed physics timestep.
            foreach (MonoBehaviour b in live) if (b != null && b.started && b.isActiveAndEnabled) b.CallMessage("FixedUpdate");
            foreach (MonoBehaviour b in live) if (b != null && b.started && b.isActiveAndEnabled) b.CallMessage("Update");
            foreach (Scheduled s in scheduled.Where(s => s.At <= Time.time).OrderBy(s => s.At).ToArray())
            {
                if (!scheduled.Remove(s)) continue;
                if (s.Owner is null || (s.Owner != null && s.Owner.isActiveAndEnabled)) s.Run();
            }
            foreach (MonoBehaviour b in live)
            {
                // Coroutines of disabled behaviours do not advance here. Unity keeps them running
                // while the GameObject stays active.
                if (b == null || !b.isActiveAndEnabled) continue;
                foreach (Coroutine c in b.coroutines.ToArray()) if (c.Ready()) c.Advance();
            }
            foreach (MonoBehaviour b in live) if (b != null && b.started && b.isActiveAndEnabled) b.CallMessage("LateUpdate");
            Input.EndFrame();
        }

        /// <summary>Runs frames for the given span of game time.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0f; t < seconds; t += deltaTime) Step(deltaTime);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// fixedTime, smoothDeltaTime and timeSinceLevelLoad just mirror time or deltaTime. In
        /// Unity each is tracked on its own, and timeSinceLevelLoad resets when a scene loads.
        /// </summary>
        public static float fixedTime => time;
        public static float smoothDeltaTime => deltaTime;
        public static float timeSinceLevelLoad => time;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static double timeAsDouble => time;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }
}
