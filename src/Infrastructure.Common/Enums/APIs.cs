/*
 * Names the services a wrapper is built for, one member each.
 */
namespace Infrastructure.Common.Enums
{
    public enum APIs
    {
        SHD,
        PMS2WEB,
        LOGS,
        LORDALIA,
        ShortUrlApi
    }
}
