/*
 * Declares the string columns of the order sync table as nullable with fixed maximum lengths, so
 * missing tracking, carrier, state or error values are stored as null.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Data
{
    public class BillbeeOrderSyncBuilder : NopEntityBuilder<BillbeeOrderSync>
    {
        /// <summary>
        /// TrackingUrl gets the widest column at 2000 characters and LastError 1000, so the schema
        /// allows no longer values for them.
        /// </summary>
        public override void MapEntity(CreateTableExpressionBuilder table) => table
            .WithColumn(nameof(BillbeeOrderSync.TrackingNumber)).AsString(100).Nullable()
            .WithColumn(nameof(BillbeeOrderSync.ShippingCarrier)).AsString(200).Nullable()
            .WithColumn(nameof(BillbeeOrderSync.BillbeeStateName)).AsString(100).Nullable()
            .WithColumn(nameof(BillbeeOrderSync.LastError)).AsString(1000).Nullable()
            .WithColumn(nameof(BillbeeOrderSync.TrackingUrl)).AsString(2000).Nullable();
    }
}
