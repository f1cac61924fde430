// Stands in for UnityEngine's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform): plain state, a registry of live behaviours driven by StandInRuntime,
// and Unity's "fake null" (a destroyed object compares equal to null).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = System.Threading.Interlocked.Increment(ref _nextId);

        protected Object() { StandInRuntime.Register(this); }

        internal bool Destroyed;

        private string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return _id; }

        public override string ToString() { return name + " (" + GetType().Name + ")"; }
        public override bool Equals(object other) { return ReferenceEquals(this, other) || (other == null && Destroyed); }
        public override int GetHashCode() { return _id; }

        private static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.Destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object o) { return !IsNull(o); }

        /// <summary>
        /// Destroy takes effect at once here, so the object already compares equal to null on the
        /// next line; Unity defers the destruction to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) { StandInRuntime.DestroyObject(obj); }
        public static void Destroy(Object obj, float delay) { StandInRuntime.DestroyLater(obj, delay); }
        public static void DestroyImmediate(Object obj) { StandInRuntime.DestroyObject(obj); }
        /// <summary>
        /// The allowDestroyingAssets argument is ignored here, whereas Unity refuses to destroy an
        /// asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { StandInRuntime.DestroyObject(obj); }
        /// <summary>
        /// Empty body here; Unity keeps the target alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object { return (T)StandInRuntime.Clone(original, null); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)StandInRuntime.Clone(original, null);
            Transform t = StandInRuntime.TransformOf(copy);
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)StandInRuntime.Clone(original, parent); }
        public static Object Instantiate(Object original) { return StandInRuntime.Clone(original, null); }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Instantiate<Object>(original, position, rotation);
        }

        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return StandInRuntime.AllObjects().OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            Components.Add(transform);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, while Unity throws when the tag is not defined in
        /// the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !Destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            StandInRuntime.ActivationChanged(this);
        }

        // Used while copying a prefab: no Awake/OnEnable until the copy is whole.
        internal void SetActiveQuiet(bool value) { _activeSelf = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            StandInRuntime.Added(c);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return Components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c)); }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { return Components.Where(c => !c.Destroyed).OfType<T>().ToArray(); }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            into.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, into);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public static GameObject Find(string name)
        {
            // Only an exact name match is tried here; Unity's Find also takes a '/'-separated path
            // into the hierarchy.
            return StandInRuntime.AllObjects().OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        internal void Attach(GameObject go) { _gameObject = go; }

        // A component is named as its GameObject, both ways.
        public override string name
        {
            get => _gameObject != null ? _gameObject.name : base.name;
            set { if (_gameObject != null) _gameObject.name = value; else base.name = value; }
        }

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject != null ? _gameObject.transform : null;
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }

        public T GetComponent<T>() { return _gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return _gameObject.GetComponent(type); }
        public bool TryGetComponent<T>(out T component) { return _gameObject.TryGetComponent(out component); }
        public T[] GetComponents<T>() { return _gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return _gameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return _gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return _gameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return _gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return _gameObject.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                StandInRuntime.EnabledChanged(this);
            }
        }
        internal void EnabledQuiet(bool value) { _enabled = value; }

        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<KeyValuePair<float, string>> PendingInvokes = new List<KeyValuePair<float, string>>();

        public void Invoke(string methodName, float time)
        {
            PendingInvokes.Add(new KeyValuePair<float, string>(Time.time + time, methodName));
        }
        public void CancelInvoke() { PendingInvokes.Clear(); }
        public void CancelInvoke(string methodName) { PendingInvokes.RemoveAll(p => p.Value == methodName); }
        public bool IsInvoking(string methodName) { return PendingInvokes.Any(p => p.Value == methodName); }

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) { return StandInRuntime.StartCoroutine(this, routine); }
        public void StopCoroutine(Coroutine routine) { StandInRuntime.StopCoroutine(routine); }
        public void StopAllCoroutines() { StandInRuntime.StopCoroutines(this); }

        public static void print(object message) { Debug.Log(message); }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal System.Collections.IEnumerator Routine;
        internal float WaitUntil;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class Transform : Component, System.Collections.IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        /// <summary>
        /// World position is stored on each object here, so moving a parent leaves its children
        /// where they were, and localPosition ignores the parent's rotation and scale; in Unity
        /// children follow their parent.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localPosition
        {
            get => _parent == null ? position : position - _parent.position;
            set => position = _parent == null ? value : _parent.position + value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;

        public void SetParent(Transform newParent) { SetParent(newParent, true); }
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 local = localPosition;
            if (_parent != null) _parent.Children.Remove(this);
            _parent = newParent;
            if (_parent != null) _parent.Children.Add(this);
            if (!worldPositionStays) localPosition = local;
        }

        public Transform GetChild(int index) { return Children[index]; }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void LookAt(Vector3 worldPosition) { rotation = Quaternion.LookRotation(worldPosition - position); }
        /// <summary>
        /// Scale is ignored here, whereas Unity's TransformPoint also applies the object's scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) { return position + rotation * p; }

        public System.Collections.IEnumerator GetEnumerator() { return Children.ToList().GetEnumerator(); }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The instance is only constructed here; Unity's CreateInstance also calls Awake and
        /// OnEnable on it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)Activator.CreateInstance(typeof(T), true); }
    }
}
