/*
 * Renders the 3D views selected in Revit as a batch. It keeps only non-template 3D views, makes
 * sure the user is logged in and has at least one cached credit per view, and asks once for a
 * prompt and provider that all views share. Each view's image and context are captured up front. A
 * background task then sends the images to the backend one by one and saves the results in a
 * folder named for today's date. Each result, and at the end a summary, goes back to Revit through
 * App.EventHandler and App.DrariFenEvent.Raise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DrariFen.Config;
using DrariFen.Services;
using DrariFen.UI;

namespace DrariFen.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class BatchRenderCommand : IExternalCommand
    {
        /// <summary>
        /// Adds a timestamped line to ConfigManager.LogPath, creating its directory first. Any
        /// failure is swallowed, so logging can never stop the command.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigManager.LogPath));
                File.AppendAllText(ConfigManager.LogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [Batch] {msg}\n");
            }
            catch { }
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Log("=== Batch Render started ===");

                var uidoc = commandData.Application.ActiveUIDocument;
                var doc = uidoc.Document;

                // Get selected 3D views from Project Browser
                var selectedIds = uidoc.Selection.GetElementIds();
                var views = new List<View3D>();

                foreach (var id in selectedIds)
                {
                    // Other element types in the selection are skipped, and so are view templates.
                    if (doc.GetElement(id) is View3D v && !v.IsTemplate)
                        views.Add(v);
                }

                if (views.Count == 0)
                {
                    TaskDialog.Show("DrariFen",
                        "No 3D views selected.\n\n" +
                        "Select one or more 3D views in the Project Browser, then click Batch Render.");
                    return Result.Failed;
                }

                // Auth
                if (!ConfigManager.IsLoggedIn())
                {
                    var loginWin = new LoginDialog();
                    if (!(loginWin.ShowDialog() ?? false))
                        return Result.Cancelled;
                }

                string jwt = ConfigManager.GetJwtToken();
                int credits = ConfigManager.GetCachedCredits();

                // Uses the locally cached count at one credit per view; the backend may still run
                // out mid-batch, which the InsufficientCreditsException handler below covers.
                if (credits < views.Count)
                {
                    new TaskDialog("DrariFen")
                    {
                        MainInstruction = "Insufficient credits",
                        MainContent = $"Batch render of {views.Count} views requires {views.Count} credits. You have {credits}."
                    }.Show();
                    return Result.Failed;
                }

                // Ask for shared prompt
                var renderWin = new RenderDialog(false);
                if (!(renderWin.ShowDialog() ?? false))
                    return Result.Cancelled;

                string userPrompt = renderWin.Prompt;
                bool keepPrevious = renderWin.KeepPreviousRenders;
                string provider = renderWin.SelectedProvider;

                // Pre-capture all view data on main thread
                var jobs = new List<BatchJob>();
                // A view whose capture throws is logged and dropped, so jobs can end up shorter
                // than views.
                foreach (var view in views)
                {
                    try
                    {
                        string imagePath = ViewCaptureService.CaptureView(doc, view);
                        string viewContext = null;
                        // A failed context extraction does not drop the view; its ViewContext just
                        // stays null.
                        try { viewContext = ViewDataExtractorService.ExtractViewContext(doc, view); }
                        catch { }

                        jobs.Add(new BatchJob
                        {
                            ViewName = view.Name,
                            ImagePath = imagePath,
                            ViewContext = viewContext
                        });
                    }
                    catch (Exception ex)
                    {
                        Log($"Failed to capture {view.Name}: {ex.Message}");
                    }
                }

                if (jobs.Count == 0)
                {
                    TaskDialog.Show("DrariFen", "Failed to capture any views.");
                    return Result.Failed;
                }

                var progress = new ProgressWindow();
                progress.Show();
                int total = jobs.Count;
                progress.UpdateProgress(5, $"Batch render: 0/{total} complete");

                // The task is not awaited, so Execute returns while rendering goes on. Results
                // reach Revit only through SetData followed by Raise on the external event.
                Task.Run(async () =>
                {
                    int completed = 0;
                    int failed = 0;
                    string dateFolder = Path.Combine(ConfigManager.RendersFolder, DateTime.Now.ToString("yyyy-MM-dd"));
                    Directory.CreateDirectory(dateFolder);

                    foreach (var job in jobs)
                    {
                        try
                        {
                            // Progress runs from 10 to 95 percent. For example, with total 4 and
                            // completed 2, it is (0.5 * 85) + 10 = 52.
                            int pct = (int)((completed / (double)total) * 85) + 10;
                            progress.UpdateProgress(pct, $"Rendering {completed + 1}/{total}: {job.ViewName}...");

                            byte[] imageData = File.ReadAllBytes(job.ImagePath);
                            byte[] result = await BackendRenderService.RenderImage(
                                jwt, imageData, userPrompt, job.ViewContext, provider);

                            // Splits on invalid file-name characters and joins with "_", so
                            // "Level:1" becomes "Level_1". The D3 suffix of the third job is _003;
                            // failed jobs also advance completed, so the suffix is the job's
                            // position in the list.
                            string safeName = string.Join("_", job.ViewName.Split(Path.GetInvalidFileNameChars()));
                            string renderPath = Path.Combine(dateFolder, $"{safeName}_{completed + 1:D3}.png");
                            File.WriteAllBytes(renderPath, result);

                            App.EventHandler.SetData(doc, job.ViewName, renderPath, keepPrevious);
                            App.DrariFenEvent.Raise();

                            // Waits three seconds after each raised event before starting the next
                            // job.
                            await Task.Delay(3000);

                            completed++;
                            int pctDone = (int)((completed / (double)total) * 85) + 10;
                            progress.UpdateProgress(pctDone, $"Batch render: {completed}/{total} complete");
                        }
                        catch (InsufficientCreditsException)
                        {
                            Log($"Insufficient credits at view {completed + 1}");
                            // The current view and every remaining view count as failed, and the
                            // loop ends. With total 5 and completed 2: failed += 3, completed = 5,
                            // and the summary reads 2/5.
                            failed += (total - completed);
                            completed = total;
                            break;
                        }
                        catch (Exception ex)
                        {
                            Log($"ERROR rendering {job.ViewName}: {ex.Message}");
                            // Both counters go up, so completed - failed still equals the number
                            // of successful renders.
                            failed++;
                            completed++;
                        }
                    }

                    progress.Complete();
                    await Task.Delay(500);
                    progress.CloseWindow();

                    string summary = $"Batch complete: {completed - failed}/{total} rendered.\nSaved to: {dateFolder}";
                    if (failed > 0) summary += $"\n{failed} view(s) failed.";
                    // The summary goes through SetError even when every view succeeded.
                    App.EventHandler.SetError(summary);
                    App.DrariFenEvent.Raise();
                });

                // Reports success as soon as the background task is started, whatever the
                // rendering outcome.
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Only covers the main-thread steps; exceptions thrown inside the background task
                // never reach this handler.
                Log($"FATAL: {ex}");
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Holds per-view data captured before the background task, so the task works from a name,
        /// a file path and a context string.
        /// </summary>
        private class BatchJob
        {
            public string ViewName { get; set; }
            public string ImagePath { get; set; }
            public string ViewContext { get; set; }
        }
    }
}
