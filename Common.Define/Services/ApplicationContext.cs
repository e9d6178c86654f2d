using System;

namespace Common.Define.Services;

/// <summary>
/// Marks an object that exceptions can be attributed to.
/// </summary>
public interface IExceptionHandlingContext
{
}

public interface IContainerIdentity
{
    Guid ContainerId { get; }
}

/// <summary>
/// Implemented by the application: identifies its container and says where logs go.
/// </summary>
public interface IApplicationContext : ISingletonResolvableObject, IExceptionHandlingContext, IContainerIdentity
{
    string LogFolder { get; }
}
