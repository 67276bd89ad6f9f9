// Stand-in for the Paytrail payments API (not its code): the fixed catalogue of payment methods it offers.
namespace Paytrail.StandIn;

/// <summary>
/// The catalogue is a fixed list that every merchant gets in this stub, whereas the real Paytrail
/// service returns the payment methods enabled for the requesting merchant's own account.
/// </summary>
public sealed record Provider(string Id, string Key, string Name, string Group, long MinAmount, long MaxAmount)
{
    public bool Accepts(long? amount) => amount is null || (amount >= MinAmount && amount <= MaxAmount);
}

public sealed record ProviderGroup(string Id, string NameFi, string NameSv, string NameEn)
{
    public string Name(string language) => language switch { "FI" => NameFi, "SV" => NameSv, _ => NameEn };
}

/// <summary>Payment methods (amounts in cents) and their groups, in display order.</summary>
public static class ProviderCatalogue
{
    public static readonly IReadOnlyList<ProviderGroup> Groups =
    [
        new("mobile", "Mobiilimaksutavat", "Mobila betalsätt", "Mobile payment methods"),
        new("bank", "Pankkimaksutavat", "Bankbetalningar", "Bank payment methods"),
        new("creditcard", "Korttimaksutavat", "Kortbetalningar", "Card payment methods"),
        new("other", "Lasku- ja osamaksutavat", "Faktura och delbetalning", "Invoice and instalment")
    ];

    public static readonly IReadOnlyList<Provider> Providers =
    [
        new("cd38c5cb-9918-42ff-8c0a-765a915ffbd1", "mobilepay", "MobilePay", "mobile", 1, 300000),
        new("1677b210-a248-4930-b569-605a6377a4ca", "pivo", "Pivo", "mobile", 1, 150000),
        new("6625196d-4c06-4294-9e7b-eaebb1848026", "siirto", "Siirto", "mobile", 1, 200000),
        new("fdfb2a5f-25bf-4bb5-8c2d-85b213c45f5c", "osuuspankki", "OP", "bank", 1, 99999999),
        new("38b9cdbc-db97-4893-8b67-38e3e5767f79", "nordea", "Nordea", "bank", 1, 99999999),
        new("3b61dcaa-5dcb-4ec1-b173-33b6f38e1aca", "danske", "Danske Bank", "bank", 1, 99999999),
        new("b85a5b83-6c68-4545-99ee-fda353ac9f19", "spankki", "S-Pankki", "bank", 1, 99999999),
        new("ab113c40-6c4d-4492-9829-4ba3c8e76756", "aktia", "Aktia", "bank", 1, 99999999),
        new("1fa95911-2328-4dfb-8e9a-172554059083", "visa", "Visa", "creditcard", 1, 99999999),
        new("251dd964-4f90-4fa5-a731-02d3ae953cc9", "mastercard", "Mastercard", "creditcard", 1, 99999999),
        new("4fe6984e-b5f3-4418-a949-08e58efe1ddb", "amex", "American Express", "creditcard", 100, 99999999),
        new("b7826714-272d-45fe-b6cf-9518c87635d9", "invoice", "Invoice", "other", 1000, 500000),
        new("87d83af6-f866-40c0-9d73-a06b455dd3e6", "instalment", "Instalment", "other", 5000, 1000000)
    ];

    public static Provider? Find(string? id)
        => Providers.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    public static string Terms(string language, string baseUrl) => language switch
    {
        "FI" => $"Valitsemalla maksutavan hyväksyt <a href=\"{baseUrl}/terms\" target=\"_blank\">maksupalveluehdot</a>.",
        "SV" => $"Genom att välja betalsätt godkänner du <a href=\"{baseUrl}/terms\" target=\"_blank\">villkoren för betaltjänsten</a>.",
        _ => $"By selecting a payment method you accept the <a href=\"{baseUrl}/terms\" target=\"_blank\">payment service terms</a>."
    };

    /// <summary>Language code FI, SV or EN; anything else is FI.</summary>
    public static string Language(string? value)
    {
        var code = (value ?? "").Trim().ToUpperInvariant();
        return code is "FI" or "SV" or "EN" ? code : "FI";
    }
}
