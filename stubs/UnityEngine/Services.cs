// Stand-in for small Unity modules (Unity engine): SceneManagement, Profiling, JsonUtility, the Vivox service class, and the Rendering/Collections namespaces.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using UnityEngine;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal Scene(int buildIndex, string name) { this.buildIndex = buildIndex; this.name = name; }
        public int buildIndex { get; }
        public string name { get; }
        public bool isLoaded => name != null;
        public bool Equals(Scene other) => buildIndex == other.buildIndex && name == other.name;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(buildIndex, name);
        public static bool operator ==(Scene a, Scene b) => a.Equals(b);
        public static bool operator !=(Scene a, Scene b) => !a.Equals(b);
    }

    public static class SceneManager
    {
        /// <summary>
        /// Unless the host sets another scene, the active scene is this fixed one, while Unity
        /// reports the scene that is actually loaded.
        /// </summary>
        private static readonly Scene DefaultScene = new Scene(2, "MainScene");
        private static Scene active = DefaultScene;

        public static Scene GetActiveScene() => active;

        internal static void SetActive(Scene scene) => active = scene;
        internal static void ResetScene() => active = DefaultScene;
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>
        /// These figures come from the .NET garbage collector of this process, not from Unity's
        /// memory allocators, so reserved and Mono heap size give the same number, as do allocated
        /// and Mono used size.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Services.Vivox
{
    /// <summary>The voice service: keeps the last 3D position sent per participant and counts the calls that reached it.</summary>
    public class VivoxServiceInternal
    {
        private readonly Dictionary<GameObject, Vector3> positions = new Dictionary<GameObject, Vector3>();
        private readonly Dictionary<GameObject, int> calls = new Dictionary<GameObject, int>();

        public static VivoxServiceInternal Instance { get; } = new VivoxServiceInternal();

        public int TotalCalls { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set3DPosition(GameObject participantObject, string channelName, bool allowPanning = true)
        {
            if (participantObject == null) return;
            positions[participantObject] = participantObject.transform.position;
            calls[participantObject] = CallCount(participantObject) + 1;
            TotalCalls++;
        }

        public int CallCount(GameObject participantObject) => calls.TryGetValue(participantObject, out int n) ? n : 0;

        public void Clear()
        {
            positions.Clear();
            calls.Clear();
            TotalCalls = 0;
        }
    }
}

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { UnityFieldsOnly } }
        };

        /// <summary>Like Unity: public fields and [SerializeField] private fields, no properties.</summary>
        private static void UnityFieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            info.Properties.Clear();
            for (Type t = info.Type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    JsonPropertyInfo p = info.CreateJsonPropertyInfo(f.FieldType, f.Name);
                    FieldInfo field = f;
                    p.Get = o => field.GetValue(o);
                    p.Set = (o, v) => field.SetValue(o, v);
                    info.Properties.Add(p);
                }
            }
        }

        public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json, Options);
    }
}
