/*
 * Renders the active 3D view through the backend and imports the result into Revit. Execute, on
 * Revit's thread, checks the view type and login, reads the prompt, provider and keep-previous
 * choice from RenderDialog, captures the view to an image file and extracts scene context where it
 * can. A background task then sends the capture, saves the returned image under a dated renders
 * folder with a numbered name and passes it to App.EventHandler through App.DrariFenEvent. Execute
 * returns Succeeded once that task starts; later errors, including a cancel from the progress
 * window, are handled inside the task.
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
    public class RenderCommand : IExternalCommand
    {
        private static void Log(string msg)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ConfigManager.LogPath)!);
                System.IO.File.AppendAllText(ConfigManager.LogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\n");
            }
            catch { }
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Log("=== DrariFen render started ===");

                UIDocument uiDoc = commandData.Application.ActiveUIDocument;
                Document doc = uiDoc.Document;
                View view = doc.ActiveView;

                // A null active view also fails this test, so the command stops with the message
                // instead of throwing.
                if (view is not View3D)
                {
                    TaskDialog.Show("DrariFen", "Please activate a 3D view first.");
                    return Result.Failed;
                }

                // Check login
                if (!ConfigManager.IsLoggedIn())
                {
                    var login = new LoginDialog();
                    if (login.ShowDialog() != true) return Result.Cancelled;
                }

                string jwt = ConfigManager.GetJwtToken()!;

                // Show combined dialog
                var renderDlg = new RenderDialog(isRework: false);
                if (renderDlg.ShowDialog() != true) return Result.Cancelled;

                string userPrompt = renderDlg.Prompt;
                bool keepPrevious = renderDlg.KeepPreviousRenders;
                string provider = renderDlg.SelectedProvider;
                Log($"Prompt: {userPrompt}, KeepPrevious: {keepPrevious}, Provider: {provider}");

                var progress = new ProgressWindow();
                progress.Show();
                progress.UpdateProgress(5, "Capturing view...");

                string exportedImagePath;
                try
                {
                    // A capture failure aborts before any network call, and the progress window
                    // must be closed here because it is already shown.
                    exportedImagePath = ViewCaptureService.CaptureView(doc, view);
                    Log($"View captured: {exportedImagePath}");
                    progress.UpdateProgress(15, "View captured.");
                }
                catch (Exception e)
                {
                    progress.CloseWindow();
                    Log($"View capture failed: {e}");
                    TaskDialog.Show("DrariFen", $"Failed to capture view: {e.Message}");
                    return Result.Failed;
                }

                // The name is read on Revit's thread so the background task never touches the view
                // object.
                string viewName = view.Name;

                // Extract view context (best effort — never blocks the render)
                string? viewContext = null;
                // On failure viewContext stays null and only the exception message is logged.
                try
                {
                    progress.UpdateProgress(20, "Extracting scene data...");
                    viewContext = ViewDataExtractorService.ExtractViewContext(doc, view);
                    progress.UpdateProgress(30, "Scene data extracted.");
                }
                catch (Exception e)
                {
                    Log($"Context extraction failed (continuing without): {e.Message}");
                }

                progress.UpdateProgress(35, "Sending to server...");

                _ = Task.Run(async () =>
                {
                    try
                    {
                        Log("Starting backend render...");
                        progress.UpdateProgress(40, "Waiting for response...");

                        // This timer reads the bar's real value through the window's Dispatcher,
                        // because WPF controls can only be read on their own thread, and then adds
                        // 1 while the value is below 85. Ticking every 2 s from the 40 set above,
                        // it takes 45 ticks, about 90 s, to reach 85.
                        var progressTimer = new System.Threading.Timer(_ =>
                        {
                            int current = (int)progress.Dispatcher.Invoke(() => progress.ProgressBar.Value);
                            if (current < 85) progress.UpdateProgress(current + 1, "Generating render...");
                        }, null, 2000, 2000);

                        byte[] imageData = System.IO.File.ReadAllBytes(exportedImagePath);
                        // The progress window's token is passed so that cancelling the window can
                        // abort the awaited request.
                        byte[] renderedImage = await BackendRenderService.RenderImage(
                            jwt, imageData,
                            userPrompt: userPrompt,
                            context: viewContext,
                            provider: provider,
                            cancellationToken: progress.CancellationToken);

                        // Stops the timer so its Generating text cannot overwrite the saving and
                        // import steps.
                        progressTimer.Dispose();
                        Log($"Server returned {renderedImage.Length} bytes");

                        progress.UpdateProgress(90, "Saving image...");

                        string folder = Path.Combine(ConfigManager.RendersFolder, DateTime.Now.ToString("yyyy-MM-dd"));
                        Directory.CreateDirectory(folder);

                        // GetUniqueFileName returns only the file name, so the folder is combined
                        // with it here before writing.
                        string fileName = GetUniqueFileName(folder, viewName);
                        string fullPath = Path.Combine(folder, fileName);
                        System.IO.File.WriteAllBytes(fullPath, renderedImage);
                        Log($"Saved to: {fullPath}");

                        progress.UpdateProgress(95, $"Importing into Revit...\nSaved: {folder}");
                        // The raw 3D view name is passed; the import runs later on Revit's thread
                        // when the event is handled, and this task does not wait for it.
                        App.EventHandler.SetData(doc, viewName, fullPath, keepPrevious);
                        App.DrariFenEvent.Raise();
                        Log("ExternalEvent raised");

                        progress.Complete();
                        await Task.Delay(800);
                        progress.CloseWindow();
                    }
                    catch (System.OperationCanceledException) when (progress.IsCancelled)
                    {
                        // The filter admits only cancellations the window requested. A timeout
                        // TaskCanceledException, which is also an OperationCanceledException,
                        // skips this block and reaches the generic handler below.
                        Log("Render cancelled by user");
                        progress.CloseWindow();
                    }
                    catch (UnauthorizedAccessException)
                    {
                        progress.CloseWindow();
                        ConfigManager.ClearAuth();
                        App.EventHandler.SetError("Session expired. Please sign in again and retry.");
                        App.DrariFenEvent.Raise();
                    }
                    catch (InsufficientCreditsException ex)
                    {
                        progress.CloseWindow();
                        App.EventHandler.SetError($"No credits remaining ({ex.CurrentCredits}). Buy more credits to continue rendering.");
                        App.DrariFenEvent.Raise();
                    }
                    catch (Exception ex)
                    {
                        Log($"ERROR: {ex}");
                        progress.CloseWindow();
                        string msg = ex.Message;
                        // Matching is by substring: any text containing "503" or "UNAVAILABLE"
                        // becomes the overload notice, a TaskCanceledException that was not a user
                        // cancel becomes the timeout notice, and everything else is shown as is.
                        if (msg.Contains("503") || msg.Contains("UNAVAILABLE"))
                            msg = "Server is currently overloaded. Please try again in a moment.";
                        else if (ex is TaskCanceledException)
                            msg = "Request timed out. Please try again.";
                        App.EventHandler.SetError(msg);
                        App.DrariFenEvent.Raise();
                    }
                });

                return Result.Succeeded;
            }
            catch (Exception e)
            {
                // Reached only for failures before the task starts; Revit shows message for a
                // Failed result.
                Log($"FATAL: {e}");
                message = e.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Builds &lt;name&gt;_NNN.png for the first NNN from 001 that is not in folder. With
        /// "Level 1_001.png" and "Level 1_002.png" present, view "Level 1" gets Level 1_003.png.
        /// Invalid file-name characters become underscores.
        /// </summary>
        private static string GetUniqueFileName(string folder, string viewName)
        {
            string safe = string.Join("_", viewName.Split(Path.GetInvalidFileNameChars()));
            string fileName = $"{safe}_001.png";
            int n = 1;
            while (System.IO.File.Exists(Path.Combine(folder, fileName)))
            {
                n++;
                fileName = $"{safe}_{n:D3}.png";
            }
            return fileName;
        }
    }
}
