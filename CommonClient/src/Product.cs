/*
 * Holds product-wide settings in static fields and checks for client updates. The installed
 * version is read from a text file in the working directory. The latest version is fetched over
 * HTTP from a downloads host, taken from an environment variable or a default, on a path that
 * depends on OSName. IsUpdateNeeded compares the two as System.Version values. Protocol, which
 * prefixes every remote URL, also changes the process-wide ServicePointManager security protocol
 * on each read.
 */
using log4net;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using Version = System.Version;

namespace Common.Client
{
    public static class Product
    {
        static readonly ILog log = LogManager.GetLogger("Product");

        public static string Name = "MelvoVo Remote Support";
        public static object Logo = null;
        
        public static string LogoPath = String.Empty;
        public static string Subtitle = "";

        public static readonly string DefaultUrlBuyNow = "https://shop.example/pricing/remote-support";
        /// <summary>
        /// Starts as DefaultUrlBuyNow and can be reassigned.
        /// </summary>
        public static string UrlBuyNow = DefaultUrlBuyNow;
        public static bool isMelvoVoSupport = false;

        private static string RemoteSupportVersionTextFilePath;
        /// <summary>
        /// Read once at type initialization, so changing the environment variable afterwards has no
        /// effect.
        /// </summary>
        private static readonly string DownloadsHost = Environment.GetEnvironmentVariable("REMOTESUPPORT_DOWNLOADS_HOST") ?? "downloads.example";
        internal const string DigitalRiverRegistryKey = @"HKEY_CURRENT_USER\Software\Digital River";
        internal const string RemoteSupportRegistryKey = @"HKEY_CURRENT_USER\Software\Digital River\RemoteSupport";
        public static OperatingSystemName OSName = OperatingSystemName.Windows;
        public static readonly int TrialDurationDays = 15;

        public static bool IsRebranded {
            get {
                // True when Name no longer contains the default product's name, ignoring case;
                // DownloadUrl uses it to pick the Windows installer path.
                return Product.Name.IndexOf("melvovo", StringComparison.InvariantCultureIgnoreCase) == -1;
            }
        }

        static Product()
        {
            // Runs after the field initializers, so OSName starts as MacOs, and the macOS branches
            // below are taken unless a caller reassigns it.
            OSName = OperatingSystemName.MacOs;
            // The path is fixed from the working directory at type initialization; later changes
            // of directory don't move it.
            RemoteSupportVersionTextFilePath = Path.Combine(Environment.CurrentDirectory, "RemoteSupport-version.txt");
        }

        internal static string Protocol
        {
            get
            {
                string protocol = "http://";
                // Passes only for an OSVersion above 6.1: for example 6.2 and 10.0 pass, while 6.1
                // doesn't.
                if (Environment.OSVersion.Version.Major > 6 || (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor > 1))
                {
                    // try restrict to TLS1.2 if it's socket is supported (.Net 4.5)
                    try
                    {
                        // Adds TLS 1.2 to the protocols already enabled instead of replacing them.
                        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                        protocol = "https://";
                    }
                    catch (NotSupportedException)
                    {
                    }
                }
                // Reached when the version check failed or the OR threw. This assignment replaces
                // every enabled protocol with TLS 1.2 alone.
                if (protocol == "http://")
                {
                    try
                    {
                        // try enabling TLS1.2
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        protocol = "https://";
                    }
                    catch (NotSupportedException)
                    {
                    }
                }
                return protocol;
            }
        }

        public static string LatestVersionAvailable
        {
            get
            {
                var latestVersionAvailableUrl = string.Empty;
                switch (OSName)
                {
                    case OperatingSystemName.Windows:
                        latestVersionAvailableUrl = Protocol + DownloadsHost + "/remotesupportv3/RemoteSupport-version.txt";
                        break;


                    case OperatingSystemName.MacOs:
                        latestVersionAvailableUrl = Protocol + DownloadsHost + "/remotesupportv3/macos/RemoteSupport-version.txt";
                        break;

                    default:
                        throw new PlatformNotSupportedException();
                }
                var latestVersionAvailableUri = new Uri(latestVersionAvailableUrl);

                try
                {
                    using (var httpClient = new HttpClient())
                    {
                        httpClient.Timeout = TimeSpan.FromSeconds(20);
                        // Blocks the calling thread on Result. A timeout, an HTTP error or a
                        // network failure arrives wrapped in an AggregateException, which the
                        // catch below handles.
                        var latestVersion = httpClient.GetStringAsync(latestVersionAvailableUri).Result;
                        // Only CR and LF are trimmed; any other whitespace stays and can make
                        // Version parsing fail.
                        return latestVersion.Trim('\r', '\n');
                    }
                }
                catch (Exception e)
                {
                    log.Error("An error occurred while trying to fetch latest version available", e);
                }
                return "0.0.0.0";
            }
        }

        public static string DownloadUrl
        {
            get
            {
                var url = string.Empty;

                switch (OSName)
                {
                    case OperatingSystemName.Windows:
                    {
                        url = Protocol + DownloadsHost + "/remotesupportv3/data/RemoteSupport.exe";

                        if (IsRebranded)
                            break;

                        // For builds that aren't rebranded, the /data segment is removed, pointing
                        // one folder higher.
                        url = url.Replace("/data", "");
                        break;
                    }

                    case OperatingSystemName.MacOs:
                        url = Protocol + DownloadsHost + "/remotesupportv3/macos/MelvoVoRemoteSupportInstaller.dmg";
                        break;

                    default:
                    {
                        throw new PlatformNotSupportedException();
                    }
                }
                return url;
            }
        }

        public static string CurrentVersion
        {
            get
            {
                string result = "0.0.0.0";
                if (File.Exists(RemoteSupportVersionTextFilePath))
                {
                    try
                    {
                        result = File.ReadAllText(RemoteSupportVersionTextFilePath).Trim('\r', '\n');
                    }
                    catch (Exception e)
                    {
                        log.Error("An error occurred while reading RemoteSupport version from file", e);
                    }
                }
                return result;
            }
        }

        public static bool IsUpdateNeeded(out string latestVersionAvailable)
        {
            latestVersionAvailable = String.Empty;
            try
            {
                latestVersionAvailable = LatestVersionAvailable;
                var currentVersion = CurrentVersion;
                log.Debug("Current client version: " + currentVersion);
                log.Debug("Latest client version available: " + latestVersionAvailable);
                return !string.IsNullOrEmpty(latestVersionAvailable) && !string.IsNullOrEmpty(currentVersion) && new Version(currentVersion) < new Version(latestVersionAvailable);
            }
            catch (Exception e)
            {
                // Any failure reports no update; the out value keeps whatever was fetched before
                // the error.
                log.Error("Failed to check for updates", e);
            }
            return false;
        }
    }
}
