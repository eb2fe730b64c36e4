// Stand-in for UnityEngine.Object (Unity engine): identity, Unity's null semantics, Destroy, Find*, Instantiate; plus ScriptableObject, Resources, HideFlags.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        [NonSerialized] internal int instanceId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] internal bool pendingDestroy;
        [NonSerialized] private string objectName = string.Empty;

        public Object()
        {
            instanceId = Engine.NextInstanceId();
            Engine.Register(this);
        }

        public string name
        {
            get => GetObjectName();
            set => SetObjectName(value);
        }

        internal virtual string GetObjectName() => objectName;
        internal virtual void SetObjectName(string value) => objectName = value ?? string.Empty;

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        internal bool IsAlive => !destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool IsNullOrDead(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = ReferenceEquals(x, null), yn = ReferenceEquals(y, null);
            if (xn && yn) return true;
            if (yn) return x.destroyed;
            if (xn) return y.destroyed;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// The delay t is ignored, so the object is queued for destruction right away. Unity
        /// instead waits t seconds before it destroys the object.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNullOrDead(obj)) return;
            Engine.QueueDestroy(obj);
        }

        /// <summary>
        /// The whole root of the hierarchy is moved to the don't-destroy scene, even when target
        /// sits under a parent. Unity acts only on root objects: for a child it logs a warning and
        /// leaves the object in its scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.sceneOverride = Engine.DontDestroyScene;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Engine.LiveObjects(typeof(T), includeInactive).Cast<T>().ToArray();

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Engine.Clone(original, parent, worldPositionStays);

        /// <summary>Plain copy for non-scene objects (textures, materials...).</summary>
        internal virtual Object CloneShallow()
        {
            var copy = (Object)MemberwiseClone();
            copy.instanceId = Engine.NextInstanceId();
            copy.destroyed = false;
            copy.pendingDestroy = false;
            copy.objectName = objectName + "(Clone)";
            Engine.Register(copy);
            return copy;
        }

        /// <summary>Runs when the object is destroyed (after OnDisable/OnDestroy for behaviours).</summary>
        internal virtual void OnEngineDestroy() { }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.SendMessage(so, "Awake");
            Engine.SendMessage(so, "OnEnable");
            return so;
        }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Engine.LiveObjects(type, true).ToArray();

        /// <summary>
        /// This only forces a .NET garbage collection and returns an operation that completes on
        /// the next frame. No engine objects are destroyed or unregistered here, whereas Unity
        /// unloads assets that nothing references anymore.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            GC.Collect();
            return new AsyncOperation(Time.frameCount + 1);
        }
    }
}
