// Stand-in for the DrariFen backend, which can't be had here: its sign-in (accounts, emailed codes, Google),
// its billing and its AI renderer are not rebuilt. Everything lives in memory: a verification code is printed
// instead of emailed, the Google page only completes the session it is given, checkout never takes a payment
// (only a test's own call to SetCredits adds credits), and a "render" is the uploaded picture, tinted warm.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DrariFen.Backend
{
    public class BackendServer
    {
        public const string LatestVersion = "1.0.0";
        public const int StartingCredits = 3;

        private class Account
        {
            public string? Password;
            public string? Code;
            public int Credits = StartingCredits;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _prefix;
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        private readonly Dictionary<string, string> _tokens = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _googleSessions = new Dictionary<string, string>();
        private readonly Random _random = new Random();

        public BackendServer(string prefix)
        {
            _prefix = prefix;
            _listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            var server = new BackendServer(args.Length > 0 ? args[0] : "http://127.0.0.1:5055/");
            server.Start();
            Console.WriteLine($"DrariFen backend stand-in listening on {server._prefix}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        /// <summary>The code that the real backend would have emailed.</summary>
        public string? VerificationCode(string email)
        {
            lock (_accounts)
                return _accounts[email].Code;
        }

        public void SetCredits(string email, int credits)
        {
            lock (_accounts)
                _accounts[email].Credits = credits;
        }

        private async Task Serve()
        {
            while (true)
            {
                var context = await _listener.GetContextAsync();
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            int status;
            object reply;
            try
            {
                var request = context.Request;
                string text = new StreamReader(request.InputStream).ReadToEnd();
                var body = text.Length > 0 ? JObject.Parse(text) : new JObject();
                lock (_accounts)
                    (status, reply) = Route(request, body);
            }
            catch (Exception ex)
            {
                (status, reply) = (500, Error(ex.Message));
            }

            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = reply is JObject ? "application/json" : "text/html";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, object) Route(HttpListenerRequest request, JObject body)
        {
            string email = body["email"]?.ToString() ?? request.QueryString["email"] ?? "";
            _accounts.TryGetValue(email, out Account? account);
            switch (request.HttpMethod + " " + request.Url.AbsolutePath)
            {
                case "POST /auth/register":
                    if (account != null && account.Code == null)
                        return (409, Error("An account with this email already exists"));
                    _accounts[email] = new Account { Password = body["password"]?.ToString(), Code = NewCode(email) };
                    return (200, new JObject { ["requiresVerification"] = true });

                case "POST /auth/verify":
                    if (account?.Code == null || account.Code != body["code"]?.ToString())
                        return (400, Error("Invalid verification code"));
                    account.Code = null;
                    return (200, Session(email, account));

                case "POST /auth/resend-verification":
                    if (account?.Code == null)
                        return (400, Error("No account awaits verification for this email"));
                    account.Code = NewCode(email);
                    return (200, new JObject());

                case "POST /auth/login":
                    if (account?.Password == null || account.Password != body["password"]?.ToString())
                        return (401, Error("Invalid email or password"));
                    if (account.Code != null)
                        return (403, new JObject { ["requiresVerification"] = true, ["error"] = "Email not verified" });
                    return (200, Session(email, account));

                case "GET /auth/google":
                    if (account == null)
                        _accounts[email] = new Account();
                    _googleSessions[request.QueryString["session"]] = email;
                    return (200, $"<html><body>Signed in to DrariFen as {WebUtility.HtmlEncode(email)}. You can return to Revit.</body></html>");

                case "GET /auth/google/poll":
                    string session = request.QueryString["session"];
                    if (!_googleSessions.TryGetValue(session, out string googleEmail))
                        return (200, new JObject { ["pending"] = true });
                    _googleSessions.Remove(session);
                    return (200, Session(googleEmail, _accounts[googleEmail]));

                case "GET /version":
                    return (200, new JObject { ["version"] = LatestVersion, ["downloadUrl"] = $"{_prefix}download/DrariFen-{LatestVersion}.zip" });

                case "GET /checkout":
                    return (200, "<html><body>This stand-in takes no payments: no credits were added.</body></html>");
            }

            account = SignedIn(request);
            if (account == null)
                return (401, Error("Session expired"));
            switch (request.HttpMethod + " " + request.Url.AbsolutePath)
            {
                case "GET /credits":
                    return (200, new JObject { ["credits"] = account.Credits });

                case "POST /checkout":
                    return (200, new JObject { ["url"] = $"{_prefix}checkout?pack={body["pack"]}" });

                case "POST /render":
                    if (account.Credits < 1)
                        return (402, new JObject { ["error"] = "Insufficient credits", ["credits"] = account.Credits });
                    Console.WriteLine($"render: provider={body["provider"]} prompt={body["prompt"]} context={body["context"]}");
                    var image = Tint(body["image"]!.ToString());
                    account.Credits -= 1;
                    return (200, new JObject { ["image"] = image });

                case "POST /render/dual":
                    if (account.Credits < 2)
                        return (402, new JObject { ["error"] = "Insufficient credits", ["credits"] = account.Credits });
                    Console.WriteLine($"dual render: provider={body["provider"]} prompt={body["prompt"]} context1={body["context1"]} context2={body["context2"]}");
                    var images = new JObject { ["image1"] = Tint(body["image1"]!.ToString()), ["image2"] = Tint(body["image2"]!.ToString()) };
                    account.Credits -= 2;
                    return (200, images);
            }

            return (404, Error("Not found"));
        }

        private static JObject Error(string message) => new JObject { ["error"] = message };

        private string NewCode(string email)
        {
            string code = _random.Next(1000000).ToString("D6");
            Console.WriteLine($"verification code for {email}: {code}");
            return code;
        }

        private JObject Session(string email, Account account)
        {
            string token = Guid.NewGuid().ToString("N");
            _tokens[token] = email;
            return new JObject { ["token"] = token, ["credits"] = account.Credits, ["email"] = email };
        }

        private Account? SignedIn(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            return header.StartsWith("Bearer ") && _tokens.TryGetValue(header.Substring(7), out string email)
                ? _accounts[email]
                : null;
        }

        /// <summary>The renderer's stand-in: the same picture, warmer and a little brighter.</summary>
        private static string Tint(string pngBase64)
        {
            using (var input = new MemoryStream(Convert.FromBase64String(pngBase64)))
            using (var source = new Bitmap(input))
            using (var result = new Bitmap(source.Width, source.Height))
            using (var graphics = Graphics.FromImage(result))
            using (var attributes = new ImageAttributes())
            using (var output = new MemoryStream())
            {
                attributes.SetColorMatrix(new ColorMatrix(new[]
                {
                    new[] { 1.1f, 0, 0, 0, 0 },
                    new[] { 0, 1f, 0, 0, 0 },
                    new[] { 0, 0, 0.8f, 0, 0 },
                    new[] { 0, 0, 0, 1f, 0 },
                    new[] { 0.05f, 0.03f, 0, 0, 1 }
                }));
                var bounds = new Rectangle(0, 0, source.Width, source.Height);
                graphics.DrawImage(source, bounds, 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
                result.Save(output, ImageFormat.Png);
                return Convert.ToBase64String(output.ToArray());
            }
        }
    }
}
