// Stand-in for the outside Lib.NetExtension library: only the members that Common.Core calls.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Lib.NetExtension.Misc.Events;

public interface IEvent<T>
{
    void Subscribe(EventHandler<T> handler);
}

public interface IEventRaiseable<T> : IEvent<T>
{
    void Raise(object sender, T args);
}

/// <summary>
/// Holds its handlers' targets weakly: a handler whose target was collected is dropped; a static
/// handler stays.
/// </summary>
public sealed class WeakReferencedEvent<T> : IEventRaiseable<T>
{
    private readonly List<(WeakReference? Target, MethodInfo Method)> _handlers = new();

    public void Subscribe(EventHandler<T> handler)
    {
        lock (_handlers)
        {
            _handlers.Add((handler.Target == null ? null : new WeakReference(handler.Target), handler.Method));
        }
    }

    public void Raise(object sender, T args)
    {
        var calls = new List<EventHandler<T>>();
        lock (_handlers)
        {
            _handlers.RemoveAll(x => x.Target != null && !x.Target.IsAlive);
            foreach (var (weakTarget, method) in _handlers)
            {
                var target = weakTarget?.Target;
                if (weakTarget == null || target != null)
                {
                    calls.Add((EventHandler<T>)Delegate.CreateDelegate(typeof(EventHandler<T>), target, method));
                }
            }
        }

        // Called outside the lock, so a handler may subscribe.
        calls.ForEach(x => x(sender, args));
    }
}
