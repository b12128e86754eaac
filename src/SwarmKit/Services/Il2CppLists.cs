/*
 * Il2Cpp lists as managed ones, so that LINQ and the managed collections apply.
 */
namespace SwarmKit.Services;

public static class Il2CppLists
{
    /// <summary>A managed copy of an Il2Cpp list.</summary>
    public static List<T> ToManaged<T>(this Il2CppSystem.Collections.Generic.List<T> list) => list == null ? null : new List<T>(list);
}
