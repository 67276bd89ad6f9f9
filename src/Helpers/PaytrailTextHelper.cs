using System;
using System.Linq;
using System.Text.RegularExpressions;
using Nop.Core;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Helpers;

/// <summary>
/// Normalisation of customer and address values for the Paytrail request body.
/// </summary>
public static class PaytrailTextHelper
{
    /// <summary>Truncates with trim; null/blank becomes null (the field is then omitted from the body).</summary>
    public static string Truncate(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        value = value.Trim();
        return value.Length <= maxLength ? value : value.Substring(0, maxLength).TrimEnd();
    }

    /// <summary>One line of text for the log: line breaks and runs of white space become single spaces.</summary>
    public static string Squash(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "" : Regex.Replace(value, @"\s+", " ").Trim();
    }

    /// <summary>Returns the first candidate that is a valid email within the length limit, or null.</summary>
    public static string PickEmail(params string[] candidates)
    {
        foreach (var raw in candidates ?? Array.Empty<string>())
        {
            var value = raw?.Trim();
            if (string.IsNullOrEmpty(value) || value.Length > PaytrailDefaults.EmailMaxLength)
                continue;

            if (CommonHelper.IsValidEmail(value))
                return value;
        }

        return null;
    }

    /// <summary>Keeps digits and a leading + (a leading 00 becomes +); null when too short or too long.</summary>
    public static string Phone(string phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
            return null;

        var source = phone.Trim();
        var isPlusPrefixed = source.StartsWith("+", StringComparison.Ordinal);
        var digits = new string(source.Where(char.IsAsciiDigit).ToArray());

        if (!isPlusPrefixed && digits.StartsWith("00", StringComparison.Ordinal))
        {
            isPlusPrefixed = true;
            digits = digits.Substring(2);
        }

        var result = (isPlusPrefixed ? "+" : "") + digits;

        if (digits.Length == 0 || result.Length < 5 || result.Length > PaytrailDefaults.PhoneMaxLength)
            return null;

        return result;
    }

    /// <summary>Letters, digits, spaces and dashes only, truncated to the postal code limit.</summary>
    public static string PostalCode(string postalCode)
    {
        if (string.IsNullOrWhiteSpace(postalCode))
            return null;

        var chars = new System.Text.StringBuilder(postalCode.Length);
        foreach (var c in postalCode.Trim())
        {
            if (char.IsAsciiLetterOrDigit(c) || c == ' ' || c == '-')
                chars.Append(c);
        }

        return Truncate(chars.ToString(), PaytrailDefaults.PostalCodeMaxLength);
    }

    /// <summary>Joins address lines, truncated to the street address limit.</summary>
    public static string Street(string address1, string address2)
        => Truncate(address1 + " " + address2, PaytrailDefaults.StreetAddressMaxLength);

    private static readonly Regex _guid = new(
        "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>True when the value matches the provider id pattern. The regex is compiled once.</summary>
    public static bool IsProviderId(string value) => !string.IsNullOrEmpty(value) && _guid.IsMatch(value);

    /// <summary>True for an absolute <c>https://</c> URL.</summary>
    public static bool IsHttpsUrl(string url)
        => !string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>Masks a secret for the configure page, keeping the first and last two characters.
    /// For short values (&lt;= 6 chars) only the bullet literal is shown.</summary>
    public static string Mask(string secret)
    {
        if (string.IsNullOrEmpty(secret))
            return "";

        secret = secret.Trim();
        return secret.Length > 6
            ? secret.Substring(0, 2) + "•••••• " + secret.Substring(secret.Length - 2)
            : "••••";
    }
}
