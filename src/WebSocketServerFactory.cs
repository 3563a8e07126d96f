/*
 * Creates a TLS WebSocket server bound to the loopback address on port 4001 and provides the
 * client URLs for its two endpoints.
 */
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using WebSocketSharp.Net;
using WebSocketSharp.Server;

namespace tormemex.WebSocket
{
    public static class WebSocketServerFactory
    {
        public const int Port = 4001;
        public const string Host = "127.0.0.1";

        public static WebSocketServer CreateSecureServer()
        {
            var cert = WebSocketTlsHelper.LoadServerCertificate();

            // The third argument turns on secure mode, which is why both URLs use the wss scheme.
            var server = new WebSocketServer(IPAddress.Parse(Host), Port, true);
            server.SslConfiguration.ServerCertificate = cert;
            // Only TLS 1.2 is enabled, clients present no certificate, and certificate revocation
            // is not checked.
            server.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            server.SslConfiguration.ClientCertificateRequired = false;
            server.SslConfiguration.CheckCertificateRevocation = false;

            return server;
        }

        public static string CodeUrl
        {
            get { return string.Format("wss://{0}:{1}/code?key={2}", Host, Port, "YOUR_WS_SESSION_KEY"); }
        }

        public static string ErrorUrl
        {
            get { return string.Format("wss://{0}:{1}/error?key={2}", Host, Port, "YOUR_WS_SESSION_KEY"); }
        }
    }
}
