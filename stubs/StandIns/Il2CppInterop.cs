/*
 * Stand-in for Il2CppInterop's wrapped objects: every object owns a native block of its own, and the
 * fields a game stand-in marks with NativeField live in that block at the offset the attribute names.
 */
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes;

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
