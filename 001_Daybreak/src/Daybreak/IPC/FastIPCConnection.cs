/*
 * Runs a native IPC link on a background thread and buffers traffic in both directions through two
 * concurrent queues. Connect starts the thread and blocks until it has made one connection
 * attempt. After a successful attempt, the thread loops every 10 ms: it drains every pending reply
 * through the parser into the receive queue, then flushes the send queue to the plugin. Callers
 * only enqueue outgoing payloads and dequeue parsed incoming ones. Destroy flushes, disconnects,
 * waits for the thread to end, then tears the plugin down.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Daybreak.Core;

namespace Daybreak.IPC
{
    public class FastIPCConnection<TSend, TRecv> : IConnection<TSend, TRecv> where TSend : IConnectionPayload where TRecv : IConnectionPayload
    {
        public delegate void ConnectionLost();

        /// <summary>
        /// Turns one raw reply string into a payload; PollFastIPC drops results that are null or
        /// are not TRecv.
        /// </summary>
        public delegate IConnectionPayload ProcessSegment(string segment);

        /// <summary>
        /// The background thread sets this on every exit path of its connection attempt, so Connect
        /// waits only for that one attempt.
        /// </summary>
        private readonly ManualResetEvent _didAttemptConnection = new ManualResetEvent(false);
        private readonly ProcessSegment _parser;
        private readonly ConcurrentQueue<TRecv> _recvQueue;
        private readonly ConcurrentQueue<TSend> _sendQueue;
        private readonly Thread _thread;
        /// <summary>
        /// The background thread writes this before setting the event, and Connect reads it after
        /// the wait.
        /// </summary>
        private bool connectionResult;

        public FastIPCConnection(ProcessSegment parser)
        {
            _parser = parser;
            _recvQueue = new ConcurrentQueue<TRecv>();
            _sendQueue = new ConcurrentQueue<TSend>();
            _thread = new Thread(ThreadLoop)
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal
            };
        }

        public event ConnectionLost OnConnectionLost;

        public bool Connect()
        {
            // We have to Connect() from the background thread.
            _thread.Start();
            _didAttemptConnection.WaitOne();
            return connectionResult;
        }

        public bool IsConnected()
        {
            return OafIpcPlugin.IsConnected();
        }

        /// <summary>
        /// Always reports true because the payload is only queued; the background loop sends it on
        /// its next pass, or Destroy does.
        /// </summary>
        public bool SendPayload(TSend payload)
        {
            _sendQueue.Enqueue(payload);
            return true;
        }

        public TRecv PopFromRecvBuffer()
        {
            TRecv payload;
            // Returns default(TRecv), which is null for reference types, when the queue is empty.
            return _recvQueue.TryDequeue(out payload) ? payload : default(TRecv);
        }

        public int GetPayloadCountInRecvBuffer()
        {
            return _recvQueue.Count;
        }

        public void Destroy()
        {
            if (OafIpcPlugin.IsConnected())
            {
                // Queued payloads are flushed before disconnecting, because once the link drops
                // the loop stops sending.
                SendQueue();
                OafIpcPlugin.Disconnect();
            }

            // Waits for the loop to see the disconnect and exit before the plugin is destroyed
            // underneath it.
            _thread.Join();

            OafIpcPlugin.Destroy();

            Lumberjack.SafeLog(Lumberjack.Severity.Debug, "IPC connection destroyed.");
        }

        public int GetServerProcessId()
        {
            return OafIpcPlugin.GetServerProcessId();
        }

        private void PollFastIPC()
        {
            OafIpcPlugin.ReplyType result;
            int code;
            string message;
            // Drains every reply pending in the plugin in one pass; a ReplyType of Empty ends the
            // loop.
            while ((result = OafIpcPlugin.GetReply(out message, out code)) != OafIpcPlugin.ReplyType.Empty)
                switch (result)
                {
                    case OafIpcPlugin.ReplyType.Message:
                        var payload = _parser(message);
                        if (payload is TRecv recvPayload) _recvQueue.Enqueue(recvPayload);
                        break;
                    case OafIpcPlugin.ReplyType.ConnectionClose:
                        Lumberjack.SafeLog(Lumberjack.Severity.Debug, $"Received IPC close code '{code}'.");
                        break;
                    case OafIpcPlugin.ReplyType.Error:
                        Lumberjack.SafeLog(Lumberjack.Severity.Error, "IPC error!");
                        break;
                    default:
                        Lumberjack.SafeLog(Lumberjack.Severity.Error, $"Received invalid IPC reply of type '{result}'.");
                        break;
                }
        }

        private void ThreadLoop(object obj)
        {
            try
            {
                Dacl.AddQueryLimitedInformationPerm();

                connectionResult = OafIpcPlugin.ConnectLoosePerms();
                if (!connectionResult)
                {
                    Lumberjack.SafeLog(Lumberjack.Severity.Warning, "IPC connection attempt failed!");
                    _didAttemptConnection.Set();
                    return;
                }

                Lumberjack.SafeLog(Lumberjack.Severity.Debug, "IPC connection opened.");

                _didAttemptConnection.Set();

                // Runs until the plugin reports the link down; OnConnectionLost is then raised on
                // this background thread, but not when an exception ends the loop.
                while (IsConnected())
                {
                    PollFastIPC();
                    SendQueue();

                    Thread.Sleep(10);
                }

                OnConnectionLost?.Invoke();
            }
            catch (Exception e)
            {
                // Set again here so that an exception thrown before the first Set still releases
                // Connect, which then returns connectionResult as last written.
                _didAttemptConnection.Set();
                Lumberjack.SafeLog(Lumberjack.Severity.Error, $"IPC thread loop exception!{Environment.NewLine}{e}");
            }
        }

        private void SendQueue()
        {
            // The lock keeps this loop and Destroy from sending at the same time, so payloads
            // leave in queue order.
            lock (_sendQueue)
            {
                while (_sendQueue.Count > 0)
                {
                    TSend payload;
                    if (!_sendQueue.TryDequeue(out payload)) break;
                    OafIpcPlugin.Send(payload.PayloadToString());
                }
            }
        }
    }
}
