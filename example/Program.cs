// Plays Revit's part for the add-in, on the stand-in API of stubs/: loads it through its manifest, clicks its command, runs its external events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace tormemex.WebSocket.Example
{
    public static class Program
    {
        public static int Main()
        {
            var uiApp = BuildModel();
            var addIns = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "tormemex.WebSocket.addin")).Root.Elements("AddIn").ToDictionary(
                a => (string)a.Attribute("Type"),
                a => Activator.CreateInstance(typeof(WebSocketServerHost).Assembly.GetType((string)a.Element("FullClassName"))));
            var application = (IExternalApplication)addIns["Application"];
            var controlled = new UIControlledApplication();
            application.OnStartup(controlled);

            var message = string.Empty;
            var result = ((IExternalCommand)addIns["Command"]).Execute(new ExternalCommandData { Application = uiApp }, ref message, new ElementSet());
            Console.WriteLine(result + " " + message);

            var input = Task.Run(() => Console.ReadLine());
            while (result == Result.Succeeded && !input.IsCompleted)
            {
                if (!ExternalEvent.RunNext(uiApp))
                    Thread.Sleep(50);
            }

            application.OnShutdown(controlled);
            return result == Result.Succeeded ? 0 : 1;
        }

        public static UIApplication BuildModel()
        {
            var doc = new Document { Title = "Villa Rossi", PathName = "/progetti/VillaRossi.rvt" };
            var terra = doc.Add(new Level { Name = "Piano Terra", Elevation = 0 });
            var primo = doc.Add(new Level { Name = "Primo Piano", Elevation = 10.5 });
            doc.Add(new Level { Name = "Fondazioni", Elevation = -4 });
            doc.Add(new Phase { Name = "Nuova costruzione" });
            doc.ActiveView = doc.Add(new View { Name = "Pianta Piano Terra", ViewType = ViewType.FloorPlan, GenLevel = terra });

            var muri = new Category { Name = "Muri", BuiltInCategory = BuiltInCategory.OST_Walls };
            var porte = new Category { Name = "Porte", BuiltInCategory = BuiltInCategory.OST_Doors };
            var arredi = new Category { Name = "Arredi", BuiltInCategory = BuiltInCategory.OST_Furniture };
            var muro = doc.Add(new Element { Name = "Muro esterno", Category = muri, LevelId = terra.Id });
            doc.Add(new Element { Name = "Muro interno", Category = muri, LevelId = terra.Id });
            doc.Add(new Element { Name = "Tramezzo", Category = muri, LevelId = terra.Id });
            var porta = doc.Add(new Element { Name = "Porta ingresso", Category = porte, LevelId = terra.Id });
            doc.Add(new Element { Name = "Porta bagno", Category = porte, LevelId = terra.Id });
            doc.Add(new Element { Name = "Tavolo", Category = arredi, LevelId = terra.Id });
            doc.Add(new Element { Name = "Muro primo piano", Category = muri, LevelId = primo.Id });

            doc.Add(new ParameterElement { Name = "Codice vano" });
            doc.Add(new ParameterElement { Name = "Resistenza al fuoco" });
            doc.Add(new ParameterElement { Name = "Fase lavori" });

            var strutture = doc.Add(new RevitLinkType { Name = "Strutture.rvt", Path = "/progetti/link/Strutture.rvt", Status = LinkedFileStatus.Loaded });
            var impianti = doc.Add(new RevitLinkType { Name = "Impianti MEP.rvt", Path = "/progetti/link/Impianti MEP.rvt", Status = LinkedFileStatus.NotFound });
            doc.Add(new RevitLinkInstance { Name = "Strutture.rvt : 1", TypeId = strutture.Id });
            doc.Add(new RevitLinkInstance { Name = "Impianti MEP.rvt : 1", TypeId = impianti.Id });

            var app = new Application { VersionNumber = "2025", Language = LanguageType.Italian };
            app.Documents.Add(doc);
            var uiDoc = new UIDocument(doc);
            uiDoc.Selection.SetElementIds(new List<ElementId> { muro.Id, porta.Id });
            return new UIApplication(app) { ActiveUIDocument = uiDoc };
        }
    }
}
