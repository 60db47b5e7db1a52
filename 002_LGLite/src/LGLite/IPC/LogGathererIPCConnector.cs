/*
 * Wraps two request-reply calls to the local service on top of the base connector. Each public
 * method builds a payload holding an endpoint path, an empty SendBlank body and the caller's
 * callback, then hands it to the base class to send. The reply therefore arrives later through
 * that callback rather than as a return value. Init runs inside the constructor, so it has always
 * been called before either request method can be reached. Neither request carries any data.
 */
namespace LGLite.IPC
{

    /// <summary>
    /// Handles IPC communication with the LogGatherer
    /// </summary>
    class LogGathererIPCConnector : Daybreak.IPC.OafConnector
    {
        /// <summary>
        /// The endpoint for requesting a token to submit bug reporter logs.
        /// </summary>
        static readonly string RequestTokenEndpoint = "/auth/gettoken";
        /// <summary>
        /// The endpoint for requesting a description of the bug passed in on the command line.
        /// </summary>
        static readonly string RequestDescriptionEndpoint = "/bug_reporter/get_bug_info";

        protected override string LogChannel => "LogGatherer";

        public LogGathererIPCConnector()
        {
            Init(null /* no handlers */);
        }

        /// <summary>
        /// Requests a token to submit bug reporter logs. The response will be passed to the passed-in
        /// coroutine.
        /// </summary>
        /// <param name="callbackCoroutine">The callback to invoke once a response to our request
        /// has been received.</param>
        public void RequestToken(Daybreak.IPC.SendPayload.SendCallbackCoroutine callbackCoroutine)
        {
            // Each call builds its own payload object, so every request carries the callback that
            // was passed with it.
            var payload = new Daybreak.IPC.SendPayload
            {
                requestName = RequestTokenEndpoint,
                requestData = new Daybreak.IPC.SendBlank(),
                OnRecvResponse = callbackCoroutine
            };
            SendPayloadToOaf(payload);
        }

        /// <summary>
        /// Requests the description of the bug that was passed in on the command line.
        /// </summary>
        /// <param name="callbackCoroutine">The callback to invoke once a response to our request
        /// has been received.</param>
        public void RequestDescription(Daybreak.IPC.SendPayload.SendCallbackCoroutine callbackCoroutine)
        {
            // Same shape as RequestToken and only the endpoint differs, so this callback must
            // expect the bug-info reply rather than a token.
            var payload = new Daybreak.IPC.SendPayload
            {
                requestName = RequestDescriptionEndpoint,
                requestData = new Daybreak.IPC.SendBlank(),
                OnRecvResponse = callbackCoroutine
            };
            SendPayloadToOaf(payload);
        }
    }
}
