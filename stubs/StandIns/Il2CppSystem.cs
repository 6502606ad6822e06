/*
 * Stand-in for the Il2CppSystem dictionary the game's tables are: a wrapped object, so a new
 * dictionary has a new pointer.
 */
using System.Diagnostics.CodeAnalysis;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem.Collections.Generic;

public sealed class Dictionary<TKey, TValue> : Il2CppObjectBase where TKey : notnull
{
    private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = [];

    public int Count => _items.Count;

    public IEnumerable<TValue> Values => _items.Values;

    public TValue this[TKey key]
    {
        get => _items[key];
        set => _items[key] = value;
    }

    public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TValue value) => _items.TryGetValue(key, out value);
}
