/*
 * Extends ITypeRegistrar with a hook that takes a registration callback.
 */
using System;
using Common.Define.Services.Resolver;

namespace Common.Core
{
    public interface ITypeRegistrarEx : ITypeRegistrar
    {
        void AddAssemblyUnitInitializer(Action<ITypeRegistrar> registration);
    }
}
