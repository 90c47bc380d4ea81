using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PelmeNix
{
    /// <summary>
    /// What the release API announces, and whether it is newer than the running version.
    /// </summary>
    internal sealed class UpdateManifest
    {
        public string Version { get; set; }
        public string InstallerUrl { get; set; }
        public string InstallerSha256 { get; set; }
        public bool Mandatory { get; set; }
        public bool UpdateAvailable { get; set; }
    }

    /// <summary>
    /// Asks the release API for the newest version and fetches its installer. Every failure
    /// throws, so the callers decide what a failed update means.
    /// </summary>
    internal static class AutoUpdater
    {
        public static async Task<UpdateManifest> CheckForUpdateAsync(string currentVersion)
        {
            // The environment can point the check at another server, such as a local test one.
            string apiUrl = Environment.GetEnvironmentVariable("MIDATIX_UPDATE_API_URL");
            if (string.IsNullOrWhiteSpace(apiUrl))
            {
                apiUrl = AppConstants.DefaultUpdateApiUrl;
            }

            // OR-ing adds TLS 1.2 to the protocols already enabled instead of replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            string json;
            using (var client = new WebClient())
            {
                json = await client.DownloadStringTaskAsync(new Uri(apiUrl));
            }

            var manifest = new JavaScriptSerializer().Deserialize<UpdateManifest>(json);
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version))
            {
                throw new InvalidDataException("The release API answered without a version.");
            }
            manifest.UpdateAvailable = new Version(manifest.Version) > new Version(currentVersion);
            return manifest;
        }

        /// <summary>
        /// The installer is kept only when its SHA-256 matches the announced one; otherwise, or
        /// when the download fails, the file is removed before the error goes on.
        /// </summary>
        public static async Task<string> DownloadAndVerifyInstallerAsync(UpdateManifest manifest)
        {
            // A new GUID on each run keeps concurrent or leftover downloads from sharing a name.
            string path = Path.Combine(Path.GetTempPath(), $"PelmeNixSetup-{Guid.NewGuid():N}.exe");
            try
            {
                using (var client = new WebClient())
                {
                    await client.DownloadFileTaskAsync(new Uri(manifest.InstallerUrl), path);
                }

                string actual = AntiCloneShield.ComputeFileSha256(path);
                if (!string.Equals(actual, manifest.InstallerSha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The downloaded installer does not match its published SHA-256 digest.");
                }
                return path;
            }
            catch
            {
                try { if (File.Exists(path)) File.Delete(path); } catch { }
                throw;
            }
        }
    }
}
