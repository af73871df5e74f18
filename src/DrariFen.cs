/*
 * Registers a Revit external application that, at startup, builds one ribbon tab with one panel of
 * four push buttons. Each button is bound by class name to a command in this same assembly and
 * gets large and small icons drawn at runtime. Startup also creates one external event and its
 * handler, stored in static properties, so other code can queue work back onto Revit's API
 * context. After the buttons exist it preloads configuration and starts a background task that
 * compares the remote version with the assembly version and fetches credits when a token is
 * stored. Any exception during setup shows a dialog and fails startup.
 */
using Autodesk.Revit.UI;
using DrariFen.Config;
using DrariFen.Handlers;
using DrariFen.Services;

namespace DrariFen
{
    public class App : IExternalApplication
    {
        /// <summary>
        /// Assigned once in OnStartup and shared statically; the null! initializer only suppresses
        /// nullable warnings, so reading it before startup has run yields null.
        /// </summary>
        public static DrariFenEventHandler EventHandler { get; private set; } = null!;
        /// <summary>
        /// Built from EventHandler, so Raise() asks Revit to run that handler on its API thread;
        /// the background task below uses this to hand work back from a worker thread.
        /// </summary>
        public static ExternalEvent DrariFenEvent { get; private set; } = null!;

        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // Initialize core event handler
                EventHandler = new DrariFenEventHandler();
                // ExternalEvent.Create needs a valid Revit API context such as OnStartup, which is
                // why the event is built here and not from the background task that later raises
                // it.
                DrariFenEvent = ExternalEvent.Create(EventHandler);

                // Create ribbon tab
                string tabName = "DrariFen";
                // CreateRibbonTab throws if a tab with this name already exists, which lands in
                // the catch below and fails the whole startup.
                application.CreateRibbonTab(tabName);

                // Create ribbon panel
                RibbonPanel panel = application.CreateRibbonPanel(tabName, "AI Render");

                // Assembly path for commands
                string assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

                // Add the main "Render" button
                PushButtonData renderData = new PushButtonData(
                    "RenderDrariFen",
                    "Render",
                    assemblyPath,
                    "DrariFen.Commands.RenderCommand"
                )
                {
                    ToolTip = "Capture current 3D view and generate a photorealistic AI render"
                };

                // The as cast gives null if AddItem returns something other than a PushButton; the
                // ! uses below assume it never does.
                var renderButton = panel.AddItem(renderData) as PushButton;

                // Create a simple architectural icon
                var renderImage = CreateRenderIcon(32);
                // The icon builders return null on any drawing failure, so the button is left
                // without an image and startup continues.
                if (renderImage != null)
                    renderButton!.LargeImage = renderImage;

                // Same drawing scaled for the 16-pixel small image slot.
                var renderImageSmall = CreateRenderIcon(16);
                if (renderImageSmall != null)
                    renderButton!.Image = renderImageSmall;

                // Add the "Rework" button
                PushButtonData reworkData = new PushButtonData(
                    "ReworkDrariFen",
                    "Rework",
                    assemblyPath,
                    "DrariFen.Commands.ReworkCommand"
                )
                {
                    ToolTip = "Rework the current AI render with a new prompt"
                };

                var reworkButton = panel.AddItem(reworkData) as PushButton;

                var reworkImage = CreateReworkIcon(32);
                if (reworkImage != null)
                    reworkButton!.LargeImage = reworkImage;

                var reworkImageSmall = CreateReworkIcon(16);
                if (reworkImageSmall != null)
                    reworkButton!.Image = reworkImageSmall;

                // Add the "Dual Render" button
                PushButtonData dualData = new PushButtonData(
                    "DualRenderDrariFen",
                    "Dual\nRender",
                    assemblyPath,
                    "DrariFen.Commands.DualRenderCommand"
                )
                {
                    ToolTip = "Render two 3D views with consistent materials and lighting"
                };

