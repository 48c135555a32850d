using System;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeNex.Raya.Core
{
    /// <summary>
    /// The update check, with the user's "skip this version" and "remind me later".
    /// </summary>
    public static class RayaUpdate
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// The site's latest version when it is newer than currentVersion, not skipped and not put off; else null.
        /// </summary>
        public static async Task<UpdateInfo> CheckAsync(string product, string currentVersion, CancellationToken ct)
        {
            var remindAt = RayaStorage.Read("update-" + product + ".later");
            if (remindAt != null && DateTime.UtcNow < DateTime.Parse(remindAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind))
            {
                return null;
            }
            var url = RayaConfig.BaseUrl + "/api/plugin/latest?product=" + Uri.EscapeDataString(product);
            using (var resp = await RayaHttp.Client.GetAsync(url, ct).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                var info = JsonSerializer.Deserialize<UpdateInfo>(await resp.Content.ReadAsStringAsync().ConfigureAwait(false), JsonOptions);
                if (info == null || !Version.TryParse(info.Version, out var latest) || latest <= Version.Parse(currentVersion)
                    || info.Version == RayaStorage.Read("update-" + product + ".skipped"))
                {
                    return null;
                }
                return info;
            }
        }

        /// <summary>That version is not offered again for the product; a newer one is.</summary>
        public static void SaveSkipped(string product, string version)
        {
            RayaStorage.Write("update-" + product + ".skipped", version);
        }

        /// <summary>No offer for the product in the next 24 hours.</summary>
        public static void RemindLater(string product)
        {
            RayaStorage.Write("update-" + product + ".later", DateTime.UtcNow.AddHours(24).ToString("o", CultureInfo.InvariantCulture));
        }
    }
}
