using System;

namespace Infrastructure.Common.Utilities
{
    public static class AzurePortal
    {
        // The endpoints set as application settings in the Azure portal, which reach the app as environment variables
        public static class LordaliaEndpointConfig
        {
            /// <summary>
            /// On Linux variable names are case-sensitive, so LogsAPI and ShortUrlAPI need exactly
            /// this casing; unset gives null.
            /// </summary>
            public static string SHDAPI => Environment.GetEnvironmentVariable("SHDAPI");
            public static string PMS2WEBAPI => Environment.GetEnvironmentVariable("PMS2WEBAPI");
            public static string LogsAPI => Environment.GetEnvironmentVariable("LogsAPI");
            public static string ShortUrlAPI => Environment.GetEnvironmentVariable("ShortUrlAPI");
            public static string LordaliaAPI => Environment.GetEnvironmentVariable("LordaliaAPI");
        }
    }
}
