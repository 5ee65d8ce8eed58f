/*
 * Reads each service's key from an environment variable on every access, so a value set at run
 * time, as the tests do, shows on the next read; an unset variable gives null.
 */
using System;

namespace Infrastructure.Common.Utilities
{
    // The services' keys, set as application settings (environment variables)
    public static class Keys
    {
        public static string _SHDApiKey => Environment.GetEnvironmentVariable("SHDApiKey");
        public static string _PMS2WEBAPIKey => Environment.GetEnvironmentVariable("PMS2WEBAPIKey");
        public static string _LOGSAPIKEY => Environment.GetEnvironmentVariable("LOGSAPIKEY");
        public static string LordaliaApiServiceKey => Environment.GetEnvironmentVariable("LordaliaApiServiceKey");
        public static string _SHORTURLAPIKEY => Environment.GetEnvironmentVariable("SHORTURLAPIKEY");
    }
}
