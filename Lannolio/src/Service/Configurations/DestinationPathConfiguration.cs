/*
 * Holds the temp and download folder paths. Both can be set, and they default to a folder under
 * the system temp path and to Downloads under the user profile.
 */
using System;
using System.IO;

namespace Service.Configurations
{
    public class DestinationPathConfiguration : IDestinationPathConfiguration
    {
        public string TempDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "Lannolio");

        public string DownloadDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        public void PrepareTmpFolder()
        {
            // CreateDirectory leaves an existing folder as it is, so calling this again does no
            // more than the first call.
            Directory.CreateDirectory(TempDirectory);
        }
    }
}
