/*
 * Picks the key VenueToken.Create signs a venue id with; only LOGS exists.
 */
namespace Infrastructure.Common.Enums
{
    public enum VenueKeySource
    {
        LOGS
    }
}
