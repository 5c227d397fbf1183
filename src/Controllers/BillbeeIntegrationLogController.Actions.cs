using MelveVo.Plugin.Misc.BillbeeIntegration.Services;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Controllers;

public partial class BillbeeIntegrationLogController
{
    /// <summary>
    /// The action names the log holds, offered by the list's action filter: the shop API's actions, the
    /// refused request without an action, the REST calls and the maintenance task's tracking entry.
    /// </summary>
    private static readonly string[] SearchActions =
    [
        .. BillbeeShopApiService.SupportedActions,
        BillbeeApiController.ApiActionUnknown,
        "GetApiAccounts",
        "FindTracking",
        "Tracking"
    ];
}
