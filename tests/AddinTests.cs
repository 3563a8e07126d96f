using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using tormemex.WebSocket.Example;
using Xunit;

namespace tormemex.WebSocket.Tests
{
    // The server is static on port 4001: every test lives in this one class, so they run one at a time.
    public class AddinTests
    {
        private static readonly UIApplication _app = Program.BuildModel();

        [Fact]
        public void CommandOpensBothChannelsOnlyForTheSessionKey()
        {
            StartByCommand();
            foreach (var channel in new[] { "code", "error" })
            {
                using (var good = Connect(channel, WebSocketSessionAuth.SessionKey))
                using (var wrong = Connect(channel, "wrong"))
                using (var none = Connect(channel, null))
                {
                    Receive(wrong, 3000);
                    Receive(none, 3000);
                    Assert.Equal(WebSocketState.CloseReceived, wrong.State);
                    Assert.Equal(WebSocketState.CloseReceived, none.State);
                    Assert.Equal(WebSocketState.Open, good.State);
                }
            }
        }

        [Fact]
        public void OnShutdownStopsTheServer()
        {
            StartByCommand();
            var key = WebSocketSessionAuth.SessionKey;
            new WebSocketApplication().OnShutdown(new UIControlledApplication());
            Assert.False(WebSocketSessionAuth.IsRunning);
            Assert.ThrowsAny<Exception>(() => Connect("code", key));
        }

        [Fact]
        public void CommandFailsWhileThePortIsTakenAndStartsOnTheNextClick()
        {
            new WebSocketApplication().OnShutdown(new UIControlledApplication());
            var listener = new TcpListener(IPAddress.Parse(WebSocketServerFactory.Host), WebSocketServerFactory.Port);
            listener.Start();
            var message = string.Empty;
            try
            {
                Assert.Equal(Result.Failed, new WebSocketStartCommand().Execute(new ExternalCommandData { Application = _app }, ref message, new ElementSet()));
                Assert.NotEmpty(message);
            }
            finally
            {
                listener.Stop();
            }
            StartByCommand();
            using (var client = Connect("code", WebSocketSessionAuth.SessionKey))
            {
                Assert.Equal(WebSocketState.Open, client.State);
            }
        }

        [Fact]
        public void ScriptMessageComesBackAsInfo()
        {
            StartByCommand();
            using (var code = Connect("code", WebSocketSessionAuth.SessionKey))
            {
                SendCode(code, Script("message = new FilteredElementCollector(commandData.Application.ActiveUIDocument.Document).OfClass(typeof(Level)).Count().ToString(); return Result.Succeeded;"));
                Assert.Equal(("info", "3"), Receive(code));
            }
        }

        [Fact]
        public void ScriptErrorsReachTheErrorChannelAlsoWhenItConnectsLater()
        {
            StartByCommand();
            using (var code = Connect("code", WebSocketSessionAuth.SessionKey))
            {
                SendCode(code, Script("return 1;"));
                Assert.Null(Receive(code, 3000).Type);
                using (var error = Connect("error", WebSocketSessionAuth.SessionKey))
                {
                    Assert.Contains("Compilation failed", Receive(error).Message);
                    foreach (var (script, expected) in new[]
                    {
                        (Script("throw new System.InvalidOperationException(\"boom\");"), "boom"),
                        (Script("return Result.Failed;"), "Script returned Failed"),
                        ("public class NotACommand { }", "No IExternalCommand found"),
                    })
                    {
                        SendCode(code, script);
                        Assert.Contains(expected, Receive(error).Message);
                    }
                }
            }
        }

        [Fact]
        public void EmptyOversizedAndTooFrequentCodeComeBackAsErrorsOnCode()
        {
            StartByCommand();
            using (var code = Connect("code", WebSocketSessionAuth.SessionKey))
            {
                Send(code, " ");
                Assert.Equal(("error", "Codice vuoto."), Receive(code));
                Send(code, new string('/', 102401));
                Assert.Equal(("error", "Payload troppo grande."), Receive(code));
                SendCode(code, Script("return Result.Succeeded;"));
                Send(code, Script("return Result.Succeeded;"));
                Assert.Equal(("error", "Rate limit: attendi prima di inviare altro codice."), Receive(code));
            }
        }

