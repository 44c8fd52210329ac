// Stand-in for the Unity engine and its ECS (Unity.Entities, Unity.Collections, Unity.Mathematics,
// UnityEngine): a small in-memory entity store with the members this plugin and its host call.
// Not the real engine: no chunks, jobs or burst; components are plain boxed structs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unity.Collections;

namespace Unity.Mathematics
{
    public record struct int2(int x, int y);
    public record struct int3(int x, int y, int z);
}

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>Set by the host: "VRisingServer" in the dedicated server process.</summary>
        public static string productName { get; set; } = "";
    }

    /// <summary>Frame clock; the host's frame loop advances it.</summary>
    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static int frameCount { get; set; }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable
    {
        private readonly T[] _items;
        public NativeArray(T[] items) { _items = items; }
        public int Length => _items.Length;
        /// <summary>
        /// Elements can only be read in this stub; Unity's NativeArray indexer can also set them.
        /// </summary>
        public T this[int index] => _items[index];
        /// <summary>
        /// Dispose frees nothing in this stub, unlike Unity, where it releases the array's native
        /// memory.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class NativeParallelHashMap<TKey, TValue> where TKey : struct
    {
        private readonly Dictionary<TKey, TValue> _map = new Dictionary<TKey, TValue>();
        /// <summary>
        /// IsCreated is always true in this stub; in Unity a map that was never allocated reports
        /// false.
        /// </summary>
        public bool IsCreated => true;
        public int Count() => _map.Count;
        public bool TryGetValue(TKey key, out TValue value) => _map.TryGetValue(key, out value);
        public TValue this[TKey key] { get => _map[key]; set => _map[key] = value; }
        public void Clear() => _map.Clear();
    }

    /// <summary>UTF-8 text of a fixed byte capacity; text that does not fit throws, as in Unity.</summary>
    internal static class FixedStringCapacity
    {
        internal static string Check(string text, int capacity)
        {
            text ??= "";
            if (Encoding.UTF8.GetByteCount(text) > capacity) throw new ArgumentException($"Text does not fit in {capacity} bytes.");
            return text;
        }
    }

    public struct FixedString64Bytes
    {
        private readonly string _text;
        public FixedString64Bytes(string text) { _text = FixedStringCapacity.Check(text, 61); }
        public override string ToString() => _text ?? "";
    }

    public struct FixedString128Bytes
    {
        private readonly string _text;
        public FixedString128Bytes(string text) { _text = FixedStringCapacity.Check(text, 125); }
        public override string ToString() => _text ?? "";
    }

    public struct FixedString512Bytes
    {
        private readonly string _text;
        public FixedString512Bytes(string text) { _text = FixedStringCapacity.Check(text, 509); }
        public override string ToString() => _text ?? "";
    }
}

