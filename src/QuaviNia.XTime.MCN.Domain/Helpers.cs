using System.Linq.Expressions;
using System.Text.Json;
using QuaviNia.XTime.Enum;

namespace QuaviNia.XTime
{
    /// <summary>The answer of the services that report failures in the answer instead of throwing.</summary>
    public class ResponseData<T>
    {
        public ResponseStatus Status { get; set; }

        public string Message { get; set; }

        public T Data { get; set; }
    }
}

namespace QuaviNia.XTime.Helper
{
    public static class JsonHelper
    {
        public static string SerializeObject(object value) => JsonSerializer.Serialize(value);

        public static T Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json);
    }

    public static class ListHelper
    {
        /// <summary>Whether the two lists hold the same elements, in any order.</summary>
        public static bool EqualList<T>(List<T> first, List<T> second)
        {
            return first.Count == second.Count && first.All(second.Contains);
        }
    }
}

namespace QuaviNia.XTime.Common.Extensions
{
    public static class QueryableExtensions
    {
        public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> queryable, Expression<Func<T, bool>> predicate)
        {
            return Task.FromResult(queryable.FirstOrDefault(predicate));
        }
    }
}
