/*
 * Stand-in for Il2CppInterop's runtime lookups: a class pointer per wrapped type, and IL2CPP's field
 * lookups, which find the fields a class declares with NativeField and their offsets.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime;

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
