/*
 * Registration lifetimes: new per resolve, one per container, or one per scope.
 */
namespace Common.Define.Services.Resolver;

public enum LifeTimeMode
{
    Transient,
    Singleton,
    Scoped
}
