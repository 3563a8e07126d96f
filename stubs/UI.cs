// Stand-in for Revit's API (Autodesk.Revit.UI, Autodesk.Revit.Attributes): the host's side of an add-in, only what src/ and example/ use.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class UIControlledApplication { }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIApplication(ApplicationServices.Application application) { Application = application; }
        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public View ActiveView { get { return Document.ActiveView; } }
        public Selection Selection { get; } = new Selection();
    }

    public class Selection
    {
        private ICollection<ElementId> _ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() { return _ids; }
        public void SetElementIds(ICollection<ElementId> ids) { _ids = ids; }
    }

    public class ExternalEvent
    {
        private static readonly Queue<ExternalEvent> _pending = new Queue<ExternalEvent>();
        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) { return new ExternalEvent(handler); }

        public void Raise()
        {
            lock (_pending)
            {
                if (!_pending.Contains(this))
                    _pending.Enqueue(this);
            }
        }

        // Plays the host's idle loop: runs the next raised handler on the caller's thread, false when none is waiting.
        public static bool RunNext(UIApplication app)
        {
            ExternalEvent next;
            lock (_pending)
            {
                if (_pending.Count == 0)
                    return false;
                next = _pending.Dequeue();
            }
            next._handler.Execute(app);
            return true;
        }
    }

    public static class TaskDialog
    {
        public static void Show(string title, string text)
        {
            Console.WriteLine(title + "\n" + text);
        }
    }
}
