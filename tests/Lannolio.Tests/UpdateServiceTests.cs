/*
 * Tests the updater against a real install folder and the registry values under
 * ServiceUpdater.RegistryPath. The constructor builds an install folder with old files and a zip
 * with new entries. It then points the "path" and "installer" values at them. Each test sets
 * "status" and runs ServiceUpdater.Process, either directly or through the service's start and
 * stop. Dispose removes the key and the folder.
 */
using Lannolio.UpdateService;
using Lannolio.UpdateService.Logger;
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

namespace Lannolio.Tests
{
    public class UpdateServiceTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so _folder already exists when the
        /// constructor uses it.
        /// </summary>
        private readonly string _folder = TestMedia.NewFolder();
        private readonly string _installFolder;
        private readonly string _zip;

        public UpdateServiceTests()
        {
            _installFolder = Path.Combine(_folder, "install");
            Directory.CreateDirectory(Path.Combine(_installFolder, "sub"));
            // The first test expects ffmpeg.exe, yt-dlp.exe and sub/kept.txt to survive an update
            // and old.dll to be removed.
            foreach (var name in new[] { "ffmpeg.exe", "yt-dlp.exe", "old.dll", "sub/kept.txt" })
            {
                File.WriteAllText(Path.Combine(_installFolder, name), "old");
            }

            _zip = Path.Combine(_folder, "update.zip");
            using (var archive = ZipFile.Open(_zip, ZipArchiveMode.Create))
            {
                // "../outside.txt" names a path that climbs out of the install folder into
                // _folder. A test asserts that it is never written there.
                foreach (var name in new[] { "new.dll", "lib/a.txt", "../outside.txt" })
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    {
                        writer.Write("new");
                    }
                }
            }
            // The updater reads the install folder from "path" and the archive from "installer".
            Registry.SetValue(ServiceUpdater.RegistryPath, "path", _installFolder);
            Registry.SetValue(ServiceUpdater.RegistryPath, "installer", _zip);
        }

        public void Dispose()
        {
            // Passing false means a missing key raises no exception.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Lannolio", false);
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void PendingUpdateReplacesTheInstalledFiles()
        {
            Registry.SetValue(ServiceUpdater.RegistryPath, "status", "pending");

            new ServiceUpdater(new Logger()).Process();

            Assert.Equal("new", File.ReadAllText(Path.Combine(_installFolder, "new.dll")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(_installFolder, "lib", "a.txt")));
            Assert.True(File.Exists(Path.Combine(_installFolder, "ffmpeg.exe")));
            Assert.True(File.Exists(Path.Combine(_installFolder, "yt-dlp.exe")));
            Assert.True(File.Exists(Path.Combine(_installFolder, "sub", "kept.txt")));
            Assert.False(File.Exists(Path.Combine(_installFolder, "old.dll")));
            Assert.False(File.Exists(Path.Combine(_folder, "outside.txt")));
            // After a successful update, both "status" and "installer" are left as empty strings.
            Assert.Equal("", Registry.GetValue(ServiceUpdater.RegistryPath, "status", null));
            Assert.Equal("", Registry.GetValue(ServiceUpdater.RegistryPath, "installer", null));
        }

        [Fact]
        public void AFailedExtractionKeepsTheUpdatePending()
        {
            Registry.SetValue(ServiceUpdater.RegistryPath, "status", "pending");
            // Overwriting the archive with text makes extraction throw out of Process. Both values
            // must then stay as they were, so the update can run again.
            File.WriteAllText(_zip, "not a zip");

            Assert.ThrowsAny<Exception>(() => new ServiceUpdater(new Logger()).Process());

            Assert.Equal("pending", Registry.GetValue(ServiceUpdater.RegistryPath, "status", null));
            Assert.Equal(_zip, Registry.GetValue(ServiceUpdater.RegistryPath, "installer", null));
        }

        [Fact]
        public void StoppingTheServiceWaitsForTheUpdateUnderWay()
        {
            // A large last entry keeps the extraction going for a while.
            using (var archive = ZipFile.Open(_zip, ZipArchiveMode.Update))
            using (var stream = archive.CreateEntry("big.bin").Open())
            {
                // 1 << 20 is 1,048,576 bytes, so 64 writes make a 64 MiB entry.
                var zeros = new byte[1 << 20];
                for (var i = 0; i < 64; i++)
                {
                    stream.Write(zeros, 0, zeros.Length);
                }
            }
            Registry.SetValue(ServiceUpdater.RegistryPath, "status", "pending");
            var service = new UpdateService();

            service.Begin();
            // old.dll disappearing shows the update is under way. End is called mid-update, and
            // the cleared status proves OnStop waited for it to finish.
            while (File.Exists(Path.Combine(_installFolder, "old.dll")))
            {
                Thread.Sleep(10);
            }
            service.End();

            Assert.Equal("", Registry.GetValue(ServiceUpdater.RegistryPath, "status", null));
        }

        /// <summary>
        /// Exposes the protected OnStart and OnStop so the test can drive the service's lifecycle.
        /// </summary>
        private class UpdateService : LannolioUpdateService
        {
            public void Begin() => OnStart(new string[0]);

            public void End() => OnStop();
        }

        [Fact]
        public void WithoutPendingNothingIsTouched()
        {
            // A missing status, "Pending" in another case, and "check" must each leave the files
            // and "installer" untouched. Because nothing changes, every pass starts from the same
            // state.
            foreach (var status in new[] { null, "Pending", "check" })
            {
                if (status != null)
                {
                    Registry.SetValue(ServiceUpdater.RegistryPath, "status", status);
                }

                new ServiceUpdater(new Logger()).Process();

                Assert.True(File.Exists(Path.Combine(_installFolder, "old.dll")));
                Assert.False(File.Exists(Path.Combine(_installFolder, "new.dll")));
                Assert.Equal(_zip, Registry.GetValue(ServiceUpdater.RegistryPath, "installer", null));
            }
        }
    }
}
