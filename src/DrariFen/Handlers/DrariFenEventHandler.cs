/*
 * Holds at most one deferred action for Revit's external-event mechanism. The Set methods replace
 * _pending with a closure, and Execute takes that action out atomically and runs it. A second Set
 * before Execute overwrites the first, so only the latest request is carried out. An import finds
 * or creates the drafting view named after the source view, optionally clears that view's raster
 * images, places the new image in one transaction, and then makes that view active.
 */
using System;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DrariFen.Handlers
{
    /// <summary>
    /// Carries out on Revit's thread the one request that is pending: an update notice,
    /// a message, or the import of a render into the drafting view "AI Render - &lt;view&gt;".
    /// </summary>
    public class DrariFenEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Written by the Set methods and read by Execute. Interlocked.Exchange there takes the
        /// action and clears the field in one step, so each action runs at most once.
        /// </summary>
        private Action? _pending;

        public void SetData(Document doc, string viewName, string imagePath, bool keepPrevious)
        {
            _pending = () =>
            {
                try
                {
                    ImportRender(doc, viewName, imagePath, keepPrevious);
                }
                catch (Exception ex)
                {
                    // The message repeats the image path, so the user still learns where the file
                    // is when the import fails.
                    TaskDialog.Show("DrariFen", $"Failed to import the render: {ex.Message}\n\nSaved: {imagePath}");
                }
            };
        }

        public void SetError(string message)
        {
            _pending = () => TaskDialog.Show("DrariFen", message);
        }

        public void SetUpdateAvailable(string version, string downloadUrl)
        {
            // Goes through SetError, so the notice replaces any pending render import.
            SetError($"DrariFen {version} is available.\n\nDownload it from:\n{downloadUrl}");
        }

        public string GetName() => "DrariFen";

        public void Execute(UIApplication app)
        {
            // When nothing is pending, this does nothing.
            Interlocked.Exchange(ref _pending, null)?.Invoke();
        }

        private static void ImportRender(Document doc, string viewName, string imagePath, bool keepPrevious)
        {
            string draftingName = "AI Render - " + viewName;
            ViewDrafting view;
            using (var t = new Transaction(doc, "DrariFen: import render"))
            {
                t.Start();

                // Matched by exact name, so each source view maps to one drafting view. For
                // example, view "South" gives "AI Render - South", which later renders reuse.
                view = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewDrafting))
                    .Cast<ViewDrafting>()
                    .FirstOrDefault(v => v.Name == draftingName);

                if (view == null)
                {
                    // First throws if the document has no drafting view type; the catch in
                    // SetData's closure turns that into a dialog.
                    var draftingType = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>()
                        .First(v => v.ViewFamily == ViewFamily.Drafting);
                    view = ViewDrafting.Create(doc, draftingType.Id);
                    view.Name = draftingName;
                }
                else if (!keepPrevious)
                {
                    // Restricted to raster images in this view, so only earlier renders are
                    // removed. With keepPrevious, the new image is added beside them.
                    var previous = new FilteredElementCollector(doc, view.Id)
                        .OfCategory(BuiltInCategory.OST_RasterImages)
                        .ToElements();
                    foreach (Element image in previous)
                        doc.Delete(image.Id);
                }

                var imageType = ImageType.Create(doc, new ImageTypeOptions(imagePath, false, ImageTypeSource.Import));
                ImageInstance.Create(doc, view, imageType.Id, new ImagePlacementOptions());

                t.Commit();
            }

            // Runs after Commit, outside the transaction.
            new UIDocument(doc).ActiveView = view;
        }
    }
}
