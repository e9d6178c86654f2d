namespace Common.Define.Services;

/// <summary>
/// Marks a type that the resolver creates and hands out.
/// </summary>
public interface IResolvableObject
{
}

/// <summary>
/// One instance for the whole container.
/// </summary>
public interface ISingletonResolvableObject : IResolvableObject
{
}

/// <summary>
/// One instance for each scope.
/// </summary>
public interface IScopedResolvableObject : IResolvableObject
{
}

/// <summary>
/// May be registered any number of times; its instances are read back with ResolveAll only.
/// </summary>
public interface IMultipleResolveRegistrationSupport : IScopedResolvableObject
{
}
