// Stand-in for the outside Lib.NetExtension library: only the members that Common.Core calls.
using System;

namespace Lib.NetExtension.Helpers;

/// <summary>
/// Keeps the error callback that the library's own helpers log through.
/// </summary>
public static class LogHelper
{
    public static Action<string, Exception>? Error { get; private set; }

    public static void Initialize(Action<string, Exception> error)
    {
        Error = error;
    }
}
