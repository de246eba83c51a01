using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Model
{
    /// <summary>
    /// Saves objects, contexts among them, as JSON. A context keeps its plain values (text, numbers,
    /// dates, flags) with their types; streams and other live objects are not kept.
    /// </summary>
    public static class JsonExtensions
    {
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new ContextConverter() } });

        public static void ToJson(this object value, Stream stream)
        {
            using (var writer = new StreamWriter(stream))
                Serializer.Serialize(writer, value);
        }

        public static T FromJson<T>(this Stream stream)
        {
            using (var reader = new JsonTextReader(new StreamReader(stream)))
                return Serializer.Deserialize<T>(reader);
        }

        private class ContextConverter : JsonConverter<Context>
        {
            public override void WriteJson(JsonWriter writer, Context context, JsonSerializer serializer)
            {
                var variables = new JObject();
                foreach (var pair in context.Dictionary)
                {
                    var value = pair.Value.Value;
                    if (value != null && (value.GetType().IsPrimitive || value is string || value is DateTime || value is decimal))
                        variables[pair.Key] = new JObject { ["type"] = value.GetType().FullName, ["value"] = JToken.FromObject(value) };
                }
                var json = new JObject { ["variables"] = variables };
                if (context.ParentScope != null)
                    json["parent"] = JObject.FromObject(context.ParentScope, serializer);
                json.WriteTo(writer);
            }

            public override Context ReadJson(JsonReader reader, Type objectType, Context existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                var json = JObject.Load(reader);
                var context = new Context(json["parent"]?.ToObject<Context>(serializer));
                foreach (var variable in ((JObject)json["variables"]).Properties())
                    context.SetValue(variable.Name, variable.Value["value"].ToObject(Type.GetType((string)variable.Value["type"])));
                return context;
            }
        }
    }
}
