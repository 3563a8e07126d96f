using System;
using Autodesk.Revit.UI;

namespace tormemex.WebSocket
{
    public class LinkedModelScanExecutor : IExternalEventHandler
    {
        private readonly UIApplication _uiApp;

        public LinkedModelScanExecutor(UIApplication uiApp)
        {
            _uiApp = uiApp;
        }

        public void Execute(UIApplication app)
        {
            try
            {
                var doc = (app ?? _uiApp)?.ActiveUIDocument?.Document;
                WebSocketMessenger.SendDataToCode(LinkedModelScanner.BuildLinkedModelsJson(doc));
            }
            catch (Exception ex)
            {
                WebSocketMessenger.SendErrorToCode("[Linked Models Error]\n" + ex.Message);
            }
        }

        public string GetName()
        {
            return "LinkedModelScanExecutor";
        }
    }
}
