/*
 * Tests ResolveService on its own: the three registration forms, lifetimes, scopes and their
 * disposal, refusals before and after Initialize and after Dispose, ResolveAll, and auto-start.
 * Each test registers first and then calls Initialize, because resolving before that throws. The
 * second argument to Initialize switches auto-start on or off.
 */
using System;
using System.Collections.Generic;
using Common.Core.Services;
using Common.Define.Services;
using Common.Define.Services.Resolver;
using Xunit;

namespace Common.Core.Tests;

public class ResolveServiceTests
{
    private interface ISingletonService : ISingletonResolvableObject;
    private sealed class SingletonService : ISingletonService;
    private sealed class TransientService : IResolvableObject;
    private interface IScopedService : IScopedResolvableObject;
    /// <summary>
    /// IDisposable so the scope test can see whether a scope disposed what it created.
    /// </summary>
    private sealed class ScopedService : IScopedService, IDisposable
    {
        public bool Disposed { get; private set; }
        public void Dispose() => Disposed = true;
    }
    /// <summary>
    /// Registered twice under one interface and readable only through ResolveAll.
    /// </summary>
    private interface IPlugin : IMultipleResolveRegistrationSupport;
    private sealed class PluginA : IPlugin;
    private sealed class PluginB : IPlugin;
    /// <summary>
    /// Two auto-start interfaces: one gets a working factory, the other a factory that throws.
    /// </summary>
    [AutoStart] private interface IStartable : ISingletonResolvableObject;
    private sealed class Startable : IStartable;
    [AutoStart] private interface IOtherStartable : ISingletonResolvableObject;
    private sealed class OtherStartable : IOtherStartable;

    [Fact]
    public void ResolvesTheThreeLifetimesThroughTheThreeRegistrationForms()
    {
        using var service = new ResolveService();
        service.RegisterType(typeof(ISingletonService), typeof(SingletonService), LifeTimeMode.Singleton);
        service.RegisterType(typeof(TransientService), LifeTimeMode.Transient);
        object? resolvedByFactory = null;
        service.RegisterType(typeof(IScopedService), LifeTimeMode.Scoped, resolver =>
        {
            resolvedByFactory = resolver.Resolve(typeof(ISingletonService));
            return new ScopedService();
        });
        // The first argument is passed as null!, and false leaves auto-start off.
        service.Initialize(null!, false);

        Assert.Same(service.Resolve(typeof(ISingletonService)), service.Resolve<ISingletonService>());
        Assert.NotSame(service.Resolve(typeof(TransientService)), service.Resolve(typeof(TransientService)));
        using var scopes = service.CreateScopes();
        Assert.IsType<ScopedService>(scopes.TypeResolver.Resolve(typeof(IScopedService)));
        // The factory received a working resolver: the singleton it resolved is the same one the
        // root hands out.
        Assert.Same(service.Resolve(typeof(ISingletonService)), resolvedByFactory);
    }

    [Fact]
    public void ScopesHoldTheirOwnInstancesAndDisposeThem()
    {
        using var service = new ResolveService();
        service.RegisterType(typeof(IScopedService), typeof(ScopedService), LifeTimeMode.Scoped);
        service.Initialize(null!, false);
        var first = service.CreateScopes();
        using var second = service.CreateScopes();

        var inFirst = (ScopedService)first.TypeResolver.Resolve(typeof(IScopedService));
        var inSecond = (ScopedService)second.TypeResolver.Resolve(typeof(IScopedService));

        // A scope opened from the root has level 1.
        Assert.Equal(1, first.TypeResolver.Level);
        Assert.Same(inFirst, first.TypeResolver.Resolve(typeof(IScopedService)));
        Assert.NotSame(inFirst, inSecond);
        Assert.True(first.TypeResolver.Contains(inFirst));
        Assert.False(first.TypeResolver.Contains(inSecond));
        // Disposed by hand rather than with using, to check that only the first scope's instance
        // is disposed.
        first.Dispose();
        Assert.True(inFirst.Disposed);
        Assert.False(inSecond.Disposed);
    }

