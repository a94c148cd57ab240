/*
 * Derives a stable device identifier by hashing the Windows registry machine GUID with SHA-256 and
 * returning the digest as lowercase hex. If that GUID cannot be read, it falls back to the machine
 * name.
 */
using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Calrator.Licensing
{
    internal static class DeviceIdentity
    {
        public static string GetDeviceId()
        {
            string machineGuid = ReadMachineGuid();
            string raw = $"CalratorDeviceV1|{machineGuid}";

            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));

            // The 32-byte digest becomes 64 characters, because "x2" pads each byte to two digits;
            // 0x0A gives "0a".
            var sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
                sb.Append(b.ToString("x2"));

            return sb.ToString();
        }

        private static string ReadMachineGuid()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // Falls back to the machine name when the key or value is absent. The catch
                // handles read failures.
                return key?.GetValue("MachineGuid")?.ToString() ?? Environment.MachineName;
            }
            catch
            {
                return Environment.MachineName;
            }
        }
    }
}