                var dualButton = panel.AddItem(dualData) as PushButton;
                var dualImage = CreateDualIcon(32);
                if (dualImage != null) dualButton!.LargeImage = dualImage;
                var dualImageSmall = CreateDualIcon(16);
                if (dualImageSmall != null) dualButton!.Image = dualImageSmall;

                // Add the "Batch Render" button
                PushButtonData batchData = new PushButtonData(
                    "BatchRenderDrariFen",
                    "Batch\nRender",
                    assemblyPath,
                    "DrariFen.Commands.BatchRenderCommand"
                )
                {
                    ToolTip = "Render multiple 3D views — select in Project Browser, then click"
                };

                var batchButton = panel.AddItem(batchData) as PushButton;
                var batchImage = CreateBatchIcon(32);
                if (batchImage != null) batchButton!.LargeImage = batchImage;
                var batchImageSmall = CreateBatchIcon(16);
                if (batchImageSmall != null) batchButton!.Image = batchImageSmall;

                // Preload config, then check version in background
                ConfigManager.PreloadConfig();

                // Runs on a thread-pool thread so the network calls do not delay Revit startup;
                // each step has its own catch, so a failed version check still lets the credit
                // fetch run.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        var (remoteVersion, downloadUrl) = await BackendRenderService.CheckVersion();
                        string local = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                        // Plain string inequality, not an ordering: any remote value that differs
                        // from the local one, older or newer, counts as an update, while a null or
                        // empty remote value raises nothing.
                        if (!string.IsNullOrEmpty(remoteVersion) && remoteVersion != local)
                        {
                            // The details are stored before Raise so the handler can read them
                            // when Revit runs it later on the API thread.
                            EventHandler.SetUpdateAvailable(remoteVersion, downloadUrl);
                            DrariFenEvent.Raise();
                        }
                    }
                    catch { }

