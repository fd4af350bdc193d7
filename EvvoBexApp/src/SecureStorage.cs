using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using EvvoBex.Shared;

namespace EvvoBex.App
{
    /// <summary>
    /// Stores the device token under %APPDATA%\EvvoBex, encrypted for the current Windows user
    /// (DPAPI), and provides a stable device id.
    /// </summary>
    public static class SecureStorage
    {
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvvoBex");
        private static readonly string TokenPath = Path.Combine(Dir, "device.token");

        public static void SaveDeviceToken(string token)
        {
            Directory.CreateDirectory(Dir);
            var bytes = Encoding.UTF8.GetBytes(token);
            // Off Windows (the tests) there is no DPAPI, and the file is written as it is.
            File.WriteAllBytes(TokenPath, OperatingSystem.IsWindows()
                ? ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser) : bytes);
        }

        public static string? LoadDeviceToken()
        {
            // Returns null for both a missing file and a blank one, so HasToken is false in either
            // case.
            if (!File.Exists(TokenPath)) return null;
            var bytes = File.ReadAllBytes(TokenPath);
            // A token that an earlier version saved in plain text does not decrypt, and is read as
            // it is.
            try { if (OperatingSystem.IsWindows()) bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser); }
            catch (CryptographicException) { }
            var t = Encoding.UTF8.GetString(bytes).Trim();
            return string.IsNullOrEmpty(t) ? null : t;
        }

        public static void DeleteDeviceToken()
        {
            if (File.Exists(TokenPath)) File.Delete(TokenPath);
        }

        /// <summary>
        /// Reads the file from disk on every access.
        /// </summary>
        public static bool HasToken => LoadDeviceToken() != null;

        /// <summary>Stable machine id; falls back to a generated id stored on disk.</summary>
        public static string GetDeviceId()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
                // A missing key, missing value, non-string value or empty string all fall through
                // to the file-based id; any registry exception is swallowed the same way.
                if (key?.GetValue("MachineGuid") is string g && !string.IsNullOrEmpty(g)) return g;
            }
            catch { }

            var fallback = Path.Combine(Dir, "device.id");
            // An empty or whitespace-only file is treated as absent and overwritten with a new id.
            if (File.Exists(fallback))
            {
                var existing = File.ReadAllText(fallback).Trim();
                if (!string.IsNullOrEmpty(existing)) return existing;
            }
            // The generated id is written once and then reused, so the fallback stays stable
            // across runs unless the file is deleted.
            var created = Guid.NewGuid().ToString();
            Directory.CreateDirectory(Dir);
            File.WriteAllText(fallback, created);
            return created;
        }
    }
}
