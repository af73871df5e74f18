using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace DrariFen.Services
{
    public static class ViewCaptureService
    {
        private const int PixelSize = 1536;

        /// <summary>
        /// Exports the view to a PNG in the temp folder and returns that file's path.
        /// </summary>
        public static string CaptureView(Document doc, View view)
        {
            string folder = Path.Combine(Path.GetTempPath(), "DrariFen");
            Directory.CreateDirectory(folder);
            string prefix = "capture_" + Guid.NewGuid().ToString("N");

            var options = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews,
                FilePath = Path.Combine(folder, prefix),
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = PixelSize,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG
            };
            options.SetViewsAndSheets(new List<ElementId> { view.Id });
            doc.ExportImage(options);

            // Revit adds the view's name to the file name it was given
            return Directory.GetFiles(folder, prefix + "*.png").FirstOrDefault()
                ?? throw new Exception($"Revit exported no image of {view.Name}.");
        }
    }
}
