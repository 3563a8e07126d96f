using System.Text.Json;

namespace tormemex.WebSocket
{
    public static class DalrevoWireProtocol
    {
        public const string GetContextRequest = "GET_CONTEXT";
        public const string ScanLinkedModelsRequest = "SCAN_LINKED_MODELS";

        public static string FormatInfo(string message)
        {
            return Format("info", message);
        }

        public static string FormatData(string message)
        {
            return Format("data", message);
        }

        public static string FormatError(string message)
        {
            return Format("error", message);
        }

        private static string Format(string type, string message)
        {
            return JsonSerializer.Serialize(new { type, message });
        }
    }
}
