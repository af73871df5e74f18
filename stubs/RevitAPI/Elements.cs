// Stand-in for the elements of Autodesk.Revit.DB in Revit's RevitAPI.dll: Revit is a host that can't be had here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override bool Equals(object obj) => obj is ElementId other && other.Value == Value;

        public override int GetHashCode() => Value.GetHashCode();
    }

    public enum BuiltInCategory
    {
        OST_Walls,
        OST_Floors,
        OST_Windows,
        OST_RasterImages
    }

    public class Category
    {
        public Category(string name, BuiltInCategory builtInCategory)
        {
            Name = name;
            BuiltInCategory = builtInCategory;
        }

        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
    }

    public class Element
    {
        public ElementId Id { get; internal set; }
        public string Name { get; set; }
        public Category Category { get; set; }

        /// <summary>The view that owns a view-specific element; invalid for model elements.</summary>
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Stand-in only: the materials that GetMaterialIds reports.</summary>
        public List<ElementId> MaterialIds { get; } = new List<ElementId>();

        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;

        public ElementId GetTypeId() => TypeId;

        /// <summary>
        /// The flag is ignored, so paint materials are never told apart; Revit returns painted
        /// materials only when the flag is true.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => MaterialIds.ToList();
    }

    public class ElementType : Element
    {
    }

    public class ElementSet
    {
    }

    public class Material : Element
    {
    }

    public class View : Element
    {
        public bool IsTemplate { get; set; }
    }

    public class View3D : View
    {
    }

    public enum ViewFamily
    {
        ThreeDimensional,
        Drafting
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamilyType(ViewFamily viewFamily)
        {
            ViewFamily = viewFamily;
        }

        public ViewFamily ViewFamily { get; }
    }

    public class ViewDrafting : View
    {
        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            // Every new drafting view gets the name "Drafting 1"; Revit gives each new view a
            // unique name.
            return document.AddElement(new ViewDrafting { TypeId = viewFamilyTypeId, Name = "Drafting 1" });
        }
    }

    public enum ImageTypeSource
    {
        Import,
        Link
    }

    public class ImageTypeOptions
    {
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType)
        {
            // useRelativePath and sourceType are dropped; Revit uses them to decide how the image
            // is stored.
            Path = path;
        }

        public string Path { get; }
    }

    public class ImageType : ElementType
    {
        public string Path { get; private set; }

        public static ImageType Create(Document document, ImageTypeOptions options)
        {
            if (!System.IO.File.Exists(options.Path))
                throw new ArgumentException("The image file does not exist: " + options.Path);
            return document.AddElement(new ImageType { Path = options.Path, Name = System.IO.Path.GetFileName(options.Path) });
        }
    }

    public class ImagePlacementOptions
    {
    }

    public class ImageInstance : Element
    {
        public static ImageInstance Create(Document document, View view, ElementId imageTypeId, ImagePlacementOptions placementOptions)
        {
            return document.AddElement(new ImageInstance
            {
                TypeId = imageTypeId,
                OwnerViewId = view.Id,
                Category = new Category("Raster Images", BuiltInCategory.OST_RasterImages)
            });
        }
    }

    /// <summary>With a view, only what that view shows: model elements and the elements it owns.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document)
        {
            _elements = document.Elements;
        }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            // Every model element counts as shown in every view, whatever is hidden or cropped;
            // Revit returns only what the view displays.
            _elements = document.Elements.Where(e => !(e is View) && !(e is ElementType)
                && (e.OwnerViewId.Equals(ElementId.InvalidElementId) || e.OwnerViewId.Equals(viewId)));
        }

        public FilteredElementCollector OfClass(Type type)
        {
            _elements = _elements.Where(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            _elements = _elements.Where(e => e.Category?.BuiltInCategory == category);
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            _elements = _elements.Where(e => !(e is ElementType));
            return this;
        }

        public IList<Element> ToElements() => _elements.ToList();

        public IEnumerator<Element> GetEnumerator() => _elements.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
