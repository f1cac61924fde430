// Stands in for the Unity player loop: keeps the live objects and behaviours, calls Awake/Start/
// Update/LateUpdate/OnGUI/OnDestroy as Unity does, runs Invoke and coroutines, owns the clock, the
// keyboard and the text the IMGUI calls "drew". The host (StandInGame) drives it frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class StandInRuntime
    {
        private sealed class Life
        {
            public bool Awoken;
            public bool Started;
            public bool Enabled;
        }

        private static readonly List<Object> _objects = new List<Object>();
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<MonoBehaviour, Life> _lives = new Dictionary<MonoBehaviour, Life>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly HashSet<GameObject> _prefabs = new HashSet<GameObject>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> _methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static double _offset;
        private static float _lastFrameTime;

        private static readonly HashSet<KeyCode> _pending = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _up = new HashSet<KeyCode>();

        private static List<string> _capture = new List<string>();
        private static string _screen = "";
        private static readonly List<string> _clicks = new List<string>();

        /// <summary>Exceptions thrown by Awake/Start/Update/OnGUI/...: logged, as Unity does, and kept here.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        // ---- clock ----

        internal static float Now => (float)(_clock.Elapsed.TotalSeconds + _offset);
        internal static float LastFrameTime => _lastFrameTime;
        internal static float DeltaTime;
        internal static int FrameCount;

        /// <summary>Lets this much time pass at once (on top of the real clock).</summary>
        public static void Advance(float seconds) { _offset += seconds; }

        // ---- input ----

        /// <summary>The key counts as pressed (GetKeyDown/GetKey) during the next frame only.</summary>
        public static void PressKey(KeyCode key) { _pending.Add(key); }

        internal static bool KeyDown(KeyCode key) { return _down.Contains(key); }
        internal static bool KeyUp(KeyCode key) { return _up.Contains(key); }
        internal static bool AnyKeyDown => _down.Count > 0;

        // ---- GUI capture ----

        /// <summary>The text drawn by the last completed OnGUI pass, one item a line.</summary>
        public static string ScreenText => _screen;

        /// <summary>The next Button/Toggle drawn with exactly this text (or containing it) reports a press, once; a press that finds no button on the next draw is dropped.</summary>
        public static void Click(string text) { _clicks.Add(text); }

        private static Rect? _lastAt;

        internal static void Draw(string text, Rect? at)
        {
            if (string.IsNullOrEmpty(text)) return;
            bool again = at.HasValue && _lastAt.HasValue && _capture.Count > 0 && _capture[_capture.Count - 1] == text
                && Math.Abs(at.Value.x - _lastAt.Value.x) <= 6f && Math.Abs(at.Value.y - _lastAt.Value.y) <= 6f;
            _lastAt = at;
            if (!again) _capture.Add(text);
        }

        internal static bool TakeClick(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            int index = _clicks.FindIndex(c => c == text);
            if (index < 0) index = _clicks.FindIndex(c => c.Length > 0 && text.IndexOf(c, StringComparison.Ordinal) >= 0);
            if (index < 0) return false;
            _clicks.RemoveAt(index);
            return true;
        }

        /// <summary>Runs draw with a fresh capture and returns what it drew (for windows drawn outside a frame).</summary>
        public static string Capture(Action draw)
        {
            List<string> before = _capture;
            _capture = new List<string>();
            _lastAt = null;
            Event previous = Event.current;
            Event.current = new Event { type = EventType.Repaint };
            try
            {
                draw();
                return string.Join("\n", _capture);
            }
            finally
            {
                _capture = before;
                Event.current = previous;
                _clicks.Clear();
            }
        }

        // ---- objects ----

        internal static void Register(Object obj) { _objects.Add(obj); }

        internal static IEnumerable<Object> AllObjects() { return _objects.Where(o => !o.Destroyed && !IsPrefabPart(o)).ToList(); }

        internal static IEnumerable<Object> AllObjectsIncludingAssets() { return _objects.Where(o => !o.Destroyed).ToList(); }

        /// <summary>
        /// A GameObject that is a prefab (an asset): its behaviours (also those added later, and those of
        /// children parented to it before they get components) never wake; Instantiate makes live copies.
        /// </summary>
        public static GameObject NewPrefab(string name)
        {
            var go = new GameObject(name);
            _prefabs.Add(go);
            return go;
        }

        public static bool IsPrefab(GameObject go) { return go != null && _prefabs.Contains(go.transform.root.gameObject); }

        private static bool IsPrefabPart(Object o)
        {
            if (o is GameObject go) return IsPrefab(go);
            if (o is Component c && c.gameObject != null) return IsPrefab(c.gameObject);
            return false;
        }

        internal static Transform TransformOf(Object o)
        {
            if (o is GameObject go) return go.transform;
            if (o is Component c) return c.transform;
            return null;
        }

        internal static void Added(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            _behaviours.Add(mb);
            _lives[mb] = new Life();
            if (!IsPrefab(c.gameObject) && c.gameObject.activeInHierarchy) Wake(mb);
        }

        private static void Wake(MonoBehaviour mb)
        {
            Life life = _lives[mb];
            if (life.Awoken) return;
            life.Awoken = true;
            Call(mb, "Awake");
            if (!mb.Destroyed && mb.enabled && mb.gameObject.activeInHierarchy) SetEnabled(mb, true);
        }

        private static void SetEnabled(MonoBehaviour mb, bool enabled)
        {
            Life life;
            if (!_lives.TryGetValue(mb, out life) || !life.Awoken || life.Enabled == enabled) return;
            life.Enabled = enabled;
            Call(mb, enabled ? "OnEnable" : "OnDisable");
        }

        internal static void ActivationChanged(GameObject go)
        {
            if (IsPrefab(go)) return;
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                bool live = mb.gameObject.activeInHierarchy;
                if (live) Wake(mb);
                SetEnabled(mb, live && mb.enabled);
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b is MonoBehaviour mb && mb.gameObject != null) SetEnabled(mb, mb.enabled && mb.gameObject.activeInHierarchy);
        }

        private static readonly List<KeyValuePair<float, Object>> _delayed = new List<KeyValuePair<float, Object>>();

        internal static void DestroyLater(Object obj, float delay)
        {
            if (delay <= 0f) DestroyObject(obj);
            else _delayed.Add(new KeyValuePair<float, Object>(Now + delay, obj));
        }

        private static void RunDelayedDestroys()
        {
            float now = Now;
            foreach (KeyValuePair<float, Object> due in _delayed.Where(d => d.Key <= now).ToList())
            {
                _delayed.Remove(due);
                DestroyObject(due.Value);
            }
        }

        internal static void DestroyObject(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.Destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToList()) DestroyObject(child.gameObject);
                foreach (Component c in go.Components.ToList()) DestroyComponent(c);
                go.transform.parent = null;
                go.Destroyed = true;
                _prefabs.Remove(go);
            }
            else if (obj is Transform t)
            {
                // Destroying a Transform here destroys its whole GameObject; Unity refuses to
                // destroy a Transform and logs an error instead.
                DestroyObject(t.gameObject);
                return;
            }
            else if (obj is Component c)
            {
                DestroyComponent(c);
            }
            else
            {
                obj.Destroyed = true;
            }
            _objects.Remove(obj);
        }

        private static void DestroyComponent(Component c)
        {
            if (c.Destroyed) return;
            if (c is MonoBehaviour mb)
            {
                Life life;
                if (_lives.TryGetValue(mb, out life) && life.Awoken)
                {
                    SetEnabled(mb, false);
                    Call(mb, "OnDestroy");
                }
                _lives.Remove(mb);
                _behaviours.Remove(mb);
                _coroutines.RemoveAll(r => r.Owner == mb);
            }
            c.Destroyed = true;
            if (c.gameObject != null) c.gameObject.Components.Remove(c);
            _objects.Remove(c);
        }

        /// <summary>Copies an object the way Instantiate does: a GameObject with its children and components, references inside the copy remapped.</summary>
        internal static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject go)
            {
                var map = new Dictionary<Object, Object>();
                GameObject copy = CopyTree(go, map, true);
                if (parent != null) copy.transform.SetParent(parent, false);
                foreach (KeyValuePair<Object, Object> pair in map) RemapFields(pair.Key, pair.Value, map);
                if (copy.activeInHierarchy)
                    foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true)) if (mb.gameObject.activeInHierarchy) Wake(mb);
                return copy;
            }
            if (original is Component c)
            {
                GameObject copy = (GameObject)Clone(c.gameObject, parent);
                return copy.GetComponent(c.GetType());
            }
            var plain = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, plain);
            plain.name = original.name + "(Clone)";
            return plain;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, bool top)
        {
            // Built inactive so no Awake runs before the copy is whole.
            var copy = new GameObject(top ? source.name + "(Clone)" : source.name);
            copy.SetActive(false);
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.transform.position = source.transform.position;
            copy.transform.rotation = source.transform.rotation;
            copy.transform.localScale = source.transform.localScale;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.Components)
            {
                if (c is Transform || c.Destroyed) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.Attach(copy);
                copy.Components.Add(clone);
                if (clone is MonoBehaviour mb)
                {
                    _behaviours.Add(mb);
                    _lives[mb] = new Life();
                }
                map[c] = clone;
            }
            foreach (Transform child in source.transform.Children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map, false);
                childCopy.transform.SetParent(copy.transform, true);
            }
            copy.SetActiveQuiet(source.activeSelf);
            return copy;
        }

        // As Unity copies an object: the serialized fields (public or [SerializeField], not
        // [NonSerialized]) deep - lists, arrays and the game's own classes get copies of their own,
        // references to objects inside the copied tree point at their copies; other fields keep
        // the copy's initial values. Delegates and framework collections other than List/arrays
        // are shared, as Unity never serializes them anyway.
        private static void RemapFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            if (source is GameObject || source is Transform) return;
            CopySerialized(source, target, map, new Dictionary<object, object>(ReferenceComparer.Instance));
            if (source is Behaviour b) ((Behaviour)target).EnabledQuiet(b.enabled);
        }

        private static void CopyFields(object source, object target)
        {
            CopySerialized(source, target, new Dictionary<Object, Object>(), new Dictionary<object, object>(ReferenceComparer.Instance));
        }

        private static void CopySerialized(object source, object target, Dictionary<Object, Object> map, Dictionary<object, object> copied)
        {
            for (Type t = source.GetType(); t != null && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true))) continue;
                    f.SetValue(target, CopyValue(f.GetValue(source), map, copied));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, Dictionary<object, object> copied)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal || value is Delegate) return value;
            if (copied.TryGetValue(value, out object done)) return done;
            if (type.IsArray)
            {
                var array = (Array)value;
                var result = Array.CreateInstance(type.GetElementType(), array.Length);
                copied[value] = result;
                for (int i = 0; i < array.Length; i++) result.SetValue(CopyValue(array.GetValue(i), map, copied), i);
                return result;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var result = (IList)Activator.CreateInstance(type);
                copied[value] = result;
                foreach (object element in (IList)value) result.Add(CopyValue(element, map, copied));
                return result;
            }
            if (type.Assembly == typeof(object).Assembly || type.Namespace != null && type.Namespace.StartsWith("System")) return value;
            // Any of the game's own classes is deep-copied here, and an object reached from two
            // fields stays shared in the copy through the copied map; Unity copies only classes
            // marked [Serializable] and copies them by value, so two fields sharing one object get
            // separate copies.
            object copy = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            if (!type.IsValueType) copied[value] = copy;
            // Inside a nested game class every instance field is copied, including private,
            // readonly and [NonSerialized] ones, unlike Unity, which copies only the serialized
            // fields there.
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, CopyValue(f.GetValue(value), map, copied));
            return copy;
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public new bool Equals(object x, object y) { return ReferenceEquals(x, y); }
            public int GetHashCode(object obj) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
        }

        // ---- the frame ----

        /// <summary>One frame: Start where due, Update, Invoke/coroutines, LateUpdate, then the OnGUI passes.</summary>
        public static void RunFrame()
        {
            FrameCount++;
            float now = Now;
            DeltaTime = FrameCount == 1 ? 0.02f : Math.Max(0f, now - _lastFrameTime);
            _lastFrameTime = now;

            _up.Clear();
            _up.UnionWith(_down);
            _down.Clear();
            _down.UnionWith(_pending);
            _up.ExceptWith(_down);
            _pending.Clear();

            RunDelayedDestroys();
            List<MonoBehaviour> live = Live();
            foreach (MonoBehaviour mb in live)
            {
                if (!IsRunning(mb)) continue;
                Life life = _lives[mb];
                if (life.Started) continue;
                life.Started = true;
                Call(mb, "Start");
            }
            foreach (MonoBehaviour mb in live) if (IsRunning(mb) && _lives[mb].Started) Call(mb, "Update");
            RunInvokes(live);
            RunCoroutines();
            foreach (MonoBehaviour mb in live) if (IsRunning(mb) && _lives[mb].Started) Call(mb, "LateUpdate");

            List<MonoBehaviour> drawers = live.Where(mb => Method(mb.GetType(), "OnGUI") != null).ToList();
            GuiPass(drawers, new Event { type = EventType.Layout }, false);
            foreach (KeyCode key in _down.ToList())
                GuiPass(drawers, new Event { type = EventType.KeyDown, keyCode = key }, false);
            GuiPass(drawers, new Event { type = EventType.Repaint }, true);
            _clicks.Clear();
        }

        private static void GuiPass(List<MonoBehaviour> drawers, Event e, bool keep)
        {
            _capture = new List<string>();
            _lastAt = null;
            Event.current = e;
            GUI.ResetState();
            foreach (MonoBehaviour mb in drawers) if (IsRunning(mb)) Call(mb, "OnGUI");
            if (keep) _screen = string.Join("\n", _capture);
            Event.current = null;
        }

        private static List<MonoBehaviour> Live() { return _behaviours.Where(mb => !mb.Destroyed && !IsPrefab(mb.gameObject)).ToList(); }

        private static bool IsRunning(MonoBehaviour mb)
        {
            Life life;
            return !mb.Destroyed && _lives.TryGetValue(mb, out life) && life.Awoken && mb.enabled && mb.gameObject.activeInHierarchy;
        }

        private static void RunInvokes(List<MonoBehaviour> live)
        {
            float now = Time.time;
            foreach (MonoBehaviour mb in live)
            {
                if (!IsRunning(mb) || mb.PendingInvokes.Count == 0) continue;
                List<KeyValuePair<float, string>> due = mb.PendingInvokes.Where(p => p.Key <= now).ToList();
                foreach (KeyValuePair<float, string> p in due)
                {
                    mb.PendingInvokes.Remove(p);
                    Call(mb, p.Value);
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            // The coroutine starts here even if its owner is disabled or its GameObject is
            // inactive, whereas Unity refuses to start one on an inactive GameObject.
            var co = new Coroutine { Owner = owner, Routine = routine };
            _coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co) { _coroutines.Remove(co); }
        internal static void StopCoroutines(MonoBehaviour owner) { _coroutines.RemoveAll(c => c.Owner == owner); }

        private static void RunCoroutines()
        {
            // Coroutines keep stepping here while the owner's GameObject is inactive; Unity stops
            // a behaviour's coroutines when its GameObject is deactivated.
            foreach (Coroutine co in _coroutines.ToList())
                if (_coroutines.Contains(co) && Time.time >= co.WaitUntil) Step(co);
        }

        private static void Step(Coroutine co)
        {
            bool more;
            try
            {
                more = co.Routine.MoveNext();
            }
            catch (Exception error)
            {
                Report(error);
                more = false;
            }
            if (!more)
            {
                _coroutines.Remove(co);
                return;
            }
            // Only WaitForSeconds delays the routine here; any other yielded value, including
            // another Coroutine or an IEnumerator, resumes it on the next frame, while Unity waits
            // for a yielded coroutine to finish.
            co.WaitUntil = co.Routine.Current is WaitForSeconds wait ? Time.time + wait.Seconds : 0f;
        }

        private static MethodInfo Method(Type type, string name)
        {
            Dictionary<string, MethodInfo> known;
            if (!_methods.TryGetValue(type, out known)) _methods[type] = known = new Dictionary<string, MethodInfo>();
            MethodInfo found;
            if (known.TryGetValue(name, out found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            known[name] = found;
            return found;
        }

        private static void Call(MonoBehaviour mb, string name)
        {
            MethodInfo method = Method(mb.GetType(), name);
            if (method == null) return;
            try
            {
                object result = method.Invoke(mb, null);
                if (result is IEnumerator routine) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException error)
            {
                Report(error.InnerException ?? error);
            }
        }

        private static void Report(Exception error)
        {
            Errors.Add(error);
            Debug.LogException(error);
        }
    }
}
