/*
 * Deactivates the current user's license binding during uninstall, then deletes the local binding
 * and credential cache files. Remove finds the thumbprint of a current-user certificate whose
 * subject contains a fixed name. If no such certificate exists, one is created through crypt32 and
 * added to the store. The thumbprint serves as DPAPI entropy to decrypt the credential cache,
 * whose first space-separated token is the user name. The thumbprint is then hashed and encoded
 * before the web service call. Once the cache directory and file are found, the file deletions run
 * even if the lookup or service call throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using Microsoft.Deployment.WindowsInstaller;

namespace ManagedCustomActions
{
    static class BindingManager
    {
        /// <summary>
        /// Encoding type passed to CertStrToName so the subject is produced as ASN.1-encoded X.509
        /// data.
        /// </summary>
        private const uint X509_ASN_ENCODING = 1;
        /// <summary>
        /// Tells CertStrToName to parse the input as an X.500 name string such as "CN=...".
        /// </summary>
        private const uint CERT_X500_NAME_STR = 3;
        /// <summary>
        /// Key spec stored in the key provider info, so the created certificate is tied to the
        /// container's signature key.
        /// </summary>
        private const uint AT_SIGNATURE = 2;

        /// <summary>
        /// Encodes an X.500 name string. It is called twice: first with a null buffer so pcbEncoded
        /// receives the required size, then with a buffer of that size.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertStrToName(uint dwCertEncodingType,
                                  string pszX500,
                                  uint dwStrType,
                                  IntPtr pvReserved,
                                  [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] byte[] pbEncoded,
                                  ref uint pcbEncoded,
                                  IntPtr notused);

        /// <summary>
        /// Builds a self-signed certificate context from an encoded subject blob and key provider
        /// info. It returns IntPtr.Zero on failure, and SetLastError makes the Win32 error code
        /// readable afterwards.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true)]
        private static extern IntPtr CertCreateSelfSignCertificate(IntPtr hProv,
                                               ref CERT_NAME_BLOB pSubjectIssuerBlob,
                                               uint dwFlags,
                                               ref CRYPT_KEY_PROV_INFO pKeyProvInfo,
                                               IntPtr pSignatureAlgorithm,
                                               IntPtr pStartTime,
                                               IntPtr pEndTime,
                                               IntPtr notused);

        /// <summary>
        /// Field order and sizes must match the native blob: a byte count followed by a pointer to
        /// unmanaged memory that holds the encoded name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CERT_NAME_BLOB
        {
            public Int32 cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// Names the key container and cryptographic provider. The strings marshal as LPWStr to
        /// match the wide-character native struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CRYPT_KEY_PROV_INFO
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszContainerName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszProvName;
            public UInt32 dwProvType;
            public UInt32 dwFlags;
            public UInt32 cProvParam;
            public IntPtr provParam;
            public UInt32 dwKeySpec;
        }

        /// <summary>
        /// If either the cache directory or the cache file is missing, it returns before anything
        /// is contacted or deleted. Otherwise exceptions from the lookup and service call go into
        /// isSuccess and msg, and control falls through to the deletion block.
        /// </summary>
        internal static void Remove(Session session)
        {
            var isSuccess = true;
            var msg = string.Empty;
            try
            {
                if (!Directory.Exists(CustomActions.CredentialCacheDirectory))
                {
                    session.Log(string.Format("Credential Cache Directory not found  - aborting [{0}]", CustomActions.CredentialCacheDirectory));
                    return;
                }
                if (!File.Exists(CustomActions.CredentialCacheFile))
                {
                    session.Log(string.Format("Credential Cache file not found - aborting [{0}]", CustomActions.CredentialCacheFile));
                    return;
                }

                // Get current Certificate thumbprint
                var certThumbprint = GetCertThumbprint();
                // CredPull returns null when the cache cannot be decrypted or has no space.
                // Indexing it then throws, and the catch below records that, so deletion still
                // happens. For example, decrypted text "user1 pass" gives "user1".
                var userName = CredPull(certThumbprint)[0];
                var certThumbprintHash = PrepCertThumbprint(certThumbprint);

                // Call credential API with username/hashed cert thumbprint with timeout
                var service = new LicensingWebService.LicensingWebService();
                // The timeout is in milliseconds, so an unreachable service gives up after 10
                // seconds instead of stalling the uninstall.
                service.Timeout = 10000;
                service.Url = Properties.Settings.Default.ManagedCustomActions_LicensingWebService_LicensingWebService;
                service.Deactivate(userName, certThumbprintHash);
            }
            catch (Exception ex)
            {
                isSuccess = false;
                // The inner exception text is appended straight after the outer stack trace, with
                // no separator.
                msg = ex.Message + " : " + ex.StackTrace;
                if (ex.InnerException != null)
                    msg += ex.InnerException.Message + " : " + ex.InnerException.StackTrace;
            }

            try
            {
                // DELETE ALL USER BINDING INFO EVEN IF NOT SUCCESS
                // - In the event that the webservice is unavailable the user will be able to reinstall.
                // OK - attempt to delete binding file for current user
                var file = CustomActions.BindingFile;
                if (File.Exists(file))
                    File.Delete(file);

                file = CustomActions.CredentialCacheFile;
                if (File.Exists(file))
                    File.Delete(file);

            }
            catch (Exception ex)
            {
                // The error state from the first block is kept; a deletion failure only adds its
                // message.
                if (isSuccess)
                    isSuccess = false;
                msg += ex.Message;
            }
        }

        /// <summary>
        /// Reading the credential cache returns null if the file is absent, if DPAPI decryption
        /// throws, or if the decrypted text contains no space. Decryption uses the UTF-16 bytes of
        /// the thumbprint string as entropy and CurrentUser scope. It therefore succeeds only for
        /// the same Windows user and the exact thumbprint text used when the cache was written.
        /// </summary>
        private static string[] CredPull(string certThumbprint)
        {
            var file = CustomActions.CredentialCacheFile;
            if (File.Exists(file))
            {
                // Pull out certThumprint as entropy
                var entropy = Encoding.Unicode.GetBytes(certThumbprint);
                // Read the encrypted bytes from the file.
                var encBytes = File.ReadAllBytes(file);
                // Decrypt the bincary value.
                try
                {
                    var localData = System.Security.Cryptography.ProtectedData.Unprotect(encBytes, entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    // Decode the Unicode coded bytes to a string.
                    var localDataString = Encoding.Unicode.GetString(localData);

                    if (localDataString.IndexOf(" ") == -1)
                        return null;

                    // Splitting happens at every space, so "name pass" yields two elements and
                    // consecutive spaces yield empty ones; callers read only index 0.
                    return localDataString.Split(char.Parse(" "));
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// MD5 of the UTF-8 thumbprint gives a 16-byte digest, which Base64 turns into a
        /// 24-character string ending in "==".
        /// </summary>
        private static string HashCertThumbprint(string certThumbprint)
        {
            using (var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(certThumbprint));
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// The hash is encoded twice. The 24-character Base64 text becomes 24 UTF-8 bytes, and
        /// UrlTokenEncode Base64-encodes those again with URL-safe characters. It strips the
        /// padding and appends the padding count, so 24 bytes give 32 characters plus "0", 33 in
        /// all.
        /// </summary>
        private static string PrepCertThumbprint(string certThumbprint)
        {
            var thumbprintHash = HashCertThumbprint(certThumbprint);

            var thumbprintHashBytes = Encoding.UTF8.GetBytes(thumbprintHash);
            return HttpServerUtility.UrlTokenEncode(thumbprintHashBytes);
        }

        /// <summary>
        /// X509Store with only a location opens the current user's personal store. The first
        /// certificate whose subject contains the fixed text, compared in lower case, is used. A
        /// new self-signed one is created and added only when none matches.
        /// </summary>
        private static string GetCertThumbprint()
        {
            var subject = "CN=Belvavik";
            X509Certificate2 cert = null;

            var store = new X509Store(StoreLocation.CurrentUser);
            // ReadWrite access is needed so that a newly created certificate can be added to the
            // store.
            store.Open(OpenFlags.ReadWrite);
            foreach (X509Certificate2 c in store.Certificates)
            {
                // This is a substring test, so any subject that merely contains "cn=" plus the
                // name also matches.
                if (c.Subject.ToLower().IndexOf(subject.ToLower()) > -1)
                {
                    // Found it
                    cert = c;
                    break;
                }
            }

            // Create Cert if not Found
            if (cert == null)
            {
                // A fixed key container name is used. The returned native context is wrapped in
                // X509Certificate2 so it can be added to the store and give its thumbprint.
                var pNewCert = MakeUnsignedCert("DemoMate", subject);
                cert = new X509Certificate2(pNewCert);
                store.Add(cert);
                store.Close();
            }

            return cert.Thumbprint;
        }

        /// <summary>
        /// Encodes the distinguished name, copies it into unmanaged memory for the name blob, and
        /// fills in the provider info. It then asks crypt32 for a self-signed certificate and frees
        /// the blob memory. On failure the returned handle is IntPtr.Zero.
        /// </summary>
        private static IntPtr MakeUnsignedCert(string keycontainer, string DN)
        {
            IntPtr selfSignedCert = IntPtr.Zero;
            byte[] encodedName = null;
            UInt32 encodedNameLength = 0;

            string szProvider = "Microsoft Enhanced Cryptographic Provider v1.0";
            UInt32 flags = 0;


            // encodedName is assigned only when this size query succeeds; if it fails, the Length
            // access below throws.
            if (CertStrToName(X509_ASN_ENCODING, DN, CERT_X500_NAME_STR, IntPtr.Zero, null, ref encodedNameLength, IntPtr.Zero))
            {
                encodedName = new byte[encodedNameLength];
                CertStrToName(X509_ASN_ENCODING, DN, CERT_X500_NAME_STR, IntPtr.Zero, encodedName, ref encodedNameLength, IntPtr.Zero);
            }

            CERT_NAME_BLOB subjectBlob;
            subjectBlob.pbData = Marshal.AllocHGlobal(encodedName.Length);
            Marshal.Copy(encodedName, 0, subjectBlob.pbData, encodedName.Length);
            subjectBlob.cbData = encodedName.Length;

            CRYPT_KEY_PROV_INFO info;
            info.pwszContainerName = keycontainer;
            info.pwszProvName = szProvider;
            info.dwProvType = 1;
            info.dwFlags = flags;
            info.cProvParam = 0;
            info.provParam = IntPtr.Zero;
            info.dwKeySpec = AT_SIGNATURE;

            /* create unsigned certificate */
            selfSignedCert = CertCreateSelfSignCertificate(IntPtr.Zero, ref subjectBlob, 1, ref info, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

            if (selfSignedCert == IntPtr.Zero)
            {
                int dwErrCode = Marshal.GetLastWin32Error();
            }

            // The blob memory is needed only for the duration of the native call, so it is
            // released before returning the certificate handle.
            Marshal.FreeHGlobal(subjectBlob.pbData);
            return selfSignedCert;
        }
    }
}
