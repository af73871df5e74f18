/*
 * Wraps the add-in's HTTP calls to the backend: version check, credit balance, single and dual
 * renders, and checkout links. Every call goes through Send. Send builds the request against
 * ConfigManager.BackendUrl, adds a bearer token when one is given, parses the reply as JSON and
 * turns error statuses into exceptions. The public methods then pick fields out of the parsed
 * object. Images travel base64-encoded inside the JSON in both directions, and GetCredits also
 * stores the balance in ConfigManager's cache.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DrariFen.Config;
using Newtonsoft.Json.Linq;

namespace DrariFen.Services
{
    /// <summary>
    /// Thrown by Send on status 402. It carries the reply's credits field, or 0 when that field is
    /// missing.
    /// </summary>
    public class InsufficientCreditsException : Exception
    {
        public InsufficientCreditsException(int currentCredits)
            : base($"Insufficient credits ({currentCredits})")
        {
            CurrentCredits = currentCredits;
        }

        public int CurrentCredits { get; }
    }

    public static class BackendRenderService
    {
        /// <summary>
        /// One client is shared by all calls. Past the five-minute timeout, SendAsync throws
        /// TaskCanceledException, which covers long render requests.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5)
        };

        public static async Task<(string version, string downloadUrl)> CheckVersion()
        {
            var json = await Send(HttpMethod.Get, "/version", null, null);
            // Missing fields come back as null instead of throwing.
            return (json["version"]?.ToString(), json["downloadUrl"]?.ToString());
        }

        public static async Task<int> GetCredits(string jwt)
        {
            var json = await Send(HttpMethod.Get, "/credits", jwt, null);
            // A reply without credits is cached and returned as 0.
            int credits = json["credits"]?.Value<int>() ?? 0;
            ConfigManager.SaveCachedCredits(credits);
            return credits;
        }

        public static async Task<byte[]> RenderImage(string jwt, byte[] imageData, string userPrompt,
            string? context, string provider, CancellationToken cancellationToken = default)
        {
            // A null context is serialized as JSON null, not left out.
            var body = new JObject
            {
                ["image"] = Convert.ToBase64String(imageData),
                ["prompt"] = userPrompt,
                ["context"] = context,
                ["provider"] = provider
            };

            var json = await Send(HttpMethod.Post, "/render", jwt, body, cancellationToken);
            // A success reply without an image field throws NullReferenceException here; text that
            // is not base64 throws FormatException.
            return Convert.FromBase64String(json["image"]!.ToString());
        }

        public static async Task<(byte[] image1, byte[] image2)> RenderDual(string jwt, byte[] image1, byte[] image2,
            string userPrompt, string? context1, string? context2, string provider, Action<string> onProgress)
        {
            var body = new JObject
            {
                ["image1"] = Convert.ToBase64String(image1),
                ["image2"] = Convert.ToBase64String(image2),
                ["prompt"] = userPrompt,
                ["context1"] = context1,
                ["context2"] = context2,
                ["provider"] = provider
            };

            // Both progress calls run synchronously around the request. No cancellation token is
            // passed, so the call lasts until the reply comes or the client times out.
            onProgress("Rendering both views with consistent materials...");
            var json = await Send(HttpMethod.Post, "/render/dual", jwt, body);
            onProgress("Both renders received.");
            return (Convert.FromBase64String(json["image1"]!.ToString()), Convert.FromBase64String(json["image2"]!.ToString()));
        }

        public static async Task<string> GetCheckoutUrl(string jwt, string pack)
        {
            var json = await Send(HttpMethod.Post, "/checkout", jwt, new JObject { ["pack"] = pack });
            return json["url"]?.ToString();
        }

        /// <summary>
        /// 401 throws UnauthorizedAccessException, 402 InsufficientCreditsException, any other
        /// failure an Exception with the status code and the server's error.
        /// </summary>
        private static async Task<JObject> Send(HttpMethod method, string path, string? jwt, JObject? body,
            CancellationToken cancellationToken = default)
        {
            // The path is joined to BackendUrl by plain string concatenation.
            var request = new HttpRequestMessage(method, ConfigManager.BackendUrl + path);
            if (jwt != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
            if (body != null)
                request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");

            var response = await _client.SendAsync(request, cancellationToken);
            // The body is read for every status, so error replies can supply their message.
            string text = await response.Content.ReadAsStringAsync();
            JObject json;
            try
            {
                json = JObject.Parse(text);
            }
            catch
            {
                // A body that is not JSON, such as an HTML error page, is wrapped as {"error":
                // text} so that the status checks below can still report it.
                json = new JObject { ["error"] = text };
            }

            // 401 and 402 are tested before the general success check, so only other non-2xx codes
            // reach the generic exception. For example, a 500 with {"error":"busy"} throws "Server
            // error 500: busy".
            int status = (int)response.StatusCode;
            if (status == 401)
                throw new UnauthorizedAccessException(json["error"]?.ToString() ?? "Session expired");
            if (status == 402)
                throw new InsufficientCreditsException(json["credits"]?.Value<int>() ?? 0);
            if (!response.IsSuccessStatusCode)
                throw new Exception($"Server error {status}: {json["error"]}");
            // A 2xx reply whose body is not JSON returns the wrapper object, so the callers' field
            // lookups find nothing.
            return json;
        }
    }
}
