/*
 * Contract for order acknowledgement and order state-change requests for a store, plus a batch
 * step over pending tracking that returns a count.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BillbeeIntegration.Api;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Services
{
    public interface IBillbeeOrderStateService
    {
        /// <summary>
        /// getParameter maps a parameter name to its value, so the request values arrive without a
        /// dependency on any request type.
        /// </summary>
        Task<BillbeeActionResult> AckOrderAsync(Store store, BillbeeIntegrationSettings settings,
            System.Func<string, string> getParameter);

        Task<BillbeeActionResult> SetOrderStateAsync(Store store, BillbeeIntegrationSettings settings,
            System.Func<string, string> getParameter);

        Task<int> ProcessPendingTrackingAsync();
    }
}
