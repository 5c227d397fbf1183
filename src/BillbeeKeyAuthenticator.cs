using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MelveVo.Plugin.Misc.BillbeeIntegration
{
    /// <summary>
    /// Makes and checks the keys of Billbee's shop API and the HTTP Basic credentials.
    /// </summary>
    public static class BillbeeKeyAuthenticator
    {
        //the key changes when the first 7 digits of the Unix time change, so one window lasts 1000 seconds
        private const int TimeDigits = 7;
        private const long WindowSeconds = 1000;
        private const string BasicScheme = "Basic ";

        /// <summary>
        /// Generates a random registration key of the given length from
        /// <see cref="BillbeeIntegrationDefaults.SecretKeyCharacters"/>, drawn with a cryptographic random source.
        /// </summary>
        public static string GenerateSecret(int length)
        {
            return RandomNumberGenerator.GetString(BillbeeIntegrationDefaults.SecretKeyCharacters, length);
        }

        /// <summary>
        /// Computes the request key as Billbee makes it: HMAC-SHA256 of the secret keyed with the first 7 digits of
        /// the Unix time in seconds, as lower-case hex, then Base64 of that hex text without '=', '/' and '+'.
        /// </summary>
        public static string ComputeKey(string secret, long unixSeconds)
        {
            var time = unixSeconds.ToString(CultureInfo.InvariantCulture);
            if (time.Length > TimeDigits)
                time = time[..TimeDigits];

            var hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(time), Encoding.UTF8.GetBytes(secret ?? string.Empty));
            var hex = Convert.ToHexString(hash).ToLowerInvariant();

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(hex))
                .Replace("=", string.Empty)
                .Replace("/", string.Empty)
                .Replace("+", string.Empty);
        }

        /// <summary>
        /// Checks a request key against the keys of the current and of the previous time window; an empty secret
        /// or key is refused.
        /// </summary>
        public static bool Validate(string secret, string key)
        {
            if (string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(key))
                return false;

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var keyBytes = Encoding.UTF8.GetBytes(key);

            var current = FixedTimeEquals(keyBytes, ComputeKey(secret, now));
            var previous = FixedTimeEquals(keyBytes, ComputeKey(secret, now - WindowSeconds));

            return current | previous;
        }

        /// <summary>
        /// Checks the Authorization header: true when no user name is configured, else the header must be
        /// "Basic " + Base64(user:password) with both equal to the configured ones.
        /// </summary>
        public static bool ValidateBasicAuth(string authorizationHeader, string userName, string password)
        {
            if (string.IsNullOrWhiteSpace(userName))
                return true;

            if (string.IsNullOrEmpty(authorizationHeader) || !authorizationHeader.StartsWith(BasicScheme, StringComparison.OrdinalIgnoreCase))
                return false;

            string credentials;
            try
            {
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorizationHeader[BasicScheme.Length..].Trim()));
            }
            catch (FormatException)
            {
                return false;
            }

            var separator = credentials.IndexOf(':');
            if (separator < 0)
                return false;

            var userValid = FixedTimeEquals(Encoding.UTF8.GetBytes(credentials[..separator]), userName);
            var passwordValid = FixedTimeEquals(Encoding.UTF8.GetBytes(credentials[(separator + 1)..]), password ?? string.Empty);

            return userValid & passwordValid;
        }

        /// <summary>
        /// Builds the Authorization header value for HTTP Basic authentication.
        /// </summary>
        public static string BuildBasicAuth(string userName, string password)
        {
            return BasicScheme + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{userName}:{password}"));
        }

        private static bool FixedTimeEquals(byte[] given, string expected)
        {
            return CryptographicOperations.FixedTimeEquals(given, Encoding.UTF8.GetBytes(expected));
        }
    }
}
