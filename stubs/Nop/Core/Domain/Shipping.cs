// Stand-in for nopCommerce (not its source): shipping option, pickup point and shipping settings (Nop.Core.Domain.Shipping).
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Shipping;

/// <summary>A shipping option the customer chose.</summary>
public class ShippingOption
{
    public string ShippingRateComputationMethodSystemName { get; set; }

    public decimal Rate { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }
}

/// <summary>A pickup point the customer chose.</summary>
public class PickupPoint
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string ProviderSystemName { get; set; }

    public decimal PickupFee { get; set; }
}

/// <summary>Shipping settings.</summary>
public class ShippingSettings : ISettings
{
    public bool AllowPickupInStore { get; set; }
}
