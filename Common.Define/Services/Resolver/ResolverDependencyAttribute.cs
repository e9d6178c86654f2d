using System;

namespace Common.Define.Services.Resolver;

/// <summary>
/// Names the service types that must be registered beside the type that carries it.
/// </summary>
[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
public sealed class ResolverDependencyAttribute : Attribute
{
    public ResolverDependencyAttribute(params Type[] types)
    {
        Types = types;
    }

    public Type[] Types { get; }
}
