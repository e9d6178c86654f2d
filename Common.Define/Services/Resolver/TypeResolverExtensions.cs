/*
 * Typed shortcuts over the resolver and registrar: each one passes typeof arguments to, or casts
 * the result of, the non-generic call. The constraints limit a singleton registration to an
 * ISingletonResolvableObject interface and a scoped one to an IScopedResolvableObject interface,
 * each with a class implementing it.
 */
using System;

namespace Common.Define.Services.Resolver;

public static class TypeResolverExtensions
{
    /// <summary>
    /// The cast throws InvalidCastException when the resolved object is not a T.
    /// </summary>
    public static T Resolve<T>(this ITypeResolver typeResolver) => (T)typeResolver.Resolve(typeof(T));

    public static void RegisterSingleton<TInterface, TImplementation>(this ITypeRegistrar typeRegistrar)
        where TInterface : ISingletonResolvableObject
        where TImplementation : class, TInterface
        => typeRegistrar.RegisterType(typeof(TInterface), typeof(TImplementation), LifeTimeMode.Singleton);

    /// <summary>
    /// The typed factory is passed where a Func&lt;ITypeResolver, object&gt; is expected, which
    /// delegate covariance allows because TImplementation is a class.
    /// </summary>
    public static void RegisterSingleton<TInterface, TImplementation>(this ITypeRegistrar typeRegistrar, Func<ITypeResolver, TImplementation> factory)
        where TInterface : ISingletonResolvableObject
        where TImplementation : class, TInterface
        => typeRegistrar.RegisterType(typeof(TInterface), LifeTimeMode.Singleton, factory);

    public static void RegisterScoped<TInterface, TImplementation>(this ITypeRegistrar typeRegistrar)
        where TInterface : IScopedResolvableObject
        where TImplementation : class, TInterface
        => typeRegistrar.RegisterType(typeof(TInterface), typeof(TImplementation), LifeTimeMode.Scoped);

    public static void RegisterScoped<TInterface, TImplementation>(this ITypeRegistrar typeRegistrar, Func<ITypeResolver, TImplementation> factory)
        where TInterface : IScopedResolvableObject
        where TImplementation : class, TInterface
        => typeRegistrar.RegisterType(typeof(TInterface), LifeTimeMode.Scoped, factory);
}
