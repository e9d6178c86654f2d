using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Define.Services;
using Common.Define.Services.Logging;
using Common.Define.Services.Resolver;
using Xunit;

namespace Common.Core.Tests;

public class BaseCoreTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "common-core-" + Guid.NewGuid());

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    private sealed class Context(string logFolder, Action<ITypeRegistrarEx>? register = null) : IApplicationContext
    {
        public string LogFolder { get; } = logFolder;
        public Guid ContainerId { get; } = Guid.NewGuid();
        public Action<ITypeRegistrarEx>? Register { get; } = register;
    }

    private sealed class Core : BaseCore<Context>
    {
        public Core(Context context) : base(context)
        {
        }

        public Core(Context context, Action<string> logOutput) : base(context, logOutput)
        {
        }

        protected override void RegisterTypes(ITypeRegistrarEx typeRegistrar, Context applicationContext)
            => applicationContext.Register?.Invoke(typeRegistrar);
    }

    private interface IOrders : ISingletonResolvableObject;
    private sealed class Orders : IOrders;
    private interface IMissing : ISingletonResolvableObject;
    [ResolverDependency(typeof(IMissing))] private interface IDependent : ISingletonResolvableObject;
    private sealed class NeedsMissing : IOrders
    {
        public NeedsMissing(IMissing missing)
        {
        }
    }
    [AutoStart] private interface IStarter : ISingletonResolvableObject;
    [AutoStart] private interface IBrokenStarter : ISingletonResolvableObject;
    private sealed class Starter : IStarter, IBrokenStarter;
    private interface IBasket : IScopedResolvableObject;
    private sealed class Basket : IBasket, IOtherBasket;
    private interface IOtherBasket : IScopedResolvableObject;

    private static InvalidOperationException Failure()
    {
        try
        {
            throw new InvalidOperationException("m1", new ArgumentException("m2"));
        }
        catch (InvalidOperationException e)
        {
            return e;
        }
    }

    private static List<ExceptionEventArgs> Reported(Action action, Func<ExceptionEventArgs, bool> own)
    {
        var reported = new List<ExceptionEventArgs>();
        EventHandler<ExceptionEventArgs> handler = (_, args) =>
        {
            if (own(args)) lock (reported) reported.Add(args);
        };
        UnhandledExceptionSink.ExceptionRegistered += handler;
        try
        {
            action();
        }
        finally
        {
            UnhandledExceptionSink.ExceptionRegistered -= handler;
        }

        return reported;
    }

    [Fact]
    public void LogsToTheCategoryFileAndResolvesRegisteredServices()
    {
        var core = new Core(new Context(_folder, r => r.RegisterSingleton<IOrders, Orders>()));
        Assert.IsType<Orders>(core.RootTypeResolver.Resolve<IOrders>());
        var logService = core.RootTypeResolver.Resolve<ILogService>();
        var logger = logService.ForContext("orders");
        logger.Info("accepted");
        logger.Error("failed", Failure());
        core.Dispose();
        logService.ForContext("orders").Info("after dispose");

        var lines = File.ReadAllLines(Assert.Single(Directory.GetFiles(_folder, "orders_*.log")));
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{4}\|Information\|orders\|accepted$", lines[0]);
        Assert.EndsWith("|Error|orders|failed System.InvalidOperationException: m1 <<  System.ArgumentException: m2", lines[1]);
        Assert.Equal("Stack trace:", lines[2]);
        Assert.Contains(nameof(Failure), lines[3]);
        Assert.DoesNotContain(lines, x => x.Contains("after dispose"));
    }

    [Fact]
    public void ReportsALogFolderThatCannotHoldFiles()
    {
        Directory.CreateDirectory(_folder);
        var file = Path.Combine(_folder, "file");
        File.WriteAllText(file, "");
        var folder = Path.Combine(file, "logs");

        var reported = Reported(() =>
        {
            using var core = new Core(new Context(folder));
            core.RootTypeResolver.Resolve<ILogService>().ForContext("orders").Info("lost");
        }, args => args.Exception.Message.Contains(folder));

        var exception = Assert.Single(reported).Exception;
        Assert.StartsWith($"Cannot open log file '{Path.Combine(folder, "orders_")}", exception.Message);
        Assert.IsAssignableFrom<IOException>(exception.InnerException);
    }

    [Fact]
    public void LogsToTheCallbackGivenToTheConstructor()
    {
        var lines = new List<string>();
        using var core = new Core(new Context(_folder), lines.Add);

        core.RootTypeResolver.Resolve<ILogService>().ForContext("orders").Error("failed", Failure());

        Assert.EndsWith("|Error|orders|failed", lines[0]);
        Assert.StartsWith("m1" + Environment.NewLine + "Stack trace:" + Environment.NewLine, lines[1]);
        Assert.Contains(nameof(Failure), lines[1]);
        Assert.False(Directory.Exists(_folder));
    }

    [Fact]
    public void RefusesRegistrationsWhoseDependenciesAreMissing()
    {
        Assert.Throws<InvalidOperationException>(() => new Core(new Context(_folder, r => r.RegisterType(typeof(IDependent), typeof(Starter), LifeTimeMode.Singleton))));
        Assert.Throws<InvalidOperationException>(() => new Core(new Context(_folder, r => r.RegisterSingleton<IOrders, NeedsMissing>())));
    }

    [Fact]
    public void StartsAutoStartServicesAndAttachesTheirFailuresToTheContainer()
    {
        var started = 0;
        var context = new Context(_folder, r =>
        {
            r.RegisterSingleton<IBrokenStarter, Starter>(_ => throw new ArithmeticException());
            r.RegisterSingleton<IStarter, Starter>(_ =>
            {
                started++;
                return new Starter();
            });
        });
        Core? core = null;

        var reported = Reported(() => core = new Core(context), args => args.Context == context);

        using (core)
        {
            Assert.Equal(1, started);
            var args = Assert.Single(reported);
            Assert.IsType<ArithmeticException>(args.Exception.InnerException);
            Assert.True(core!.IsAttachedException(args));
            Assert.False(core.IsAttachedException(new ExceptionEventArgs(args.Exception, null, new Context(_folder))));
        }
    }

    private static class Module
    {
        public static bool Ran { get; private set; }

        public static void Register(ITypeRegistrar typeRegistrar)
        {
            Ran = true;
            typeRegistrar.RegisterScoped<IBasket, Basket>();
        }
    }

    [Fact]
    public void AcceptsOnlyStaticAssemblyUnitInitializers()
    {
        Exception? refused = null;
        using (var core = new Core(new Context(_folder, r => refused = Record.Exception(() => r.AddAssemblyUnitInitializer(x => x.RegisterSingleton<IOrders, Orders>(_ => new Orders()))))))
        {
            Assert.StartsWith("Method must be static", refused?.Message);
            Assert.Throws<TypeResolverFailedToResolveTypeException>(() => core.RootTypeResolver.Resolve<IOrders>());
            Assert.Empty(core.Assemblies);
        }

        var context = new Context(_folder, r => r.AddAssemblyUnitInitializer(Module.Register));
#if DEBUG
        var incorrect = Assert.Throws<InvalidOperationException>(() => new Core(context));
        Assert.StartsWith("Incorrect module design", incorrect.Message);
#else
        using (var core = new Core(context))
        {
            Assert.Contains(typeof(BaseCoreTests).Assembly, core.Assemblies);
        }
#endif
        Assert.True(Module.Ran);
    }

    [Fact]
    public void RegistrarHelpersRegisterWhatResolves()
    {
        var basket = new Basket();
        using var core = new Core(new Context(_folder, r =>
        {
            new Core.SingletonTypeRegistrarHelper<IOrders, Orders>().Register(r);
            new Core.SingletonTypeRegistrarHelper<IStarter, Starter>(_ => new Starter()).Register(r);
            new Core.ScopedTypeRegistrarHelper<IBasket, Basket>().Register(r);
            new Core.ScopedTypeRegistrarHelper<IOtherBasket, Basket>(_ => basket).Register(r);
        }));

        Assert.IsType<Orders>(core.RootTypeResolver.Resolve<IOrders>());
        Assert.IsType<Starter>(core.RootTypeResolver.Resolve<IStarter>());
        using var scopes = core.RootTypeResolver.CreateScopes();
        Assert.IsType<Basket>(scopes.TypeResolver.Resolve<IBasket>());
        Assert.Same(basket, scopes.TypeResolver.Resolve<IOtherBasket>());
    }
}
