// Stand-in for the Paytrail payments API (not its code): the HMAC signature over checkout-* values and a body.
using System.Security.Cryptography;
using System.Text;

namespace Paytrail.StandIn;

/// <summary>
/// The Paytrail signature: every <c>checkout-</c> key lowercased, sorted ordinally, written as <c>k=v</c>,
/// joined by <c>\n</c>, then the exact body appended; HMAC-SHA256 or HMAC-SHA512 with the merchant secret,
/// lowercase hex.
/// </summary>
public static class PaytrailHmac
{
    public const string Prefix = "checkout-";

    public static bool IsSupportedAlgorithm(string? algorithm)
        => string.Equals(algorithm, "sha256", StringComparison.OrdinalIgnoreCase)
           || string.Equals(algorithm, "sha512", StringComparison.OrdinalIgnoreCase);

    public static string Compute(IEnumerable<KeyValuePair<string, string>> values, string body, string secret, string algorithm)
    {
        var lines = values
            .Where(v => v.Key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            .Select(v => new KeyValuePair<string, string>(v.Key.ToLowerInvariant(), v.Value))
            .OrderBy(v => v.Key, StringComparer.Ordinal)
            .Select(v => v.Key + "=" + v.Value)
            .Append(body);

        var data = Encoding.UTF8.GetBytes(string.Join("\n", lines));
        var key = Encoding.UTF8.GetBytes(secret);
        var hash = string.Equals(algorithm, "sha512", StringComparison.OrdinalIgnoreCase) ? HMACSHA512.HashData(key, data) : HMACSHA256.HashData(key, data);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static bool Matches(string expected, string? received)
        => received != null
           && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(received.Trim().ToLowerInvariant()));
}
