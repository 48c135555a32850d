using System;
using System.Net.Http;

namespace TalmeNex.Raya.Core
{
    /// <summary>
    /// The one HttpClient of the library. Its timeout stays above the bridge's longest bound (430 s):
    /// callers bound their requests with their CancellationToken.
    /// </summary>
    public static class RayaHttp
    {
        internal static HttpClient Client { get; } = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        /// <summary>Sets the User-Agent sent on every request.</summary>
        public static void SetUserAgent(string ua)
        {
            Client.DefaultRequestHeaders.UserAgent.Clear();
            Client.DefaultRequestHeaders.UserAgent.ParseAdd(ua);
        }
    }
}
