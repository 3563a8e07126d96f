/*
 * Starts and stops the single socket server, using WebSocketSessionAuth.IsRunning to ignore
 * repeated calls. Start prepares the scheduler's events first, then creates the server, starts the
 * auth session, registers /code and /error, and begins listening. Stop shuts down the server while
 * ignoring any errors, then clears the messenger and ends the session.
 */
using Autodesk.Revit.UI;
using WebSocketSharp.Server;

namespace tormemex.WebSocket
{
    public static class WebSocketServerHost
    {
        private static WebSocketServer _server;

        public static void Start(ExternalCommandData commandData)
        {
            if (WebSocketSessionAuth.IsRunning)
                return;

            RevitCodeScheduler.Initialize(commandData);

            _server = WebSocketServerFactory.CreateSecureServer();
            WebSocketSessionAuth.StartSession(_server);
            _server.AddWebSocketService<CodeReceiver>("/code");
            _server.AddWebSocketService<ErrorNotifier>("/error");
            _server.Start();
        }

        public static void Stop()
        {
            if (!WebSocketSessionAuth.IsRunning)
                return;

            try
            {
                _server?.Stop();
            }
            catch
            {
            }
            _server = null;

            WebSocketMessenger.Shutdown();
            WebSocketSessionAuth.StopSession();
        }
    }
}
