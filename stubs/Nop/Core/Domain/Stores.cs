// Stand-in for nopCommerce (not its source): store entity (Nop.Core.Domain.Stores).
namespace Nop.Core.Domain.Stores;

/// <summary>A store.</summary>
public class Store : BaseEntity
{
    public string Name { get; set; }

    /// <summary>The store's address, e.g. "https://shop.example/".</summary>
    public string Url { get; set; }

    public int DisplayOrder { get; set; }
}
