namespace Service.Configurations
{
    public interface IDestinationPathConfiguration
    {
        string TempDirectory { get; }
        /// <summary>
        /// The folder that finished files are written to.
        /// </summary>
        string DownloadDirectory { get; }
        void PrepareTmpFolder();
    }
}
