using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Data;

/// <summary>
/// Представляет билдер перевода сущности в таблицу БД
/// </summary>
public class PaytrailTransactionBuilder : NopEntityBuilder<PaytrailTransaction>
{
    /// <summary>
    /// Перевод сущности в таблицу БД
    /// </summary>
    /// <param name="table">Построитель выражений, таблица</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table
            .WithColumn(nameof(PaytrailTransaction.StoreId)).AsInt32()
                .WithColumn(nameof(PaytrailTransaction.OrderId)).AsInt32()
            .WithColumn(nameof(PaytrailTransaction.CustomerId)).AsGuid()
            .WithColumn(nameof(PaytrailTransaction.PaytrailPaymentId)).AsInt32()
                .WithColumn(nameof(PaytrailTransaction.Amount)).AsInt32()
            .WithColumn(nameof(PaytrailTransaction.MerchantReference)).AsString(100).NotNullable()
                .WithColumn(nameof(PaytrailTransaction.Reference)).AsString(200).Nullable()
            .WithColumn(nameof(PaytrailTransaction.TransactionId)).AsString(50).Nullable()
                .WithColumn(nameof(PaytrailTransaction.EmbeddedUrl)).AsString(500).Nullable()
            .WithColumn(nameof(PaytrailTransaction.InitialAmount)).AsInt64()
                .WithColumn(nameof(PaytrailTransaction.InitialCurrency)).AsString(3).Nullable()
            .WithColumn(nameof(PaytrailTransaction.PriceNet)).AsDecimal(18, 8)
                .WithColumn(nameof(PaytrailTransaction.PriceTotal)).AsDecimal(18, 4)
            .WithColumn(nameof(PaytrailTransaction.Provider)).AsString(50).Nullable()
                .WithColumn(nameof(PaytrailTransaction.PaymentMethod)).AsString(50).Nullable()
            .WithColumn(nameof(PaytrailTransaction.StatusCode)).AsInt32()
                .WithColumn(nameof(PaytrailTransaction.StatusDescription)).AsString(30).Nullable()
            .WithColumn(nameof(PaytrailTransaction.ErrorCode)).AsInt32()
                .WithColumn(nameof(PaytrailTransaction.StampCode)).AsString(32).Nullable()
            .WithColumn(nameof(PaytrailTransaction.CreatedUtc)).AsInt32()
                .WithColumn(nameof(PaytrailTransaction.UpdatedUtc)).AsInt32()
            .WithColumn(nameof(PaytrailTransaction.CompletedUtc)).AsInt32()
            .WithColumn(nameof(PaytrailTransaction.Metadata)).AsString(1000).Nullable();
    }
}
