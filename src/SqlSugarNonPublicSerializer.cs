using Newtonsoft.Json;
using SqlSugar;

namespace Dalrafen.Abp.SqlSugarCore
{
    /// <summary>
    /// SqlSugar's JSON columns (ExtraProperties) on Newtonsoft.Json; properties with non-public setters
    /// round-trip through <see cref="NonPublicPropertiesResolver"/>.
    /// </summary>
    public class SqlSugarNonPublicSerializer : ISerializeService
    {
        private static readonly JsonSerializerSettings Settings = new()
        {
            ContractResolver = new NonPublicPropertiesResolver()
        };

        public string SerializeObject(object? value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        public object? DeserializeObject(string value, Type type)
        {
            return JsonConvert.DeserializeObject(value, type, Settings);
        }
    }
}
