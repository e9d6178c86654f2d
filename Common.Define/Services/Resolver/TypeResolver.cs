using System;
using System.Collections.Generic;

namespace Common.Define.Services.Resolver;

public interface ITypeResolver
{
    object Resolve(Type type);

    T[] ResolveAll<T>() where T : IMultipleResolveRegistrationSupport;

    IEnumerable<Type> GetAllRegisteredTypes();
}

public interface ITypeRegistrar
{
    void RegisterType(Type type, Type to, LifeTimeMode lifeTimeMode);

    void RegisterType(Type type, LifeTimeMode lifeTimeMode, Func<ITypeResolver, object> resolver);

    void RegisterType(Type type, LifeTimeMode lifeTimeMode);
}

/// <summary>
/// The container's root: registers types, resolves them and opens scopes.
/// </summary>
public interface IRootTypeResolver : ITypeResolver, ITypeRegistrar
{
    ITypeResolverScopes CreateScopes();
}

/// <summary>
/// Marks a resolver that may be resolved from a singleton.
/// </summary>
public interface IFromSingletonResolvable
{
}

/// <summary>
/// Owns a scope; disposing it disposes the scoped objects it created.
/// </summary>
public interface ITypeResolverScopes : IDisposable
{
    IScopedTypeResolver TypeResolver { get; }
}

public interface IScopedTypeResolver : ITypeResolver
{
    int Level { get; }

    bool Contains(IScopedResolvableObject o);
}

public interface ISingletonTypeRegistrarHelper<TInterface> where TInterface : ISingletonResolvableObject
{
    void Register(ITypeRegistrar typeRegistrar);
}

public interface IScopedTypeRegistrarHelper<TInterface> where TInterface : IScopedResolvableObject
{
    void Register(ITypeRegistrar typeRegistrar);
}
