using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Helpers;

/// <summary>
/// HMAC signature used on Paytrail callbacks and payment page return parameters.
/// </summary>
public static class PaytrailSignature
{
    public const string Prefix = "checkout-";

    public static bool IsSupportedAlgorithm(string? algorithm)
        => string.Equals(algorithm, "sha512", StringComparison.OrdinalIgnoreCase)
        || string.Equals(algorithm, "sha256", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Computes the lowercase hex HMAC of all <c>checkout-</c> prefixed parameters plus the
    /// raw body. Keys are lowercased and ordered ordinally, with a single <c>\n</c> between
    /// elements: <c>header_1=value_1\nheader_2=value_2\nraw-request-body</c>, with no
    /// trailing newline.
    /// </summary>
    public static string Compute(IEnumerable<KeyValuePair<string, string>> parameters, string? body, string secret, string algorithm = "sha256")
    {
        var sorted = (parameters ?? Enumerable.Empty<KeyValuePair<string, string>>())
            .Where(p => p.Key != null && p.Key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            .Select(p => new KeyValuePair<string, string>(p.Key.ToLowerInvariant(), p.Value ?? ""))
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + "=" + p.Value)
            .ToList();

        sorted.Add(body ?? "");

        var input = Encoding.UTF8.GetBytes(string.Join("\n", sorted));
        var key = Encoding.UTF8.GetBytes(secret ?? "");

        var hash = string.Equals(algorithm, "sha512", StringComparison.OrdinalIgnoreCase)
            ? HMACSHA512.HashData(key, input)
            : HMACSHA256.HashData(key, input);

        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static bool Matches(string expected, string? received)
    {
        if (string.IsNullOrWhiteSpace(expected) || string.IsNullOrWhiteSpace(received))
            return false;

        var expectedBytes = Encoding.ASCII.GetBytes(expected.Trim().ToLowerInvariant());
        var receivedBytes = Encoding.ASCII.GetBytes(received.Trim().ToLowerInvariant());

        return CryptographicOperations.FixedTimeEquals(expectedBytes, receivedBytes);
    }
}
