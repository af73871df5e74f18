/*
 * Wraps the backend's email/password and Google sign-in endpoints in static async methods that
 * share one HttpClient. Each method sends JSON by POST, or a GET for the Google poll, to a path
 * under ConfigManager.BackendUrl. On a non-success status it throws an Exception carrying the
 * body's "error" field or a fixed fallback message. Successful calls yield the "token" and
 * "credits" fields, with credits defaulting to 0 when absent. Register may report that email
 * verification is still needed, which Verify and ResendVerification then handle. Login reports an
 * unverified account through RequiresVerificationException instead of a plain Exception.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DrariFen.Config;
using Newtonsoft.Json.Linq;

namespace DrariFen.Services
{
    /// <summary>
    /// Thrown only by Login, when a failed response has requiresVerification set, so callers can
    /// tell an unverified account apart from other login failures.
    /// </summary>
    public class RequiresVerificationException : Exception
    {
        public RequiresVerificationException() : base("Email verification required") { }
    }

    /// <summary>
    /// A pending result is built with only pending set, so token and email stay null and credits
    /// stays 0.
    /// </summary>
    public class GoogleAuthResult
    {
        public bool pending;
        public string token;
        public int credits;
        public string email;
    }

    public static class AuthService
    {
        /// <summary>
        /// One client is shared by every call; a request that runs past 30 seconds fails with a
        /// TaskCanceledException rather than returning a response.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        public static async Task<(bool requiresVerification, string token, int credits)> Register(string email, string password)
        {
            var body = new JObject
            {
                ["email"] = email,
                ["password"] = password
            };

            var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            var response = await _client.PostAsync($"{ConfigManager.BackendUrl}/auth/register", content);
            // The body is parsed before the status is checked, so a reply that is not JSON makes
            // JObject.Parse throw before any error message can be read.
            var json = JObject.Parse(await response.Content.ReadAsStringAsync());

            if (!response.IsSuccessStatusCode)
                throw new Exception(json["error"]?.ToString() ?? "Registration failed");

            // A missing flag counts as false, and when verification is required the token may be
            // absent and come back null.
            bool requiresVerification = json["requiresVerification"]?.Value<bool>() ?? false;
            string token = json["token"]?.ToString();
            int credits = json["credits"]?.Value<int>() ?? 0;
            return (requiresVerification, token, credits);
        }

        public static async Task<(string token, int credits)> Verify(string email, string code)
        {
            var body = new JObject
            {
                ["email"] = email,
                ["code"] = code
            };

            var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            var response = await _client.PostAsync($"{ConfigManager.BackendUrl}/auth/verify", content);
            var json = JObject.Parse(await response.Content.ReadAsStringAsync());

            if (!response.IsSuccessStatusCode)
                throw new Exception(json["error"]?.ToString() ?? "Verification failed");

            string token = json["token"]?.ToString();
            int credits = json["credits"]?.Value<int>() ?? 0;
            return (token, credits);
        }

        public static async Task ResendVerification(string email)
        {
            var body = new JObject { ["email"] = email };
            var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            var response = await _client.PostAsync($"{ConfigManager.BackendUrl}/auth/resend-verification", content);
            if (!response.IsSuccessStatusCode)
            {
                // The body is read only on failure; a successful reply's content is ignored.
                var json = JObject.Parse(await response.Content.ReadAsStringAsync());
                throw new Exception(json["error"]?.ToString() ?? "Failed to resend");
            }
        }

        public static async Task<(string token, int credits)> Login(string email, string password)
        {
            var body = new JObject
            {
                ["email"] = email,
                ["password"] = password
            };

            var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            var response = await _client.PostAsync($"{ConfigManager.BackendUrl}/auth/login", content);
            var json = JObject.Parse(await response.Content.ReadAsStringAsync());

            if (!response.IsSuccessStatusCode)
            {
                // This flag is checked before "error", so an unverified account raises the
                // specific exception even if the body also carries an error message.
                if (json["requiresVerification"]?.Value<bool>() ?? false)
                    throw new RequiresVerificationException();
                throw new Exception(json["error"]?.ToString() ?? "Login failed");
            }

            string token = json["token"]?.ToString();
            int credits = json["credits"]?.Value<int>() ?? 0;
            return (token, credits);
        }

        public static async Task<GoogleAuthResult> PollGoogleAuth(string sessionId)
        {
            // sessionId is placed into the query string exactly as passed.
            var response = await _client.GetAsync($"{ConfigManager.BackendUrl}/auth/google/poll?session={sessionId}");
            var json = JObject.Parse(await response.Content.ReadAsStringAsync());

            // Pending is checked before the status code, so a pending reply is returned as pending
            // even with a non-success status; it carries no token, so a caller must poll again to
            // get one.
            bool pending = json["pending"]?.Value<bool>() ?? false;
            if (pending)
                return new GoogleAuthResult { pending = true };

            if (!response.IsSuccessStatusCode)
                throw new Exception(json["error"]?.ToString() ?? "Google auth failed");

            return new GoogleAuthResult
            {
                pending = false,
                token = json["token"]?.ToString(),
                credits = json["credits"]?.Value<int>() ?? 0,
                email = json["email"]?.ToString()
            };
        }
    }
}
