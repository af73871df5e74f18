/*
 * Checks the Revit-side pieces without the backend. These are the PNG export to the temp DrariFen
 * folder, the per-view summary of categories and materials, and how DrariFenEventHandler, raised
 * through an ExternalEvent, imports images into the "AI Render - " drafting view or shows
 * messages. Each test builds its own Model, so views, elements and the active view start fresh.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DrariFen.Handlers;
using DrariFen.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DrariFen.Tests
{
    public class RevitTests
    {
        private readonly Model _model = new Model();

        [Fact]
        public void CaptureView_ExportsAPngOfTheView()
        {
            string path = ViewCaptureService.CaptureView(_model.Doc, _model.Front);

            Assert.StartsWith(Path.Combine(Path.GetTempPath(), "DrariFen"), path);
            using (var image = Image.FromFile(path))
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, image.RawFormat);
        }

        [Fact]
        public void ExtractViewContext_HasTheViewsCategoriesAndMaterialsOnly()
        {
            var front = JObject.Parse(ViewDataExtractorService.ExtractViewContext(_model.Doc, _model.Front));
            var back = JObject.Parse(ViewDataExtractorService.ExtractViewContext(_model.Doc, _model.Back));

            Assert.Equal("Front", front["view"].ToString());
            // Front counts the two walls and the floor but not the window, because the window is
            // owned by Back.
            Assert.Equal(new JObject { ["Floors"] = 1, ["Walls"] = 2 }, front["categories"]);
            Assert.Equal(new[] { "Concrete", "Oak" }, front["materials"].Values<string>());
            Assert.Equal(1, back["categories"]["Windows"].Value<int>());
            // Glass belongs only to the window, so it appears only in Back's summary.
            Assert.Contains("Glass", back["materials"].Values<string>());
        }

        private static ViewDrafting RenderView(Document doc, string name) =>
            new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>().Single(v => v.Name == name);

        [Fact]
        public void Handler_ImportsIntoTheAiRenderView_ReplacingOrKeepingThePrevious()
        {
            var handler = new DrariFenEventHandler();
            var revitEvent = ExternalEvent.Create(handler);
            // Three separate exports give three distinct files, so the image lists can show which
            // one the view holds.
            string first = ViewCaptureService.CaptureView(_model.Doc, _model.Front);
            string second = ViewCaptureService.CaptureView(_model.Doc, _model.Front);
            string third = ViewCaptureService.CaptureView(_model.Doc, _model.Front);

            handler.SetData(_model.Doc, "Front", first, false);
            revitEvent.Raise();
            var view = RenderView(_model.Doc, "AI Render - Front");
            Assert.Same(view, _model.Doc.ActiveView);
            Assert.Equal(new[] { first }, _model.ImagePaths(view));

            handler.SetData(_model.Doc, "Front", second, false);
            revitEvent.Raise();
            Assert.Equal(new[] { second }, _model.ImagePaths(RenderView(_model.Doc, "AI Render - Front")));

            // Passing true keeps the earlier image, so the view then holds both second and third.
            handler.SetData(_model.Doc, "Front", third, true);
            revitEvent.Raise();
            Assert.Equal(new[] { second, third }, _model.ImagePaths(RenderView(_model.Doc, "AI Render - Front")));
        }

        [Fact]
        public void Handler_ShowsAMessageOnce_AndAFailedImport()
        {
            var handler = new DrariFenEventHandler();
            var revitEvent = ExternalEvent.Create(handler);
            TaskDialog.Shown.Clear();

            handler.SetError("Batch complete: 2/2 rendered.");
            revitEvent.Raise();
            // The second Raise has nothing new to show, so the message appears only once.
            revitEvent.Raise();
            // A file that does not exist makes the import fail, which is expected to be reported
            // in a dialog rather than thrown.
            handler.SetData(_model.Doc, "Front", "/nonexistent/render.png", false);
            revitEvent.Raise();

            // The two dialogs are the batch message once and the failed import.
            Assert.Equal(2, TaskDialog.Shown.Count);
            Assert.Equal(("DrariFen", "Batch complete: 2/2 rendered."), TaskDialog.Shown[0]);
            Assert.Contains("Failed to import the render", TaskDialog.Shown[1].Message);
        }
    }
}
