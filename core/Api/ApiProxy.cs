using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeNex.Raya.Core.Api
{
    /// <summary>
    /// Sends the panel's calls to the site with the user's token.
    /// </summary>
    public static class ApiProxy
    {
        /// <summary>
        /// Sends method to {BaseUrl}{endpoint} with the token as Bearer and, unless GET, the JSON body.
        /// Gives the response text; any other status throws <see cref="ApiException"/>.
        /// </summary>
        public static async Task<string> ExecuteAsync(string endpoint, string body, string method, string token, CancellationToken ct)
        {
            using (var req = new HttpRequestMessage(new HttpMethod(method.ToUpperInvariant()), RayaConfig.BaseUrl + endpoint))
            {
                if (!string.IsNullOrEmpty(token))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }
                if (req.Method != HttpMethod.Get)
                {
                    req.Content = new StringContent(body ?? "{}", Encoding.UTF8, "application/json");
                }
                using (var resp = await RayaHttp.Client.SendAsync(req, ct).ConfigureAwait(false))
                {
                    var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (resp.IsSuccessStatusCode) { return text; }
                    throw new ApiException((int)resp.StatusCode, ErrorText(text) ?? (int)resp.StatusCode + " " + resp.ReasonPhrase);
                }
            }
        }

        /// <summary>The answer's "error" text, or null when it has none.</summary>
        private static string ErrorText(string json)
        {
            try
            {
                using (var doc = JsonDocument.Parse(json))
                {
                    return doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                        ? e.GetString() : null;
                }
            }
            catch { return null; }
        }
    }
}
