/*
 * Default download settings: multithreading on, at most four threads, and a speed limit of 100.
 */
namespace Service.Configurations
{
    public class DownloadConfiguration : IDownloadConfiguration
    {
        public bool UseMultiThreading { get; set; } = true;
        public int MaxThreads { get; set; } = 4;
        public int DownloadSpeedLimit { get; set; } = 100;
    }
}
