using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

// The jobs share the DemoMate folders, the registry and the stand-in's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManagedCustomActions.Tests
{
    public class CacheMsiTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates the empty file at once, so _package exists even in the test that
        /// never writes to it.
        /// </summary>
        private readonly string _package = Path.GetTempFileName();
        private readonly string _cached = Path.Combine(WindowsInstaller.CommonFolder, "m.dm");

        [Fact]
        public void InstallReplacesTheOlderCopy()
        {
            // WriteAllText does not create folders, so the common folder must exist first.
            Directory.CreateDirectory(WindowsInstaller.CommonFolder);
            File.WriteAllText(_cached, "older package");
            File.WriteAllText(_package, "new package");

            // OriginalDatabase names the package; with ACTION=INSTALL the older m.dm is expected
            // to be overwritten by it.
            var output = WindowsInstaller.Run("CacheMsi", "ACTION=INSTALL", "OriginalDatabase=" + _package);

            Assert.Contains("Return value 0.", output);
            Assert.Equal("new package", File.ReadAllText(_cached));
        }

        [Fact]
        public void OtherActionCopiesNothing()
        {
            // With ACTION=UNINSTALL the action still succeeds but must not create the cached copy.
            var output = WindowsInstaller.Run("CacheMsi", "ACTION=UNINSTALL", "OriginalDatabase=" + _package);

            Assert.Contains("Return value 0.", output);
            Assert.False(File.Exists(_cached));
        }

        public void Dispose()
        {
            WindowsInstaller.Delete(_package);
            WindowsInstaller.Delete(_cached);
            // Removes the common folder only when nothing else is left in it.
            WindowsInstaller.DeleteIfEmpty(WindowsInstaller.CommonFolder);
        }
    }

    public class UserDataTests : IDisposable
    {
        private readonly string _binding = Path.Combine(WindowsInstaller.UserFolder, "MBILicense.xml");
        private readonly string _cache = Path.Combine(WindowsInstaller.UserFolder, "upcache.dat");

        public UserDataTests()
        {
            Directory.CreateDirectory(WindowsInstaller.UserFolder);
            File.WriteAllText(_binding, "binding");
            File.WriteAllText(_cache, "cache");
        }

        [Fact]
        public void BackupThenRestoreBringsBothFilesBack()
        {
            // The originals are deleted after the backup, so only the backup copies can bring them
            // back.
            Assert.Contains("Return value 0.", WindowsInstaller.Run("BackupUserData"));
            File.Delete(_binding);
            File.Delete(_cache);

            Assert.Contains("Return value 0.", WindowsInstaller.Run("RestoreUserData"));

            Assert.Equal("binding", File.ReadAllText(_binding));
            Assert.Equal("cache", File.ReadAllText(_cache));
            Assert.False(File.Exists(_binding + ".ica.bak"));
        }

        [Fact]
        public void RestoreKeepsAnExistingFileAndDeletesTheBackup()
        {
            // Return values are not checked here; the point is that a file present at restore time
            // wins over its backup, and the backup is still deleted.
            WindowsInstaller.Run("BackupUserData");
            File.WriteAllText(_binding, "newer binding");

            WindowsInstaller.Run("RestoreUserData");

            Assert.Equal("newer binding", File.ReadAllText(_binding));
            Assert.False(File.Exists(_binding + ".ica.bak"));
        }

        public void Dispose()
        {
            // Backups are deleted too, in case a test failed before the restore removed them.
            foreach (var file in new[] { _binding, _cache })
            {
                WindowsInstaller.Delete(file);
                WindowsInstaller.Delete(file + ".ica.bak");
            }
            WindowsInstaller.DeleteIfEmpty(WindowsInstaller.UserFolder);
        }
    }

    /// <summary>
    /// The installed program is a script under DemoMate.exe's name that records its arguments,
    /// one a line.
    /// </summary>
    public class LaunchTests : IDisposable
    {
        private readonly string _appFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string _recorded;

        public LaunchTests()
        {
            Directory.CreateDirectory(_appFolder);
            _recorded = Path.Combine(_appFolder, "args.txt");
            var program = Path.Combine(_appFolder, "DemoMate.exe");
            File.WriteAllText(program, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"" + _recorded + "\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + program + "\"").WaitForExit();
        }

        private string Run(string action, params string[] properties)
        {
            var launch = new[] { "ProgramFilesAppFolder=" + _appFolder, "LAUNCHPROGRAM=1" };
            return WindowsInstaller.Run(action, launch.Concat(properties).ToArray());
        }

        [Fact]
        public void LaunchProgramStartsTheExeWithThePreviewArguments()
        {
            var output = Run("LaunchPostInstallNotBootstrapped", "DEMO_BIN=/tmp/Program Files/preview");

            Assert.Contains("Return value 0.", output);
            // Trim drops the final newline that printf adds, leaving the two arguments joined by
            // "\n".
            Assert.Equal("INSTALLANDPREVIEW\n/tmp/Program Files/preview", File.ReadAllText(_recorded).Trim());
        }

        [Fact]
        public void LaunchProgramOtherThanOneStartsNothing()
        {
            // Bypasses the helper so that LAUNCHPROGRAM is "true" instead of "1"; only 1 is
            // expected to launch the program.
            WindowsInstaller.Run("LaunchPostInstallNotBootstrapped", "ProgramFilesAppFolder=" + _appFolder, "LAUNCHPROGRAM=true");

            Assert.False(File.Exists(_recorded));
        }

        [Fact]
        public void ExitToDemoMateLaunchesAndStopsTheMsiWhenNotNewer()
        {
            // Installed and package versions are equal, so the package is not newer: the program
            // is expected to start and 1603 to end the installation.
            SetInstalledVersion("2.0");

            var output = Run("ExitToDemoMate", "ACTION=INSTALL", "ProductVersion=2.0", "DEMO_BIN=/tmp/preview");

            Assert.Contains("Return value 1603.", output);
            Assert.Equal("INSTALLANDPREVIEW\n/tmp/preview", File.ReadAllText(_recorded).Trim());
        }

        /// <summary>
        /// Each row changes one value of the stopping case above: a newer package, another action,
        /// an empty or non-numeric ProductVersion, no installed version, or an empty DEMO_BIN.
        /// </summary>
        [Theory]
        [InlineData("2.0", "INSTALL", "2.1", "/tmp/preview")] // newer package
        [InlineData("2.0", "UNINSTALL", "2.0", "/tmp/preview")]
        [InlineData("2.0", "INSTALL", "", "/tmp/preview")]
        [InlineData("2.0", "INSTALL", "two", "/tmp/preview")]
        [InlineData(null, "INSTALL", "2.0", "/tmp/preview")]
        [InlineData("2.0", "INSTALL", "2.0", "")]
        public void ExitToDemoMateGoesOnWithTheMsiOtherwise(string installed, string action, string productVersion, string demoBin)
        {
            if (installed != null)
                SetInstalledVersion(installed);

            var output = Run("ExitToDemoMate", "ACTION=" + action, "ProductVersion=" + productVersion, "DEMO_BIN=" + demoBin);

            Assert.Contains("Return value 0.", output);
            Assert.False(File.Exists(_recorded));
        }

        private static void SetInstalledVersion(string version)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Belvavik\DemoMate"))
            {
                key.SetValue("Version", version);
                key.Flush();
            }
        }

        public void Dispose()
        {
            // The false argument keeps DeleteSubKeyTree from throwing when no test created the
            // key.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Belvavik", false);
            Directory.Delete(_appFolder, true);
        }
    }
}
