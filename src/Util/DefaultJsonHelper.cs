/*
 * Wraps Newtonsoft.Json for serializing, deserializing and merging JSON. Serialize always drops
 * null properties, and camel casing and indentation are optional.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Com.Lego.Flipper.Windows.Util
{
    public class DefaultJsonHelper : IJsonHelper
    {
        public string Serialize(object obj, bool useCamelCase, bool prettyPrint)
        {
            var settings = new JsonSerializerSettings
            {
                ContractResolver = !useCamelCase
                    ? new DefaultContractResolver()
                    : new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Ignore
            };
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        }

        public T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public string Merge(string json, object mergeIn)
        {
            // Properties from mergeIn override those in json and arrays are concatenated, with
            // null values ignored. Names match case-sensitively and mergeIn keeps its .NET names,
            // so "Name" adds a key beside "name" instead of replacing it.
            JObject obj = JObject.Parse(json);
            JObject fromObject = JObject.FromObject(mergeIn);
            obj.Merge(fromObject);
            return obj.ToString();
        }
    }
}
