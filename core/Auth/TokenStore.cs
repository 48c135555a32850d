namespace TalmeNex.Raya.Core.Auth
{
    /// <summary>
    /// The session token, kept on disk.
    /// </summary>
    public static class TokenStore
    {
        /// <summary>The stored token, or null when there is none.</summary>
        public static string Load()
        {
            return RayaStorage.Read("token.txt");
        }

        public static void Save(string token)
        {
            RayaStorage.Write("token.txt", token);
        }

        public static void Clear()
        {
            RayaStorage.Delete("token.txt");
        }
    }
}
