using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Daybreak.Core;
using Daybreak.IPC;
using LGLite.IPC;
using Xunit;

namespace LGLite.Tests
{
    public class IpcTests
    {
        [Fact]
        public void TheConnectorBringsTheTokenAndTheDescriptionFromTheService()
        {
            using (Fixture.StartService("--token", "token-1234", "--description", "Headset went black"))
            {
                // Each request gets its own Reply, because a Reply records only one callback and
                // signals once.
                var token = new Reply();
                var description = new Reply();
                // Joined as Program.Main joins them.
                var conn = new LogGathererIPCConnector();
                try
                {
                    // Both requests go out before any wait, so the two replies may arrive in
                    // either order.
                    conn.RequestToken(token.Callback);
                    conn.RequestDescription(description.Callback);

                    Assert.True(token.Arrives());
                    Assert.True(description.Arrives());
                    Assert.Null(token.Error);
                    // Value casts the payload to RecvPlainStringInnerData, so this also checks
                    // that the reply is a plain string.
                    Assert.Equal("token-1234", token.Value);
                    Assert.Null(description.Error);
                    Assert.Equal("Headset went black", description.Value);
                }
                finally
                {
                    conn.Destroy();
                }
            }
        }

        [Fact]
        public void ErrorNotificationsReachTheCallbackAsOafErrors()
        {
            using (Fixture.StartService("--description", "no one signed in"))
            {
                var token = new Reply();
                var unknown = new Reply();
                var conn = new LogGathererIPCConnector();
                try
                {
                    conn.RequestToken(token.Callback);
                    // A request name that the service does not register, with its callback set
                    // directly on the payload.
                    conn.SendPayloadToOaf(new SendPayload { requestName = "/no/such/request", OnRecvResponse = unknown.Callback });

                    Assert.True(token.Arrives());
                    // ErrorCode is an int, so the expected Code is cast to match.
                    Assert.Equal((int) Code.OAF_NotLoggedIn, token.Error.ErrorCode);
                    Assert.Equal(RecvPayloadTypes.NOTIFICATION, token.Received.payloadType);
                    Assert.True(unknown.Arrives());
                    Assert.Equal((int) Code.OAF_UnregisteredRequest, unknown.Error.ErrorCode);
                }
                finally
                {
                    conn.Destroy();
                }
            }

            // A notification whose message type is not valid is left undecoded, yet still an error.
            using (Fixture.StartService("--messageType", "NOTICE"))
            {
                var token = new Reply();
                var conn = new LogGathererIPCConnector();
                try
                {
                    conn.RequestToken(token.Callback);

                    Assert.True(token.Arrives());
                    // Only an error is required here, not any particular code.
                    Assert.NotNull(token.Error);
                    Assert.Equal(RecvPayloadTypes.NOTIFICATION, token.Received.payloadType);
                }
                finally
                {
                    conn.Destroy();
                }
            }
        }

        [Fact]
        public void RequestsFromManyThreadsEachGetTheirOwnReply()
        {
            using (Fixture.StartService("--token", "token-1234"))
            {
                // A thousand requests sent from pool threads through Parallel.ForEach.
                var replies = Enumerable.Range(0, 1000).Select(i => new Reply()).ToArray();
                var conn = new LogGathererIPCConnector();
                try
                {
                    Parallel.ForEach(replies, reply => conn.RequestToken(reply.Callback));

                    // Arrives(0) only polls, so SpinUntil checks all replies again and again for
                    // up to ten seconds in total.
                    Assert.True(SpinWait.SpinUntil(() => replies.All(reply => reply.Arrives(0)), 10000));
                    // A thousand distinct sequence ids show that every callback got back the very
                    // payload its own request sent.
                    Assert.Equal(replies.Length, replies.Select(reply => reply.Sent.sequenceId).Distinct().Count());
                }
                finally
                {
                    conn.Destroy();
                }
            }
        }

