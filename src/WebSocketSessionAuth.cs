using System;
using System.Security.Cryptography;
using WebSocketSharp.Server;

namespace tormemex.WebSocket
{
    public static class WebSocketSessionAuth
    {
        private static readonly object _slotLock = new object();
        private static long _lastExecutionTicks;

        public static bool IsRunning { get; private set; }

        public static string SessionKey { get; private set; }

        public static void StartSession(WebSocketServer server)
        {
            SessionKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            WebSocketMessenger.Initialize(server);
            IsRunning = true;
        }

        public static void StopSession()
        {
            SessionKey = null;
            IsRunning = false;
        }

        public static bool IsValidKey(string key)
        {
            return SessionKey != null && key == SessionKey;
        }

        public static bool TryAcquireExecutionSlot()
        {
            lock (_slotLock)
            {
                var now = DateTime.UtcNow.Ticks;
                if (_lastExecutionTicks != 0 && now - _lastExecutionTicks < TimeSpan.TicksPerSecond)
                    return false;

                _lastExecutionTicks = now;
                return true;
            }
        }
    }
}
