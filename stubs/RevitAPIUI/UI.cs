// Stand-in for Autodesk.Revit.UI of Revit's RevitAPIUI.dll: Revit is a host that can't be had here.
// The ribbon and the selection hold nothing; TaskDialog keeps the messages it would show;
// ExternalEvent.Raise runs its handler at once, as Revit does when it is next idle.
using System.Collections.Generic;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest
    {
        Accepted,
        Pending,
        Denied,
        TimedOut
    }

    public class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler)
        {
            _handler = handler;
        }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        /// <summary>The stand-in has no running Revit session to hand in, so the handler gets none.</summary>
        public ExternalEventRequest Raise()
        {
            // Always gives Accepted; Revit gives Pending when the event was already raised and not
            // yet handled.
            _handler.Execute(null);
            return ExternalEventRequest.Accepted;
        }
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIDocument ActiveUIDocument { get; set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }

        public Selection.Selection Selection { get; } = new Selection.Selection();

        public View ActiveView
        {
            get => Document.ActiveView;
            set => Document.ActiveView = value;
        }
    }

    public class TaskDialog
    {
        /// <summary>Stand-in only: every title and message shown, oldest first.</summary>
        public static readonly List<(string Title, string Message)> Shown = new List<(string Title, string Message)>();

        private readonly string _title;

        public TaskDialog(string title)
        {
            _title = title;
        }

        public string MainInstruction { get; set; }
        public string MainContent { get; set; }

        /// <summary>
        /// Returns Close at once; Revit's dialog waits until the user closes it.
        /// </summary>
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            lock (Shown)
                Shown.Add((title, mainInstruction));
            return TaskDialogResult.Close;
        }

        public TaskDialogResult Show() => Show(_title, MainInstruction + "\n" + MainContent);
    }

    public enum TaskDialogResult
    {
        Close,
        Ok
    }

    public class UIControlledApplication
    {
        /// <summary>
        /// A repeated tab name is accepted here; Revit throws for a tab that already exists.
        /// </summary>
        public void CreateRibbonTab(string tabName)
        {
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) => new RibbonPanel();
    }

    public class RibbonPanel
    {
        public RibbonItem AddItem(RibbonItemData itemData) => new PushButton();
    }

    public abstract class RibbonItemData
    {
        public string ToolTip { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
        }
    }

    public class RibbonItem
    {
    }

    public class PushButton : RibbonItem
    {
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        public ICollection<ElementId> GetElementIds() => new List<ElementId>();
    }
}