namespace Unity.Entities
{
    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;
        public static Entity Null => default;
        public bool Equals(Entity other) => Index == other.Index && Version == other.Version;
        public override bool Equals(object obj) => obj is Entity e && Equals(e);
        public override int GetHashCode() => (Index * 397) ^ Version;
        public static bool operator ==(Entity a, Entity b) => a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
        public override string ToString() => $"Entity({Index}:{Version})";
    }

    /// <summary>Tag of an entity that is not streamed in; queries leave it out unless asked.</summary>
    public struct Disabled { }

    public enum EntityQueryOptions { Default = 0, IncludeDisabledEntities = 1 }

    public struct ComponentType
    {
        public Type Type;
        /// <summary>
        /// ReadOnly and ReadWrite give the same value in this stub; Unity's ComponentType also
        /// records the access mode.
        /// </summary>
        public static ComponentType ReadOnly<T>() => new ComponentType { Type = typeof(T) };
        public static ComponentType ReadWrite<T>() => new ComponentType { Type = typeof(T) };
    }

    public class EntityQueryDesc
    {
        public ComponentType[] All = Array.Empty<ComponentType>();
        public EntityQueryOptions Options;
    }

    public sealed class EntityQuery
    {
        private readonly Func<IEnumerable<Entity>> _source;
        public EntityQuery(Func<IEnumerable<Entity>> source) { _source = source; }
        internal IEnumerable<Entity> Entities => _source();
        public NativeArray<Entity> ToEntityArray(Allocator allocator) => new NativeArray<Entity>(_source().ToArray());
        public int CalculateEntityCount() => _source().Count();
    }

    public struct DynamicBuffer<T>
    {
        private readonly List<T> _items;
        internal DynamicBuffer(List<T> items) { _items = items; }
        public int Length => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
    }

    public sealed class EntityManager
    {
        // Slot i holds entity index i; slot 0 is Entity.Null. A destroyed slot is null.
        private readonly List<Dictionary<Type, object>> _slots = new List<Dictionary<Type, object>> { null };
        private readonly List<int> _versions = new List<int> { 0 };

        /// <summary>
        /// Each new entity takes a fresh slot with version 1 in this stub, while Unity reuses the
        /// index of a destroyed entity under a raised version.
        /// </summary>
        public Entity CreateEntity(params ComponentType[] types)
        {
            var components = new Dictionary<Type, object>();
            foreach (var t in types) components[t.Type] = Activator.CreateInstance(t.Type);
            _slots.Add(components);
            _versions.Add(1);
            return new Entity { Index = _slots.Count - 1, Version = 1 };
        }

        public void DestroyEntity(Entity e)
        {
            if (!Exists(e)) return;
            _slots[e.Index] = null;
            _versions[e.Index]++;
        }

        public bool Exists(Entity e) => e.Index > 0 && e.Index < _slots.Count && _slots[e.Index] != null && _versions[e.Index] == e.Version;

        private Dictionary<Type, object> Components(Entity e) =>
            Exists(e) ? _slots[e.Index] : throw new ArgumentException($"{e} does not exist.");

        public bool HasComponent<T>(Entity e) => Exists(e) && _slots[e.Index].ContainsKey(typeof(T));

        public T GetComponentData<T>(Entity e) where T : struct =>
            Components(e).TryGetValue(typeof(T), out object value) ? (T)value : throw new ArgumentException($"{e} has no {typeof(T).Name}.");

        public void SetComponentData<T>(Entity e, T value) where T : struct
        {
            var components = Components(e);
            if (!components.ContainsKey(typeof(T))) throw new ArgumentException($"{e} has no {typeof(T).Name}.");
            components[typeof(T)] = value;
        }

        public void AddComponentData<T>(Entity e, T value) where T : struct => Components(e)[typeof(T)] = value;
        public void AddComponent<T>(Entity e) where T : struct => AddComponentData(e, default(T));
        public void RemoveComponent<T>(Entity e) => Components(e).Remove(typeof(T));

        public DynamicBuffer<T> AddBuffer<T>(Entity e) where T : struct
        {
            var items = new List<T>();
            Components(e)[typeof(T)] = items;
            return new DynamicBuffer<T>(items);
        }

        public DynamicBuffer<T> GetBuffer<T>(Entity e, bool isReadOnly = false) where T : struct =>
            Components(e).TryGetValue(typeof(T), out object value) ? new DynamicBuffer<T>((List<T>)value) : throw new ArgumentException($"{e} has no buffer {typeof(T).Name}.");

        public EntityQuery CreateEntityQuery(params ComponentType[] types) =>
            CreateEntityQuery(new EntityQueryDesc { All = types });

        public EntityQuery CreateEntityQuery(params EntityQueryDesc[] descs) =>
            new EntityQuery(() => Enumerable.Range(1, _slots.Count - 1)
                .Where(i => _slots[i] != null && descs.Any(d => Matches(_slots[i], d)))
                .Select(i => new Entity { Index = i, Version = _versions[i] }));

        private static bool Matches(Dictionary<Type, object> components, EntityQueryDesc desc) =>
            desc.All.All(t => components.ContainsKey(t.Type)) &&
            ((desc.Options & EntityQueryOptions.IncludeDisabledEntities) != 0 || !components.ContainsKey(typeof(Disabled)));
    }

    /// <summary>A system of a world; World.Update runs OnUpdate of each in order.</summary>
    public abstract class SystemBase
    {
        public World World { get; internal set; }
        public EntityManager EntityManager => World.EntityManager;
        public virtual void OnCreate() { }
        public abstract void OnUpdate();
    }

    public sealed class World
    {
        private readonly List<SystemBase> _systems = new List<SystemBase>();
        public EntityManager EntityManager { get; } = new EntityManager();

        public World(params SystemBase[] systems)
        {
            foreach (var system in systems)
            {
                system.World = this;
                _systems.Add(system);
                system.OnCreate();
            }
        }

        public T GetExistingSystemManaged<T>() where T : SystemBase => _systems.OfType<T>().FirstOrDefault();

        public void Update()
        {
            foreach (var system in _systems) system.OnUpdate();
        }
    }
}
