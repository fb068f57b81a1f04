/*
 * Abstraction for looking up registered services by their type.
 */
namespace Core.IoCContainer
{
    public interface IDependencyService
    {
        T Get<T>() where T : class;
    }
}
