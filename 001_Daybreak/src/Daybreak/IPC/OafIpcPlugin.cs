/*
 * Exposes the OafIpc.dll exports to the rest of the IPC code as plain static calls, each wrapper
 * forwarding straight to the matching cdecl import.
 */
using System.Runtime.InteropServices;

namespace Daybreak.IPC
{
    internal static class OafIpcPlugin
    {
        private const string pluginName = "OafIpc.dll";

        public static bool Connect()
        {
            return OAFIPC0100.OafIpc_Connect();
        }

        public static bool ConnectLoosePerms()
        {
            return OAFIPC0100.OafIpc_ConnectLoosePerms();
        }

        public static void Disconnect()
        {
            OAFIPC0100.OafIpc_Disconnect();
        }

        public static void Destroy()
        {
            OAFIPC0100.OafIpc_Destroy();
        }

        public static bool IsConnected()
        {
            return OAFIPC0100.OafIpc_IsConnected();
        }

        public static void Send(string message)
        {
            OAFIPC0100.OafIpc_Send(message);
        }

        public static int GetServerProcessId()
        {
            return OAFIPC0100.OafIpc_GetServerProcessId();
        }

        /// <summary>
        /// message and code are filled by the native side; which one matters depends on the
        /// returned ReplyType, as PollFastIPC reads message for Message and code for
        /// ConnectionClose.
        /// </summary>
        public static ReplyType GetReply(out string message, out int code)
        {
            return OAFIPC0100.OafIpc_GetReply(out message, out code);
        }

        /// <summary>
        /// Values must match the numbers the native GetReply returns; Empty, 0, means no reply is
        /// pending and ends the polling loop.
        /// </summary>
        public enum ReplyType
        {
            Error = -1,

            Empty,

            Message,

            ConnectionClose
        }

        /// <summary>
        /// Bool results are marshalled as one byte (I1) instead of the default four-byte Win32
        /// BOOL.
        /// </summary>
        private static class OAFIPC0100
        {
            [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.I1)]
            public static extern bool OafIpc_Connect();

            [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.I1)]
            public static extern bool OafIpc_ConnectLoosePerms();

            [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
            public static extern void OafIpc_Disconnect();

            [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
            public static extern void OafIpc_Destroy();

            [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.I1)]
            public static extern bool OafIpc_IsConnected();

            /// <summary>
            /// With no CharSet given, the string is marshalled as an ANSI char pointer.
            /// </summary>
            [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
            public static extern void OafIpc_Send(string message);

            /// <summary>
            /// The reply text arrives as a BSTR, which the marshaller copies into a managed string
            /// and then frees.
            /// </summary>
            [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
            public static extern ReplyType OafIpc_GetReply([MarshalAs(UnmanagedType.BStr)] out string message,
                out int code);

            [DllImport(pluginName,
                CallingConvention = CallingConvention.Cdecl)]
            public static extern int OafIpc_GetServerProcessId();
        }
    }
}
