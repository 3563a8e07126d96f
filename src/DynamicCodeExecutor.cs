using Autodesk.Revit.UI;

namespace tormemex.WebSocket
{
    public class DynamicCodeExecutor : IExternalEventHandler
    {
        private ExternalCommandData _commandData;
        private string _code;

        public DynamicCodeExecutor(ExternalCommandData commandData)
        {
            _commandData = commandData;
        }

        public void UpdateCommandData(ExternalCommandData commandData)
        {
            _commandData = commandData;
        }

        public void SetCode(string code)
        {
            _code = code;
        }

        public void Execute(UIApplication app)
        {
            RunDynamicCodeHandler.ExecuteCode(_code, _commandData);
        }

        public string GetName()
        {
            return "DynamicCodeExecutor";
        }
    }
}
