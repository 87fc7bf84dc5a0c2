// Stand-in for the maker's MineRia library: version numbers and the update service client. The
// update service address is the "UpdateServiceUrl" app setting (stubs/UpdateServer answers it).
using System;
using System.Configuration;
using System.Net.Http;

namespace MineRia
{
    public class VersionInfo : IComparable<VersionInfo>
    {
        private readonly Version version;

        private VersionInfo(Version version)
        {
            this.version = version;
        }

        /// <summary>Null when the text is not a dotted version number.</summary>
        public static VersionInfo Parse(string text)
        {
            return Version.TryParse(text?.Trim(), out Version version) ? new VersionInfo(version) : null;
        }

        public int CompareTo(VersionInfo other)
        {
            return other == null ? 1 : version.CompareTo(other.version);
        }

        public override string ToString()
        {
            return version.ToString();
        }
    }

    public static class CheckForUpdates
    {
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>Up to date unless the service names a higher version than the one given.</summary>
        public static bool IsUpToDate(string productName, string version)
        {
            VersionInfo current = VersionInfo.Parse(GetCurrentVersion(productName));
            return current == null || current.CompareTo(VersionInfo.Parse(version)) <= 0;
        }

        public static string GetCurrentVersion(string productName) => Ask("version", productName);

        public static string GetReleaseNotesURL(string productName) => Ask("releasenotes", productName);

        public static string GetInstallerURL(string productName) => Ask("installer", productName);

        /// <summary>Empty when the service cannot be reached or does not know the product.</summary>
        private static string Ask(string what, string productName)
        {
            try
            {
                string baseUrl = ConfigurationManager.AppSettings["UpdateServiceUrl"];
                if (string.IsNullOrEmpty(baseUrl)) return string.Empty;
                string url = baseUrl.TrimEnd('/') + "/" + what + "?product=" + Uri.EscapeDataString(productName ?? "");
                using (HttpResponseMessage response = client.GetAsync(url).Result)
                {
                    return response.IsSuccessStatusCode ? response.Content.ReadAsStringAsync().Result.Trim() : string.Empty;
                }
            }
            catch (Exception ex)
            {
                BLSoft.ErrorLog.Log("CheckForUpdates", ex);
                return string.Empty;
            }
        }
    }
}
