namespace TalmeNex.Raya.Max
{
    /// <summary>
    /// Version of the plugin, used in the User-Agent and for the update check.
    /// </summary>
    internal static class RayaVersion
    {
        /// <summary>
        /// Sent in the User-Agent as "Raya-3dsMax/1.0.6" and passed to the update check as the
        /// installed version.
        /// </summary>
        public const string Value = "1.0.6";
    }
}
