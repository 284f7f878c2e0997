/*
 * A Json.NET contract resolver that lets properties with non-public accessors take part in
 * serialization. Each property is marked readable when it has any getter and writable when it has
 * any setter, whatever the accessor's visibility.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Linq;
using System.Reflection;

namespace Dalrafen.Abp.SqlSugarCore
{
    /// <summary>
    /// https://github.com/JamesNK/Newtonsoft.Json/wiki/Newtonsoft.Json-9.0-Features#resolve-non-public-properties-from-serializable-objects
    /// Json序列化 解析器（针对非公开属性）
    /// </summary>
    public class NonPublicPropertiesResolver : DefaultContractResolver
    {

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty prop = base.CreateProperty(member,
                memberSerialization);
            // Fields and other non-property members keep the settings the base resolver gave them.
            if (member is not PropertyInfo pi) return prop;
            prop.Readable = (pi.GetMethod != null);
            prop.Writable = (pi.SetMethod != null);
            return prop;
        }
    }
}
