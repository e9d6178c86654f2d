// Stand-in for the outside Lib.NetExtension library: only the members that Common.Core calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Lib.NetExtension.Extensions;

public static class TypeExtensions
{
    /// <summary>
    /// True when type is baseType itself or can be assigned to it (derives from it or implements it).
    /// </summary>
    public static bool IsTypeOrDerivedType(this Type type, Type baseType) => baseType.IsAssignableFrom(type);

    public static bool IsTypeOrDerivedType<T>(this Type type) => type.IsTypeOrDerivedType(typeof(T));
}

public static class ObjectExtensions
{
    public static T GetValueOrThrow<T>(this T? value) where T : class
        => value ?? throw new InvalidOperationException($"Value of type {typeof(T)} is null");
}

public static class EnumerableExtensions
{
    public static IEnumerable<TResult> SelectFrom<TResult>(this IEnumerable source, Func<object, TResult> selector)
    {
        foreach (var item in source)
        {
            yield return selector(item);
        }
    }

    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (var item in source)
        {
            action(item);
        }
    }
}
