/*
 * Persists the license cache as JSON in a file under local application data. The file is encrypted
 * with Windows DPAPI in current-user scope and salted with fixed entropy, so only the same Windows
 * user can read it back. Load never throws. Save lets IO and encryption errors reach its caller.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Calrator.Licensing
{
    internal static class LicenseStorage
    {
        private static readonly byte[] Entropy =
            Encoding.UTF8.GetBytes("Calrator-License-Cache-v1");

        private static readonly string Folder =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Calrator");

        private static readonly string PathName =
            Path.Combine(Folder, "license.dat");

        /// <summary>
        /// A missing file, failed decryption, corrupt JSON or a null result all return an empty
        /// cache. Callers treat an empty cache as not activated.
        /// </summary>
        public static LicenseCache Load()
        {
            try
            {
                if (!File.Exists(PathName))
                    return new LicenseCache();

                var encrypted = File.ReadAllBytes(PathName);
                var plain = ProtectedData.Unprotect(
                    encrypted,
                    Entropy,
                    DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(plain);
                return JsonConvert.DeserializeObject<LicenseCache>(json) ?? new LicenseCache();
            }
            catch
            {
                return new LicenseCache();
            }
        }

        /// <summary>
        /// Rewrites the whole file each time. ValidateAsync calls this before contacting the
        /// server, so an exception here aborts that validation.
        /// </summary>
        public static void Save(LicenseCache cache)
        {
            if (cache == null)
                return;

            Directory.CreateDirectory(Folder);

            var json = JsonConvert.SerializeObject(cache);
            var plain = Encoding.UTF8.GetBytes(json);
            var encrypted = ProtectedData.Protect(
                plain,
                Entropy,
                DataProtectionScope.CurrentUser);

            File.WriteAllBytes(PathName, encrypted);
        }

        public static void Clear()
        {
            // Deletion failures are swallowed, and a missing file is not an error.
            try
            {
                if (File.Exists(PathName))
                    File.Delete(PathName);
            }
            catch
            {
            }
        }
    }
}
