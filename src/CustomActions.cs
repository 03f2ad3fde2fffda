/*
 * These are Windows Installer custom actions. They cache the running package, back up and restore
 * the per-user binding and credential cache files, and launch the installed program and an updates
 * page after install. They also hand uninstall deactivation to BindingManager. An early check
 * stops the install and starts the existing program when the new package is not newer than the
 * version in the registry. The path properties defined here are shared with BindingManager.
 * RunCommand starts processes and brings a window of the new process to the foreground by
 * enumerating top-level windows through a static callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace ManagedCustomActions
{
    public class CustomActions
    {
        #region User Backup/Restore Methods

        internal static readonly string DM_FolderName = "DemoMate";
        internal static readonly string DM_BindingFileName = "MBILicense.xml";
        internal static readonly string DM_CredentialCacheFileName = "upcache.dat";
        internal static readonly string DM_BackupFileSuffix = ".ica.bak";
        internal static readonly string DM_CachedMsiName = "m.dm";

        // Application Data
        // - User basis (Default: Roaming)
        internal static readonly string DM_ApplicationData = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), DM_FolderName);
        /// <summary>
        /// Unlike the roaming folder above, the local and common folders are per machine or
        /// non-roaming; only the common one is used here, as the MSI cache location.
        /// </summary>
        internal static readonly string DM_LocalApplicationData = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), DM_FolderName);
        internal static readonly string DM_CommonApplicationData = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), DM_FolderName);

        /// <summary>
        /// Both file properties resolve into the roaming application data folder, because both
        /// directory properties return DM_ApplicationData.
        /// </summary>
        internal static string BindingFile { get { return Path.Combine(BindingFileDirectory, DM_BindingFileName); } }
        internal static string CredentialCacheFile { get { return Path.Combine(CredentialCacheDirectory, DM_CredentialCacheFileName); } }

        internal static string BindingFileDirectory { get { return DM_ApplicationData; } }
        internal static string CredentialCacheDirectory { get { return DM_ApplicationData; } }

        #endregion

        #region Caching Custom Action

        /// <summary>
        /// Runs only when ACTION is INSTALL or REINSTALL. It copies the package named by the
        /// OriginalDatabase property into the common application data folder under a fixed name.
        /// Any previous copy is deleted first, because File.Copy without overwrite throws when the
        /// destination exists.
        /// </summary>
        [CustomAction]
        public static ActionResult CacheMsi(Session session)
        {
            session.Log("Begin CacheMsi");

            // Check ACTION == INSTALL to make sure we are running for an install case
            if (!IsInstall(session))
            {
                session.Log("CacheMsi aborting -- this is not an INSTALL OR REINSTALL!");
                return ActionResult.Success;
            }

            var msiCachePath = DM_CommonApplicationData;
            var msiCacheName = DM_CachedMsiName;
            var originalDatabase = session["OriginalDatabase"];
            var cachedDatabase = Path.Combine(msiCachePath, msiCacheName);


            // - Create folder/file if it doesn't already exist
            if (!Directory.Exists(msiCachePath))
            {
                session.Log(string.Format("Creating Msi Cache folder {0}", msiCachePath));
                Directory.CreateDirectory(msiCachePath);
            }

            // - Delete existing cache file
            if (File.Exists(cachedDatabase))
                File.Delete(cachedDatabase);

            // - Create cache file from MSI
            File.Copy(originalDatabase, cachedDatabase);

            return ActionResult.Success;
        }

        #endregion

        #region Backup/Restore Custom Actions

        /// <summary>
        /// For each file, the ".ica.bak" backup is moved back only if the live file is missing. If
        /// the live file exists, the backup is simply deleted. It always reports Success, so a
        /// missing backup never fails the install.
        /// </summary>
        [CustomAction]
        public static ActionResult RestoreUserData(Session session)
        {
            RestoreFile(BindingFile);
            RestoreFile(CredentialCacheFile);
            return ActionResult.Success;
        }

        /// <summary>
        /// Starts the installed executable from ProgramFilesAppFolder only when LAUNCHPROGRAM is
        /// "1". If DEMO_BIN is set, it is passed after the INSTALLANDPREVIEW keyword. Separately,
        /// it opens the updates page when LAUNCHWHATSNEW is "1". Neither launch is waited for.
        /// </summary>
        [CustomAction]
        public static ActionResult LaunchPostInstallNotBootstrapped(Session session)
        {
            string programFilesAppFolder = session["ProgramFilesAppFolder"];
            string previewUrl = session["DEMO_BIN"];
            string launchProgram = session["LAUNCHPROGRAM"];

            string commandFilePath = "";
            string commandArgs = "";

            if (launchProgram == "1")
            {
                commandFilePath = Path.Combine(programFilesAppFolder, "DemoMate.exe");
                // Append url and other switches if available
                if (!String.IsNullOrEmpty(previewUrl))
                {
                    // DEMO_BIN follows the keyword in quotes, e.g. " INSTALLANDPREVIEW "C:\x y"",
                    // so a value containing spaces arrives as one argument. A trailing backslash
                    // is doubled so that it does not escape the closing quote.
                    commandArgs = " INSTALLANDPREVIEW \"" + previewUrl + (previewUrl.EndsWith("\\") ? "\\" : "") + "\"";
                }
            }
            if (!String.IsNullOrEmpty(commandFilePath))
            {
                RunCommand(commandFilePath, commandArgs, false);
            }

            string launchWhatsNew = session["LAUNCHWHATSNEW"];
            commandFilePath = "";
            if (launchWhatsNew == "1")
            {
                commandFilePath = "http://www.vendor.example/updates";
            }
            if (!String.IsNullOrEmpty(commandFilePath))
            {
                // Shell execute is required here because the target is a URL rather than an
                // executable, so the system's default handler opens it.
                RunCommand(commandFilePath, "", false, true);
            }

            return ActionResult.Success;
        }


        /// <summary>
        /// Copies each existing file to its ".ica.bak" name, replacing an older backup, so that
        /// RestoreUserData can put it back later.
        /// </summary>
        [CustomAction]
        public static ActionResult BackupUserData(Session session)
        {
            BackupFile(BindingFile);
            BackupFile(CredentialCacheFile);
            return ActionResult.Success;
        }

        /// <summary>
        /// Remove catches failures in its lookup, service call and deletions, so deactivation
        /// problems do not block the uninstall.
        /// </summary>
        [CustomAction]
        public static ActionResult PerformUninstallCleanup(Session session)
        {
            BindingManager.Remove(session);
            return ActionResult.Success;
        }

        #endregion

        #region Bootstraped to MSI Launch Query Custom Actions

        /// <summary>
        /// Returns Success, letting the MSI continue, when ProductVersion is missing or unparsable,
        /// when the registry version is missing or unparsable, when DEMO_BIN is empty, or when the
        /// package version is higher. For example, package 2.1.0 against installed 2.0.5 continues.
        /// Package 2.0.5 against installed 2.0.5 launches the existing program and returns Failure,
        /// which ends the installation.
        /// </summary>
        [CustomAction]
        public static ActionResult ExitToDemoMate(Session session)
        {
            // Check ACTION == INSTALL to make sure we are running for an install case
            if (!IsInstall(session))
            {
                session.Log("ExitToDemoMate aborting -- this is not an INSTALL OR REINSTALL!");
                return ActionResult.Success;
            }

            System.Version msiVersion = null;
            try
            {
                // retrieves the version of the new msi if available
                string msiVersionString = session["ProductVersion"];
                if (String.IsNullOrEmpty(msiVersionString))
                {
                    session.Log("Failed to retrieve ProductVersion from MSI, continuing with MSI process");
                    return ActionResult.Success;
                }
                // System.Version needs two to four numeric parts; a value such as "2" or "abc"
                // throws and is handled below by continuing.
                msiVersion = new System.Version(msiVersionString);
            }
            catch (Exception)
            {
                session.Log("Failed to format Version from msiVersionString, continuing with MSI process");
                return ActionResult.Success;
            }

            System.Version installedVersion = null;
            try
            {
                // Retrieve the current version if itis present
                string regkeyRoot = @"HKEY_CURRENT_USER\Software\Belvavik\DemoMate";
                string regkeyName = @"Version";
                // GetValue returns the empty-string default when the value is absent and null when
                // the key is absent. Either makes the Version constructor throw, which leads to
                // continuing the MSI.
                string regkeyValue = Microsoft.Win32.Registry.GetValue(regkeyRoot, regkeyName, string.Empty) as string;
                installedVersion = new System.Version(regkeyValue);

            }
            catch (Exception ex)
            {
                session.Log(string.Format("Failed to retrieve current installed version, continuing with MSI process : {0}", ex.Message));
                return ActionResult.Success;
            }

            // now compare the retrieved versions
            // find the directory for iti
            string installedDemoMateDir = session["DEMO_BIN"];
            if (String.IsNullOrEmpty(installedDemoMateDir))
            {
                session.Log(string.Format("DEMO_BIN property [{0}] not found or empty, continuing with MSI process", installedDemoMateDir));
                return ActionResult.Success;
            }

            // Compare new msi version with current install
            if (msiVersion.CompareTo(installedVersion) > 0)
            {
                // This branch is reached only when the package version compares strictly greater
                // than the installed version.
                session.Log(string.Format("MSI version {0} equal to or older than installed version {1}, continuing with MSI process", msiVersion, installedVersion));
                return ActionResult.Success;
            }


            // all of our quick checks passed, attempt to run installed version of bootstrapper
            // passing in the directory to the new msi as a command line argument
            session.Log("DEMO_BIN present and older or equivalent version of DemoMate already installed - Launching installed version and exiting MSI process");

            // This reuses the post-install launch, so the program actually starts only if
            // LAUNCHPROGRAM is "1", and DEMO_BIN goes along as its argument.
            LaunchPostInstallNotBootstrapped(session);

            return ActionResult.Failure;
        }
        #endregion

        #region Helper Methods

        [DllImport("user32.dll")]
        private static extern int EnumWindows(EnumProc lpEnumFunc, int lParam);
        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int pid);
        [DllImport("user32.dll")]
        private static extern int SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// _enumProc holds the delegate in a static field so it stays referenced while EnumWindows
        /// calls back into it.
        /// </summary>
        private delegate bool EnumProc(IntPtr hWnd, int lParam);
        private static EnumProc _enumProc = null;
        /// <summary>
        /// This is shared state between SetForegroundWindowByPid and TestPid: the callback writes
        /// the matching handle here, and the caller reads it after enumeration.
        /// </summary>
        private static IntPtr _hWndDemoMate = IntPtr.Zero;

        /// <summary>
        /// The comparison with ACTION is exact and case-sensitive, so only "INSTALL" and
        /// "REINSTALL" count.
        /// </summary>
        private static bool IsInstall(Session session)
        {
            bool installAction = false;
            string action = session["ACTION"];
            if (!String.IsNullOrEmpty(action))
            {

                if (action == "INSTALL" || action == "REINSTALL")
                {
                    installAction = true;
                }
            }
            return installAction;
        }

        /// <summary>
        /// Returns true when version is greater than thanVersion. For example, (2.1, 2.0) gives
        /// 2.0.CompareTo(2.1) = -1, so the result is true.
        /// </summary>
        private static bool IsNewerVersion(Version version, Version thanVersion)
        {
            return (thanVersion.CompareTo(version) < 0);
        }

        private static void BackupFile(string file)
        {
            if (File.Exists(file))
            {
                var backup = file + CustomActions.DM_BackupFileSuffix;
                if (File.Exists(backup))
                    File.Delete(backup);
                File.Copy(file, backup);
            }
        }

        /// <summary>
        /// Restoring never overwrites a live file; the backup always disappears, either moved into
        /// place or deleted.
        /// </summary>
        private static void RestoreFile(string file)
        {
            var backup = file + CustomActions.DM_BackupFileSuffix;
            if (File.Exists(backup))
            {
                if (!File.Exists(file))
                {
                    File.Move(backup, file);

                }
                else
                {
                    File.Delete(backup);
                }
            }
        }

        private static void RunCommand(string file, string args, bool wait)
        {
            RunCommand(file, args, wait, false);
        }

        /// <summary>
        /// Process.Start can return null when shell execution hands the target to an existing
        /// process; no foregrounding is attempted then. The half-second sleep gives the new process
        /// time to create a window before enumeration, and a window created later is not found.
        /// </summary>
        private static void RunCommand(string file, string args, bool wait, bool useShellExecute)
        {
            var pi = new ProcessStartInfo();
            pi.FileName = file;
            pi.Arguments = args;
            pi.CreateNoWindow = false;
            pi.UseShellExecute = useShellExecute;
            pi.WindowStyle = ProcessWindowStyle.Hidden;

            var p = Process.Start(pi);
            if (p == null)
                return;

            Thread.Sleep(500);
            SetForegroundWindowByPid(p.Id);

            if (wait)
                p.WaitForExit();
            p.Dispose();
        }

        // Test whether hWnd belongs to pid
        static bool TestPid(IntPtr hWnd, int pid)
        {
            int pidWnd = 0;
            // EnumWindows stops when the callback returns false, so the first top-level window
            // owned by the process wins.
            GetWindowThreadProcessId(hWnd, out pidWnd);
            if (pidWnd == pid)
            {
                _hWndDemoMate = hWnd;
                return false;	// stop scanning
            }
            return true;	// continue
        }

        /// <summary>
        /// The handle is reset before each scan so that a window found by an earlier launch is not
        /// brought forward again. The process id travels to TestPid as the lParam value.
        /// </summary>
        static void SetForegroundWindowByPid(int pid)
        {
            _enumProc = new EnumProc(TestPid);
            _hWndDemoMate = IntPtr.Zero;
            EnumWindows(_enumProc, pid);

            if (_hWndDemoMate.Equals(IntPtr.Zero)) return;
            SetForegroundWindow(_hWndDemoMate);

        }
        #endregion
    }

}
