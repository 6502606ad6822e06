/*
 * Stand-in for Il2CppInterop's attributes.
 */
namespace Il2CppInterop.Runtime.Attributes;

/// <summary>
/// Keeps a member out of the type's IL2CPP registration.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
public sealed class HideFromIl2CppAttribute : Attribute
{
}