        [Fact]
        public void GetContextDescribesTheActiveModel()
        {
            StartByCommand();
            using (var code = Connect("code", WebSocketSessionAuth.SessionKey))
            {
                Send(code, " GET_CONTEXT\n");
                var reply = Receive(code);
                Assert.Equal("data", reply.Type);
                var context = JsonDocument.Parse(reply.Message).RootElement;
                Assert.Equal("CONTEXT_UPDATE", context.GetProperty("tipo").GetString());
                var document = context.GetProperty("documentoAttivo");
                Assert.Equal("Villa Rossi", document.GetProperty("nome").GetString());
                Assert.Equal(new[] { "Fondazioni", "Piano Terra", "Primo Piano" }, document.GetProperty("livelli").EnumerateArray().Select(l => l.GetProperty("nome").GetString()));
                Assert.Equal(new[] { "Muri 3", "Porte 2", "Arredi 1" }, context.GetProperty("categorieInVista").EnumerateArray().Select(c => c.GetProperty("nome").GetString() + " " + c.GetProperty("conteggio").GetInt32()));
                Assert.Equal(2, context.GetProperty("selezioneUtente").GetProperty("numeroElementiSelezionati").GetInt32());
            }
        }

        [Fact]
        public void ScanLinkedModelsReportsTheLinksOnceWithinTheDebounce()
        {
            StartByCommand();
            using (var code = Connect("code", WebSocketSessionAuth.SessionKey))
            {
                Send(code, "SCAN_LINKED_MODELS");
                var reply = Receive(code);
                Assert.Equal("data", reply.Type);
                var scan = JsonDocument.Parse(reply.Message).RootElement;
                Assert.Equal("Villa Rossi", scan.GetProperty("primaryModel").GetProperty("name").GetString());
                Assert.Equal(new[] { "OK", "NOT_FOUND" }, scan.GetProperty("linkedModels").EnumerateArray().Select(l => l.GetProperty("status").GetString()));
                Assert.Equal(2, scan.GetProperty("count").GetInt32());
                Send(code, "SCAN_LINKED_MODELS");
                Assert.Null(Receive(code, 1000).Type);
            }
        }

        private static void StartByCommand()
        {
            var message = string.Empty;
            Assert.Equal(Result.Succeeded, new WebSocketStartCommand().Execute(new ExternalCommandData { Application = _app }, ref message, new ElementSet()));
        }

        private static string Script(string body)
        {
            return "using System.Linq; using Autodesk.Revit.DB; using Autodesk.Revit.UI; public class Script : IExternalCommand { "
                + "public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) { " + body + " } }";
        }

        private static ClientWebSocket Connect(string channel, string key)
        {
            var client = new ClientWebSocket();
            client.Options.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            var query = key == null ? string.Empty : "?key=" + key;
            client.ConnectAsync(new Uri($"wss://{WebSocketServerFactory.Host}:{WebSocketServerFactory.Port}/{channel}{query}"), CancellationToken.None).Wait();
            // On .NET Core websocket-sharp drops a connection whose first message comes before its OnOpen ends.
            Thread.Sleep(200);
            return client;
        }

        private static void Send(ClientWebSocket client, string text)
        {
            client.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        private static void SendCode(ClientWebSocket client, string code)
        {
            Thread.Sleep(1100);
            Send(client, code);
        }

        // Runs the raised external events, as Revit would, until a message comes; none when it closes or the time is up.
        private static (string Type, string Message) Receive(ClientWebSocket client, int timeoutMs = 20000)
        {
            var receiving = Task.Run(async () =>
            {
                var buffer = new byte[65536];
                var text = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await client.ReceiveAsync(buffer, CancellationToken.None);
                    text.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
                return result.MessageType == WebSocketMessageType.Close ? null : Encoding.UTF8.GetString(text.ToArray());
            });
            var watch = Stopwatch.StartNew();
            while (!receiving.IsCompleted && watch.ElapsedMilliseconds < timeoutMs)
            {
                if (!ExternalEvent.RunNext(_app))
                    Thread.Sleep(20);
            }
            if (!receiving.IsCompleted || receiving.Result == null)
                return (null, null);
            var json = JsonDocument.Parse(receiving.Result).RootElement;
            return (json.GetProperty("type").GetString(), json.GetProperty("message").GetString());
        }
    }
}
