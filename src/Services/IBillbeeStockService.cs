/*
 * Contract for applying a stock update for a store. Request values are read through the
 * getParameter callback, and the outcome comes back as an action result.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BillbeeIntegration.Api;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Services
{
    public interface IBillbeeStockService
    {
        Task<BillbeeActionResult> SetStockAsync(Store store, BillbeeIntegrationSettings settings,
            System.Func<string, string> getParameter);
    }
}
