using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Data;

/// <summary>
/// Представляет билдер перевода сущности в таблицу БД
/// </summary>
public class PaytrailRefundBuilder : NopEntityBuilder<PaytrailRefund>
{
    /// <summary>
    /// Перевод сущности в таблицу БД
    /// </summary>
    /// <param name="table">Построитель выражений, таблица</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table
            .WithColumn(nameof(PaytrailRefund.StoreId)).AsInt32()
                .WithColumn(nameof(PaytrailRefund.OrderId)).AsInt32()
                .WithColumn(nameof(PaytrailRefund.TransactionId)).AsInt32()
            .WithColumn(nameof(PaytrailRefund.ProviderRefundId)).AsString(100).NotNullable()
                .WithColumn(nameof(PaytrailRefund.ProviderUrl)).AsString(200).Nullable()
            .WithColumn(nameof(PaytrailRefund.Email)).AsString(50).Nullable()
                .WithColumn(nameof(PaytrailRefund.Msisdn)).AsString(50).Nullable()
            .WithColumn(nameof(PaytrailRefund.Amount)).AsInt64()
                .WithColumn(nameof(PaytrailRefund.Currency)).AsString(3).Nullable()
            .WithColumn(nameof(PaytrailRefund.PriceTotal)).AsDecimal(18, 4)
                .WithColumn(nameof(PaytrailRefund.Paid)).AsBoolean()
            .WithColumn(nameof(PaytrailRefund.Cancelled)).AsBoolean()
                .WithColumn(nameof(PaytrailRefund.NotificationSent)).AsBoolean()
            .WithColumn(nameof(PaytrailRefund.AttemptCount)).AsInt32()
                .WithColumn(nameof(PaytrailRefund.Provider)).AsString(50).Nullable()
            .WithColumn(nameof(PaytrailRefund.Metadata)).AsString(500).Nullable();
    }
}
