using System;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Helpers;

/// <summary>
/// Maps the shop's language culture to a Paytrail checkout language code.
/// </summary>
public static class PaytrailLanguageHelper
{
    /// <summary>
    /// Returns <c>FI</c>, <c>EN</c> or <c>SV</c>; anything else falls back to <c>EN</c>.
    /// </summary>
    public static string Map(string? languageCulture)
    {
        var culture = (languageCulture ?? "").Trim();

        if (culture.StartsWith("fi", StringComparison.OrdinalIgnoreCase))
            return "FI";

        if (culture.StartsWith("sv", StringComparison.OrdinalIgnoreCase))
            return "SV";

        return "EN";
    }
}
