// Stand-in for the outside Lib.NetExtension library: only the members that Common.Core calls.
using System;
using System.Threading;

namespace Lib.NetExtension.Misc;

/// <summary>
/// Dispose acts once: it marks the object disposed, then calls Dispose(true).
/// </summary>
public abstract class DisposableObject : IDisposable
{
    private int _disposed;

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }

    protected void CheckIsNotDisposed()
    {
        if (IsDisposed) throw new ObjectDisposedException(GetType().Name);
    }
}
