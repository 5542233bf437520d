using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using LorviNex.Shared;

namespace LorviNex.Client.Config
{
    /// <summary>
    /// Saved client settings, kept as XML in the user's application data folder under LorviNex.
    /// </summary>
    public sealed class ClientSettings
    {
        public string ServerUrl { get; set; } = ProtocolConstants.GetEmbeddedDefaultServerUrl();
        public string? CustomerName { get; set; }
        public string? ClientId { get; set; }

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProtocolConstants.AppName, "settings.xml");

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ClientSettings));

        /// <summary>
        /// A missing or unreadable file yields the defaults.
        /// </summary>
        public static ClientSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    using var fs = File.OpenRead(FilePath);
                    return (ClientSettings)Serializer.Deserialize(fs);
                }
            }
            catch { /* bozuk dosya: varsayılanlar */ }
            return new ClientSettings();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                using var fs = File.Create(FilePath);
                Serializer.Serialize(fs, this);
            }
            catch { /* kaydedilemezse bu oturumda bellekte kalır */ }
        }

        /// <summary>
        /// Starts this program again as administrator with the same password and server, telling
        /// it to wait for this process. False when the user refuses the UAC prompt.
        /// </summary>
        public static bool RestartAsAdmin(string password, string serverUrl)
        {
            try
            {
                var psi = new ProcessStartInfo(Assembly.GetEntryAssembly()!.Location,
                    $"--pwd \"{password}\" --server \"{serverUrl}\" --replace-pid {Process.GetCurrentProcess().Id}")
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };
                return Process.Start(psi) != null;
            }
            catch (Win32Exception)
            {
                return false;
            }
        }
    }
}
