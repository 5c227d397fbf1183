/*
 * Records integration traffic with Billbee and lets it be searched, counted and removed. LogAsync
 * redacts the details first and may echo the call to the plugin's text logger. The configured
 * LogMode then decides whether a BillbeeLog row is stored, and stored text is cut to fixed
 * lengths. The query methods read those rows back, and DeleteOldRecordsAsync reloads the settings
 * to apply the retention period.
 */
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;
using MelveVo.Plugin.Misc.BillbeeIntegration.Logger;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Services
{
    public class BillbeeLogService : IBillbeeLogService
    {
        private readonly ZENDATRALogger _zendatraLogger;
        private readonly IRepository<BillbeeLog> _logRepository;
        private readonly ISettingService _settingService;

        public BillbeeLogService(
            ZENDATRALogger zendatraLogger,
            IRepository<BillbeeLog> logRepository,
            ISettingService settingService)
        {
            _zendatraLogger = zendatraLogger;
            _logRepository = logRepository;
            _settingService = settingService;
        }

        /// <summary>
        /// Callers can treat this as fire-and-forget: any exception is caught below, so a failed
        /// write is never passed back to them.
        /// </summary>
        public virtual async Task LogAsync(BillbeeIntegrationSettings settings, int storeId,
            BillbeeLogDirection direction, string action, BillbeeLogLevel logLevel, string message,
            string details = null, int orderId = 0, string productRef = null, int httpStatus = 0,
            int durationMs = 0, string ipAddress = null, bool isChange = false)
        {
            try
            {
                // Redaction runs before either output, so the debug text and the stored row both
                // get the redacted details.
                details = BillbeeLogRedactor.Redact(details);

                // Debug info: every single call, plain text, independent of LogMode.
                if (settings?.showDebugInfo == true)
                {
                    await _zendatraLogger.LogMessageAsync(
                        $"BillbeeLog [{direction}/{action}/{logLevel}] store={storeId} order={orderId} ref={productRef} http={httpStatus} {durationMs}ms: {message}" +
                        (string.IsNullOrEmpty(details) ? string.Empty : Environment.NewLine + details));
                }

                // A null settings object falls back to ChangesAndErrors. Under that mode a
                // non-change entry below Error is dropped, while a change or an Error-or-higher
                // entry is kept. The discard arm makes All, and any other value, store everything.
                var save = (settings?.LogMode ?? IntegrationLogMode.ChangesAndErrors) switch
                {
                    IntegrationLogMode.None => false,
                    IntegrationLogMode.ErrorsOnly => logLevel >= BillbeeLogLevel.Error,
                    IntegrationLogMode.ChangesAndErrors => logLevel >= BillbeeLogLevel.Error || isChange,
                    _ => true // All
                };
                if (!save)
                    return;

                // Each text is cut to a fixed maximum before insert. For example, a 1200-character
                // message is stored as its first 1000 characters. Details use the shared limit
                // from the defaults.
                await _logRepository.InsertAsync(new BillbeeLog
                {
                    StoreId = storeId,
                    Direction = direction,
                    Action = CommonHelper.EnsureMaximumLength(action, 50),
                    LogLevel = logLevel,
                    OrderId = orderId,
                    ProductRef = CommonHelper.EnsureMaximumLength(productRef, 100),
                    HttpStatus = httpStatus,
                    DurationMs = durationMs,
                    IpAddress = CommonHelper.EnsureMaximumLength(ipAddress, 64),
                    Message = CommonHelper.EnsureMaximumLength(message, 1000),
                    Details = CommonHelper.EnsureMaximumLength(details, BillbeeIntegrationDefaults.MaxLoggedDetailsLength),
                    CreatedOnUtc = DateTime.UtcNow
                }, false);
            }
            catch (Exception ex)
            {
                // Never let logging break the integration call itself.
                try { await _zendatraLogger.LogMessageAsync("BillbeeLog error: " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// All filters are optional and combine with AND. Both date bounds are inclusive, and the
        /// default page size returns every match in one page.
        /// </summary>
        public virtual async Task<IPagedList<BillbeeLog>> SearchAsync(
            DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
            int? storeId = null, int? directionId = null,
            string action = null, int? logLevelId = null,
            int? orderId = null, string searchText = null,
            int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var query = _logRepository.Table;

            if (createdFromUtc.HasValue)
                query = query.Where(l => l.CreatedOnUtc >= createdFromUtc.Value);
            if (createdToUtc.HasValue)
                query = query.Where(l => l.CreatedOnUtc <= createdToUtc.Value);
            if (storeId.HasValue)
                query = query.Where(l => l.StoreId == storeId.Value);
            if (directionId.HasValue)
                query = query.Where(l => l.DirectionId == directionId.Value);
            if (!string.IsNullOrWhiteSpace(action))
            {
                // The action is trimmed and then matched exactly, not by substring.
                var actionText = action.Trim();
                query = query.Where(l => l.Action == actionText);
            }
            if (logLevelId.HasValue)
                query = query.Where(l => l.LogLevelId == logLevelId.Value);
            if (orderId.HasValue)
                query = query.Where(l => l.OrderId == orderId.Value);
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                var text = searchText.Trim();
                // Free text matches a substring in any of the three columns.
                query = query.Where(l => l.ProductRef.Contains(text)
                    || l.Message.Contains(text)
                    || l.IpAddress.Contains(text));
            }

            // Sorting on Id after the timestamp keeps the page order stable when entries share a
            // creation time.
            query = query.OrderByDescending(l => l.CreatedOnUtc).ThenByDescending(l => l.Id);
            return await query.ToPagedListAsync(pageIndex, pageSize);
        }

        public virtual async Task<int> CountByOrderAsync(int orderId)
        {
            // An order id of 0 means no order, which is also LogAsync's default. Returning 0 here
            // avoids counting every entry not tied to an order.
            if (orderId == 0)
                return 0;

            return await _logRepository.Table.CountAsync(l => l.OrderId == orderId);
        }

        public virtual async Task<BillbeeLog> GetByIdAsync(int id)
        {
            if (id == 0)
                return null;

            return await _logRepository.GetByIdAsync(id);
        }

        public virtual async Task DeleteAsync(int[] ids)
        {
            foreach (var id in ids)
            {
                // Each id is deleted through its own call using a stub entity that carries only
                // the key. A null array throws at the loop.
                await _logRepository.DeleteAsync(new BillbeeLog { Id = id });
            }
        }

        public virtual async Task ClearAsync()
        {
            // Truncation empties the whole table, across all stores.
            await _logRepository.TruncateAsync();
        }

        public virtual async Task DeleteOldRecordsAsync()
        {
            var settings = await _settingService.LoadSettingAsync<BillbeeIntegrationSettings>();
            // A retention of 0 or less keeps everything. With 30 days, rows created more than 30
            // days before now are deleted.
            if (settings.LogRetentionDays > 0)
            {
                var createdBeforeUtc = DateTime.UtcNow.AddDays(-settings.LogRetentionDays);
                await _logRepository.DeleteAsync(l => l.CreatedOnUtc < createdBeforeUtc);
            }
        }
    }
}
