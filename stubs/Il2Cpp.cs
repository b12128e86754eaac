/*
 * Stand-in for Il2CppInterop and Il2CppSystem: the object base with its casts, the struct array
 * and the Il2Cpp list, as plain managed types.
 */
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        /// <summary>The object as <typeparamref name="T"/>, or null when it is not one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> : IEnumerable<T> where T : struct
    {
        private readonly T[] _items;
        public Il2CppStructArray(long size) => _items = new T[size];
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public int Length => _items.Length;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Il2CppInterop.Runtime
{
    /// <summary>The runtime's entry point; nothing here calls it.</summary>
    public static class IL2CPP { }
}

namespace Il2CppSystem.Collections.Generic
{
    public sealed class List<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();
        public List() { }
        public List(IEnumerable<T> items) => _items.AddRange(items);
        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
