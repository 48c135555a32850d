namespace TalmeNex.Raya.Core
{
    /// <summary>
    /// The user's chosen language, kept on disk.
    /// </summary>
    public static class LanguageStore
    {
        public static void Save(string lang)
        {
            RayaStorage.Write("language.txt", lang);
        }

        /// <summary>The saved language, or null when none was saved.</summary>
        public static string Load()
        {
            return RayaStorage.Read("language.txt");
        }
    }
}
