/*
 * Describes outgoing requests: a SendPayload envelope holding the request name, a sequence id and
 * inner request data, which serializes to one JSON object with the inner data nested.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Daybreak.IPC
{
    public class SendPayload : Payload
    {
        public string requestName;

        // Callbacks
        [JsonIgnore] public SendCallbackCoroutine OnRecvResponse;

        public SendInnerDataBase requestData = new SendBlank();

        /// <summary>
        /// Placeholder until OafConnector.SendPayloadImmediate overwrites it with the next counter
        /// value.
        /// </summary>
        public string sequenceId = "0";

        /// <summary>
        /// error is non-null only for NOTIFICATION payloads; dataSent is null when the callback
        /// runs as a RecvPayloadEvents subscriber.
        /// </summary>
        public delegate void SendCallbackCoroutine(SendPayload dataSent, RecvPayload dataReceived,
            OafError error);
    }

    public abstract class SendInnerDataBase : Payload
    {
    }

    public class SendBlank : SendInnerDataBase
    {
    }

    public class SendMarauderEvent : SendInnerDataBase
    {
        public string @event = "";
        public Dictionary<string, object> extra = new Dictionary<string, object>();
    }

    public class SendLoggingEvent : SendInnerDataBase
    {
        public string log_level = "";
        public string description = "";
        public string stack = "";
        public bool log_to_console = true;
        public bool console_only = true;
        public string log_channel = "";
        public string name = "";
    }

    public class SendGatekeeperDataFetchPayload : SendInnerDataBase
    {
        public string[] projects;
    }
}
