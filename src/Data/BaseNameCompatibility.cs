/*
 * Supplies nopCommerce data mapping with a table name for each of the two Paytrail entities, taken
 * from the class name, and no column renames.
 */
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Data;

public class BaseNameCompatibility : INameCompatibility
{
    public Dictionary<Type, string> TableNames => new()
    {
        { typeof(PaytrailTransaction), nameof(PaytrailTransaction) },
        { typeof(PaytrailRefund), nameof(PaytrailRefund) }
    };

    public Dictionary<(Type, string), string> ColumnName => new();
}
