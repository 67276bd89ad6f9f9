/*
 * Defines the database table for the PaytrailRefund entity: MapEntity receives a FluentMigrator
 * table builder and chains one typed column per entity property, fixing string lengths, decimal
 * precision and which columns are explicitly marked nullable.
 */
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
        // Each column name comes from nameof on the entity property, so renaming a property
        // renames its column and an existing table then needs a matching migration. RefundStamp is
        // the only column declared NotNullable. Strings over their caps do not fit; for example,
        // CurrencyCode allows only 3 characters. Amount is an integer column, while AmountPrimary
        // is decimal(18,4), which holds up to 14 integer digits and 4 fractional ones, such as
        // 12345.6789.
        table
            .WithColumn(nameof(PaytrailRefund.TransactionId)).AsInt32()
                .WithColumn(nameof(PaytrailRefund.OrderId)).AsInt32()
                .WithColumn(nameof(PaytrailRefund.StoreId)).AsInt32()
            .WithColumn(nameof(PaytrailRefund.RefundStamp)).AsString(200).NotNullable()
                .WithColumn(nameof(PaytrailRefund.RefundReference)).AsString(200).Nullable()
            .WithColumn(nameof(PaytrailRefund.PaytrailTransactionId)).AsString(50).Nullable()
                .WithColumn(nameof(PaytrailRefund.RefundTransactionId)).AsString(50).Nullable()
            .WithColumn(nameof(PaytrailRefund.Amount)).AsInt64()
                .WithColumn(nameof(PaytrailRefund.CurrencyCode)).AsString(3).Nullable()
            .WithColumn(nameof(PaytrailRefund.AmountPrimary)).AsDecimal(18, 4)
                .WithColumn(nameof(PaytrailRefund.EmailFallback)).AsBoolean()
            .WithColumn(nameof(PaytrailRefund.Automatic)).AsBoolean()
                .WithColumn(nameof(PaytrailRefund.StatusId)).AsInt32()
            .WithColumn(nameof(PaytrailRefund.Provider)).AsString(50).Nullable()
                .WithColumn(nameof(PaytrailRefund.Message)).AsString(500).Nullable()
            .WithColumn(nameof(PaytrailRefund.Booked)).AsBoolean()
                .WithColumn(nameof(PaytrailRefund.CreatedOnUtc)).AsDateTime2()
            .WithColumn(nameof(PaytrailRefund.UpdatedOnUtc)).AsDateTime2();
    }
}
