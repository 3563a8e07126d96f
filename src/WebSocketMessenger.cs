/*
 * Routes outgoing text to the two socket endpoints, /code and /error, on the server passed to
 * Initialize. When no client is connected to /error, messages for it are queued under a lock and
 * later replayed by FlushPendingErrorMessages. Messages for /code go only to clients connected at
 * that moment. SendToError and SendToCode swallow exceptions from the server, and the other
 * senders build on them.
 */
using System.Collections.Generic;
using System.Text.Json;
using WebSocketSharp.Server;

namespace tormemex.WebSocket
{
    public static class WebSocketMessenger
    {
        private static WebSocketServer _server;
        /// <summary>
        /// Holds already-formatted error text while /error has no sessions; Shutdown clears it.
        /// </summary>
        private static readonly Queue<string> PendingErrorMessages = new Queue<string>();
        private static readonly object PendingLock = new object();

        public static void Initialize(WebSocketServer server)
        {
            _server = server;
        }

        public static void Shutdown()
        {
            _server = null;
            lock (PendingLock)
            {
                PendingErrorMessages.Clear();
            }
        }

        public static void CloseSession(string path, string sessionId)
        {
            _server?.WebSocketServices[path]?.Sessions.CloseSession(sessionId);
        }

        public static bool HasErrorClients()
        {
            try
            {
                // Any exception from the service lookup or the session count is treated as having
                // no clients.
                var errorSrv = _server?.WebSocketServices["/error"];
                return errorSrv != null && errorSrv.Sessions.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        public static void SendToError(string message)
        {
            try
            {
                var errorSrv = _server?.WebSocketServices["/error"];
                // With no server, or no connected error client, the message is queued for a later
                // flush instead of being discarded.
                if (errorSrv == null || errorSrv.Sessions.Count == 0)
                {
                    lock (PendingLock)
                    {
                        PendingErrorMessages.Enqueue(message);
                    }
                    DalrevoDebugLog.Write("error-queued", message);
                    return;
                }

                errorSrv.Sessions.Broadcast(message);
                DalrevoDebugLog.Write("error", message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes one message at a time and releases the lock before each broadcast, so other
        /// senders are not held during network I/O. A failed broadcast puts the message back at the
        /// tail of the queue and ends the flush, so on the next flush it comes after any messages
        /// queued since.
        /// </summary>
        public static void FlushPendingErrorMessages()
        {
            if (!HasErrorClients()) return;

            while (true)
            {
                string queued;
                lock (PendingLock)
                {
                    if (PendingErrorMessages.Count == 0) return;
                    queued = PendingErrorMessages.Dequeue();
                }

                try
                {
                    var errorSrv = _server?.WebSocketServices["/error"];
                    // If the server has gone between the client check and this lookup, errorSrv is
                    // null and the message is neither sent nor requeued.
                    errorSrv?.Sessions.Broadcast(queued);
                    DalrevoDebugLog.Write("error-flush", queued);
                }
                catch
                {
                    lock (PendingLock)
                    {
                        PendingErrorMessages.Enqueue(queued);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Nothing is queued for /code, so a broadcast with no clients reaches no one.
        /// </summary>
        public static void SendToCode(string message)
        {
            try
            {
                var codeSrv = _server?.WebSocketServices["/code"];
                codeSrv?.Sessions.Broadcast(message);
            }
            catch
            {
            }
        }

        public static void SendInfoToCode(string message)
        {
            SendToCode(DalrevoWireProtocol.FormatInfo(message));
        }

        public static void SendDataToCode(string message)
        {
            SendToCode(DalrevoWireProtocol.FormatData(message));
        }

        public static void SendErrorToCode(string message)
        {
            SendToCode(DalrevoWireProtocol.FormatError(message));
        }

        public static void SendErrorToErrorChannel(string message)
        {
            SendToError(DalrevoWireProtocol.FormatError(message));
        }

        /// <summary>
        /// Builds a JSON object with type and message properties. Only the channel names "error"
        /// and "code" are routed, and any other value sends nothing.
        /// </summary>
        public static void SendJson(string channel, string type, string message)
        {
            var payload = JsonSerializer.Serialize(new { type, message });
            if (channel == "error") SendToError(payload);
            else if (channel == "code") SendToCode(payload);
        }
    }
}
