// Stand-in for Revit's API (Autodesk.Revit.DB): a plain in-memory model, only what src/ and example/ use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory { OST_Walls, OST_Doors, OST_Furniture, OST_TitleBlocks }
    public enum LinkedFileStatus { Loaded, NotFound, Unloaded }
    public enum PathType { Absolute, Relative }
    public enum ViewType { FloorPlan }

    public class ElementId
    {
        public ElementId(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() { return Value.ToString(); }
    }

    public class Category
    {
        public string Name { get; set; }
        public BuiltInCategory BuiltInCategory { get; set; }
    }

    public class Element
    {
        public ElementId Id { get; internal set; }
        public string Name { get; set; }
        public Category Category { get; set; }
        public ElementId LevelId { get; set; }
        public ElementId TypeId { get; set; }
        public ElementId GetTypeId() { return TypeId ?? new ElementId(-1); }
    }

    public class ElementType : Element { }
    public class Level : Element { public double Elevation { get; set; } }
    public class Phase : Element { }
    public class ParameterElement : Element { }
    public class RevitLinkInstance : Element { }

    public class View : Element
    {
        public ViewType ViewType { get; set; }
        public Level GenLevel { get; set; }
    }

    public class ViewSheet : View
    {
        public string SheetNumber { get; set; }
        public List<ElementId> Viewports { get; } = new List<ElementId>();
        public ISet<ElementId> GetAllViewports() { return new HashSet<ElementId>(Viewports); }
    }

    public class ViewSchedule : View { public ScheduleDefinition Definition { get; } = new ScheduleDefinition(); }

    public class ScheduleDefinition
    {
        public ElementId CategoryId { get; set; }
        public List<ScheduleField> Fields { get; } = new List<ScheduleField>();
        public IList<int> GetFieldOrder() { return Enumerable.Range(0, Fields.Count).ToList(); }
        public ScheduleField GetField(int index) { return Fields[index]; }
    }

    public class ScheduleField
    {
        public string Name { get; set; }
        public string GetName() { return Name; }
    }

    public class ModelPath
    {
        public ModelPath(string path) { Path = path; }
        public string Path { get; }
    }

    public class ExternalFileReference
    {
        private readonly ModelPath _path;
        public ExternalFileReference(ModelPath path) { _path = path; }
        public ModelPath GetAbsolutePath() { return _path; }
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) { return path.Path; }
    }

    public class RevitLinkType : ElementType
    {
        public LinkedFileStatus Status { get; set; }
        public string Path { get; set; }
        public PathType PathType { get; set; }
        public LinkedFileStatus GetLinkedFileStatus() { return Status; }
        public ExternalFileReference GetExternalFileReference() { return new ExternalFileReference(new ModelPath(Path)); }
    }

    public class ElementSet { }

    public class Document
    {
        private readonly List<Element> _elements = new List<Element>();
        public string Title { get; set; }
        public string PathName { get; set; }
        public bool IsFamilyDocument { get; set; }
        public View ActiveView { get; set; }
        public IEnumerable<Phase> Phases { get { return _elements.OfType<Phase>(); } }
        internal IEnumerable<Element> Elements { get { return _elements; } }

        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(_elements.Count + 1);
            _elements.Add(element);
            return element;
        }

        public Element GetElement(ElementId id) { return _elements.FirstOrDefault(e => e.Id.Value == id.Value); }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document) { _elements = document.Elements; }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var level = (document.GetElement(viewId) as View)?.GenLevel;
            _elements = document.Elements.Where(e => level != null && e.LevelId?.Value == level.Id.Value);
        }

        public FilteredElementCollector OfClass(Type type) { return Where(type.IsInstanceOfType); }
        public FilteredElementCollector OfCategory(BuiltInCategory category) { return Where(e => e.Category?.BuiltInCategory == category); }
        public FilteredElementCollector WhereElementIsNotElementType() { return Where(e => !(e is ElementType)); }
        public IList<Element> ToElements() { return _elements.ToList(); }
        public IEnumerator<Element> GetEnumerator() { return _elements.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        private FilteredElementCollector Where(Func<Element, bool> predicate)
        {
            _elements = _elements.Where(predicate);
            return this;
        }
    }
}
