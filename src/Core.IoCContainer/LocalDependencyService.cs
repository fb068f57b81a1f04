/*
 * Resolves services from the static IoCContainer provider, throwing when a type is unregistered.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Core.IoCContainer
{
    public class LocalDependencyService : IDependencyService
    {
        public T Get<T>() where T : class
        {
            return IoCContainer.Container.GetRequiredService<T>();
        }
    }
}
