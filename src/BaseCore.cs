/*
 * Builds and checks the dependency-injection container for an application. A subclass supplies its
 * own registrations through RegisterTypes, and the base adds logging, the core singletons and a
 * set of registration checks before the container is initialized. Both constructors create a
 * ResolveService and a TypeRegistrarEx that forwards to it, set AutoStartServices, and then run
 * InitializeCore. Because of that order, RegisterTypes runs inside the base constructor, before
 * the subclass constructor body. Assemblies added through AddAssemblyUnitInitializer during
 * registration are then verified. Dispose releases the resolve service and the logger provider
 * chosen during initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Common.Core.Logging.Delegating;
using Common.Core.Logging.File;
using Common.Core.Properties;
using Common.Core.Services;
using Common.Define.Services;
using Common.Define.Services.Environment;
using Common.Define.Services.Logging;
using Common.Define.Services.Resolver;
using Lib.NetExtension.Extensions;
using Lib.NetExtension.Helpers;
using Lib.NetExtension.Misc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Common.Core;

public abstract partial class BaseCore<T> : IDisposable where T : IApplicationContext
{
    private readonly ResolveService _resolveService;
    private readonly TypeRegistrarEx _typeRegistrarEx;
    /// <summary>
    /// Set inside the AddLogging callback so that Dispose can release whichever provider was
    /// chosen; it stays null if that callback never ran.
    /// </summary>
    private ILoggerProvider? _loggerProvider;

    protected abstract void RegisterTypes(ITypeRegistrarEx typeRegistrar, T applicationContext);

    private ITypeRegistrarEx TypeRegistrar => _typeRegistrarEx;

    /// <summary>
    /// Order matters here: registrations first, then the consistency checks over the full set, then
    /// container initialization, and only then resolution of ILogService for the static log
    /// helpers.
    /// </summary>
    private void InitializeCore(T applicationContext, Action<string>? logOutputFunc, Action<ILoggingBuilder> configureAction, IServiceProvider? serviceProvider = null)
    {
        _resolveService.Services.AddLogging(builder =>
        {
            configureAction(builder);
            // A null output delegate selects file logging under the application context's
            // LogFolder; otherwise every log line is handed to the delegate.
            if (logOutputFunc == null)
            {
                _loggerProvider = new FileLoggerProvider(applicationContext.LogFolder);
            }
            else
            {
                _loggerProvider = new DelegateLoggerProvider(logOutputFunc);
            }

            // The subclass hook runs after the caller's configuration and before the provider is
            // added, so it can override the minimum level or add filters.
            ConfigureLogging(builder);
            builder.AddProvider(_loggerProvider);

        });

        // Registered through a factory that returns the passed instance, so every resolve of
        // IApplicationContext, including the one in IsAttachedException, yields this same object.
        TypeRegistrar.RegisterType(typeof(IApplicationContext), LifeTimeMode.Singleton, _ => applicationContext);
        TypeRegistrar.RegisterSingleton<ILogService, LogService>();
        TypeRegistrar.RegisterSingleton<IEnvironment, Services.Environment>();
        RegisterTypes(TypeRegistrar, applicationContext);

        // The snapshot of service types is taken after RegisterTypes, so the checks below see
        // every registration made so far.
        var allRegisteredTypes = _resolveService.Services.Select(x => x.ServiceType).ToHashSet();
        foreach (var serviceDescriptor in _resolveService.Services)
        {
            var serviceType = serviceDescriptor.ServiceType;
            //check dependency
            var dependencyAttribute = serviceType.GetCustomAttribute<ResolverDependencyAttribute>();
            // A ResolverDependencyAttribute on a service type lists other types that must also be
            // registered; one missing type aborts initialization before the container is built.
            if (dependencyAttribute != null)
            {
                foreach (var dependencyType in dependencyAttribute.Types)
                {
                    if (!allRegisteredTypes.Contains(dependencyType))
                    {
                        throw new InvalidOperationException($"Type {serviceType} has dependency on {dependencyType} which is not registered");
                    }
                }
            }

            //check constructors for registered types
            var implementationType = serviceDescriptor.ImplementationType;
            // Factory and instance registrations have no ImplementationType and skip the
            // constructor check.
            if (implementationType != null)
            {
                // Types whose full name starts with "Microsoft" are skipped. A null FullName
                // compares as null rather than false and is skipped too.
                if (implementationType.FullName?.StartsWith("Microsoft") == false)
                {
                    foreach (var constructor in implementationType.GetConstructors())
                    {
                        foreach (var type in constructor.GetParameters())
                        {
                            // Only constructor parameters that pass
                            // IsTypeOrDerivedType<IResolvableObject> must be registered; other
                            // parameter types are not checked.
                            if (type.ParameterType.IsTypeOrDerivedType<IResolvableObject>() && !allRegisteredTypes.Contains(type.ParameterType))
                            {
                                throw new InvalidOperationException($"Type {implementationType} has dependency on {type.ParameterType} which is not registered");
                            }
                        }
                    }
                }
            }
        }

        // Each assembly contributed by a unit initializer is checked against the registered types,
        // which are exempt from the exported-type rule.
        foreach (var assembly in Assemblies)
        {
            BuildVerifier.CheckAssemblyConformsConcept(assembly, allRegisteredTypes);
        }

        _resolveService.Initialize(serviceProvider, AutoStartServices);

        var defaultLogger = _resolveService.Resolve<ILogService>().ForContext("default");
        WorkspaceLogger.Initialize(_resolveService.Resolve<ILogService>());
        LogHelper.Initialize(defaultLogger.Error);
    }


    protected virtual void ConfigureLogging(ILoggingBuilder builder)
    {
    }

    public IRootTypeResolver RootTypeResolver => _resolveService;

    /// <summary>
    /// Assigned in the constructors before InitializeCore runs, because initialization passes it to
    /// the resolve service.
    /// </summary>
    protected bool AutoStartServices { get; }

    protected void InitializeResolveService(IServiceProvider? serviceProvider = null)
    {
        _resolveService.Initialize(serviceProvider, AutoStartServices);
    }

    public IReadOnlyCollection<Assembly> Assemblies => _typeRegistrarEx.Assemblies;

    protected BaseCore(T applicationContext, IServiceCollection? serviceCollection = null, bool autoStartServices = true)
    {
        _resolveService = new ResolveService(serviceCollection);
        _typeRegistrarEx = new TypeRegistrarEx(_resolveService);
        AutoStartServices = autoStartServices;
        InitializeCore(applicationContext, null, builder =>
        {
            builder.SetMinimumLevel(LogLevel.Trace);
        });
    }

    protected BaseCore(T applicationContext, Action<string> logOutputFunc, IServiceCollection? serviceCollection = null, bool autoStartServices = true)
    {
        _resolveService = new ResolveService(serviceCollection);
        _typeRegistrarEx = new TypeRegistrarEx(_resolveService);
        AutoStartServices = autoStartServices;
        InitializeCore(applicationContext, logOutputFunc, builder =>
        {
            builder.SetMinimumLevel(LogLevel.Trace);
        });
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _resolveService.Dispose();
            _loggerProvider?.Dispose();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Returns true only when the exception's context carries the same ContainerId as this core's
    /// application context; any other kind of context yields false.
    /// </summary>
    public virtual bool IsAttachedException(ExceptionEventArgs args)
    {
        if (args.Context is IContainerIdentity identity)
        {
            var applicationContext = _resolveService.Resolve<IApplicationContext>();
            return applicationContext.ContainerId == identity.ContainerId;
        }

        return false;
    }
    public interface ITypeRegistrarHelper<TInterface> where TInterface : IResolvableObject
    {
        void Register(ITypeRegistrar typeRegistrar);
    }

    /// <summary>
    /// With no factory, the registration is type-based; with a factory, the container calls it with
    /// a resolver to build the instance.
    /// </summary>
    public class SingletonTypeRegistrarHelper<TInterface, TImplementation> : ISingletonTypeRegistrarHelper<TInterface> where TInterface : ISingletonResolvableObject
        where TImplementation : class, TInterface
    {
        private readonly Func<ITypeResolver, TImplementation>? _factoryFunc;

        public SingletonTypeRegistrarHelper()
        {
        }

        public SingletonTypeRegistrarHelper(Func<ITypeResolver, TImplementation> factoryFunc)
        {
            _factoryFunc = factoryFunc;
        }

        public void Register(ITypeRegistrar typeRegistrar)
        {
            if (_factoryFunc != null) typeRegistrar.RegisterSingleton<TInterface, TImplementation>(_factoryFunc);
            else typeRegistrar.RegisterSingleton<TInterface, TImplementation>();
        }
    }

    /// <summary>
    /// Same shape as the singleton helper, but registers with scoped lifetime.
    /// </summary>
    public class ScopedTypeRegistrarHelper<TInterface, TImplementation> : IScopedTypeRegistrarHelper<TInterface> where TInterface : IScopedResolvableObject
        where TImplementation : class, TInterface
    {
        private readonly Func<ITypeResolver, TImplementation>? _factoryFunc;

        public ScopedTypeRegistrarHelper()
        {
        }

        public ScopedTypeRegistrarHelper(Func<ITypeResolver, TImplementation> factoryFunc)
        {
            _factoryFunc = factoryFunc;
        }

        public void Register(ITypeRegistrar typeRegistrar)
        {
            if (_factoryFunc != null) typeRegistrar.RegisterScoped<TInterface, TImplementation>(_factoryFunc);
            else typeRegistrar.RegisterScoped<TInterface, TImplementation>();
        }
    }

    /// <summary>
    /// Forwards the three ITypeRegistrar overloads unchanged and adds unit-initializer handling,
    /// which records the assembly of each accepted initializer.
    /// </summary>
    private sealed class TypeRegistrarEx : ITypeRegistrarEx
    {
        private ITypeRegistrar TypeRegistrar { get; }
        private readonly List<Assembly> _assemblies = new List<Assembly>();

        public TypeRegistrarEx(ITypeRegistrar typeRegistrar)
        {
            TypeRegistrar = typeRegistrar;
        }

        public List<Assembly> Assemblies => _assemblies;

        /// <summary>
        /// The registration callback runs after the checks below, so a refused initializer registers
        /// nothing.
        /// </summary>
        public void AddAssemblyUnitInitializer(Action<ITypeRegistrar> registration)
        {
            // Requires a static method declared in a static class; at the reflection level a
            // static class is both abstract and sealed, which is what the second check tests.
            if (!registration.Method.IsStatic)
            {
                throw new InvalidOperationException(string.Format(Resources.BaseCore_AddAssemblyUnitInitializer_Method_must_be_static, registration.Method));
            }

            var declaringType = registration.Method.DeclaringType.GetValueOrThrow();
            if (!declaringType.IsAbstract || !declaringType.IsSealed)
            {
                throw new InvalidOperationException(Resources.BaseCore_AddAssemblyUnitInitializer_Initializer_type_must_be_static_class);
            }

            registration(TypeRegistrar);

            var assembly = declaringType.Assembly;
            // Keeps at most one entry per assembly, so two initializers from the same assembly
            // cause only one verification pass.
            if (!_assemblies.Contains(assembly)) _assemblies.Add(assembly);
        }

        void ITypeRegistrar.RegisterType(Type type, Type to, LifeTimeMode lifeTimeMode)
        {
            TypeRegistrar.RegisterType(type, to, lifeTimeMode);
        }

        void ITypeRegistrar.RegisterType(Type type, LifeTimeMode lifeTimeMode, Func<ITypeResolver, object> resolver)
        {
            TypeRegistrar.RegisterType(type, lifeTimeMode, resolver);
        }

        void ITypeRegistrar.RegisterType(Type type, LifeTimeMode lifeTimeMode)
        {
            TypeRegistrar.RegisterType(type, lifeTimeMode);
        }
    }
}
