/*
 * Defines the string constants that name message, payload and notification kinds, and the shapes
 * that received payloads are decoded into. Each IsValidType reflects over its own class's public
 * string constants, so adding a constant widens what it accepts. A RecvPayload holds the outer
 * fields read by ProcessSegment plus an inner payload that stays RecvBlank unless a decoder
 * matched.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Daybreak.IPC
{
    public class RecvMessageTypes
    {
        public const string PUSH = nameof(PUSH);

        public const string RESPONSE = nameof(RESPONSE);

        public static bool IsValidType(string type)
        {
            // Contains compares exactly, so for example "PUSH" passes and "push" does not.
            var typesStringed = typeof(RecvMessageTypes).GetFields()
                .Where(f => f.FieldType == typeof(string))
                .Select(f => (string) f.GetRawConstantValue());
            return typesStringed.Contains(type);
        }
    }

    public class RecvPayloadTypes
    {
        public const string PLAIN_STRING = nameof(PLAIN_STRING);

        public const string NOTIFICATION = nameof(NOTIFICATION);

        public static bool IsValidType(string type)
        {
            var typesStringed = typeof(RecvPayloadTypes).GetFields()
                .Where(f => f.FieldType == typeof(string))
                .Select(f => (string) f.GetRawConstantValue());
            return typesStringed.Contains(type);
        }
    }

    public class RecvNotificationTypes
    {
        public const string FATAL_ERROR = nameof(FATAL_ERROR);

        public const string ERROR = nameof(ERROR);

        public const string WARNING = nameof(WARNING);

        public const string INFO = nameof(INFO);

        public const string RESTART_APP = nameof(RESTART_APP);

        public const string ACCESS_TOKEN_EXPIRED = nameof(ACCESS_TOKEN_EXPIRED);

        public const string DRIVER_INSTALL_REQUIRED = nameof(DRIVER_INSTALL_REQUIRED);

        public static bool IsValidType(string type)
        {
            var typesStringed = typeof(RecvNotificationTypes).GetFields()
                .Where(f => f.FieldType == typeof(string))
                .Select(f => (string) f.GetRawConstantValue());
            return typesStringed.Contains(type);
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class RecvPayload : Payload
    {
        [JsonProperty] public string messageType = "";

        /// <summary>
        /// ProcessSegment replaces this with the decoded inner object; it stays RecvBlank
        /// otherwise.
        /// </summary>
        [JsonIgnore] public RecvInnerDataBase payload = new RecvBlank();

        [JsonProperty("payload")] private JObject payloadJson = new JObject();

        [JsonProperty] public string payloadType = "";

        [JsonProperty] public string timestamp = "";

        /// <summary>
        /// Matched against SendPayload.sequenceId to find the request this payload answers; stays
        /// empty when the JSON could not be parsed.
        /// </summary>
        [JsonProperty] public string sequenceId = "";
    }

    public abstract class RecvInnerDataBase : Payload
    {
    }

    internal class RecvBlank : RecvInnerDataBase
    {
    }

    public class RecvNotificationInnerData : RecvInnerDataBase
    {
        /// <summary>
        /// Json.NET fills these by field name; any key absent from the JSON leaves its field at
        /// string.Empty.
        /// </summary>
        public string description = string.Empty;
        public string notificationType = string.Empty;
        public string title = string.Empty;
        public string errorCode = string.Empty;
        public string stackTrace = string.Empty;
    }

    public class RecvPlainStringInnerData : RecvInnerDataBase
    {
        public string value = string.Empty;
    }
}
