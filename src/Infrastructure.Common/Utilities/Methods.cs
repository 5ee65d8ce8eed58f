/*
 * Reports a development PC: true only when LordaliaDevelopmentPC reads "true" in any letter case;
 * an unset or other value gives false.
 */
using System;

namespace Infrastructure.Common.Utilities
{
    public static class Methods
    {
        // A development PC carries the setting LordaliaDevelopmentPC=true
        public static bool IsLordaliaDevelopmentPC()
        {
            return string.Equals(Environment.GetEnvironmentVariable("LordaliaDevelopmentPC"), "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
