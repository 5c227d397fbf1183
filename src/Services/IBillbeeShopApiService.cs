/*
 * Contract for dispatching a named shop-API action for a store. Actions exposes the supported
 * names, and NormalizeAction maps an incoming name to its standard form.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BillbeeIntegration.Api;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Services
{
    public interface IBillbeeShopApiService
    {
        IReadOnlyList<string> Actions { get; }

        /// <summary>
        /// isSelfTest defaults to false, so ordinary callers can omit it.
        /// </summary>
        Task<BillbeeActionResult> HandleAsync(Store store, BillbeeIntegrationSettings settings, string action,
            System.Func<string, string> getParameter, bool isSelfTest = false);

        string NormalizeAction(string action);
    }
}
