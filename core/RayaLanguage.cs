using System;

namespace TalmeNex.Raya.Core
{
    /// <summary>
    /// The panel's languages: en, pl, es, it, de.
    /// </summary>
    public static class RayaLanguage
    {
        private static readonly string[] Supported = { "en", "pl", "es", "it", "de" };

        /// <summary>The code's two-letter language when supported ("pl-PL" gives "pl"), else "en".</summary>
        public static string Resolve(string code)
        {
            var lang = (code ?? string.Empty).Split('-', '_')[0].ToLowerInvariant();
            return Array.IndexOf(Supported, lang) >= 0 ? lang : "en";
        }
    }
}
