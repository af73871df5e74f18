/*
 * Exercises sign-in, credits, checkout, the version check and rendering through the add-in's
 * services against one in-process BackendServer on a free loopback port. The server's address is
 * handed over through the DRARIFEN_BACKEND_URL environment variable, and the tests rely on
 * ConfigManager.BackendUrl giving it back. Tests that need an account sign up with a fresh random
 * email, so they share the server's account store without clashing. Returned renders are imported
 * into a fresh Model through DrariFenEventHandler and an ExternalEvent. The server's printed
 * verification codes and its SetCredits call take the place of email and billing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DrariFen.Backend;
using DrariFen.Config;
using DrariFen.Handlers;
using DrariFen.Services;
using Xunit;

namespace DrariFen.Tests
{
    /// <summary>Sign-in, credits and rendering through AuthService and BackendRenderService, against the stand-in backend.</summary>
    public class BackendTests
    {
        /// <summary>
        /// Static, so the server is started once, when the class is first used, and every test in
        /// the class talks to the same instance and the same accounts.
        /// </summary>
        private static readonly BackendServer Server = StartServer();
        private readonly Model _model = new Model();

        private static BackendServer StartServer()
        {
            // Binding port 0 makes the operating system pick a free port, which is read back and
            // released so that BackendServer can listen on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener needs a prefix ending in a slash, while the environment value has none,
            // because the tests append paths such as "/auth/google" to ConfigManager.BackendUrl.
            var server = new BackendServer($"http://127.0.0.1:{port}/");
            server.Start();
            Environment.SetEnvironmentVariable("DRARIFEN_BACKEND_URL", $"http://127.0.0.1:{port}");
            return server;
        }

        /// <summary>
        /// Verifies with the code the server recorded instead of emailing it and returns the
        /// session token; the new account holds BackendServer.StartingCredits, which is 3.
        /// </summary>
        private static async Task<string> SignUp(string email)
        {
            await AuthService.Register(email, "s3cret");
            var (token, _) = await AuthService.Verify(email, Server.VerificationCode(email));
            return token;
        }

        /// <summary>
        /// A random address per call keeps tests apart, since the shared server answers 409 when an
        /// already verified email registers again.
        /// </summary>
        private static string NewEmail() => Guid.NewGuid().ToString("N") + "@example.com";

        private byte[] Capture(View view) => File.ReadAllBytes(ViewCaptureService.CaptureView(_model.Doc, view));

        /// <summary>Saves a render and imports it on "Revit's thread", as the commands do.</summary>
        private void Import(string viewName, byte[] render)
        {
            // Each render gets its own GUID file name, so a rework of the same view lands in a new
            // file that the assertions can compare with the view's image.
            string path = Path.Combine(Path.GetTempPath(), "DrariFen", Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(path, render);
            var handler = new DrariFenEventHandler();
            // Passing false asks the handler to replace the view's earlier image; RevitTests
            // checks that true keeps it instead.
            handler.SetData(_model.Doc, viewName, path, false);
            // The assertions that follow read the view at once, so they expect the handler to have
            // run by the time Raise returns.
            ExternalEvent.Create(handler).Raise();
        }

        private static void AssertPng(byte[] data)
        {
            // Image.FromStream throws on bytes that are not an image, which fails the test as
            // well; RawFormat then separates PNG from other formats.
            using (var image = Image.FromStream(new MemoryStream(data)))
                Assert.Equal(ImageFormat.Png, image.RawFormat);
        }

        [Fact]
        public async Task Register_IsVerifiedWithTheEmailedCode_ThenLogsIn()
        {
            string email = NewEmail();
            var (requiresVerification, _, _) = await AuthService.Register(email, "s3cret");
            Assert.True(requiresVerification);
            // The password is right but the code was never entered, so login must fail with
            // RequiresVerificationException rather than return a token.
            await Assert.ThrowsAsync<RequiresVerificationException>(() => AuthService.Login(email, "s3cret"));

            // Resending replaces the stored code, so VerificationCode has to be read after this
            // call.
            await AuthService.ResendVerification(email);
            await AuthService.Verify(email, Server.VerificationCode(email));
            var (token, credits) = await AuthService.Login(email, "s3cret");

            Assert.False(string.IsNullOrEmpty(token));
            Assert.Equal(BackendServer.StartingCredits, credits);
        }

        [Fact]
        public async Task Login_WithAWrongPassword_GivesTheServersError()
        {
            string email = NewEmail();
            await SignUp(email);

            var error = await Assert.ThrowsAsync<Exception>(() => AuthService.Login(email, "wrong"));
            // The exception message is the server's own error text for the 401, passed through
            // unchanged.
            Assert.Equal("Invalid email or password", error.Message);
        }

        [Fact]
        public async Task GoogleSignIn_IsPendingUntilTheBrowserCompletesIt()
        {
            string session = Guid.NewGuid().ToString();
            // Before the browser step, the server has no email bound to this session and answers
            // pending.
            Assert.True((await AuthService.PollGoogleAuth(session)).pending);

            using (var browser = new HttpClient())
                (await browser.GetAsync($"{ConfigManager.BackendUrl}/auth/google?session={session}&email=grace@example.com")).EnsureSuccessStatusCode();
            var result = await AuthService.PollGoogleAuth(session);

            Assert.False(result.pending);
            Assert.Equal("grace@example.com", result.email);
            Assert.False(string.IsNullOrEmpty(result.token));
        }

        [Fact]
        public async Task RenderThenRework_ReplaceTheAiRenderOfTheView_ASpendingACreditEach()
        {
            string jwt = await SignUp(NewEmail());
            byte[] capture = Capture(_model.Front);
            string context = ViewDataExtractorService.ExtractViewContext(_model.Doc, _model.Front);

            byte[] render = await BackendRenderService.RenderImage(jwt, capture, "brick, dusk", context, "openai");
            AssertPng(render);
            Assert.NotEqual(capture, render);
            Import(_model.Front.Name, render);

            // Rework: the image of the active "AI Render - Front" view goes back with a new prompt
            View renderView = _model.Doc.ActiveView;
            // After the first import, the AI Render view is active and holds exactly one image,
            // the render just imported.
            string source = _model.ImagePaths(renderView).Single();
            byte[] rework = await BackendRenderService.RenderImage(jwt, File.ReadAllBytes(source), "more trees", null, "nanobanana");
            // Stripping the prefix gives back the source view's name, so the handler targets the
            // same AI Render view again.
            Import(renderView.Name.Replace("AI Render - ", ""), rework);

            Assert.Equal(rework, File.ReadAllBytes(_model.ImagePaths(renderView).Single()));
            // Two single renders at one credit each leave 3 - 2 = 1, and the cached count is
            // expected to follow the server's.
            Assert.Equal(BackendServer.StartingCredits - 2, await BackendRenderService.GetCredits(jwt));
            Assert.Equal(BackendServer.StartingCredits - 2, ConfigManager.GetCachedCredits());
        }

        [Fact]
        public async Task RenderImage_RefusesAnUnknownSession_TooFewCredits_AndABadImage()
        {
            string email = NewEmail();
            string jwt = await SignUp(email);
            byte[] capture = Capture(_model.Front);

            // A token the server never issued gets a 401, which RenderImage is expected to raise
            // as UnauthorizedAccessException.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => BackendRenderService.RenderImage("unknown", capture, "dusk", null, "openai"));
            // Three bytes are no picture, so the server fails to read them and answers 500; only
            // the status in the message is checked.
            var error = await Assert.ThrowsAsync<Exception>(() => BackendRenderService.RenderImage(jwt, new byte[] { 1, 2, 3 }, "dusk", null, "openai"));
            Assert.Contains("500", error.Message);

            // One credit is too few for a dual render, which costs two, so the server answers 402
            // with the count it holds.
            Server.SetCredits(email, 1);
            var refused = await Assert.ThrowsAsync<InsufficientCreditsException>(() =>
                BackendRenderService.RenderDual(jwt, capture, capture, "dusk", null, null, "openai", _ => { }));
            Assert.Equal(1, refused.CurrentCredits);
        }

        [Fact]
        public async Task DualRender_RendersBothViewsWithTheChosenModel_ReportingProgress()
        {
            string jwt = await SignUp(NewEmail());
            var stages = new List<string>();
            var log = new StringWriter();
            // The server runs in this process and prints each render's provider to the console, so
            // capturing the output shows which model was asked; the writer is restored in finally.
            var console = Console.Out;
            Console.SetOut(log);
            try
            {
                var (renderA, renderB) = await BackendRenderService.RenderDual(jwt, Capture(_model.Front), Capture(_model.Back), "dusk",
                    ViewDataExtractorService.ExtractViewContext(_model.Doc, _model.Front),
                    ViewDataExtractorService.ExtractViewContext(_model.Doc, _model.Back),
                    "nanobanana", stages.Add);
                Import(_model.Front.Name, renderA);
                Import(_model.Back.Name, renderB);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("provider=nanobanana", log.ToString());
            // RenderDual is expected to call the progress callback at least once.
            Assert.NotEmpty(stages);
            var renderViews = new FilteredElementCollector(_model.Doc).OfClass(typeof(ViewDrafting)).Select(v => v.Name);
            // Each source view gets its own drafting view named "AI Render - " plus the view's
            // name, in import order.
            Assert.Equal(new[] { "AI Render - Front", "AI Render - Back" }, renderViews);
            // One dual render costs two credits: 3 - 2 = 1.
            Assert.Equal(BackendServer.StartingCredits - 2, await BackendRenderService.GetCredits(jwt));
        }

        [Fact]
        public async Task BuyCredits_OpensACheckoutThatAddsNoCredits()
        {
            string jwt = await SignUp(NewEmail());

            string url = await BackendRenderService.GetCheckoutUrl(jwt, "10");
            using (var browser = new HttpClient())
                (await browser.GetAsync(url)).EnsureSuccessStatusCode();

            // Opening the checkout page succeeds but leaves the count at 3.
            Assert.Equal(BackendServer.StartingCredits, await BackendRenderService.GetCredits(jwt));
        }

        [Fact]
        public async Task CheckVersion_GivesTheLatestVersion()
        {
            var (version, downloadUrl) = await BackendRenderService.CheckVersion();

            Assert.Equal(BackendServer.LatestVersion, version);
            Assert.False(string.IsNullOrEmpty(downloadUrl));
        }
    }
}
