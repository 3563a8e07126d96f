using WebSocketSharp;
using WebSocketSharp.Server;

namespace tormemex.WebSocket
{
    public class CodeReceiver : WebSocketBehavior
    {
        protected override void OnOpen()
        {
            if (!WebSocketSessionAuth.IsValidKey(Context.QueryString["key"]))
                WebSocketMessenger.CloseSession("/code", ID);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var request = e.Data?.Trim();
            string error;

            if (request == DalrevoWireProtocol.GetContextRequest)
            {
                RevitCodeScheduler.SendContextUpdate();
                return;
            }

            if (request == DalrevoWireProtocol.ScanLinkedModelsRequest)
            {
                if (!RevitCodeScheduler.TryScheduleLinkedModelScan(out error))
                    WebSocketMessenger.SendErrorToCode(error);
                return;
            }

            if (!RevitCodeScheduler.TrySchedule(e.Data, out error))
                WebSocketMessenger.SendErrorToCode(error);
        }
    }
}
