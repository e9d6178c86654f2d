/*
 * Wraps a Microsoft.Extensions.DependencyInjection service collection in a two-phase resolver.
 * Registrations are accepted only until Initialize stores a service provider, and resolution works
 * only after that. Each RegisterType overload runs the same guards (not disposed, not built, no
 * duplicate service type unless multiple registrations are supported) before mapping LifeTimeMode
 * onto the container's lifetimes. Initialize can optionally auto-start singleton services and
 * reports their failures to UnhandledExceptionSink. Nested classes route resolution through a
 * given provider: TypeResolverProxy serves factory registrations, while ScopedTypeResolver and
 * TypeResolverScopes serve scopes from CreateScopes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Common.Core.Properties;
using Common.Define.Services;
using Common.Define.Services.Resolver;
using JetBrains.Annotations;
using Lib.NetExtension.Extensions;
using Lib.NetExtension.Misc;
using Microsoft.Extensions.DependencyInjection;
#pragma warning disable CA1416

namespace Common.Core.Services
{
    public sealed class ResolveService : DisposableObject, IRootTypeResolver, IFromSingletonResolvable
    {
        private readonly object                                       _serviceProviderLock = new object();
        private readonly IServiceCollection                           _services;
        private          IServiceProvider?                            _serviceProvider;

        public ResolveService([CanBeNull] IServiceCollection serviceCollection = null)
        {
            _services = serviceCollection ?? new ServiceCollection();
            // Because of this self-registration, IRootTypeResolver appears in
            // GetAllRegisteredTypes, and a later RegisterType for that type fails the duplicate
            // check.
            _services.AddSingleton(this as IRootTypeResolver);
        }

        public IServiceCollection Services => _services;

        private void CheckServiceProviderIsNotBuiltYet()
        {
            if (_serviceProvider != null)
            {
                throw new InvalidOperationException(Resources.ResolveService_CheckServiceProviderIsNotBuiltYet_Service_provider_is_already_built);
            }
        }

        /// <summary>
        /// Types implementing IMultipleResolveRegistrationSupport may be registered any number of
        /// times and are resolved through ResolveAll. Any other type throws if its service type is
        /// already in the collection, which is found by a linear scan over every descriptor.
        /// </summary>
        private void CheckTypeIsNotRegisteredYet([NotNull] Type type)
        {
            if (typeof(IMultipleResolveRegistrationSupport).IsAssignableFrom(type))
            {
                return;
            }

            if (GetAllRegisteredTypes().Contains(type))
            {
                throw new InvalidOperationException(string.Format(Resources.ResolveService_CheckTypeIsNotRegisteredYet_Type_is_already_registered, type, nameof(IMultipleResolveRegistrationSupport)));
            }
        }

        /// <summary>
        /// Only the interfaces the type implements or inherits are inspected, not the type itself;
        /// the first one carrying AutoStartAttribute is named in the exception. Singleton and
        /// scoped registrations skip this check.
        /// </summary>
        private static void CheckTransientTypeIsNotMarkedForAutoStart(Type type)
        {
            var invalidAttributeType = type.GetInterfaces().FirstOrDefault(x => x.GetCustomAttribute<AutoStartAttribute>() != null);
            if (invalidAttributeType != null)
            {
                throw new InvalidOperationException(string.Format(Resources.ResolveService_TransientTypeAutoStart, invalidAttributeType));
            }
        }

        /// <summary>
        /// Maps the service type to an implementation type, which the container constructs.
        /// </summary>
        public void RegisterType(Type type, Type to, LifeTimeMode lifeTimeMode)
        {
            CheckIsNotDisposed();
            CheckServiceProviderIsNotBuiltYet();
            CheckTypeIsNotRegisteredYet(type);
            switch (lifeTimeMode)
            {
                case LifeTimeMode.Transient:
                    CheckTransientTypeIsNotMarkedForAutoStart(type);
                    _services.AddTransient(type, to);
                    break;
                case LifeTimeMode.Singleton:
                    _services.AddSingleton(type, to);
                    break;
                case LifeTimeMode.Scoped:
                    _services.AddScoped(type, to);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(lifeTimeMode), lifeTimeMode, null);
            }
        }

        /// <summary>
        /// The factory receives a TypeResolverProxy over the provider the container passes at
        /// resolution time. When a scoped registration is resolved inside a scope, its dependencies
        /// therefore come from that scope.
        /// </summary>
        public void RegisterType(Type type, LifeTimeMode lifeTimeMode, Func<ITypeResolver, object> resolver)
        {
            CheckIsNotDisposed();
            CheckServiceProviderIsNotBuiltYet();
            CheckTypeIsNotRegisteredYet(type);
            switch (lifeTimeMode)
            {
                case LifeTimeMode.Transient:
                    CheckTransientTypeIsNotMarkedForAutoStart(type);
                    _services.AddTransient(type, provider => resolver(new TypeResolverProxy(this, provider)));
                    break;
                case LifeTimeMode.Singleton:
                    _services.AddSingleton(type, provider => resolver(new TypeResolverProxy(this, provider)));
                    break;
                case LifeTimeMode.Scoped:
                    _services.AddScoped(type, provider => resolver(new TypeResolverProxy(this, provider)));
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(lifeTimeMode), lifeTimeMode, null);
            }
        }

        /// <summary>
        /// Registers the type as its own implementation.
        /// </summary>
        public void RegisterType(Type type, LifeTimeMode lifeTimeMode)
        {
            CheckIsNotDisposed();
            CheckServiceProviderIsNotBuiltYet();
            CheckTypeIsNotRegisteredYet(type);
            switch (lifeTimeMode)
            {
                case LifeTimeMode.Transient:
                    CheckTransientTypeIsNotMarkedForAutoStart(type);
                    _services.AddTransient(type);
                    break;
                case LifeTimeMode.Singleton:
                    _services.AddSingleton(type);
                    break;
                case LifeTimeMode.Scoped:
                    _services.AddScoped(type);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(lifeTimeMode), lifeTimeMode, null);
            }
        }

        /// <summary>
        /// Guards every resolution path: before Initialize has stored a provider, this throws
        /// instead of returning null.
        /// </summary>
        private IServiceProvider GetServiceProvider()
        {
            lock (_serviceProviderLock)
            {
                if (_serviceProvider == null)
                {
                    throw new InvalidOperationException(Resources.ResolveService_GetServiceProvider_Service_provider_is_not_built_yet);
                }

                return _serviceProvider;
            }
        }

        /// <summary>
        /// A null provider is built from the collected registrations; a supplied provider is used
        /// as is, and the registrations collected here are not built into it. Calling Initialize a
        /// second time throws, and afterwards every RegisterType call throws as well.
        /// </summary>
        public void Initialize([CanBeNull] IServiceProvider serviceProvider, bool autoStartServices)
        {
            serviceProvider ??= _services.BuildServiceProvider();
            lock (_serviceProviderLock)
            {
                if (_serviceProvider != null)
                {
                    throw new InvalidOperationException("Service provider already initialized");
                }
            }

            _serviceProvider = serviceProvider;
            // Each auto-started service that fails is wrapped in an InvalidOperationException. It
            // is passed to the sink together with this resolver and the provider's
            // IApplicationContext, which is null when none is registered.
            if (autoStartServices)
            {
                this.AutoStartServices<ISingletonResolvableObject>(
                    (serviceType, exception) => UnhandledExceptionSink.RegisterException(
                        new InvalidOperationException(Resources.ResolveService_Initialize_Autostart_service_failed_to_run, exception),
                        this,
                        this,
                        serviceProvider.GetService<IApplicationContext>()));
            }
        }

        /// <summary>
        /// Lists service types from the collection, one entry per descriptor, so a
        /// multi-registration type appears as often as it was registered.
        /// </summary>
        public IEnumerable<Type> GetAllRegisteredTypes()
        {
            return Services.Select(x => x.ServiceType);
        }

        /// <summary>
        /// Resolves against the root provider stored by Initialize.
        /// </summary>
        [NotNull]
        public object Resolve([NotNull] Type type)
        {
            CheckIsNotDisposed();
            var serviceProvider = GetServiceProvider();
            return Resolver.Resolve(type, serviceProvider);
        }

        /// <summary>
        /// Returns every registration of T in registration order, or an empty array when none
        /// exists.
        /// </summary>
        [ItemNotNull]
        [NotNull]
        public T[] ResolveAll<T>() where T : IMultipleResolveRegistrationSupport
        {
            CheckIsNotDisposed();
            var serviceProvider = GetServiceProvider();
            return Resolver.ResolveAll<T>(serviceProvider);
        }

        /// <summary>
        /// Disposes the provider only when it implements IDisposable; the field keeps its reference
        /// afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (_serviceProviderLock)
                {
                    (_serviceProvider as IDisposable)?.Dispose();
                }
            }
        }

        /// <summary>
        /// Each call opens a new child scope of the root provider. The returned object starts at
        /// level 1, and disposing it ends the scope.
        /// </summary>
        public ITypeResolverScopes CreateScopes()
        {
            CheckIsNotDisposed();
            var serviceScope = GetServiceProvider().CreateScope();
            return new TypeResolverScopes(this, serviceScope, level: 1);
        }

        private static class Resolver
        {
            /// <summary>
            /// The root resolver, the proxy and the scoped resolver all call this, so all three
            /// apply the same rules. Multi-registration types must go through ResolveAll, and a
            /// missing service throws TypeResolverFailedToResolveTypeException instead of yielding
            /// null.
            /// </summary>
            [NotNull]
            public static object Resolve([NotNull] Type type, [NotNull] IServiceProvider serviceProvider)
            {
                if (typeof(IMultipleResolveRegistrationSupport).IsAssignableFrom(type))
                {
                    throw new TypeResolverFailedToResolveTypeException(type, Resources.ResolveService_Resolve_Specified_type_cannot_be_resolved_in_a_single_mode);
                }

                var service = serviceProvider.GetService(type);
                return service ?? throw new TypeResolverFailedToResolveTypeException(type, Resources.ResolveService_Resolve_Cannot_find_implementation);
            }

            [ItemNotNull]
            [NotNull]
            public static T[] ResolveAll<T>([NotNull] IServiceProvider serviceProvider) where T : IMultipleResolveRegistrationSupport => serviceProvider.GetServices<T>().ToArray();
        }

        /// <summary>
        /// Handed to factory delegates. Resolution uses the provider the container supplied for
        /// that call, while the registered-type list comes from the parent.
        /// </summary>
        private sealed class TypeResolverProxy : ITypeResolver
        {
            private readonly ResolveService   _parent;
            private readonly IServiceProvider _serviceProvider;

            public TypeResolverProxy([NotNull] ResolveService parent, [NotNull] IServiceProvider serviceProvider)
            {
                _parent = parent;
                _serviceProvider = serviceProvider;
            }

            [NotNull]
            public object Resolve([NotNull] Type type) => Resolver.Resolve(type, _serviceProvider);

            [NotNull]
            [ItemNotNull]
            public T[] ResolveAll<T>() where T : IMultipleResolveRegistrationSupport => Resolver.ResolveAll<T>(_serviceProvider);

            [NotNull]
            [ItemNotNull]
            public IEnumerable<Type> GetAllRegisteredTypes() => _parent.GetAllRegisteredTypes();
        }

        /// <summary>
        /// Resolves from one scope's provider and can tell whether a given object instance was
        /// created and cached by that scope.
        /// </summary>
        private sealed class ScopedTypeResolver : IScopedTypeResolver
        {
            private readonly ResolveService   _parent;
            private readonly IServiceProvider _serviceProvider;
            private readonly IDictionary      _resolvedServices;

            public ScopedTypeResolver(ResolveService parent, IServiceProvider serviceProvider, int level)
            {
                _parent = parent;
                _serviceProvider = serviceProvider;
                Level = level;
                // Reads the non-public ResolvedServices property of the scope's provider by
                // reflection. This works only with provider types that expose such a property
                // holding an IDictionary.
                var resolvedServicesProperty = _serviceProvider.GetType().GetProperty("ResolvedServices", BindingFlags.Instance | BindingFlags.NonPublic).GetValueOrThrow();
                _resolvedServices = (IDictionary)resolvedServicesProperty.GetValue(_serviceProvider).GetValueOrThrow();
            }

            public int Level { get; }

            [NotNull]
            public object Resolve(Type type) => Resolver.Resolve(type, _serviceProvider);

            [NotNull]
            [ItemNotNull]
            public T[] ResolveAll<T>() where T : IMultipleResolveRegistrationSupport => Resolver.ResolveAll<T>(_serviceProvider);

            [NotNull]
            [ItemNotNull]
            public IEnumerable<Type> GetAllRegisteredTypes() => _parent.GetAllRegisteredTypes();

            /// <summary>
            /// Compares by reference against the cached instances, so an equal but distinct object
            /// does not count.
            /// </summary>
            public bool Contains([NotNull] IScopedResolvableObject o) => _resolvedServices.Values.SelectFrom(x => x).Any(value => ReferenceEquals(o, value));
        }

        /// <summary>
        /// Owns one service scope. The scoped resolver is built once, at construction, over the
        /// scope's provider, and Dispose disposes the scope.
        /// </summary>
        private sealed class TypeResolverScopes(
            [NotNull] ResolveService parent,
            [NotNull] IServiceScope  serviceScope,
            int                      level)
            : ITypeResolverScopes
        {
            [NotNull]
            private readonly IServiceScope     _serviceScope        = serviceScope;

            [NotNull]
            private readonly ScopedTypeResolver _typeResolver = new ScopedTypeResolver(parent, serviceScope.ServiceProvider, level);

            public void Dispose()
                => _serviceScope.Dispose();

            public IScopedTypeResolver TypeResolver => _typeResolver;
        }
    }
}