        [Fact]
        public void SubscribersToAPayloadTypeAlsoReceiveTheReply()
        {
            using (Fixture.StartService("--token", "token-1234"))
            {
                var own = new Reply();
                var subscriber = new Reply();
                var conn = new LogGathererIPCConnector();
                try
                {
                    // The subscriber is registered for plain-string replies before the request
                    // goes out.
                    conn.RecvPayloadEvents[RecvPayloadTypes.PLAIN_STRING] = subscriber.Callback;
                    conn.RequestToken(own.Callback);

                    Assert.True(own.Arrives());
                    Assert.True(subscriber.Arrives());
                    Assert.NotNull(own.Sent);
                    // A subscriber is not tied to a request, so it gets no sent payload.
                    Assert.Null(subscriber.Sent);
                    Assert.Equal("token-1234", subscriber.Value);
                }
                finally
                {
                    conn.Destroy();
                }
            }
        }

        [Fact]
        public void WithNoServiceTheRequestWaitsUntilALaterConnect()
        {
            Environment.SetEnvironmentVariable("OAFIPC_SOCKET", Path.Combine(Fixture.Root, "nobody-listens.sock"));
            var token = new Reply();
            var conn = new LogGathererIPCConnector();
            try
            {
                Assert.False(conn.IsConnected());
                conn.RequestToken(token.Callback);
                // The request waits unsent, so a short wait is expected to time out.
                Assert.False(token.Arrives(300));

                using (Fixture.StartService("--token", "late-token"))
                {
                    Assert.True(conn.Connect());
                    Assert.True(token.Arrives());
                    Assert.Equal("late-token", token.Value);
                }

                // The service went away: a request waits again, and a later Connect brings up a
                // new link that sends it.
                Assert.True(SpinWait.SpinUntil(() => !conn.IsConnected(), 5000));
                var again = new Reply();
                conn.RequestToken(again.Callback);
                using (Fixture.StartService("--token", "token-again"))
                {
                    Assert.True(conn.Connect());
                    Assert.True(again.Arrives());
                    Assert.Equal("token-again", again.Value);
                }
            }
            finally
            {
                // Destroy runs on a task with a five-second limit, so a Destroy that hangs fails
                // the test instead of blocking it.
                Assert.True(Task.Run(() => conn.Destroy()).Wait(5000));
            }

            var never = new LogGathererIPCConnector();
            // A connector that never connected must also be destroyed within the limit.
            Assert.True(Task.Run(() => never.Destroy()).Wait(5000));
        }

        [Fact]
        public void ALogEventReachesTheServiceAndIsAcknowledged()
        {
            using (var service = Fixture.StartService())
            {
                var ack = new Reply();
                var blank = new Reply();
                var conn = new LogGathererIPCConnector();
                try
                {
                    conn.RequestLogEvent(Lumberjack.Severity.Warning, "gather", "disk almost full", false, "", ack.Callback);
                    // Request data left null goes out as null.
                    conn.SendPayloadToOaf(new SendPayload { requestName = OafConnector.RequestPostMarauderEvent, requestData = null, OnRecvResponse = blank.Callback });

                    Assert.True(ack.Arrives());
                    Assert.Null(ack.Error);
                    // The acknowledgement is a plain string that is empty.
                    Assert.Equal("", ack.Value);
                    Assert.True(blank.Arrives());
                    Assert.Null(blank.Error);
                }
                finally
                {
                    conn.Destroy();
                }

                var printed = service.Stop();
                Assert.Contains("request /logging/logevent", printed);
                // The channel is expected to be LogGatherer whatever values were passed to
                // RequestLogEvent.
                Assert.Contains("\"log_channel\": \"LogGatherer\"", printed);
                Assert.Contains("\"log_level\": \"Warning\"", printed);
                Assert.Contains("\"description\": \"disk almost full\"", printed);
                Assert.Contains("request /post/marauder sequenceId 1: null", printed);
            }
        }
    }
}
