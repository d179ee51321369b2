using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Foundation.Common.Serialization
{
    /// <summary>
    /// JSON reading with Newtonsoft.Json.
    /// </summary>
    public static class ObjectFormatter
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Converters = { new PlainObjectConverter() }
        };

        /// <summary>
        /// Where the target type leaves a value as object, a JSON object becomes a
        /// Dictionary&lt;string, object&gt;, an array a List&lt;object&gt;, and a scalar its plain value.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);

        private sealed class PlainObjectConverter : JsonConverter
        {
            public override bool CanWrite => false;

            public override bool CanConvert(Type objectType) => objectType == typeof(object);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
                => ToPlain(JToken.Load(reader));

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
                => throw new NotSupportedException();

            private static object ToPlain(JToken token)
            {
                switch (token)
                {
                    case JObject obj:
                        return obj.Properties().ToDictionary(p => p.Name, p => ToPlain(p.Value));
                    case JArray array:
                        return array.Select(ToPlain).ToList();
                    default:
                        return ((JValue)token).Value;
                }
            }
        }
    }
}
