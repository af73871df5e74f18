/*
 * Renders two chosen 3D views through the backend in one request and imports both results into
 * Revit. Execute runs on Revit's thread: it ensures a login, takes the two views, prompt and
 * options from DualRenderDialog, captures each view to an image file and extracts scene context
 * where it can. A background task then reads the captured files, calls RenderDual, writes each
 * result under a dated renders folder and hands each file in turn to the shared App.EventHandler,
 * raising App.DrariFenEvent once per import. Execute returns Succeeded as soon as that task
 * starts, so later failures reach the user only through SetError on the same event.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DrariFen.Config;
using DrariFen.Services;
using DrariFen.UI;

namespace DrariFen.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class DualRenderCommand : IExternalCommand
    {
        /// <summary>
        /// Appends one timestamped line tagged [Dual] to the shared log file, creating its folder
        /// first; any I/O error is swallowed so logging can never abort a render.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ConfigManager.LogPath)!);
                System.IO.File.AppendAllText(ConfigManager.LogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [Dual] {msg}\n");
            }
            catch { }
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Log("=== Dual Render started ===");

                UIDocument uiDoc = commandData.Application.ActiveUIDocument;
                Document doc = uiDoc.Document;

                if (!ConfigManager.IsLoggedIn())
                {
                    var login = new LoginDialog();
                    if (login.ShowDialog() != true) return Result.Cancelled;
                }

                // The token is read once here and captured by the background task, so the request
                // uses this value even if stored credentials change afterwards.
                string jwt = ConfigManager.GetJwtToken()!;

                // ── 1. Pick two 3D views ──
                var dualDlg = new DualRenderDialog(doc);
                if (dualDlg.ShowDialog() != true) return Result.Cancelled;

                View3D viewA = dualDlg.SelectedViewA!;
                View3D viewB = dualDlg.SelectedViewB!;
                string userPrompt = dualDlg.Prompt;
                bool keepPrevious = dualDlg.KeepPreviousRenders;

                Log($"View A: {viewA.Name}, View B: {viewB.Name}");
                Log($"Prompt: {userPrompt}");

                // ── 2. Capture both views ──
                var progress = new ProgressWindow();
                progress.Show();
                progress.UpdateProgress(5, "Capturing views...");

                string imagePathA;
                string imagePathB;
                try
                {
                    // Both captures must succeed: if either throws, the already shown progress
                    // window is closed and the command fails without contacting the server.
                    imagePathA = ViewCaptureService.CaptureView(doc, viewA);
                    progress.UpdateProgress(10, $"Captured {viewA.Name}");
                    imagePathB = ViewCaptureService.CaptureView(doc, viewB);
                    progress.UpdateProgress(15, $"Captured {viewB.Name}");
                }
                catch (Exception e)
                {
                    progress.CloseWindow();
                    TaskDialog.Show("DrariFen", $"Failed to capture views: {e.Message}");
                    return Result.Failed;
                }

                // Extract context for both views (best effort)
                string? contextA = null, contextB = null;
                // Context is optional: if the first call throws, both contexts stay null, and if
                // only the second throws, contextA is kept and contextB stays null; the render
                // proceeds either way.
                try
                {
                    progress.UpdateProgress(18, "Extracting scene data...");
                    contextA = ViewDataExtractorService.ExtractViewContext(doc, viewA);
                    contextB = ViewDataExtractorService.ExtractViewContext(doc, viewB);
                    progress.UpdateProgress(22, "Scene data extracted.");
                }
                catch { }

                // Capture names before async
                string viewNameA = viewA.Name;
                // Revit API objects should only be read on Revit's main thread, so the background
                // task works from these copied strings rather than from viewA and viewB.
                string viewNameB = viewB.Name;

                // ── 3. Send to backend (runs async so Revit stays responsive) ──
                progress.UpdateProgress(25, "Sending both views to server...");

                // The task's result is discarded and nothing awaits it, so exceptions from its
                // body are handled by the catch blocks below.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Simulate progress while waiting
                        int currentProgress = 25;
                        // The first tick comes after 3 s, then one every 3 s, each adding 1 until
                        // 85: from 25 the bar reaches 85 after 60 ticks, about 180 s, and then
                        // holds. The counter is shared with the onProgress callback below, which
                        // shows server status text at the current percentage without moving the
                        // bar.
                        var progressTimer = new System.Threading.Timer(_ =>
                        {
                            if (currentProgress < 85)
                            {
                                currentProgress++;
                                progress.UpdateProgress(currentProgress, "Generating dual render...");
                            }
                        }, null, 3000, 3000);

                        byte[] imgA = System.IO.File.ReadAllBytes(imagePathA);
                        byte[] imgB = System.IO.File.ReadAllBytes(imagePathB);

                        // One call sends both captures with their contexts and the chosen provider
                        // and yields a pair of image byte arrays; renderA is saved under viewNameA
                        // and renderB under viewNameB.
                        var (renderA, renderB) = await BackendRenderService.RenderDual(
                            jwt, imgA, imgB,
                            userPrompt: userPrompt,
                            context1: contextA,
                            context2: contextB,
                            provider: dualDlg.SelectedProvider,
                            onProgress: status => progress.UpdateProgress(currentProgress, status));

                        // Stopping the timer here keeps its Generating text from overwriting the
                        // saving and importing messages that follow.
                        progressTimer.Dispose();

                        // Save to renders folder
                        progress.UpdateProgress(88, "Saving images...");
                        string folder = Path.Combine(
                            ConfigManager.RendersFolder,
                            DateTime.Now.ToString("yyyy-MM-dd"));
                        Directory.CreateDirectory(folder);

                        string fileA = SaveUnique(folder, viewNameA, renderA);
                        string fileB = SaveUnique(folder, viewNameB, renderB);

                        // Import both into Revit sequentially using the external event.
                        // ExternalEvent runs on the Revit main thread, but it can only process
                        // one pending request at a time — so we chain them with delays.
                        progress.UpdateProgress(90, $"Importing {viewNameA}...");
                        // Each SetData fills the one shared handler just before its Raise, so the
                        // 3000 ms wait is what separates the second SetData from the first view's
                        // request.
                        App.EventHandler.SetData(doc, viewNameA, fileA, keepPrevious);
                        App.DrariFenEvent.Raise();

                        await Task.Delay(3000); // Let first import finish

                        progress.UpdateProgress(95, $"Importing {viewNameB}...");
                        App.EventHandler.SetData(doc, viewNameB, fileB, keepPrevious);
                        App.DrariFenEvent.Raise();

                        await Task.Delay(1500); // Let second import finish

                        progress.Complete();
                        await Task.Delay(800);
                        progress.CloseWindow();
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // An unauthorized response discards the stored session, and the error is
                        // reported through the external event so the message appears from Revit's
                        // thread rather than from this worker.
                        progress.CloseWindow();
                        ConfigManager.ClearAuth();
                        App.EventHandler.SetError("Session expired. Please sign in again.");
                        App.DrariFenEvent.Raise();
                    }
                    catch (InsufficientCreditsException ex)
                    {
                        progress.CloseWindow();
                        App.EventHandler.SetError($"Insufficient credits ({ex.CurrentCredits}). Dual render requires 2 credits.");
                        App.DrariFenEvent.Raise();
                    }
                    catch (Exception ex)
                    {
                        Log($"ERROR: {ex}");
                        progress.CloseWindow();
                        App.EventHandler.SetError(ex.Message);
                        App.DrariFenEvent.Raise();
                    }
                });

                return Result.Succeeded;
            }
            catch (Exception e)
            {
                // Only failures before the background task starts reach here; the message and
                // Failed go back to Revit, which reports them to the user.
                Log($"FATAL: {e}");
                message = e.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Writes data as &lt;name&gt;_dual_NNN.png, picking the first free number from 001, and
        /// returns the full path. Each character that is invalid in a file name splits the name and
        /// is replaced by an underscore: "Sect:A" becomes "Sect_A", saved as Sect_A_dual_001.png,
        /// or as Sect_A_dual_002.png if that file exists. Past 999 the number grows to four digits.
        /// </summary>
        private static string SaveUnique(string folder, string viewName, byte[] data)
        {
            string safe = string.Join("_", viewName.Split(Path.GetInvalidFileNameChars()));
            string fileName = $"{safe}_dual_001.png";
            int n = 1;
            while (System.IO.File.Exists(Path.Combine(folder, fileName)))
            {
                n++;
                fileName = $"{safe}_dual_{n:D3}.png";
            }
            string full = Path.Combine(folder, fileName);
            System.IO.File.WriteAllBytes(full, data);
            return full;
        }
    }
}
