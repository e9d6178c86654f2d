// Stand-in for the outside Lib.NetExtension library: only the members that Common.Core calls.
using System;

namespace Lib.NetExtension.Attributes.Code;

/// <summary>
/// Marks a public type that a module exports on purpose.
/// </summary>
public sealed class ExportedTypeAttribute : Attribute
{
}
