/*
 * Creates the Paytrail transaction and refund tables from their domain entity classes, then adds
 * indexes to each table. Every table and index is checked for before it is created, so running Up
 * on a database that already has some of them does not fail. Down drops both tables, which also
 * removes their indexes.
 */
using FluentMigrator;
using Nop.Data.Migrations;
using Nop.Data.Extensions;
using MelveVo.Plugin.Payments.PaytrailPayment.Domain;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Data;

/// <summary>
/// The attribute gives the migration runner the key and description it records for this migration.
/// </summary>
[NopMigration("2026/10/19 18:00:00:0000000", "MelveVo.PaytrailPayment base schema", MigrationProcessType.NoMatter)]
public class SchemaMigration : Migration
{
	/// <summary>
	/// The table names come from the entity type names through nameof, so they match the tables
	/// that CreateTableIfNotExists builds; Down uses these constants.
	/// </summary>
	private const string TableTransaction = nameof(PaytrailTransaction);
	private const string TableRefund      = nameof(PaytrailRefund);

	/// <summary>Collect the UP migration expressions</summary>
	public override void Up()
	{
		// The tables are created before any index check, because both the Exists checks and
		// Create.Index need the tables to be present.
		this.CreateTableIfNotExists<PaytrailTransaction>();
		this.CreateTableIfNotExists<PaytrailRefund>();

		// This is a unique index, so the database rejects a second transaction with a Stamp value
		// that is already stored.
		if (!Schema.Table(nameof(PaytrailTransaction)).Index("IX_ZENDATRA_PaytrailTransaction_StampCode").Exists())
			Create.Index("IX_ZENDATRA_PaytrailTransaction_StampCode").OnTable(nameof(PaytrailTransaction))
				.OnColumn(nameof(PaytrailTransaction.Stamp)).Ascending()
				.WithOptions().Unique();

		if (!Schema.Table(nameof(PaytrailTransaction)).Index("IX_ZENDATRA_PaytrailTransaction_TransactionId").Exists())
			Create.Index("IX_ZENDATRA_PaytrailTransaction_TransactionId").OnTable(nameof(PaytrailTransaction))
				.OnColumn(nameof(PaytrailTransaction.PaytrailTransactionId)).Ascending()
				.WithOptions().NonClustered();

		if (!Schema.Table(nameof(PaytrailTransaction)).Index("IX_ZENDATRA_PaytrailTransaction_PointOfSale").Exists())
			Create.Index("IX_ZENDATRA_PaytrailTransaction_PointOfSale").OnTable(nameof(PaytrailTransaction))
				.OnColumn(nameof(PaytrailTransaction.StoreId)).Ascending()
				.WithOptions().NonClustered();

		if (!Schema.Table(nameof(PaytrailTransaction)).Index("IX_ZENDATRA_PaytrailTransaction_OrderId").Exists())
			Create.Index("IX_ZENDATRA_PaytrailTransaction_OrderId").OnTable(nameof(PaytrailTransaction))
				.OnColumn(nameof(PaytrailTransaction.OrderId)).Ascending()
				.WithOptions().NonClustered();

		// This composite index is ordered StoreId then StatusId, so it fits queries that filter by
		// store and then by status.
		if (!Schema.Table(nameof(PaytrailTransaction)).Index("IX_ZENDATRA_PaytrailTransaction_Store_Payment").Exists())
			Create.Index("IX_ZENDATRA_PaytrailTransaction_Store_Payment").OnTable(nameof(PaytrailTransaction))
				.OnColumn(nameof(PaytrailTransaction.StoreId)).Ascending()
				.OnColumn(nameof(PaytrailTransaction.StatusId)).Ascending()
				.WithOptions().NonClustered();

		if (!Schema.Table(nameof(PaytrailTransaction)).Index("IX_ZENDATRA_PaytrailTransaction_Payment_Updated").Exists())
			Create.Index("IX_ZENDATRA_PaytrailTransaction_Payment_Updated").OnTable(nameof(PaytrailTransaction))
				.OnColumn(nameof(PaytrailTransaction.StatusId)).Ascending()
				.OnColumn(nameof(PaytrailTransaction.UpdatedOnUtc)).Ascending()
				.WithOptions().NonClustered();

		// Refunds get the same uniqueness rule on RefundStamp.
		if (!Schema.Table(nameof(PaytrailRefund)).Index("IX_ZENDATRA_PaytrailRefund_StampCode").Exists())
			Create.Index("IX_ZENDATRA_PaytrailRefund_StampCode").OnTable(nameof(PaytrailRefund))
				.OnColumn(nameof(PaytrailRefund.RefundStamp)).Ascending()
				.WithOptions().Unique();

		if (!Schema.Table(nameof(PaytrailRefund)).Index("IX_ZENDATRA_PaytrailRefund_OrderId").Exists())
			Create.Index("IX_ZENDATRA_PaytrailRefund_OrderId").OnTable(nameof(PaytrailRefund))
				.OnColumn(nameof(PaytrailRefund.OrderId)).Ascending()
				.WithOptions().NonClustered();

		if (!Schema.Table(nameof(PaytrailRefund)).Index("IX_ZENDATRA_PaytrailRefund_RefundState").Exists())
			Create.Index("IX_ZENDATRA_PaytrailRefund_RefundState").OnTable(nameof(PaytrailRefund))
				.OnColumn(nameof(PaytrailRefund.StatusId)).Ascending()
				.WithOptions().NonClustered();
	}

	/// <summary>Collect the DOWN migration expressions</summary>
	public override void Down()
	{
		// Each table is dropped only if it exists, so Down still runs when Up created only one of
		// them; indexes need no separate drop because they go with their table.
		if (Schema.Table(TableTransaction).Exists())
			Delete.Table(TableTransaction);

		if (Schema.Table(TableRefund).Exists())
			Delete.Table(TableRefund);
	}
}
