using System.Data;
using System.Text;
using Newtonsoft.Json;

namespace EVBERO.Utilities
{
    public static class DateUtils
    {
        public static readonly string[] DATE_FORMATS = { "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "dd/MM/yyyy" };
    }

    public static class DataTableHelper
    {
        // Maps each row to a T, filling the properties whose names match a column (any case).
        public static IList<T> ToList<T>(this DataTable table) where T : new()
        {
            var properties = typeof(T).GetProperties().Where(p => p.CanWrite && table.Columns.Contains(p.Name)).ToList();
            var list = new List<T>();
            foreach (DataRow row in table.Rows)
            {
                var item = new T();
                foreach (var property in properties)
                {
                    if (row[property.Name] == DBNull.Value) continue;
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(item, Convert.ChangeType(row[property.Name], type));
                }
                list.Add(item);
            }
            return list;
        }
    }

    public static class UtilitiesAPI
    {
        public static bool IsNullOrEmpty<T>(IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }
    }

    // Calls a method of an outside HTTP service: GET, or POST of the data as JSON when there is
    // data. The answer is read as JSON.
    public static class RESTAPIWrapper
    {
        private static readonly HttpClient Client = new HttpClient();

        public static async Task<T> Call<T>(string url, string methodName, string par, object data)
        {
            string address = url.TrimEnd('/') + "/" + methodName + par;
            using HttpResponseMessage response = data == null
                ? await Client.GetAsync(address)
                : await Client.PostAsync(address, new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json"));
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{methodName} answered {(int)response.StatusCode}: {body}");
            }
            return JsonConvert.DeserializeObject<T>(body);
        }
    }
}

namespace EVBERO.Utilities.CacheService.Interface
{
    public static class CacheKeyExtensions
    {
        // The key of a date is the first day of its week.
        public static string ToCacheKey(this DateTime date)
        {
            return date.Date.AddDays(-(int)date.DayOfWeek).ToString("yyyy-MM-dd");
        }

        public static string ToCacheKey(this DateTime? date)
        {
            return date.HasValue ? date.Value.ToCacheKey() : string.Empty;
        }
    }
}
