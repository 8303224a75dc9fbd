/*
 * Polled update step. When the registry marks an update as pending, it stops the FenteVan service,
 * clears the install folder, unpacks the installer zip into it, clears the flags and starts
 * FenteVan again. The registry values status, installer and path under RegistryPath carry the
 * request, the zip location and the target folder. Each step reads what it needs from the registry
 * on its own, and ResetRegistry is what ends the retries.
 */
using Lannolio.UpdateService.Logger;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.ServiceProcess;

namespace Lannolio.UpdateService
{

    /// <summary>
    /// Applies an update that is flagged under RegistryPath and installs it into the folder stored
    /// in "path".
    /// </summary>
    public class ServiceUpdater
    {
        public const string RegistryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Lannolio";

        private readonly ILogger logger;

        public ServiceUpdater(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Order matters: the service is stopped before its files are replaced, and it is restarted
        /// last. RemoveFiles logs its own failures; a failed extraction is logged and thrown, so the
        /// flag stays set and the next poll tries the update again.
        /// </summary>
        public void Process()
        {
            if (IsPendingUpdate())
            {
                StopProcess();
                RemoveFiles();
                ExtractFile();
                ResetRegistry();
                StartProcess();
            }
        }

        private void StopProcess()
        {
            logger.Info("StopProcess.Start");

            // An exception here is not caught, so Process stops before any file is touched and the
            // pending flag stays set for the next poll.
            using (var serviceController = new ServiceController("FenteVan"))
            {
                if (serviceController.Status != ServiceControllerStatus.Stopped)
                {
                    serviceController.Stop();
                    // WaitForStatus has no timeout, so this blocks until FenteVan reports
                    // Stopped.
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }

            logger.Info("StopProcess.Stop");
        }

        private void StartProcess()
        {
            try
            {
                logger.Info("StartProcess.Start");

                using (var serviceController = new ServiceController("FenteVan"))
                {
                    // Start does not wait for Running. A failure is only logged, because the
                    // registry has already been reset and no retry follows.
                    if (serviceController.Status != ServiceControllerStatus.Running)
                    {
                        serviceController.Start();
                    }
                }

                logger.Info("StartProcess.Stop");
            }
            catch (Exception ex)
            {
                logger.Exception("Service.Updater.StartProcess", ex);
            }
        }

        private bool IsPendingUpdate()
        {
            // A missing status value falls back to "check". Only the exact, case-sensitive string
            // "pending" triggers an update.
            var status = Registry.GetValue(RegistryPath, "status", "check").ToString();
            return status.Equals("pending");
        }


        private string GetInstalledPath()
        {
            return Registry.GetValue(RegistryPath, "path", "").ToString();
        }

        private string GetInstallerPath()
        {
            return Registry.GetValue(RegistryPath, "installer", "").ToString();
        }

        private void RemoveFiles()
        {
            var directory = GetInstalledPath();
            logger.Info("RemoveFiles.Start");
            if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
            {
                // A failure stops the deletion at that file but is only logged, so the update
                // still goes on to extraction.
                try
                {
                    var directoryInfo = new DirectoryInfo(directory);
                    var files = directoryInfo.EnumerateFiles();

                    foreach (FileInfo file in files)
                    {
                       // Only files directly in the folder are deleted. Subfolders stay, and
                       // ffmpeg.exe and yt-dlp.exe are kept, matched by exact-case name.
                       if("ffmpeg.exe".Equals(file.Name) == false && "yt-dlp.exe".Equals(file.Name) == false)
                        {
                            file.Delete();
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Exception("ServiceUpdater.RemoveFiles", ex);
                }
            }
            logger.Info("RemoveFiles.Stop");
        }

        private void ExtractFile()
        {
            try
            {
                var installer = GetInstallerPath();
                if (!string.IsNullOrEmpty(installer) && File.Exists(installer))
                {
                    using (ZipArchive archive = ZipFile.OpenRead(installer))
                    {
                        var installedPath = GetInstalledPath();
                        // An empty path resolves against the current directory. The trailing
                        // separator stops C:\App2 from matching a base of C:\App.
                        var baseDirectory = Path.GetFullPath(string.IsNullOrEmpty(installedPath) ? "." : installedPath);
                        if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            baseDirectory += Path.DirectorySeparatorChar;
                        }

                        foreach (var entry in archive.Entries)
                        {
                            string completeFileName = Path.GetFullPath(Path.Combine(installedPath, entry.FullName));
                            // For example, with path C:\App the entry bin/a.dll resolves to
                            // C:\App\bin\a.dll and is extracted, while ..\a.dll resolves to
                            // C:\a.dll and is logged and skipped.
                            if (!completeFileName.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                            {
                                logger.Error("ExtractFiles", "Entry outside install folder", entry.FullName);
                                continue;
                            }

                            string directory = Path.GetDirectoryName(completeFileName);

                            if (!Directory.Exists(directory))
                            {
                                Directory.CreateDirectory(directory);
                            }

                            // Folder entries have an empty Name, so for them only the directory is
                            // created.
                            if (entry.Name != "")
                            {
                                if(File.Exists(completeFileName))
                                {
                                    File.Delete(completeFileName);
                                }

                                entry.ExtractToFile(completeFileName, true);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Exception("ExtractFiles", ex);
                throw;
            }
        }

        private void ResetRegistry()
        {
            Registry.SetValue(RegistryPath, "installer", "");
            // Clearing status stops later polls from repeating the update. The path value is kept
            // for the next update.
            Registry.SetValue(RegistryPath, "status", "");
        }

    }
}
