/*
 * Sets length limits and nullability for the log table's string columns, leaving other BillbeeLog
 * properties to the base builder's default mapping.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Data
{
    public class BillbeeLogBuilder : NopEntityBuilder<BillbeeLog>
    {
        /// <summary>
        /// Details has no entry here, so this builder puts no length limit on it.
        /// </summary>
        public override void MapEntity(CreateTableExpressionBuilder table) => table
            .WithColumn(nameof(BillbeeLog.Action)).AsString(50).Nullable()
            .WithColumn(nameof(BillbeeLog.ProductRef)).AsString(100).Nullable()
            .WithColumn(nameof(BillbeeLog.IpAddress)).AsString(64).Nullable()
            .WithColumn(nameof(BillbeeLog.Message)).AsString(1000).Nullable();
    }
}
