using System;
using System.IO;

namespace TalmeNex.Raya.Core
{
    /// <summary>
    /// Small text files under %LOCALAPPDATA%\Raya, beside the plug-in's max-diag.log.
    /// </summary>
    internal static class RayaStorage
    {
        private static string PathOf(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Raya", name);
        }

        /// <summary>The file's text, or null when there is none.</summary>
        public static string Read(string name)
        {
            var path = PathOf(name);
            var text = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            return string.IsNullOrEmpty(text) ? null : text;
        }

        public static void Write(string name, string text)
        {
            var path = PathOf(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public static void Delete(string name)
        {
            File.Delete(PathOf(name));
        }
    }
}
