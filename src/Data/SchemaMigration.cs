/*
 * Creates the order sync and log tables and their indexes, and drops both tables on rollback.
 * Table names come from the name-compatibility lookup, so the indexes are placed on the renamed
 * ZENDATRA_BB tables rather than on default names. Every table and index step first checks whether
 * its target exists, so running Up against a database that already holds some of them skips those
 * and creates only what is missing.
 */
using FluentMigrator;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Data;

/// <summary>
/// NoMatter lets this migration run in either install or update processing.
/// </summary>
[NopMigration("2026/11/19 21:47:36:4827159", "MelveVo.BillbeeIntegration base schema", MigrationProcessType.NoMatter)]
public class SchemaMigration : Migration
{
    private const string IdxOrderSyncOrderId = "IX_ZENDATRA_BB_OrderSync_OrderId";

    private const string IdxOrderSyncStoreChanged = "IX_ZENDATRA_BB_OrderSync_StoreId_ChangedOnUtc";

    private const string IdxOrderSyncTrackingPending = "IX_ZENDATRA_BB_OrderSync_TrackingPending";

    private const string IdxLogCreated = "IX_ZENDATRA_BB_Log_CreatedOnUtc";

    private const string IdxLogOrderId = "IX_ZENDATRA_BB_Log_OrderId";

    /// <summary>
    /// Resolved on each access through the name lookup, so it always matches the mapped name.
    /// </summary>
    private static string OrderSyncTable => NameCompatibilityManager.GetTableName(typeof(BillbeeOrderSync));

    private static string LogTable => NameCompatibilityManager.GetTableName(typeof(BillbeeLog));

    public override void Up()
    {
        // Tables are created first because the index existence checks below query them.
        this.CreateTableIfNotExists<BillbeeOrderSync>();
        this.CreateTableIfNotExists<BillbeeLog>();

        // Unique, so the table holds at most one sync row per order.
        if (!Schema.Table(OrderSyncTable).Index(IdxOrderSyncOrderId).Exists())
            Create.Index(IdxOrderSyncOrderId).OnTable(OrderSyncTable)
                .OnColumn(nameof(BillbeeOrderSync.OrderId)).Ascending().WithOptions().Unique().WithOptions().NonClustered();

        if (!Schema.Table(OrderSyncTable).Index(IdxOrderSyncStoreChanged).Exists())
            Create.Index(IdxOrderSyncStoreChanged).OnTable(OrderSyncTable)
                .OnColumn(nameof(BillbeeOrderSync.StoreId)).Ascending()
                .OnColumn(nameof(BillbeeOrderSync.ChangedOnUtc)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(OrderSyncTable).Index(IdxOrderSyncTrackingPending).Exists())
            Create.Index(IdxOrderSyncTrackingPending).OnTable(OrderSyncTable)
                .OnColumn(nameof(BillbeeOrderSync.TrackingPendingSinceUtc)).Ascending().WithOptions().NonClustered();

        // Descending, so the index lists the newest log entries first.
        if (!Schema.Table(LogTable).Index(IdxLogCreated).Exists())
            Create.Index(IdxLogCreated).OnTable(LogTable)
                .OnColumn(nameof(BillbeeLog.CreatedOnUtc)).Descending().WithOptions().NonClustered();

        if (!Schema.Table(LogTable).Index(IdxLogOrderId).Exists())
            Create.Index(IdxLogOrderId).OnTable(LogTable)
                .OnColumn(nameof(BillbeeLog.OrderId)).Ascending().WithOptions().NonClustered();
    }

    /// <summary>
    /// Removes the log table before the order sync table; each index goes with its table.
    /// </summary>
    public override void Down()
    {
        if (Schema.Table(LogTable).Exists())
            Delete.Table(LogTable);

        if (Schema.Table(OrderSyncTable).Exists())
            Delete.Table(OrderSyncTable);
    }
}
