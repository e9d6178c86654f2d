/*
 * A resolution failure whose message reads "<message>: <type>".
 */
using System;

namespace Common.Define.Services.Resolver;

public sealed class TypeResolverFailedToResolveTypeException : Exception
{
    public TypeResolverFailedToResolveTypeException(Type type, string message)
        : base($"{message}: {type}")
    {
    }
}
