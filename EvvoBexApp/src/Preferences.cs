/*
 * Keeps application settings as public properties and round-trips them through one indented JSON
 * file in the roaming application data folder. Load rebuilds an instance from that file, and Save
 * writes the current instance back. Both swallow every exception, so callers never see I/O or
 * parse failures.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using EvvoBex.Shared;

namespace EvvoBex.App
{
    /// <summary>Persists user-facing preferences (stored under %APPDATA%\EvvoBex).</summary>
    public class Preferences
    {
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvvoBex");
        private static readonly string FilePath = Path.Combine(Dir, "preferences.json");

        public bool PrivacyAccepted { get; set; } = false;
        public bool Insecure { get; set; } = false;
        public int TransportMode { get; set; } = 0;
        public string ApiBaseUrl { get; set; } = "https://api.vpn-service.example";
        public List<string> DismissedMessageIds { get; set; } = new();
        public bool BypassRuIps { get; set; } = false;
        public bool BypassRuRoutesActive { get; set; } = false;
        public bool AutoReconnect { get; set; } = true;
        public bool WasConnected { get; set; } = false;

        public string TunAddress { get; set; } = "10.8.0.2";
        public string TunNetmask { get; set; } = "255.255.255.0";
        public ushort Mtu { get; set; } = 1400;

        public string LastServerIp { get; set; } = "";

        public string LastNetworkInterface { get; set; } = "";

        public List<string> LastIpv6DisabledInterfaces { get; set; } = new();

        public List<string> LastDnsOverriddenInterfaces { get; set; } = new();

        public string OriginalGateway { get; set; } = "";

        public bool KillSwitchActive { get; set; } = false;

        /// <summary>Kill-Switch setting. DEFAULT ON for new users.</summary>
        public bool KillSwitch { get; set; } = true;

        public static Preferences Load()
        {
            // Any property absent from the file keeps its initializer default. A file containing
            // JSON null yields a fresh instance, and unreadable or malformed content lands in the
            // empty catch.
            try { if (File.Exists(FilePath)) return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath)) ?? new(); }
            catch { }
            return new();
        }

        public void Save()
        {
            try
            {
                // WriteAllText does not create missing folders, so the directory is ensured first;
                // this is a no-op when it already exists.
                Directory.CreateDirectory(Dir);
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                // A failed write is silently ignored, leaving the caller unaware.
                File.WriteAllText(FilePath, json);
            }
            catch { }
        }
    }
}
