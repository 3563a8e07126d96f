using Autodesk.Revit.UI;

namespace tormemex.WebSocket
{
    public class WebSocketApplication : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            WebSocketServerHost.Stop();
            return Result.Succeeded;
        }
    }
}
