/*
 * Contract for the integration log store. Entries are written with LogAsync, read back through
 * filtered paged search, per-order counts or lookup by id, and removed by id, all at once, or by
 * age.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Services
{
    public interface IBillbeeLogService
    {
        /// <summary>
        /// Settings and store are passed on every call; every detail argument is optional and
        /// defaults to 0, null or false.
        /// </summary>
        Task LogAsync(BillbeeIntegrationSettings settings, int storeId, BillbeeLogDirection direction,
            string action, BillbeeLogLevel logLevel, string message,
            string details = null, int orderId = 0, string productRef = null,
            int httpStatus = 0, int durationMs = 0, string ipAddress = null, bool isChange = false);

        /// <summary>
        /// Direction and level filters take the enums' numeric values as int. pageSize defaults to
        /// int.MaxValue, so omitting it requests every match in one page.
        /// </summary>
        Task<IPagedList<BillbeeLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
            int? storeId = null, int? directionId = null, string action = null, int? logLevelId = null,
            int? orderId = null, string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue);

        Task<int> CountByOrderAsync(int orderId);

        Task<BillbeeLog> GetByIdAsync(int id);

        Task DeleteAsync(int[] ids);

        Task ClearAsync();

        Task DeleteOldRecordsAsync();
    }
}
