/*
 * Builds, numbers and routes JSON requests and replies on top of a FastIPCConnection. Init stores
 * any extra payload decoders, connects, and starts a reader thread. Requests made while
 * disconnected wait in a local queue and are numbered and handed to the connection once Connect
 * succeeds. Each outgoing payload gets the next sequence id and is remembered until a reply
 * carrying that id arrives, when its own callback runs. Every received payload is also passed to
 * all callbacks registered in RecvPayloadEvents for its payloadType.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Daybreak.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Daybreak.IPC
{
    public abstract class OafConnector
    {
        public delegate void OafConnectedCallback();

        /// <summary>
        /// Subscribers keyed by payloadType; each is called with a null dataSent for every received
        /// payload of that type, whether reply or push.
        /// </summary>
        public EventMap RecvPayloadEvents = new EventMap();

        private Dictionary<string, Type> _customDecoderMap;

        /// <summary>
        /// Counter behind sequence ids: the first payload sent gets "0", the next "1", and so on.
        /// </summary>
        private int _sequenceNum;

        private IConnection<SendPayload, RecvPayload> _connection;

        /// <summary>
        /// Set by Destroy; lets the reader thread give up while it is still waiting for a
        /// connection.
        /// </summary>
        private bool _terminating;

        /// <summary>
        /// Sent payloads keyed by sequence id; an entry stays until a reply with the same id is
        /// read, and then its OnRecvResponse runs once. Senders add and the reader thread removes,
        /// so it is a concurrent map.
        /// </summary>
        private readonly ConcurrentDictionary<string, SendPayload> SentPayloads = new ConcurrentDictionary<string, SendPayload>();

        protected OafConnector()
        {

        }

        protected abstract string LogChannel { get; }

        public static readonly string RequestPostMarauderEvent = "/post/marauder";

        public static readonly string RequestLoggingEvent = "/logging/logevent";

        private static readonly RecvPayload RecvParser = new RecvPayload();

        /// <summary>
        /// Holds payloads requested before a connection exists; they get no sequence id until they
        /// are flushed.
        /// </summary>
        private readonly ConcurrentQueue<SendPayload> preConnectedPayloads = new ConcurrentQueue<SendPayload>();

        public bool IsConnected()
        {
            return _connection != null && _connection.IsConnected();
        }
        public bool Connect()
        {
            // A live connection is kept as it is; a lost one is replaced by a new connection below.
            if (_connection != null && _connection.IsConnected())
            {
                Lumberjack.SafeLog(Lumberjack.Severity.Warning, "IPC is already connected!  Aborting connection attempt.");
                return true;
            }
            // FastIPCConnection.Connect blocks until its background thread has tried once, so the
            // result is known on return.
            _connection = new FastIPCConnection<SendPayload, RecvPayload>(ProcessSegment);
            if (_connection.Connect())
            {
                // Flushed only after a successful connect, so payloads queued while disconnected
                // go out in the order they were requested.
                EmitPreConnectedPayloads();

                return true;
            }
            // Cleared on failure so a later Connect can try again with a new connection object,
            // while the reader thread keeps waiting.
            _connection = null;
            return false;
        }

        public FastIPCConnection<SendPayload, RecvPayload> GetConnection()
        {
            // The cast holds because Connect only ever stores a FastIPCConnection; the result is
            // null before a connection exists or after a failed Connect.
            return (FastIPCConnection<SendPayload, RecvPayload>)_connection;
        }

        private void EmitPreConnectedPayloads()
        {
            if (preConnectedPayloads.Count <= 0) return;

            Lumberjack.SafeLog(Lumberjack.Severity.Spam, $"EmitPreConnectedPayloads() called with {preConnectedPayloads.Count} payloads.");

            while (preConnectedPayloads.Count > 0)
            {
                SendPayload payload;
                if (!preConnectedPayloads.TryDequeue(out payload))
                    break;
                SendPayloadImmediate(payload);
            }
        }

        public void SendPayloadToOaf(SendPayload ourPayload)
        {
            if (!IsConnected())
            {
                // IsConnected is false both before Connect and after the link drops, so in either
                // case the payload waits here until the next successful Connect.
                preConnectedPayloads.Enqueue(ourPayload);

                Lumberjack.SafeLog(Lumberjack.Severity.Spam,
                    "Enqueueing IPC pre-connected payload: '" + ourPayload.PayloadToString() + "'");
            }
            else
            {
                Lumberjack.SafeLog(Lumberjack.Severity.Spam,
                    "Sending IPC payload: '" + ourPayload.PayloadToString() + "'");

                SendPayloadImmediate(ourPayload);
            }
        }

        public void SendPayloadImmediate(SendPayload payload)
        {
            // Numbering happens at send time, not at request time: three payloads queued before
            // connecting get "0", "1" and "2" when flushed, in queue order. The increment is
            // atomic, so senders on several threads never share an id.
            payload.sequenceId = (Interlocked.Increment(ref _sequenceNum) - 1).ToString();
            // Recorded before the payload is handed to the connection, so the reader thread can
            // match the reply whenever it arrives.
            SentPayloads.TryAdd(payload.sequenceId, payload);
            _connection.SendPayload(payload);
        }

        public void OafConnectionReaderCoroutine()
        {
            Lumberjack.SafeLog(Lumberjack.Severity.Debug,
                "IPC thread running; waiting for Oaf to connect.");

            // Polls every 100 ms until a connection exists and is up, or until Destroy sets
            // _terminating.
            while (_connection == null || !_connection.IsConnected())
            {
                if (_terminating)
                {
                    return;
                }
                Thread.Sleep(100);
            }
            Lumberjack.SafeLog(Lumberjack.Severity.Debug, "IPC connection established!");

            // Runs until Destroy; while the link is down it waits for a later Connect to bring up a
            // new connection.
            while (!_terminating)
            {
                // Don't hog the processor while waiting for data or for a connection
                if (!IsConnected() || _connection.GetPayloadCountInRecvBuffer() == 0)
                {
                    Thread.Sleep(100);
                    continue;
                }

                var ourRecv = _connection.PopFromRecvBuffer();
                // Another thread dequeued data before we could get it
                if (ourRecv == null)
                {
                    Thread.Sleep(100);
                    continue;
                }

                // Stays null except for NOTIFICATION payloads, which callbacks receive wrapped in
                // an OafError.
                OafError ourError = null;

                if (ourRecv.payloadType == RecvPayloadTypes.NOTIFICATION)
                {
                    // ProcessSegment decodes NOTIFICATION payloads into RecvNotificationInnerData,
                    // except when the message type is invalid: that one still counts as an error,
                    // with blank details.
                    var notification = ourRecv.payload as RecvNotificationInnerData ?? new RecvNotificationInnerData();
                    Lumberjack.SafeLog(Lumberjack.Severity.Spam,
                        $"Received IPC payload of type {notification.notificationType} ({notification.errorCode}): {notification.title}, {notification.description}");

                    ourError = new OafError(notification);
                }

                // Payloads with a missing, empty or unknown sequenceId skip this step; a matched
                // entry is removed before its callback runs, so each sent payload is answered at
                // most once.
                if (!string.IsNullOrEmpty(ourRecv.sequenceId) && SentPayloads.TryRemove(ourRecv.sequenceId, out var payloadSent))
                {
                    payloadSent.OnRecvResponse?.Invoke(payloadSent, ourRecv, ourError);
                }

                // Subscriber callbacks run after the sender's own callback, on this reader thread,
                // each with dataSent set to null.
                if (RecvPayloadEvents.InnerMap.ContainsKey(ourRecv.payloadType))
                {
                    var callbacks = RecvPayloadEvents[ourRecv.payloadType].GetInvocationList()
                        .Where(@delegate => @delegate != null);

                    foreach (var callback in callbacks.Cast<SendPayload.SendCallbackCoroutine>())
                        callback.Invoke(null, ourRecv, ourError);
                }
            }
        }

        /// <summary>
        /// Built afresh on each read from the two built-in decoders plus any passed to Init; custom
        /// keys must not repeat PLAIN_STRING or NOTIFICATION, or ToDictionary throws on the
        /// duplicate key.
        /// </summary>
        private Dictionary<string, Type> DecoderMap
        {
            get
            {
                var internalMap = new Dictionary<string, Type>
                {
                    {RecvPayloadTypes.PLAIN_STRING, typeof(RecvPlainStringInnerData)},
                    {RecvPayloadTypes.NOTIFICATION, typeof(RecvNotificationInnerData)}
                };
                if (_customDecoderMap != null)
                    internalMap = internalMap.Concat(_customDecoderMap)
                        .ToDictionary(x => x.Key, x => x.Value);
                return internalMap;
            }
        }

        public class EventMap
        {
            /// <summary>
            /// Reading an unknown type adds it with a null delegate; setting combines the given
            /// delegate onto the stored one instead of replacing it.
            /// </summary>
            public SendPayload.SendCallbackCoroutine this[string recvPayloadType]
            {
                get
                {
                    if (!InnerMap.ContainsKey(recvPayloadType))
                        InnerMap.Add(recvPayloadType, null);
                    return InnerMap[recvPayloadType];
                }
                set
                {
                    if (!InnerMap.ContainsKey(recvPayloadType))
                        InnerMap.Add(recvPayloadType, null);
                    InnerMap[recvPayloadType] += value;
                }
            }

            public Dictionary<string, SendPayload.SendCallbackCoroutine> InnerMap { get; } =
                new Dictionary<string, SendPayload.SendCallbackCoroutine>();
        }

        public void RequestMarauderEvent(string marauderEvent, Dictionary<string, object> marauderExtras,
            SendPayload.SendCallbackCoroutine callbackCoroutine = null)
        {
            // Posts marauderEvent and its extras under RequestPostMarauderEvent; the optional
            // callback receives the reply.
            SendPayloadToOaf(new SendPayload
            {
                requestName = RequestPostMarauderEvent,
                requestData = new SendMarauderEvent
                {
                    @event = marauderEvent,
                    extra = marauderExtras,
                },
                OnRecvResponse = callbackCoroutine
            });
        }

        public void RequestLogEvent(Lumberjack.Severity logLevel, string name, string message, bool consoleOnly, string stack = "",
            SendPayload.SendCallbackCoroutine callbackCoroutine = null)
        {
            // log_to_console is always true, consoleOnly is sent separately as console_only, and
            // the level is sent as the enum member's name.
            SendPayloadToOaf(new SendPayload
            {
                requestName = RequestLoggingEvent,
                requestData = new SendLoggingEvent
                {
                    log_channel = LogChannel,
                    name = name,
                    log_level = logLevel.ToString(),
                    log_to_console = true,
                    console_only = consoleOnly,
                    description = message,
                    stack = stack
                },
                OnRecvResponse = callbackCoroutine
            });
        }

        /// <summary>
        /// Runs on the connection's background thread and returns a RecvPayload in every case. When
        /// parsing fails, the messageType is not PUSH or RESPONSE, or no decoder exists for the
        /// payloadType, the result keeps a RecvBlank payload, and FastIPCConnection still queues
        /// it.
        /// </summary>
        private IConnectionPayload ProcessSegment(string s)
        {
            Lumberjack.SafeLog(Lumberjack.Severity.Spam, "Received payload from OAF: " + s);

            var recvType = new RecvPayload();
            s = s.TrimEnd('\0');

            JObject parsed;
            try
            {
                parsed = JObject.Parse(s);
            }
            catch (Exception e)
            {
                Lumberjack.SafeLog(Lumberjack.Severity.Error,
                    $"Exception parsing IPC payload!{Environment.NewLine}{e}");
                return recvType;
            }

            try
            {
                // Value<string> throws when a field holds something that cannot convert to a
                // string; the catch turns that into an early return.
                recvType.messageType = parsed.Value<string>("messageType");
                recvType.payloadType = parsed.Value<string>("payloadType");
                recvType.timestamp = parsed.Value<string>("timestamp");
                recvType.sequenceId = parsed.Value<string>("sequenceId");
            }
            catch (Exception e)
            {
                Lumberjack.SafeLog(Lumberjack.Severity.Error,
                    $"Invalid IPC outer response format '{s}'!{Environment.NewLine}{e}");
                return recvType;
            }

            if (!RecvMessageTypes.IsValidType(recvType.messageType)) return recvType;

            if (!DecoderMap.ContainsKey(recvType.payloadType)) return recvType;

            var payloadJson = parsed.Value<JObject>("payload");
            // The payload object is reserialized and then deserialized into the type mapped to
            // payloadType; for example, NOTIFICATION becomes RecvNotificationInnerData.
            recvType.payload = (RecvInnerDataBase) JsonConvert.DeserializeObject(payloadJson.ToString(),
                DecoderMap[recvType.payloadType]);

            return recvType;
        }

        public void Destroy()
        {
            // Set first so that a reader still waiting for a connection returns instead of waiting
            // on.
            _terminating = true;

            _connection?.Destroy();
        }

        protected void Init(Dictionary<string, Type> decoderMap = null)
        {
            // Stored before Connect, because replies are decoded on the connection thread as soon
            // as the link is up.
            _customDecoderMap = decoderMap;

            Connect();

            // The reader starts even when Connect failed; it keeps waiting until a later Connect
            // succeeds or Destroy is called.
            var oafConnectionReader = new Thread(OafConnectionReaderCoroutine);
            oafConnectionReader.Start();
        }
    }
}
