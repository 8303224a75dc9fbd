namespace fenteVan
{
    public class YTDLPUpdater
    {
        /// <summary>
        /// Nothing in this program updates yt-dlp.exe, so it is never being updated.
        /// </summary>
        public static bool IsUpdating()
        {
            return false;
        }
    }
}