    [Fact]
    public void RefusesWrongRegistrationsAndResolutions()
    {
        var service = new ResolveService();
        service.RegisterType(typeof(ISingletonService), typeof(SingletonService), LifeTimeMode.Singleton);
        // A second registration of an interface that doesn't support multiple registrations is
        // refused.
        Assert.Throws<InvalidOperationException>(() => service.RegisterType(typeof(ISingletonService), LifeTimeMode.Singleton, _ => new SingletonService()));
        // Startable implements a singleton interface, so a transient registration of it is
        // refused.
        Assert.Throws<InvalidOperationException>(() => service.RegisterType(typeof(Startable), LifeTimeMode.Transient));
        service.RegisterType(typeof(IPlugin), typeof(PluginA), LifeTimeMode.Scoped);
        service.RegisterType(typeof(IPlugin), typeof(PluginB), LifeTimeMode.Scoped);
        // Resolving before Initialize throws.
        Assert.Throws<InvalidOperationException>(() => service.Resolve(typeof(ISingletonService)));

        service.Initialize(null!, false);
        // Registration closes once Initialize has run.
        Assert.Throws<InvalidOperationException>(() => service.RegisterType(typeof(TransientService), LifeTimeMode.Transient));
        // Because the registration was refused, TransientService stays unregistered.
        Assert.Throws<TypeResolverFailedToResolveTypeException>(() => service.Resolve(typeof(TransientService)));
        // A multiply registered type can't be resolved singly.
        Assert.Throws<TypeResolverFailedToResolveTypeException>(() => service.Resolve(typeof(IPlugin)));
        var plugins = service.ResolveAll<IPlugin>();
        // ResolveAll returns the instances in registration order: PluginA, then PluginB.
        Assert.Collection(plugins, x => Assert.IsType<PluginA>(x), x => Assert.IsType<PluginB>(x));

        // Disposed explicitly so the following lines can check that every entry point then throws
        // ObjectDisposedException.
        service.Dispose();
        Assert.Throws<ObjectDisposedException>(() => service.Resolve(typeof(ISingletonService)));
        Assert.Throws<ObjectDisposedException>(() => service.ResolveAll<IPlugin>());
        Assert.Throws<ObjectDisposedException>(() => service.CreateScopes());
        Assert.Throws<ObjectDisposedException>(() => service.RegisterType(typeof(TransientService), LifeTimeMode.Transient));
    }

    [Fact]
    public void AutoStartCreatesEachServiceAndReportsFailuresToTheSink()
    {
        using var service = new ResolveService();
        var started = new List<string>();
        service.RegisterType(typeof(IOtherStartable), LifeTimeMode.Singleton, _ => throw new ArithmeticException("broken"));
        service.RegisterType(typeof(IStartable), LifeTimeMode.Singleton, _ =>
        {
            started.Add(nameof(Startable));
            return new Startable();
        });
        service.RegisterType(typeof(ISingletonService), LifeTimeMode.Singleton, _ =>
        {
            started.Add(nameof(SingletonService));
            return new SingletonService();
        });
        var reported = new List<Exception>();
        EventHandler<ExceptionEventArgs> handler = (sender, args) =>
        {
            // Counts only reports sent with this service as sender.
            if (sender == service) reported.Add(args.Exception);
        };
        UnhandledExceptionSink.ExceptionRegistered += handler;
        try
        {
            service.Initialize(null!, true);
        }
        finally
        {
            UnhandledExceptionSink.ExceptionRegistered -= handler;
        }

        // Only IStartable's factory produces an instance: SingletonService has no AutoStart, and
        // the broken factory throws before adding anything.
        Assert.Equal(new[] { nameof(Startable) }, started);
        var exception = Assert.Single(reported);
        // The auto-start failure is wrapped, with the factory's exception kept as inner.
        Assert.Equal("Autostart service failed to run", exception.Message);
        Assert.IsType<ArithmeticException>(exception.InnerException);
        // Called directly, AutoStartServices lets the broken factory's ArithmeticException escape
        // instead of reporting it.
        Assert.Throws<ArithmeticException>(() => service.AutoStartServices<ISingletonResolvableObject>(null));
    }
}
