/*
 * Signs the plug-in in by device code: LoginAsync posts the device name, opens the returned
 * verification page, then polls the token endpoint every interval seconds until a token comes
 * back, which it keeps through TokenStore. A 400 answer whose error text is
 * "authorization_pending" keeps the loop polling; any other failure, including the expiry timer
 * cancelling a wait or request, ends in false. LogoutAsync tells the site first, then clears the
 * stored token whatever the site answered.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TalmeNex.Raya.Core.Api;

namespace TalmeNex.Raya.Core.Auth
{
    /// <summary>
    /// Device-code login: the user approves this device on the site, in the browser.
    /// </summary>
    public static class DeviceCodeAuth
    {
        /// <summary>
        /// This only checks that a non-empty token file exists; the site is not asked whether the
        /// token is still valid.
        /// </summary>
        public static bool IsLoggedIn => TokenStore.Load() != null;

        /// <summary>
        /// Asks for a device code, opens its verification page and polls until the user approves it;
        /// true once the token is stored, false on refusal, expiry or an unreachable server.
        /// </summary>
        public static async Task<bool> LoginAsync(string deviceName)
        {
            try
            {
                var answer = await ApiProxy.ExecuteAsync("/api/auth/device/code", JsonSerializer.Serialize(new { deviceName }), "POST", null, CancellationToken.None).ConfigureAwait(false);
                string deviceCode;
                string verificationUrl;
                int interval;
                int expiresIn;
                using (var doc = JsonDocument.Parse(answer))
                {
                    var root = doc.RootElement;
                    deviceCode = root.GetProperty("deviceCode").GetString();
                    verificationUrl = root.GetProperty("verificationUrl").GetString();
                    interval = root.GetProperty("interval").GetInt32();
                    expiresIn = root.GetProperty("expiresIn").GetInt32();
                }
                // If the browser cannot be opened, a warning is traced and polling still goes on.
                try { Process.Start(new ProcessStartInfo(verificationUrl) { UseShellExecute = true }); }
                catch (Exception ex) { Trace.TraceWarning("Raya: could not open " + verificationUrl + ": " + ex.Message); }

                var poll = JsonSerializer.Serialize(new { deviceCode });
                // The whole poll, waits included, is bounded by expiresIn: with expiresIn 600 and
                // interval 5 there are at most about 120 polls before cancellation throws and the
                // outer catch returns false.
                using (var expiry = new CancellationTokenSource(TimeSpan.FromSeconds(expiresIn)))
                {
                    while (true)
                    {
                        // The wait comes before each request, so the first poll is sent one
                        // interval after the page opens.
                        await Task.Delay(TimeSpan.FromSeconds(interval), expiry.Token).ConfigureAwait(false);
                        try
                        {
                            var granted = await ApiProxy.ExecuteAsync("/api/auth/device/token", poll, "POST", null, expiry.Token).ConfigureAwait(false);
                            using (var doc = JsonDocument.Parse(granted))
                            {
                                // An answer without a "token" property throws here, and the login
                                // ends as false.
                                TokenStore.Save(doc.RootElement.GetProperty("token").GetString());
                            }
                            return true;
                        }
                        catch (ApiException ex) when (ex.StatusCode == 400 && ex.Message == "authorization_pending")
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Raya: login failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Revokes the token on the site (best effort), then forgets it.</summary>
        public static async Task LogoutAsync()
        {
            var token = TokenStore.Load();
            if (token != null)
            {
                try { await ApiProxy.ExecuteAsync("/api/auth/logout", "{}", "POST", token, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception ex) { Trace.TraceWarning("Raya: logout on the site failed: " + ex.Message); }
            }
            // This runs even when revoking on the site failed, so the local token is dropped
            // either way.
            TokenStore.Clear();
        }
    }
}
