// Part of the plain stand-in for the Godot engine's C# API (GodotSharp 4.4): the engine's
// collection types, backed by .NET's List and Dictionary.
#nullable disable
using System.Collections;
using System.Collections.Generic;

namespace Godot.Collections;

/// <summary>Typed engine array.</summary>
public class Array<T> : IList<T>, IReadOnlyList<T>
{
    private readonly List<T> _items;

    public Array() { _items = new List<T>(); }
    public Array(IEnumerable<T> collection) { _items = new List<T>(collection); }

    public T this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    public bool IsReadOnly => false;

    public void Add(T item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(T item) => _items.IndexOf(item);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}

/// <summary>Untyped engine dictionary (Variant keys and values).</summary>
public class Dictionary : IDictionary<Variant, Variant>, IReadOnlyDictionary<Variant, Variant>, System.IDisposable
{
    /// <summary>
    /// Godot's dictionary keeps its keys in insertion order, but the .NET Dictionary behind this
    /// stub promises no enumeration order, so after removals the keys may come back in another
    /// order.
    /// </summary>
    private readonly Dictionary<Variant, Variant> _items = new();

    /// <summary>The value stored under <paramref name="key"/>; a missing key throws KeyNotFoundException.</summary>
    public Variant this[Variant key] { get => _items[key]; set => _items[key] = value; }
    public int Count => _items.Count;
    public bool IsReadOnly => false;
    public ICollection<Variant> Keys => _items.Keys;
    public ICollection<Variant> Values => _items.Values;
    IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Keys => _items.Keys;
    IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Values => _items.Values;

    public void Add(Variant key, Variant value) => _items.Add(key, value);
    public void Add(KeyValuePair<Variant, Variant> item) => _items.Add(item.Key, item.Value);
    public void Clear() => _items.Clear();
    public bool Contains(KeyValuePair<Variant, Variant> item) => ((ICollection<KeyValuePair<Variant, Variant>>)_items).Contains(item);
    public bool ContainsKey(Variant key) => _items.ContainsKey(key);
    public void CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) => ((ICollection<KeyValuePair<Variant, Variant>>)_items).CopyTo(array, arrayIndex);
    public bool Remove(Variant key) => _items.Remove(key);
    public bool Remove(KeyValuePair<Variant, Variant> item) => ((ICollection<KeyValuePair<Variant, Variant>>)_items).Remove(item);
    public bool TryGetValue(Variant key, out Variant value) => _items.TryGetValue(key, out value);
    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    /// <summary>
    /// This is empty in this stub because only managed memory is held, whereas Godot's Dispose
    /// frees the native dictionary.
    /// </summary>
    public void Dispose() { }
}
