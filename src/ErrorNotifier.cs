using WebSocketSharp.Server;

namespace tormemex.WebSocket
{
    public class ErrorNotifier : WebSocketBehavior
    {
        protected override void OnOpen()
        {
            if (!WebSocketSessionAuth.IsValidKey(Context.QueryString["key"]))
            {
                WebSocketMessenger.CloseSession("/error", ID);
                return;
            }

            WebSocketMessenger.FlushPendingErrorMessages();
        }
    }
}
