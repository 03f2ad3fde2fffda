using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ManagedCustomActions.Tests
{
    /// <summary>
    /// Runs one custom action through the Windows Installer stand-in, as the README does.
    /// </summary>
    static class WindowsInstaller
    {
        internal static readonly string UserFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DemoMate");
        internal static readonly string CommonFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DemoMate");

        /// <summary>
        /// The stand-in's build folder lies where this one does, under stubs/ instead of tests/.
        /// </summary>
        internal static string StandIn(string name)
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory.Replace(
                Path.Combine("tests", "ManagedCustomActions.Tests"), Path.Combine("stubs", name));
            return Path.Combine(folder, name + ".exe");
        }

        internal static Process Start(string name, params string[] args)
        {
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { StandIn(name) }.Concat(args).Select(a => "\"" + a + "\"")));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            return Process.Start(start);
        }

        /// <summary>
        /// Returns the action's log lines and its closing line "Action ended: …. Return value N."
        /// </summary>
        internal static string Run(string action, params string[] properties)
        {
            using (var process = Start("WindowsInstaller", new[] { action }.Concat(properties).ToArray()))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        internal static void Delete(string file)
        {
            if (File.Exists(file))
                File.Delete(file);
        }

        /// <summary>
        /// Removes a DemoMate folder that the tests left empty.
        /// </summary>
        internal static void DeleteIfEmpty(string folder)
        {
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);
        }
    }
}
