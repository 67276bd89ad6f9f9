// Stand-in for nopCommerce (not its source): permission names (Nop.Services.Security).
namespace Nop.Services.Security;

/// <summary>Names of the standard permissions.</summary>
public static class StandardPermission
{
    /// <summary>Configuration permissions.</summary>
    public static class Configuration
    {
        public const string MANAGE_PAYMENT_METHODS = "Configuration.ManagePaymentMethods";
    }
}
