// Uses Common.Core as an application would: a core subclass with a module, logging, a timer, the
// exit signal and a scope. All its types are internal, as the core's module check asks.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Common.Core;
using Common.Define.Services;
using Common.Define.Services.Environment;
using Common.Define.Services.Logging;
using Common.Define.Services.Resolver;

// Without a log folder argument, prints usage and exits with code 1.
if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- <log folder> <message>...");
    return 1;
}

var context = new ExampleContext(Path.GetFullPath(args[0]));
ExampleCore? core = null;
// Subscribed before the core is built, so failures of auto-start services during construction are
// printed. While the constructor runs, core is still null, so the attachment check prints false.
UnhandledExceptionSink.ExceptionRegistered += (_, e) =>
    Console.WriteLine($"exception: {e.Exception.Message} (attached to this core: {core?.IsAttachedException(e) == true})");

using (core = new ExampleCore(context))
{
    var logger = core.RootTypeResolver.Resolve<ILogService>().ForContext("example");
    foreach (var message in args.Skip(1))
    {
        logger.Info(message);
    }

    var environment = core.RootTypeResolver.Resolve<IEnvironment>();
    var ticks = 0;
    using (var ticked = new ManualResetEventSlim())
    {
        using (environment.RunTimer(() =>
               {
                   // Ticks after the third return at once, because the timer keeps running until
                   // it is disposed. The third tick sets the event.
                   var tick = Interlocked.Increment(ref ticks);
                   if (tick > 3) return;
                   Console.WriteLine($"tick {tick}");
                   if (tick == 3) ticked.Set();
               }, TimeSpan.Zero, TimeSpan.FromMilliseconds(100), TimerTickExecutionType.Serial))
        {
            // Waits with no timeout. When the third tick has run, the using disposes the timer.
            ticked.Wait();
        }
    }

    // Subscribed just before Exit, so this raise prints the line.
    environment.ExitEvent.Subscribe((_, _) => Console.WriteLine("exit signalled"));
    environment.Exit();

    // Disposed at the close of the enclosing block, before the core itself.
    using var scopes = core.RootTypeResolver.CreateScopes();
    var basket = scopes.TypeResolver.Resolve<IBasket>();
    // Contains is true because the basket came from this same scope.
    Console.WriteLine($"scope level {scopes.TypeResolver.Level}, contains its basket: {scopes.TypeResolver.Contains(basket)}");
}

// A folder that could not be made has no files to print.
var files = Directory.Exists(context.LogFolder) ? Directory.GetFiles(context.LogFolder, "*.log") : Array.Empty<string>();
// Sorted by path, so the category files print in a stable order after the core's disposal has run.
foreach (var file in files.OrderBy(x => x))
{
    Console.WriteLine($"{Path.GetFileName(file)}:");
    foreach (var line in File.ReadAllLines(file))
    {
        Console.WriteLine($"  {line}");
    }
}

return 0;

/// <summary>
/// Each run gets a fresh ContainerId.
/// </summary>
internal sealed class ExampleContext(string logFolder) : IApplicationContext
{
    public string LogFolder { get; } = logFolder;

    public Guid ContainerId { get; } = Guid.NewGuid();
}

internal sealed class ExampleCore(ExampleContext context) : BaseCore<ExampleContext>(context)
{
    /// <summary>
    /// The initializer must be a static method. A lambda is refused with "Method must be static".
    /// </summary>
    protected override void RegisterTypes(ITypeRegistrarEx typeRegistrar, ExampleContext applicationContext)
        => typeRegistrar.AddAssemblyUnitInitializer(ExampleModule.Register);
}

internal static class ExampleModule
{
    public static void Register(ITypeRegistrar typeRegistrar)
    {
        typeRegistrar.RegisterSingleton<IGreeter, Greeter>();
        typeRegistrar.RegisterScoped<IBasket, Basket>();
    }
}

/// <summary>
/// AutoStart makes the core create a Greeter while it is being constructed, so "greeter started" is
/// logged before any message from args.
/// </summary>
[AutoStart]
internal interface IGreeter : ISingletonResolvableObject;

internal sealed class Greeter : IGreeter
{
    /// <summary>
    /// The resolver calls this constructor and supplies the ILogService.
    /// </summary>
    [UsedByResolver]
    public Greeter(ILogService logService)
    {
        logService.ForContext("example").Info("greeter started");
    }
}

/// <summary>
/// Scoped: each scope creates its own Basket.
/// </summary>
internal interface IBasket : IScopedResolvableObject;

internal sealed class Basket : IBasket;
