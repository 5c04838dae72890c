// Stand-in for the Unity engine (UnityEngine): the player loop that the start and the tests drive.
// Each frame of a fixed step runs Start, Update, the coroutines, end-of-frame waits, destroys and a
// pending scene load, in that order. Errors in scripts are reported and the loop goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object waitFor;
        internal float until;
        internal int frame;
        internal bool done;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame { }

    public static class Engine
    {
        public static float step = 1f / 30f;
        public static int frame;
        public static readonly List<string> errors = new List<string>();
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> toDestroy = new List<Object>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static bool loading;

        /// <summary>The live objects of the scene and those kept across scenes, not prefabs.</summary>
        public static IEnumerable<GameObject> Roots
            => objects.Where(o => !o.destroyed && o.transform.parent is null && !o.prefab).ToArray();

        /// <summary>Marks an object built by a scene as a prefab: it gets no Awake, Start or Update.</summary>
        public static GameObject Prefab(GameObject go)
        {
            go.prefab = true;
            return go;
        }

        public static void Run(float seconds)
        {
            for (int i = Mathf.RoundToInt(seconds / step); i > 0; i--) Frame();
        }

        public static void Frame()
        {
            frame++;
            // Every frame advances deltaTime and time by the fixed step, whatever time has really
            // passed, unlike Unity, where deltaTime is the measured length of the previous frame.
            Time.deltaTime = step;
            Time.time += step;
            Input.BeginFrame();
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (Live(b) && !b.started)
                {
                    b.started = true;
                    Call(b, "Start");
                }
            }
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (Live(b) && b.started) Call(b, "Update");
            }
            Resume(false);
            Resume(true);
            DestroyPending();
            if (SceneManager.pending != null) LoadPending();
            Input.EndFrame();
        }

        /// <summary>Drops every object, coroutine and pending load, for a fresh start.</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) DestroyNow(go);
            objects.Clear();
            behaviours.Clear();
            toDestroy.Clear();
            coroutines.Clear();
            errors.Clear();
            SceneManager.pending = null;
            frame = 0;
            Time.time = 0;
            Input.Release();
        }

        public static void Report(string message)
        {
            errors.Add(message);
            Console.Error.WriteLine(message);
        }

        static bool Live(MonoBehaviour b)
            => !b.destroyed && b.awoken && b.enabled && b.gameObject.activeInHierarchy;

        static void Call(MonoBehaviour b, string method)
        {
            (Type, string) key = (b.GetType(), method);
            if (!messages.TryGetValue(key, out MethodInfo m))
            {
                messages[key] = m = key.Item1.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Report(e.InnerException.ToString()); }
        }

        internal static void TryAwake(MonoBehaviour b)
        {
            if (b.awoken || loading || b.destroyed || b.gameObject.IsPrefab || !b.gameObject.activeInHierarchy) return;
            b.awoken = true;
            Call(b, "Awake");
        }

        /// <summary>Awakes what has just become active in the hierarchy.</summary>
        internal static void Activated(GameObject go)
        {
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>()) TryAwake(b);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = owner, routine = routine };
            if (Step(c)) coroutines.Add(c);
            return c;
        }

        static bool Step(Coroutine c)
        {
            c.frame = frame;
            try
            {
                c.done = !c.routine.MoveNext();
            }
            catch (Exception e)
            {
                Report(e.ToString());
                c.done = true;
            }
            if (c.done) return false;
            c.waitFor = c.routine.Current;
            if (c.waitFor is WaitForSeconds w) c.until = Time.time + w.seconds;
            return true;
        }

        static void Resume(bool endOfFrame)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy)
                {
                    c.done = true;
                    continue;
                }
                bool ready = endOfFrame ? c.waitFor is WaitForEndOfFrame : c.frame < frame && c.waitFor switch
                {
                    WaitForEndOfFrame _ => false,
                    WaitForSeconds _ => Time.time >= c.until - 0.0001f,
                    WWW www => www.Finish(),
                    Coroutine other => other.done,
                    _ => true,
                };
                if (ready) Step(c);
            }
            coroutines.RemoveAll(c => c.done);
        }

        /// <summary>A coroutine stops when its object is deactivated.</summary>
        internal static void StopInactiveCoroutines()
        {
            foreach (Coroutine c in coroutines)
            {
                if (!c.owner.gameObject.activeInHierarchy) c.done = true;
            }
        }

        static void DestroyPending()
        {
            Object[] pending = toDestroy.ToArray();
            toDestroy.Clear();
            foreach (Object o in pending) DestroyNow(o);
            if (pending.Length > 0) Sweep();
        }

        /// <summary>Drops destroyed objects and scripts from the lists the frames walk.</summary>
        static void Sweep()
        {
            objects.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
        }

        static void DestroyNow(Object o)
        {
            if (o is GameObject go)
            {
                go.transform.parentTransform?.children.Remove(go.transform);
                go.transform.parentTransform = null;
                MarkDestroyed(go);
            }
            else if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
        }

        static void MarkDestroyed(GameObject go)
        {
            go.destroyed = true;
            foreach (Component c in go.components) c.destroyed = true;
            foreach (Transform child in go.transform.children) MarkDestroyed(child.gameObject);
        }

        /// <summary>Drops the scene's objects but those kept on load, then builds the named scene.</summary>
        static void LoadPending()
        {
            string name = SceneManager.pending;
            SceneManager.pending = null;
            foreach (GameObject go in objects.Where(o => o.transform.parent is null && !o.keptOnLoad).ToArray()) DestroyNow(go);
            Sweep();
            SceneManager.activeScene = name;
            loading = true;
            try { SceneManager.scenes[name](); }
            finally { loading = false; }
            foreach (MonoBehaviour b in behaviours.ToArray()) TryAwake(b);
            DestroyPending();
        }

        /// <summary>
        /// Copies the object with its children, components and serialized field values; references
        /// inside the copy point at the copies. The copy is awoken once it is in place.
        /// </summary>
        internal static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            bool wasLoading = loading;
            loading = true;
            GameObject copy = CopyTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component c) CopyFields(c, (Component)pair.Value, map);
            }
            copy.name = source.name + "(Clone)";
            // In this stub the given position and rotation end up local to the new parent, because
            // they are set before SetParent keeps local values, unlike Unity's Instantiate with a
            // position, rotation and parent, which places the copy at that position and rotation
            // in world space.
            if (position.HasValue) copy.transform.localPosition = position.Value;
            if (rotation.HasValue) copy.transform.localRotation = rotation.Value;
            copy.transform.SetParent(parent, false);
            loading = wasLoading;
            if (copy.activeInHierarchy) Activated(copy);
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name);
            copy.SetActive(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.components.Skip(1)) map[c] = copy.AddComponentRaw(c.GetType());
            foreach (Transform child in source.transform.children)
            {
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                bool engineType = t.Namespace != null && t.Namespace.StartsWith("UnityEngine");
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || f.IsInitOnly) continue;
                    if (!engineType && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out Object copy) ? copy : o;
                case Array a:
                    Array array = (Array)a.Clone();
                    for (int i = 0; i < array.Length; i++) array.SetValue(CopyValue(a.GetValue(i), map), i);
                    return array;
                case UnityEvent e:
                    return e.Copy();
                default:
                    // Lists and other non-array reference values are handed over as they are, so
                    // the copy shares them with the original, unlike Unity's Instantiate, where a
                    // serialized List field gets its own copy.
                    return value;
            }
        }
    }
}
