using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

// ConfigManager and the stand-ins keep static state
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrariFen.Tests
{
    /// <summary>A small Revit model: two 3D views, walls and a floor, and a detail item owned by "Back".</summary>
    internal class Model
    {
        public readonly Document Doc = new Document();
        public readonly View3D Front;
        public readonly View3D Back;

        public Model()
        {
            // Like Revit, the document takes new elements only inside a started transaction.
            using (var t = new Transaction(Doc, "model"))
            {
                t.Start();
                Front = Doc.AddElement(new View3D { Name = "Front" });
                Back = Doc.AddElement(new View3D { Name = "Back" });
                var concrete = Doc.AddElement(new Material { Name = "Concrete" });
                var oak = Doc.AddElement(new Material { Name = "Oak" });
                var glass = Doc.AddElement(new Material { Name = "Glass" });
                var walls = new Category("Walls", BuiltInCategory.OST_Walls);
                // Both walls use Concrete, so Front's context counts Walls as 2 and still lists
                // Concrete once.
                Doc.AddElement(new Element { Category = walls }).MaterialIds.Add(concrete.Id);
                Doc.AddElement(new Element { Category = walls }).MaterialIds.Add(concrete.Id);
                Doc.AddElement(new Element { Category = new Category("Floors", BuiltInCategory.OST_Floors) }).MaterialIds.Add(oak.Id);
                // Owned by Back, the window is view-specific. Windows and Glass therefore show up
                // only in Back's context.
                var window = new Element { Category = new Category("Windows", BuiltInCategory.OST_Windows), OwnerViewId = Back.Id };
                Doc.AddElement(window).MaterialIds.Add(glass.Id);
                t.Commit();
            }
        }

        /// <summary>The files of the images placed in a view, as ReworkCommand reads them.</summary>
        public string[] ImagePaths(View view) =>
            new FilteredElementCollector(Doc, view.Id).OfCategory(BuiltInCategory.OST_RasterImages).ToElements()
                .Select(i => ((ImageType)Doc.GetElement(i.GetTypeId())).Path).ToArray();
    }
}
