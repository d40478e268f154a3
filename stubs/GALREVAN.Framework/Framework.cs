// Stand-in for the rest of GALREVAN.Framework that the OrderService code calls (the maker's framework, not served):
// the cache service, the request's user and the Hangfire filter attribute.
using Microsoft.Extensions.Caching.Memory;

namespace GALREVAN.Framework.Cache
{
    public interface ICacheService
    {
        T? Get<T>(string key);

        void Set<T>(string key, T value);

        void Remove(string key);
    }

    public class MemoryCacheService : ICacheService
    {
        private readonly IMemoryCache _memoryCache;

        public MemoryCacheService(IMemoryCache memoryCache)
        {
            _memoryCache = memoryCache;
        }

        public T? Get<T>(string key) => _memoryCache.Get<T>(key);

        public void Set<T>(string key, T value) => _memoryCache.Set(key, value);

        public void Remove(string key) => _memoryCache.Remove(key);
    }
}

namespace GALREVAN.Framework.Business
{
    public class RequestUser
    {
        public Guid Id { get; set; }
    }
}

namespace GALREVAN.Framework.Hangfire
{
    /// <summary>
    /// Marks a job that the host's Hangfire server must not queue twice; the server reads it, the job ignores it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DisableMultipleQueuedItemsFilter : Attribute
    {
    }
}
