namespace TalmeNex.Raya.Core
{
    /// <summary>
    /// A newer version of the plug-in, as the site offers it.
    /// </summary>
    public sealed class UpdateInfo
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
        public string ReleaseNotes { get; set; }
    }
}
