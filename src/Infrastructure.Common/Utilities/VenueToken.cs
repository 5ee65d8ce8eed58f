using Infrastructure.Common.Enums;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Infrastructure.Common.Utilities
{
    public static class VenueToken
    {
        // HMAC-SHA256 of the venue id keyed with the source's key, in Base64; null where that key is not set
        public static string Create(int pVenueID, VenueKeySource pKeySource)
        {
            string _key = null;
            switch (pKeySource)
            {
                case VenueKeySource.LOGS:
                    _key = Keys._LOGSAPIKEY;
                    break;
            }

            // An unset or empty key gives null rather than an HMAC keyed with nothing.
            if (string.IsNullOrEmpty(_key))
            {
                return null;
            }

            using (HMACSHA256 _hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_key)))
            {
                // Venue 42 hashes the UTF-8 bytes of "42", as the tests check.
                return Convert.ToBase64String(_hmac.ComputeHash(Encoding.UTF8.GetBytes(pVenueID.ToString())));
            }
        }
    }
}