                    // Fetch credits if logged in
                    try
                    {
                        // The returned credit value is not used here; only the call itself is
                        // made.
                        string jwt = ConfigManager.GetJwtToken();
                        if (!string.IsNullOrEmpty(jwt))
                            await BackendRenderService.GetCredits(jwt);
                    }
                    catch { }
                });

                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                // Returning Failed after the dialog tells Revit the add-in did not load.
                TaskDialog.Show("DrariFen", $"Failed to load: {ex.Message}");
                return Result.Failed;
            }
        }

        /// <summary>
        /// Create a dark red architectural render icon.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource? CreateRenderIcon(int size)
        {
            try
            {
                using (var bmp = new System.Drawing.Bitmap(size, size))
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(System.Drawing.Color.Transparent);
                    // Coordinates are authored on a 32-unit grid and scaled by s. At size 16, s =
                    // 0.5, so the 22×18 frame at (5,7) becomes 11×9 at (2.5,3.5).
                    float s = size / 32f;
                    var red = System.Drawing.Color.FromArgb(139, 0, 0);
                    using (var pen = new System.Drawing.Pen(red, 1.8f * s))
                    {
                        g.DrawRectangle(pen, 5 * s, 7 * s, 22 * s, 18 * s);
                    }
                    using (var diagPen = new System.Drawing.Pen(red, 1.2f * s))
                    {
                        diagPen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                        diagPen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                        // The two segments run from the frame's bottom-left corner (5,25) through
                        // (16,14) to its top-right corner (27,7), giving a bent diagonal across
                        // the frame.
                        g.DrawLine(diagPen, 5 * s, 25 * s, 16 * s, 14 * s);
                        g.DrawLine(diagPen, 16 * s, 14 * s, 27 * s, 7 * s);
                    }
                    return BitmapToSource(bmp);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Create a dark red circular arrow icon (rework).
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource? CreateReworkIcon(int size)
        {
            try
            {
                using (var bmp = new System.Drawing.Bitmap(size, size))
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(System.Drawing.Color.Transparent);
                    float s = size / 32f;
                    var red = System.Drawing.Color.FromArgb(139, 0, 0);
                    using (var pen = new System.Drawing.Pen(red, 1.8f * s))
                    {
                        pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                        pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                        // Angles are in degrees, clockwise from the x-axis with y pointing down.
                        // The arc starts at -60 (300°) and sweeps 280° to end at 220°, which
                        // leaves an 80° gap across the top.
                        g.DrawArc(pen, 7 * s, 7 * s, 18 * s, 18 * s, -60, 280);
                    }
                    using (var brush = new System.Drawing.SolidBrush(red))
                    {
                        // Arrow head at the gap
                        var points = new[] {
                            new System.Drawing.PointF(20 * s, 8 * s),
                            new System.Drawing.PointF(24 * s, 12 * s),
                            new System.Drawing.PointF(18 * s, 13 * s)
                        };
                        // The triangle sits near the arc's start point, about (20.5, 8.2) for
                        // centre (16,16) and radius 9, so it reads as the arrow tip at one edge of
                        // the gap.
                        g.FillPolygon(brush, points);
                    }
                    return BitmapToSource(bmp);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Create a dark red dual-view icon for dual render button.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource? CreateDualIcon(int size)
        {
            try
            {
                using (var bmp = new System.Drawing.Bitmap(size, size))
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(System.Drawing.Color.Transparent);
                    float s = size / 32f;
                    var red = System.Drawing.Color.FromArgb(139, 0, 0);
                    // Two rectangles side by side (representing two views)
                    using (var pen = new System.Drawing.Pen(red, 1.5f * s))
                    {
                        // Two 14×11 frames offset diagonally. The first spans x 4–18, y 6–17 and
                        // the second x 14–28, y 15–26, so they overlap slightly at the corner.
                        g.DrawRectangle(pen, 4 * s, 6 * s, 14 * s, 11 * s);
                        g.DrawRectangle(pen, 14 * s, 15 * s, 14 * s, 11 * s);
                    }
                    // Small link line between them
                    using (var dashPen = new System.Drawing.Pen(red, 1f * s))
                    {
                        dashPen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                        dashPen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                        dashPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                        // The dotted link runs from the first frame's right edge (18,11) to the
                        // second frame's top-left corner (14,15).
                        g.DrawLine(dashPen, 18 * s, 11 * s, 14 * s, 15 * s);
                    }
                    return BitmapToSource(bmp);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Create a dark red stacked-sheets icon for batch render button.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource? CreateBatchIcon(int size)
        {
            try
            {
                using (var bmp = new System.Drawing.Bitmap(size, size))
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(System.Drawing.Color.Transparent);
                    float s = size / 32f;
                    var red = System.Drawing.Color.FromArgb(139, 0, 0);
                    using (var pen = new System.Drawing.Pen(red, 1.5f * s))
                    {
                        // Three 16×10 frames, each shifted 2 left and 6 down from the one before,
                        // so they overlap as a stack.
                        g.DrawRectangle(pen, 9 * s, 5 * s, 16 * s, 10 * s);
                        g.DrawRectangle(pen, 7 * s, 11 * s, 16 * s, 10 * s);
                        g.DrawRectangle(pen, 5 * s, 17 * s, 16 * s, 10 * s);
                    }
                    return BitmapToSource(bmp);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Converts a GDI+ bitmap into the WPF BitmapSource that the ribbon image properties take.
        /// The PNG round-trip keeps the transparent background.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource BitmapToSource(System.Drawing.Bitmap bmp)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                var src = new System.Windows.Media.Imaging.BitmapImage();
                src.BeginInit();
                src.StreamSource = ms;
                // OnLoad makes the decoder read the whole stream during EndInit. This matters
                // because the MemoryStream is disposed when the using block exits, and a lazily
                // decoded image would otherwise read a closed stream.
                src.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                src.EndInit();
                // Freezing makes the image immutable, so it can be used from threads other than
                // the one that created it.
                src.Freeze();
                return src;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Nothing is released here.
            return Result.Succeeded;
        }
    }
}
