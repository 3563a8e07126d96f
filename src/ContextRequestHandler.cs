using System;
using Autodesk.Revit.UI;

namespace tormemex.WebSocket
{
    public class ContextRequestHandler : IExternalEventHandler
    {
        private ExternalCommandData _commandData;

        public ContextRequestHandler(ExternalCommandData commandData)
        {
            _commandData = commandData;
        }

        public void UpdateCommandData(ExternalCommandData commandData)
        {
            _commandData = commandData;
        }

        public void Execute(UIApplication app)
        {
            try
            {
                WebSocketMessenger.SendDataToCode(RevitContextCollector.GetCurrentContextJson(_commandData));
            }
            catch (Exception ex)
            {
                WebSocketMessenger.SendErrorToCode("[Context Error]\n" + ex.Message);
            }
        }

        public string GetName()
        {
            return "ContextRequestHandler";
        }
    }
}
