// Stand-in for Autodesk.Revit.DB of Revit's RevitAPI.dll: Revit is a host that can't be had here.
// A Document holds its views and elements in memory; nothing is drawn but the exported images.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RevitAPIUI")]

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly List<Element> _elements = new List<Element>();
        private long _nextId = 1;

        public Document()
        {
            IsModifiable = true;
            AddElement(new ViewFamilyType(ViewFamily.Drafting) { Name = "Drafting View" });
            IsModifiable = false;
        }

        public View ActiveView { get; internal set; }

        internal bool IsModifiable { get; set; }

        internal IEnumerable<Element> Elements => _elements;

        /// <summary>Stand-in only: adds an element, as Revit's own creation methods do, inside a transaction.</summary>
        public T AddElement<T>(T element) where T : Element
        {
            if (!IsModifiable)
                throw new InvalidOperationException("Modifying the document is forbidden outside of a transaction.");
            element.Id = new ElementId(_nextId++);
            _elements.Add(element);
            return element;
        }

        public Element GetElement(ElementId id)
        {
            return _elements.FirstOrDefault(e => e.Id.Equals(id));
        }

        public ICollection<ElementId> Delete(ElementId id)
        {
            if (!IsModifiable)
                throw new InvalidOperationException("Modifying the document is forbidden outside of a transaction.");
            _elements.RemoveAll(e => e.Id.Equals(id));
            // Returns only the given id, even when nothing matched; Revit reports every element it
            // deleted, dependents included.
            return new List<ElementId> { id };
        }

        /// <summary>Writes "&lt;FilePath&gt; - &lt;view name&gt;.png", PixelSize pixels square, for each exported view.</summary>
        public void ExportImage(ImageExportOptions options)
        {
            IEnumerable<View> views = options.ExportRange == ExportRange.SetOfViews
                ? options.ViewIds.Select(GetElement).OfType<View>()
                : new[] { ActiveView };
            foreach (View view in views)
            {
                using (var bitmap = new Bitmap(options.PixelSize, options.PixelSize))
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    // Fills each image with flat grey; Revit draws the view itself.
                    graphics.Clear(Color.FromArgb(200, 200, 200));
                    bitmap.Save($"{options.FilePath} - {view.Name}.png", ImageFormat.Png);
                }
            }
        }
    }

    public enum TransactionStatus
    {
        Started,
        Committed
    }

    public class Transaction : IDisposable
    {
        private readonly Document _document;

        public Transaction(Document document, string name)
        {
            _document = document;
        }

        public TransactionStatus Start()
        {
            _document.IsModifiable = true;
            return TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            _document.IsModifiable = false;
            return TransactionStatus.Committed;
        }

        /// <summary>
        /// Only ends modification, so an uncommitted transaction keeps its changes; Revit rolls
        /// such a transaction back.
        /// </summary>
        public void Dispose()
        {
            _document.IsModifiable = false;
        }
    }

    public enum ExportRange
    {
        VisibleRegionOfCurrentView,
        SetOfViews
    }

    public enum ImageFileType
    {
        PNG
    }

    public enum ZoomFitType
    {
        FitToPage,
        Zoom
    }

    public class ImageExportOptions
    {
        internal IList<ElementId> ViewIds { get; private set; } = new List<ElementId>();

        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; }
        public int PixelSize { get; set; } = 512;
        public ZoomFitType ZoomType { get; set; } = ZoomFitType.Zoom;
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }

        public void SetViewsAndSheets(IList<ElementId> viewIds)
        {
            ViewIds = viewIds;
        }
    }
}
