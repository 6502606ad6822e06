/*
 * Stand-in for Il2CppInterop's runtime: every wrapped object owns a native block of its own, and the
 * fields a game stand-in marks with NativeField live in that block at the offset the attribute
 * names, where IL2CPP's field lookups find them. Also the Il2CppSystem dictionary the game's tables
 * are, whose pointer is new with every dictionary.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private const int BlockBytes = 64;

        public Il2CppObjectBase() : this(NewBlock())
        {
        }

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
        }

        public IntPtr Pointer { get; }

        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;

        /// <summary>
        /// A zeroed native block; objects live as long as the process, so it is never freed.
        /// </summary>
        internal static IntPtr NewBlock()
        {
            IntPtr block = Marshal.AllocHGlobal(BlockBytes);
            Marshal.Copy(new byte[BlockBytes], 0, block, BlockBytes);
            return block;
        }

        protected unsafe T ReadField<T>(int offset) where T : unmanaged => *(T*)(Pointer + offset);

        protected unsafe void WriteField<T>(int offset, T value) where T : unmanaged => *(T*)(Pointer + offset) = value;
    }

    /// <summary>
    /// Marks a property kept in the object's native block, as its backing field, at this offset.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NativeFieldAttribute(int offset) : Attribute
    {
        public int Offset { get; } = offset;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppClassPointerStore<T>
    {
        public static readonly IntPtr NativeClassPtr = GCHandle.ToIntPtr(GCHandle.Alloc(typeof(T)));
    }

    public static class IL2CPP
    {
        /// <summary>
        /// The field the class itself declares under that backing-field name, or zero.
        /// </summary>
        public static IntPtr GetIl2CppField(IntPtr clazz, string fieldName)
        {
            PropertyInfo? property = (GCHandle.FromIntPtr(clazz).Target as Type)?
                .GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .FirstOrDefault(property => $"<{property.Name}>k__BackingField" == fieldName
                    && property.IsDefined(typeof(NativeFieldAttribute)));
            return property is null ? IntPtr.Zero : GCHandle.ToIntPtr(GCHandle.Alloc(property));
        }

        public static uint il2cpp_field_get_offset(IntPtr field) =>
            (uint)((PropertyInfo)GCHandle.FromIntPtr(field).Target!).GetCustomAttribute<NativeFieldAttribute>()!.Offset;
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    /// <summary>
    /// Keeps a member out of the type's IL2CPP registration.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class HideFromIl2CppAttribute : Attribute
    {
    }
}

namespace Il2CppSystem.Collections.Generic
{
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
}
