// Stand-in for nopCommerce (not its source): product entity (Nop.Core.Domain.Catalog).
using Nop.Core.Domain.Localization;

namespace Nop.Core.Domain.Catalog;

/// <summary>A product.</summary>
public class Product : BaseEntity, ILocalizedEntity
{
    public string Name { get; set; }

    public string Sku { get; set; }

    /// <summary>Price in the primary store currency (excluding tax).</summary>
    public decimal Price { get; set; }

    /// <summary>VAT percent applied to the product, e.g. 25.5.</summary>
    public decimal TaxRate { get; set; }

    public bool Published { get; set; }

    public bool Deleted { get; set; }
}
