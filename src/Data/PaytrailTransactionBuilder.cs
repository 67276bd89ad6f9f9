/*
 * Defines the database table for the PaytrailTransaction entity: MapEntity receives a
 * FluentMigrator table builder and chains one typed column per entity property. The chain sets
 * string lengths, decimal precision and which columns are explicitly nullable or not nullable.
 */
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
        // Column names come from nameof, so a renamed entity property produces a differently named
        // column, and an existing table needs a matching migration. Stamp is the only column
        // declared NotNullable, and PaidOnUtc is the only date column marked Nullable. Amount is a
        // 64-bit integer, while OrderTotal is decimal(18,4) and CurrencyRate is decimal(18,8).
        // CurrencyRate keeps 8 fractional digits, so a rate such as 1.23456789 is stored whole,
        // but it fits at most 10 integer digits. OrderGuid is a GUID column. Href allows up to 500
        // characters and Note up to 1000.
        table
            .WithColumn(nameof(PaytrailTransaction.StoreId)).AsInt32()
                .WithColumn(nameof(PaytrailTransaction.CustomerId)).AsInt32()
            .WithColumn(nameof(PaytrailTransaction.OrderGuid)).AsGuid()
                .WithColumn(nameof(PaytrailTransaction.OrderId)).AsInt32()
            .WithColumn(nameof(PaytrailTransaction.ModeId)).AsInt32()
                .WithColumn(nameof(PaytrailTransaction.Stamp)).AsString(200).NotNullable()
            .WithColumn(nameof(PaytrailTransaction.Reference)).AsString(200).Nullable()
                .WithColumn(nameof(PaytrailTransaction.PaytrailTransactionId)).AsString(50).Nullable()
            .WithColumn(nameof(PaytrailTransaction.Href)).AsString(500).Nullable()
                .WithColumn(nameof(PaytrailTransaction.Amount)).AsInt64()
            .WithColumn(nameof(PaytrailTransaction.CurrencyCode)).AsString(3).Nullable()
                .WithColumn(nameof(PaytrailTransaction.CurrencyRate)).AsDecimal(18, 8)
            .WithColumn(nameof(PaytrailTransaction.OrderTotal)).AsDecimal(18, 4)
                .WithColumn(nameof(PaytrailTransaction.ProviderId)).AsString(50).Nullable()
            .WithColumn(nameof(PaytrailTransaction.Note)).AsString(1000).Nullable()
                .WithColumn(nameof(PaytrailTransaction.StatusId)).AsInt32()
            .WithColumn(nameof(PaytrailTransaction.PaytrailStatus)).AsString(30).Nullable()
                .WithColumn(nameof(PaytrailTransaction.PaidProvider)).AsString(50).Nullable()
            .WithColumn(nameof(PaytrailTransaction.ItemsModeId)).AsInt32()
                .WithColumn(nameof(PaytrailTransaction.LanguageId)).AsInt32()
            .WithColumn(nameof(PaytrailTransaction.CurrencyId)).AsInt32()
                .WithColumn(nameof(PaytrailTransaction.CartFingerprint)).AsString(100).Nullable()
            .WithColumn(nameof(PaytrailTransaction.OrderAttempts)).AsInt32()
                .WithColumn(nameof(PaytrailTransaction.CreatedOnUtc)).AsDateTime2()
            .WithColumn(nameof(PaytrailTransaction.UpdatedOnUtc)).AsDateTime2()
            .WithColumn(nameof(PaytrailTransaction.PaidOnUtc)).AsDateTime2().Nullable();
    }
}
