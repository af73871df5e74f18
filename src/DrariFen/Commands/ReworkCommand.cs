/*
 * Sends an image that is already placed in a drafting view back to the backend for rework and
 * imports the result. Execute, on Revit's thread, requires the active view to be a drafting view,
 * takes the first raster image in it and copies that image's file to a temp path, falling back to
 * the newest matching file in the renders folder. After the login check and RenderDialog, a
 * background task flattens transparency onto white and sends the image with no scene context. It
 * then saves the result as a numbered _rework file under a dated folder and passes it to
 * App.EventHandler through App.DrariFenEvent under the original view name. Errors inside the task
 * are reported through the same event.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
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
    public class ReworkCommand : IExternalCommand
    {
        /// <summary>
        /// Returns the image as a 24-bit RGB PNG on a white background: a fully transparent 32-bit
        /// ARGB pixel comes out white, and half-transparent black comes out mid-grey. Input already
        /// in Format24bppRgb is returned unchanged without re-encoding; any other format, including
        /// 32-bit without alpha, is redrawn. If decoding or encoding throws, the original bytes are
        /// returned so the rework still proceeds.
        /// </summary>
        private static byte[] FlattenOntoWhite(byte[] pngBytes)
        {
            try
            {
                using var ms = new MemoryStream(pngBytes);
                using var bmp = new Bitmap(ms);
                // Already non-transparent → return as-is
                if (bmp.PixelFormat == System.Drawing.Imaging.PixelFormat.Format24bppRgb) return pngBytes;

                using var flat = new Bitmap(bmp.Width, bmp.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                using (var g = Graphics.FromImage(flat))
                {
                    g.Clear(System.Drawing.Color.White);
                    // Drawing onto a surface cleared to white blends each pixel by its alpha, and
                    // the 24-bit target has no alpha channel to keep.
                    g.DrawImage(bmp, 0, 0, bmp.Width, bmp.Height);
                }
                using var outMs = new MemoryStream();
                flat.Save(outMs, System.Drawing.Imaging.ImageFormat.Png);
                return outMs.ToArray();
            }
            catch { return pngBytes; }
        }

        private static void Log(string msg)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ConfigManager.LogPath)!);
                System.IO.File.AppendAllText(ConfigManager.LogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [Rework] {msg}\n");
            }
            catch { }
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Log("=== Rework started ===");

                UIDocument uiDoc = commandData.Application.ActiveUIDocument;
                Document doc = uiDoc.Document;
                View view = doc.ActiveView;

                // Only drafting views pass; the message mentions the "AI Render - " prefix, but
                // the view name itself is not checked here.
                if (view is not ViewDrafting)
                {
                    TaskDialog.Show("DrariFen", "Please activate an AI Render drafting view first.\n\nThese are named \"AI Render - ...\"");
                    return Result.Failed;
                }

                // Find image in this view
                var images = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_RasterImages)
                    .ToElements()
                    .ToList();

                // The view-id overload of the collector limits the search to raster images visible
                // in this view.
                if (images.Count == 0)
                {
                    TaskDialog.Show("DrariFen", "No rendered image found in this view.");
                    return Result.Failed;
                }

                // When there are several images, only the first one returned is used, so the
                // collector's order decides which.
                var imageInstance = images.First() as ImageInstance;
                if (imageInstance == null)
                {
                    TaskDialog.Show("DrariFen", "Could not read the image in this view.");
                    return Result.Failed;
                }

                var imageType = doc.GetElement(imageInstance.GetTypeId()) as ImageType;
                string? existingImagePath = null;

                // Get the existing image file path directly from the ImageType
                try
                {
                    // Copy to a stable temp location so we don't lose it when old render is deleted
                    string tempDir = Path.Combine(Path.GetTempPath(), "DrariFen");
                    Directory.CreateDirectory(tempDir);
                    // The temp name is fixed per view, so each rework of the same view overwrites
                    // the previous copy.
                    existingImagePath = Path.Combine(tempDir, "rework_source_" + view.Name + ".png");

                    // ImageType.Path is the file the image was loaded from; if it is empty or the
                    // file is gone from disk, the search below runs instead.
                    string sourcePath = imageType.Path;
                    if (!string.IsNullOrEmpty(sourcePath) && System.IO.File.Exists(sourcePath))
                    {
                        System.IO.File.Copy(sourcePath, existingImagePath, overwrite: true);
                    }
                    else
                    {
                        // Fallback: search renders folder for matching file
                        string viewBase = view.Name.Replace("AI Render - ", "");
                        bool found = false;

                        if (Directory.Exists(ConfigManager.RendersFolder))
                        {
                            // Searches every subfolder of the renders folder for PNG files whose
                            // names begin with the view name minus its prefix, so "AI Render -
                            // Level 1" becomes "Level 1*.png", and copies the most recently
                            // written match.
                            var foundFiles = Directory.GetFiles(ConfigManager.RendersFolder, viewBase + "*.png", SearchOption.AllDirectories);

                            if (foundFiles.Length > 0)
                            {
                                var best = foundFiles
                                    .OrderByDescending(f => new FileInfo(f).LastWriteTime)
                                    .First();
                                System.IO.File.Copy(best, existingImagePath, overwrite: true);
                                found = true;
                            }
                        }

                        // If neither the image's own path nor the search yields a file, the
                        // command stops before any login prompt.
                        if (!found)
                        {
                            TaskDialog.Show("DrariFen", "Could not locate the source image file. Try rendering again from the 3D view.");
                            return Result.Failed;
                        }
                    }

                    Log($"Source image: {existingImagePath}");
                }
                catch (Exception e)
                {
                    // Any I/O failure here, including one from the copy, ends the command with the
                    // exception message; no progress window exists yet, so none needs closing.
                    Log($"Failed to get source image: {e}");
                    TaskDialog.Show("DrariFen", $"Failed to get source image: {e.Message}");
                    return Result.Failed;
                }

                // Login check
                if (!ConfigManager.IsLoggedIn())
                {
                    var login = new LoginDialog();
                    if (login.ShowDialog() != true) return Result.Cancelled;
                }

                string jwt = ConfigManager.GetJwtToken()!;

                var renderDlg = new RenderDialog(isRework: true);
                if (renderDlg.ShowDialog() != true) return Result.Cancelled;

                string userPrompt = renderDlg.Prompt;
                bool keepPrevious = renderDlg.KeepPreviousRenders;
                string provider = renderDlg.SelectedProvider;
                Log($"Rework prompt: {userPrompt}, Provider: {provider}");

                string viewName = view.Name;
                // Stripping the prefix gives the name the original 3D view was rendered under. It
                // is used both for the saved file name and for SetData, matching the view name
                // RenderCommand passes.
                string sourceViewName = viewName.Replace("AI Render - ", "");

                var progress = new ProgressWindow();
                progress.Show();
                // The bar starts at 30 because there is no capture or extraction step in a rework.
                progress.UpdateProgress(30, "Sending for rework...");

                _ = Task.Run(async () =>
                {
                    try
                    {
                        progress.UpdateProgress(40, "Waiting for response...");

                        var progressTimer = new System.Threading.Timer(_ =>
                        {
                            // Every 2 s the bar's value is read on the window's dispatcher thread
                            // and raised by 1 while it is below 85; from 40 that takes 45 ticks,
                            // about 90 s.
                            int current = (int)progress.Dispatcher.Invoke(() => progress.ProgressBar.Value);
                            if (current < 85) progress.UpdateProgress(current + 1, "Reworking render...");
                        }, null, 2000, 2000);

                        // Flatten any transparency onto white before sending
                        byte[] imageData = FlattenOntoWhite(System.IO.File.ReadAllBytes(existingImagePath!));

                        // No scene context is sent, so the request relies on the image and prompt
                        // alone.
                        byte[] renderedImage = await BackendRenderService.RenderImage(
                            jwt, imageData,
                            userPrompt: userPrompt,
                            context: null,
                            provider: provider);

                        progressTimer.Dispose();
                        Log($"Server returned {renderedImage.Length} bytes");

                        progress.UpdateProgress(90, "Saving image...");

                        string folder = Path.Combine(ConfigManager.RendersFolder, DateTime.Now.ToString("yyyy-MM-dd"));
                        Directory.CreateDirectory(folder);

                        // Names follow <name>_rework_NNN.png with the first unused NNN from 001:
                        // view "AI Render - Hall" gives Hall_rework_001.png, then
                        // Hall_rework_002.png. Invalid file-name characters become underscores.
                        string safe = string.Join("_", sourceViewName.Split(Path.GetInvalidFileNameChars()));
                        string fileName = safe + "_rework_001.png";
                        int n = 1;
                        while (System.IO.File.Exists(Path.Combine(folder, fileName)))
                        {
                            n++;
                            fileName = $"{safe}_rework_{n:D3}.png";
                        }

                        string fullPath = Path.Combine(folder, fileName);
                        System.IO.File.WriteAllBytes(fullPath, renderedImage);

                        progress.UpdateProgress(95, "Importing into Revit...");
                        // The import is queued for Revit's thread and runs after this task moves
                        // on; the progress window closes 800 ms after Complete regardless.
                        App.EventHandler.SetData(doc, sourceViewName, fullPath, keepPrevious);
                        App.DrariFenEvent.Raise();

                        progress.Complete();
                        await Task.Delay(800);
                        progress.CloseWindow();
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // An unauthorized response clears the stored auth; as in the other
                        // handlers, the error reaches the user through SetError and the event
                        // raised on Revit's thread.
                        progress.CloseWindow();
                        ConfigManager.ClearAuth();
                        App.EventHandler.SetError("Session expired. Please sign in again.");
                        App.DrariFenEvent.Raise();
                    }
                    catch (InsufficientCreditsException ex)
                    {
                        progress.CloseWindow();
                        App.EventHandler.SetError($"No credits remaining ({ex.CurrentCredits}). Buy more credits to continue.");
                        App.DrariFenEvent.Raise();
                    }
                    catch (Exception ex)
                    {
                        Log($"ERROR: {ex}");
                        progress.CloseWindow();
                        // The message is shown unchanged, without the overload or timeout wording
                        // that RenderCommand substitutes.
                        App.EventHandler.SetError(ex.Message);
                        App.DrariFenEvent.Raise();
                    }
                });

                return Result.Succeeded;
            }
            catch (Exception e)
            {
                Log($"FATAL: {e}");
                message = e.Message;
                return Result.Failed;
            }
        }
    }
}
