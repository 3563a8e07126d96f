// Stand-in for Revit's API (Autodesk.Revit.ApplicationServices): the session's open documents, only what src/ and example/ use.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType { English_USA, Italian }

    public class Application
    {
        public string VersionNumber { get; set; }
        public LanguageType Language { get; set; }
        public List<Document> Documents { get; } = new List<Document>();
    }
}
