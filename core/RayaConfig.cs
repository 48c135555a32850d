using System;
using System.Text.RegularExpressions;

namespace TalmeNex.Raya.Core
{
    /// <summary>
    /// Addresses on the product's site and the rules for what the plug-in trusts there.
    /// </summary>
    public static class RayaConfig
    {
        private const string ProductDomain = "panel-site.example";
        private static readonly Regex EndpointChars = new Regex(@"^/api/[A-Za-z0-9\-._~!$&'()*+,;=:@%/?]*$");

        /// <summary>
        /// The product's site, unless the RAYA_BASE_URL setting points elsewhere (read when used).
        /// </summary>
        public static string BaseUrl
        {
            get
            {
                var url = Environment.GetEnvironmentVariable("RAYA_BASE_URL");
                return (string.IsNullOrEmpty(url) ? "https://www." + ProductDomain : url).TrimEnd('/');
            }
        }

        public static string PanelUrl(string lang)
        {
            return BaseUrl + "/" + RayaLanguage.Resolve(lang) + "/panel";
        }

        public static string AccountVideoUrl(string lang, string generationId)
        {
            return BaseUrl + "/" + RayaLanguage.Resolve(lang) + "/account/videos/" + Uri.EscapeDataString(generationId);
        }

        /// <summary>True only when the message comes from BaseUrl's scheme, host and port.</summary>
        public static bool IsTrustedMessageSource(string source)
        {
            var site = new Uri(BaseUrl);
            return Uri.TryCreate(source, UriKind.Absolute, out var uri)
                && uri.Scheme == site.Scheme
                && string.Equals(uri.Host, site.Host, StringComparison.OrdinalIgnoreCase)
                && uri.Port == site.Port;
        }

        /// <summary>
        /// True only for a relative path under /api/: the user's token is sent with it.
        /// </summary>
        public static bool IsAllowedEndpoint(string endpoint)
        {
            if (string.IsNullOrEmpty(endpoint) || !EndpointChars.IsMatch(endpoint)) { return false; }
            var plain = Uri.UnescapeDataString(endpoint);
            return plain.IndexOf("..", StringComparison.Ordinal) < 0 && plain.IndexOf("//", StringComparison.Ordinal) < 0;
        }

        /// <summary>True only for an absolute https URL on the product's domain or its subdomains.</summary>
        public static bool IsAllowedExternalVideoUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && (uri.Host.Equals(ProductDomain, StringComparison.OrdinalIgnoreCase)
                    || uri.Host.EndsWith("." + ProductDomain, StringComparison.OrdinalIgnoreCase));
        }
    }
}
