// Stand-in for the Unity engine core (player loop internals): object registry, lifetime messages, activation, destroy queue, cloning.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Engine
    {
        private static int lastInstanceId;
        private static readonly List<Object> objects = new List<Object>();
        private static readonly HashSet<Object> objectSet = new HashSet<Object>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<Component> awoken = new HashSet<Component>();
        private static readonly HashSet<Component> enabledCalled = new HashSet<Component>();
        internal static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly Scene DontDestroyScene = new Scene(-1, "DontDestroyOnLoad");

        internal static int NextInstanceId() => System.Threading.Interlocked.Increment(ref lastInstanceId);

        internal static void Register(Object o)
        {
            if (objectSet.Add(o)) objects.Add(o);
        }

        private static void Unregister(Object o)
        {
            if (objectSet.Remove(o)) objects.Remove(o);
            if (o is MonoBehaviour mb) { behaviours.Remove(mb); started.Remove(mb); }
            if (o is Component c) { awoken.Remove(c); enabledCalled.Remove(c); }
        }

        internal static IEnumerable<Object> LiveObjects(Type type, bool includeInactive)
        {
            foreach (Object o in objects.ToArray())
            {
                if (o.destroyed || !type.IsInstanceOfType(o)) continue;
                if (!includeInactive)
                {
                    GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                    if (go != null && !go.activeInHierarchy) continue;
                }
                yield return o;
            }
        }

        internal static IEnumerable<Component> InChildren(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) yield break;
            foreach (Component c in go.components.ToArray())
            {
                if (c.IsAlive) yield return c;
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                foreach (Component c in InChildren(child.gameObject, includeInactive)) yield return c;
            }
        }

        internal static IEnumerable<Component> InParents(GameObject go, bool includeInactive)
        {
            for (Transform t = go.transform; t != null; t = t.parentRef)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (Component c in t.gameObject.components.ToArray())
                {
                    if (c.IsAlive) yield return c;
                }
            }
        }

        // ---- messages ----

        internal static MethodInfo FindMessage(Type type, string name)
        {
            lock (messageCache)
            {
                if (messageCache.TryGetValue((type, name), out MethodInfo cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(Object) && found == null; t = t.BaseType)
                {
                    // Only parameterless, non-generic methods count as messages here, so a message
                    // that Unity calls with an argument, such as OnApplicationPause(bool), is
                    // never found by this lookup.
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0 && !m.IsGenericMethodDefinition);
                }
                messageCache[(type, name)] = found;
                return found;
            }
        }

        internal static void SendMessage(Object target, string name)
        {
            MethodInfo m = FindMessage(target.GetType(), name);
            if (m == null) return;
            // Any message found here whose method returns an IEnumerator is started as a
            // coroutine, Awake and OnEnable included, whereas Unity reports an error for Awake
            // written as a coroutine.
            try
            {
                // Start may be a coroutine, as in Unity.
                if (m.Invoke(target, null) is System.Collections.IEnumerator routine && target is MonoBehaviour mb)
                {
                    Coroutines.Start(mb, routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        // ---- attach / activation ----

        internal static bool IsLive(Behaviour b) => b.IsAlive && b.enabledFlag && b.gameObject != null && b.gameObject.activeInHierarchy;

        internal static void Attach(Component c, GameObject go)
        {
            c.gameObject = go;
            go.components.Add(c);
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            if (go.activeInHierarchy) Activate(c);
        }

        private static void Activate(Component c)
        {
            if (!c.IsAlive) return;
            if (awoken.Add(c)) SendMessage(c, "Awake");
            if (c.IsAlive && c is Behaviour b && IsLive(b) && enabledCalled.Add(c)) SendMessage(c, "OnEnable");
        }

        private static void Deactivate(Component c)
        {
            if (enabledCalled.Remove(c)) SendMessage(c, "OnDisable");
        }

        internal static void EnabledChanged(Behaviour b, bool wasLive)
        {
            bool live = IsLive(b);
            if (live && !wasLive && awoken.Contains(b)) Activate(b);
            else if (!live && wasLive) Deactivate(b);
        }

        internal static List<(Component, bool)> SnapshotActivation(GameObject go)
        {
            var list = new List<(Component, bool)>();
            foreach (Component c in InChildren(go, true)) list.Add((c, c.gameObject.activeInHierarchy));
            return list;
        }

        internal static void ApplyActivationChanges(List<(Component, bool)> before)
        {
            foreach ((Component c, bool was) in before)
            {
                if (!c.IsAlive || c.gameObject == null) continue;
                bool now = c.gameObject.activeInHierarchy;
                if (now && !was) Activate(c);
                else if (!now && was)
                {
                    Deactivate(c);
                    if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                }
            }
        }

        internal static bool NeedsRectTransform(Type t) =>
            (typeof(EventSystems.UIBehaviour).IsAssignableFrom(t) && !typeof(EventSystems.EventSystem).IsAssignableFrom(t)) ||
            t == typeof(Canvas) || t == typeof(CanvasRenderer);

        internal static void EnsureRectTransform(GameObject go)
        {
            if (go.transform is RectTransform) return;
            Transform old = go.transform;
            var rt = new RectTransform();
            rt.gameObject = go;
            old.MoveInto(rt);
            go.components[0] = rt;
            old.destroyed = true;
            Unregister(old);
        }

        // ---- destroy ----

        internal static void QueueDestroy(Object o)
        {
            if (o.pendingDestroy) return;
            o.pendingDestroy = true;
            destroyQueue.Add(o);
        }

        internal static void FlushDestroyQueue()
        {
            while (destroyQueue.Count > 0)
            {
                Object[] batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object o in batch)
                {
                    if (!o.destroyed) DestroyNow(o, true);
                }
            }
        }

        internal static void DestroyNow(Object o, bool callbacks)
        {
            if (o.destroyed) return;
            switch (o)
            {
                case GameObject go:
                    foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject, callbacks);
                    foreach (Component c in go.components.ToArray().Reverse()) DestroyComponent(c, callbacks);
                    go.transform.parentRef?.children.Remove(go.transform);
                    go.transform.parentRef = null;
                    Finish(go);
                    break;
                case Transform t:
                    if (t.gameObject != null) DestroyNow(t.gameObject, callbacks);
                    else Finish(t);
                    break;
                case Component c:
                    DestroyComponent(c, callbacks);
                    c.gameObject?.components.Remove(c);
                    break;
                default:
                    Finish(o);
                    break;
            }
        }

        private static void DestroyComponent(Component c, bool callbacks)
        {
            if (c.destroyed) return;
            if (callbacks)
            {
                Deactivate(c);
                if (awoken.Contains(c)) SendMessage(c, "OnDestroy");
            }
            if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            if (c is Transform) { c.destroyed = true; Unregister(c); return; }
            Finish(c);
        }

        private static void Finish(Object o)
        {
            o.destroyed = true;
            Unregister(o);
            o.OnEngineDestroy();
        }

        internal static void DestroyAll(bool callbacks)
        {
            foreach (Object o in objects.ToArray())
            {
                if (o.destroyed) continue;
                if (o is GameObject go && go.transform.parentRef != null) continue;
                if (o is Component c && c.gameObject != null) continue;
                if (!callbacks) { MarkDead(o); continue; }
                DestroyNow(o, true);
            }
            foreach (Object o in objects.ToArray()) MarkDead(o);
        }

        private static void MarkDead(Object o)
        {
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) MarkDead(child.gameObject);
                foreach (Component c in go.components.ToArray()) MarkDead(c);
            }
            o.destroyed = true;
            Unregister(o);
        }

        internal static void ResetState()
        {
            DestroyAll(false);
            objects.Clear();
            objectSet.Clear();
            behaviours.Clear();
            awoken.Clear();
            enabledCalled.Clear();
            started.Clear();
            destroyQueue.Clear();
        }

        // ---- cloning (Instantiate) ----

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(original, null) || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null) return original.CloneShallow();

            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            GameObject clone = CloneTree(sourceGo, map, pairs);
            clone.name = sourceGo.name + "(Clone)";
            foreach ((Component src, Component dst) in pairs) CopyFields(src, dst, map);
            if (parent != null) clone.transform.SetParent(parent, worldPositionStays);
            // Awake/OnEnable run once the whole copy is in place, like Unity.
            clone.SetActive(sourceGo.activeSelf);
            return original is GameObject ? clone : map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            bool rect = src.transform is RectTransform;
            var go = new GameObject(src.name, rect ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.SetActive(false);
            go.tag = src.tag;
            map[src] = go;
            map[src.transform] = go.transform;
            pairs.Add((src.transform, go.transform));
            foreach (Component c in src.components.Skip(1))
            {
                if (!c.IsAlive) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.gameObject = go;
                go.components.Add(copy);
                if (copy is MonoBehaviour mb) behaviours.Add(mb);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in src.transform.children)
            {
                if (!child.IsAlive) continue;
                GameObject childCopy = CloneTree(child.gameObject, map, pairs);
                childCopy.transform.parentRef = go.transform;
                go.transform.children.Add(childCopy.transform);
                childCopy.SetActive(child.gameObject.activeSelf);
            }
            return go;
        }

        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            Assembly engine = typeof(Object).Assembly;
            for (Type t = src.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly) continue;
                    if (t.Assembly != engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    // Values are copied as they are, so a list, array or plain serializable class
                    // instance is shared between original and clone, whereas Unity's serializer
                    // gives the clone its own copy; only Object references that point into the
                    // copied tree are remapped to their copies.
                    object value = f.GetValue(src);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    else if (value is Events.UnityEventBase ev) value = ev.CopyPersistent();
                    f.SetValue(dst, value);
                }
            }
        }
    }
}
