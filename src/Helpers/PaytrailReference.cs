using System;
using System.Linq;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Helpers;

/// <summary>
/// Paytrail checkout reference: 4-20 digits with a trailing check digit (weights 7,3,1).
/// </summary>
public static class PaytrailReference
{
    public static string Create(long baseNumber)
    {
        if (baseNumber < 100)
            throw new ArgumentOutOfRangeException(nameof(baseNumber), "Base number must be at least 100.");

        var body = baseNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (body.Length > 19)
            throw new ArgumentOutOfRangeException(nameof(baseNumber), "Base number is too long.");

        return body + CheckDigit(body).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Check digit for the given digit string using weights 7,3,1 from the right.</summary>
    public static int CheckDigit(string digits)
    {
        if (string.IsNullOrEmpty(digits) || !digits.All(char.IsAsciiDigit))
            throw new ArgumentException("Reference must consist of digits only.", nameof(digits));

        // weights are applied from the right (position 1 gets 7, position 2 gets 3, position 3 gets 1)
        int[] weights = { 7, 3, 1 };
        var sum = 0;
        var weightIndex = 0;

        for (var i = digits.Length - 1; i >= 0; i--)
        {
            sum += (digits[i] - '0') * weights[weightIndex % 3];
            weightIndex++;
        }

        return (10 - (sum % 10)) % 10;
    }

    public static bool IsValid(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
            return false;

        reference = reference.Replace(" ", "");
        if (reference.Length is < 4 or > 20 || !reference.All(char.IsAsciiDigit))
            return false;

        var body = reference.Substring(0, reference.Length - 1);
        return CheckDigit(body) == reference[^1] - '0';
    }
}
