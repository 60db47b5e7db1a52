/*
 * Serializes every payload type to JSON through one custom converter registered in the shared
 * serializer settings. PayloadToString hands the object to Json.NET, which picks PayloadConverter
 * for any Payload. The converter writes each public field by name, and for fields that are
 * themselves payloads it embeds their own PayloadToString output, so nested data follows the same
 * rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Daybreak.IPC
{
    internal class PayloadConverter : JsonConverter
    {
        private readonly Type[] _convertTypes = {typeof(Payload)};

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var payload = (Payload) value;
            writer.WriteStartObject();
            foreach (var fieldInfo in payload.GetType().GetFields())
            {
                // Fields marked JsonIgnore, such as callback delegates, are left out.
                if (fieldInfo.GetCustomAttributes(typeof(JsonIgnoreAttribute), false).Length > 0) continue;

                if (fieldInfo.FieldType == typeof(Payload) || fieldInfo.FieldType.IsSubclassOf(typeof(Payload)))
                {
                    // A nested payload left null is written as null, like any other null field.
                    var s = ((Payload) fieldInfo.GetValue(payload))?.PayloadToString() ?? "null";
                    writer.WritePropertyName(fieldInfo.Name);
                    writer.WriteRawValue(s);
                }
                else
                {
                    writer.WritePropertyName(fieldInfo.Name);
                    // Each value is serialized on its own with the shared settings, so a null
                    // field is still written, as null.
                    writer.WriteRawValue(
                        JsonConvert.SerializeObject(fieldInfo.GetValue(payload), Payload.SerializerSettings));
                }
            }

            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Reading returns the raw JToken rather than a payload object.
            return JToken.Load(reader);
        }

        public override bool CanConvert(Type objectType)
        {
            return _convertTypes.Any(t => t == objectType) ||
                   _convertTypes.Any(objectType.IsSubclassOf);
        }
    }

    public abstract class Payload : IConnectionPayload
    {
        public static JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Auto,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Converters = new List<JsonConverter>
            {
                new PayloadConverter()
            }
        };

        /// <summary>
        /// The base implementation returns null.
        /// </summary>
        public virtual IConnectionPayload StringToPayload(string s)
        {
            return null;
        }

        public virtual string PayloadToString()
        {
            return JsonConvert.SerializeObject(this, SerializerSettings);
        }
    }
}
