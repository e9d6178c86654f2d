using System;

namespace Common.Define.Services;

/// <summary>
/// A registered service type that carries this attribute is created when the resolver is
/// initialized.
/// </summary>
[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
public sealed class AutoStartAttribute : Attribute
{
}

/// <summary>
/// Marks the constructor that the resolver calls.
/// </summary>
[AttributeUsage(AttributeTargets.Constructor)]
public sealed class UsedByResolverAttribute : Attribute
{
}

/// <summary>
/// Marks a constructor parameter that is supplied from outside the project's registrations.
/// </summary>
[AttributeUsage(AttributeTargets.Parameter)]
public sealed class ExternallyResolvedAttribute : Attribute
{
}
