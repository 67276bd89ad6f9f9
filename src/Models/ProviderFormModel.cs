/*
 * Describes a form by its target URL, provider name and a list of name and value fields.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Models;

public record ProviderFormModel : BaseNopModel
{
    public record ProviderFormField(string Name, string Value);

    public string Url { get; set; }

    public string ProviderName { get; set; }

    public IList<ProviderFormField> Parameters { get; set; }

    /// <summary>
    /// Parameters starts as an empty list, not null.
    /// </summary>
    public ProviderFormModel() => Parameters = new List<ProviderFormField>();
}
