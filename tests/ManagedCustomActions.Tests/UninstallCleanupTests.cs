using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace ManagedCustomActions.Tests
{
    /// <summary>
    /// Runs PerformUninstallCleanup against the licensing web service stand-in, with the
    /// certificate and files that the installed program leaves.
    /// </summary>
    public class UninstallCleanupTests : IDisposable
    {
        private readonly string _binding = Path.Combine(WindowsInstaller.UserFolder, "MBILicense.xml");
        private readonly string _cache = Path.Combine(WindowsInstaller.UserFolder, "upcache.dat");
        private readonly X509Certificate2 _certificate;
        private readonly Process _service;

        public UninstallCleanupTests()
        {
            var der = Path.GetTempFileName();
            // The private key goes to /dev/null, since only the certificate's thumbprint is used;
            // stderr is drained below so openssl cannot block on a full pipe.
            var openssl = new ProcessStartInfo("openssl", "req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -keyout /dev/null -subj /CN=Belvavik -days 1 -outform DER -out " + der);
            openssl.UseShellExecute = false;
            openssl.RedirectStandardError = true;
            using (var process = Process.Start(openssl))
            {
                process.StandardError.ReadToEnd();
                process.WaitForExit();
            }
            _certificate = new X509Certificate2(der);
            File.Delete(der);
            using (var store = new X509Store(StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(_certificate);
            }

            Directory.CreateDirectory(WindowsInstaller.UserFolder);
            File.WriteAllText(_binding, "binding");

            // The Windows Installer stand-in's config points the service at this address.
            _service = WindowsInstaller.Start("LicensingWebService", "http://127.0.0.1:8731/ws/");
            // Waits for the "Listening on" line, which is printed only once the listener has
            // started.
            _service.StandardOutput.ReadLine();
        }

        private string StopService()
        {
            _service.Kill();
            return _service.StandardOutput.ReadToEnd();
        }

        [Fact]
        public void DeactivatesThenDeletesBothFilesAlthoughTheServiceRefused()
        {
            // The cache is protected with the thumbprint as UTF-16 entropy, so reading it needs
            // this same certificate's thumbprint.
            var entropy = Encoding.Unicode.GetBytes(_certificate.Thumbprint);
            File.WriteAllBytes(_cache, ProtectedData.Protect(Encoding.Unicode.GetBytes("user password"), entropy, DataProtectionScope.CurrentUser));

            Assert.Contains("Return value 0.", WindowsInstaller.Run("PerformUninstallCleanup"));

            // The URL token of the Base64 MD5 of the thumbprint: 32 characters and no padding.
            string base64;
            using (var md5 = MD5.Create())
                base64 = Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(_certificate.Thumbprint)));
            // Base64 of the 16-byte MD5 is 24 characters; encoding those gives 32 characters
            // without padding, so only the URL-safe swaps apply and the trailing 0 records zero
            // removed padding characters.
            var hash = Convert.ToBase64String(Encoding.UTF8.GetBytes(base64)).Replace('+', '-').Replace('/', '_') + "0";
            // The newline after the hash makes the match exact; userName=user is expected from the
            // cached text "user password".
            Assert.Contains("Deactivate userName=user certThumbprintHash=" + hash + Environment.NewLine, StopService());
            Assert.False(File.Exists(_binding));
            Assert.False(File.Exists(_cache));
        }

        [Fact]
        public void WithoutACredentialCacheNothingIsCalledAndTheBindingFileStays()
        {
            Assert.Contains("Return value 0.", WindowsInstaller.Run("PerformUninstallCleanup"));

            Assert.DoesNotContain("Deactivate", StopService());
            Assert.True(File.Exists(_binding));
        }

        public void Dispose()
        {
            if (!_service.HasExited)
                _service.Kill();
            _service.Dispose();
            using (var store = new X509Store(StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(_certificate);
            }
            WindowsInstaller.Delete(_binding);
            WindowsInstaller.Delete(_cache);
            WindowsInstaller.DeleteIfEmpty(WindowsInstaller.UserFolder);
        }
    }
}
