/*
 * Reads licensing options from the appSettings section on every access, with a fallback when a key
 * is missing or unparsable. Licensing stays enabled unless set to a parsable false.
 */
using System;
using System.Configuration;

namespace Calrator.Licensing
{
    internal static class LicensingSettings
    {
        public static bool Enabled
        {
            get { return GetBool("CalratorLicensingEnabled", true); }
        }

        public static string ApiBaseUrl
        {
            get
            {
                // Surrounding whitespace and trailing slashes are trimmed so that SendAsync can
                // append paths starting with "/". A built-in address is used when the key is
                // absent.
                return (ConfigurationManager.AppSettings["CalratorLicensingApiBaseUrl"]
                       ?? "https://licensing.example")
                    .Trim()
                    .TrimEnd('/');
            }
        }

        public static TimeSpan OfflineGracePeriod
        {
            get
            {
                // Defaults to 12 hours. Negative values are clamped to 0, which in practice
                // disables offline grace, because the elapsed time would then have to be exactly
                // zero.
                var hours = GetInt("CalratorLicensingOfflineGraceHours", 12);
                if (hours < 0) hours = 0;
                return TimeSpan.FromHours(hours);
            }
        }

        private static bool GetBool(string key, bool fallback)
        {
            // bool.TryParse accepts "true" or "false" in any case. Anything else, including a
            // missing key, gives the fallback.
            return bool.TryParse(ConfigurationManager.AppSettings[key], out var value)
                ? value
                : fallback;
        }

        private static int GetInt(string key, int fallback)
        {
            return int.TryParse(ConfigurationManager.AppSettings[key], out var value)
                ? value
                : fallback;
        }
    }
}
