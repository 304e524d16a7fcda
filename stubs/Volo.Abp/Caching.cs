// Stand-in for ABP (Volo.Abp.Caching, Volo.Abp.Data), written for this project: the typed distributed cache over
// Microsoft's IDistributedCache (the key as given, a string as its plain UTF-8 text, so another program can
// write it), and extra properties.
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;

namespace Volo.Abp.Caching
{
    public interface IDistributedCache<TCacheItem> where TCacheItem : class
    {
        Task<TCacheItem> GetAsync(string key);
    }

    public class DistributedCache<TCacheItem>(IDistributedCache cache) : IDistributedCache<TCacheItem> where TCacheItem : class
    {
        public async Task<TCacheItem> GetAsync(string key)
        {
            var bytes = await cache.GetAsync(key);
            if (bytes == null)
            {
                return null;
            }
            return typeof(TCacheItem) == typeof(string) ? (TCacheItem)(object)Encoding.UTF8.GetString(bytes) : JsonSerializer.Deserialize<TCacheItem>(bytes);
        }
    }
}

namespace Volo.Abp.Data
{
    public interface IHasExtraProperties
    {
        Dictionary<string, object> ExtraProperties { get; }
    }

    public static class HasExtraPropertiesExtensions
    {
        public static TSource SetProperty<TSource>(this TSource source, string name, object value) where TSource : IHasExtraProperties
        {
            source.ExtraProperties[name] = value;
            return source;
        }
    }
}
