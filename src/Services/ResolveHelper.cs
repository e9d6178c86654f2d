/*
 * Resolves, and so starts, every registered type that carries AutoStartAttribute and passes
 * IsTypeOrDerivedType for T. Types are taken in the order GetAllRegisteredTypes returns them. A
 * failure goes to the error handler when one is given; otherwise it is rethrown, and later types
 * are not started.
 */
using System;
using System.Reflection;
using Common.Define.Services;
using Common.Define.Services.Resolver;
using Lib.NetExtension.Attributes.Code;
using Lib.NetExtension.Extensions;

namespace Common.Core.Services;

[ExportedType]
public static class ResolveHelper
{
    public static void AutoStartServices<T>(this ITypeResolver typeResolver, Action<Type, Exception>? errorHandler) where T:IResolvableObject
    {
        foreach (Type type in typeResolver.GetAllRegisteredTypes())
        {
            if (type.GetCustomAttribute(typeof(AutoStartAttribute)) != null)
            {
                try
                {
                    if (type.IsTypeOrDerivedType(typeof(T)))
                    {
                        typeResolver.Resolve(type);
                    }
                }
                catch (Exception e)
                {
                    if (errorHandler != null)
                    {
                        errorHandler(type, e);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }
    }
}
