/*
 * Serves the admin pages for the plugin's Billbee log: a search page, a grid data endpoint, a
 * detail view and two delete actions, all requiring the manage-settings permission. List and View
 * return Razor views; LogList, DeleteSelected and ClearAll answer grid requests with JSON. LogList
 * turns the posted filters into a log service query, then loads the referenced orders and all
 * stores once so that each row can show a store name and custom order number.
 */
using MelveVo.Plugin.Misc.BillbeeIntegration.Factories;
using MelveVo.Plugin.Misc.BillbeeIntegration.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Controllers;

/// <summary>
/// Admin controller for the Billbee log.
/// </summary>
public partial class BillbeeIntegrationLogController(
    BillbeeModelFactory modelFactory,
    IBillbeeLogService logService,
    IDateTimeHelper dateTimeHelper,
    ILocalizationService localizationService,
    IOrderService orderService,
    IStoreService storeService) : BaseAdminController
{
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List(int? orderId = null)
    {
        // An orderId of zero or below is treated as absent, so the page opens without an order
        // filter.
        var model = new Models.BillbeeLogSearchModel
        {
            OrderId = orderId is > 0 ? orderId : null
        };

        await modelFactory.PrepareLogSearchModelAsync(model, SearchActions);

        return View("~/Plugins/MelveVo.BillbeeIntegration/Areas/Admin/Views/List.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> LogList(Models.BillbeeLogSearchModel searchModel)
    {
        var timeZone = await dateTimeHelper.GetCurrentTimeZoneAsync();

        DateTime? utcFrom = searchModel.CreatedFrom.HasValue
            ? dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZone)
            : null;

        // One day is added to the converted end date, so entries later on that end day still fall
        // inside the range.
        DateTime? utcTo = searchModel.CreatedTo.HasValue
            ? dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value, timeZone).AddDays(1)
            : null;

        // Numeric filters of zero or below are passed as null instead of as an id. The grid's page
        // is 1-based and the service's index is 0-based, so Page 1 becomes pageIndex 0.
        var logItems = await logService.SearchAsync(createdFromUtc: utcFrom,
            createdToUtc: utcTo,
            storeId: searchModel.StoreId > 0 ? searchModel.StoreId : null,
            directionId: searchModel.DirectionId > 0 ? searchModel.DirectionId : null,
            action: searchModel.SearchAction,
            logLevelId: searchModel.LogLevelId > 0 ? searchModel.LogLevelId : null,
            orderId: searchModel.OrderId > 0 ? searchModel.OrderId : null,
            searchText: searchModel.SearchText,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // Distinct positive order ids are collected so that every order on the page is fetched in
        // one batched call instead of once per row.
        var orderIds = logItems.Where(item => item.OrderId > 0).Select(item => item.OrderId).Distinct().ToArray();

        var orders = (await orderService.GetOrdersByIdsAsync(orderIds))
            .ToDictionary(order => order.Id);

        var stores = (await storeService.GetAllStoresAsync())
            .ToDictionary(store => store.Id, store => store.Name);

        var rows = new List<Models.BillbeeLogModel>();
        foreach (var item in logItems)
        {
            // When the store or order is not in a dictionary, GetValueOrDefault yields null, and
            // the row gets no name or number. This grid call passes false as the last argument,
            // while the detail view passes true.
            var row = await modelFactory.PrepareLogModelAsync(
                item,
                stores.GetValueOrDefault(item.StoreId),
                orders.GetValueOrDefault(item.OrderId)?.CustomOrderNumber,
                false);

            rows.Add(row);
        }

        var model = new Models.BillbeeLogListModel().PrepareToGrid(searchModel, logItems, () => rows);

        return Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> View(int id)
    {
        var logItem = await logService.GetByIdAsync(id);
        // An unknown id sends the user back to the list instead of showing an error.
        if (logItem == null)
            return RedirectToAction(nameof(List));

        // The order and store are looked up only for positive ids, so a zero id skips the database
        // call and leaves the name or number null.
        var order = logItem.OrderId > 0 ? await orderService.GetOrderByIdAsync(logItem.OrderId) : null;
        var store = logItem.StoreId > 0 ? await storeService.GetStoreByIdAsync(logItem.StoreId) : null;

        var model = await modelFactory.PrepareLogModelAsync(logItem, store?.Name, order?.CustomOrderNumber, true);

        return View("~/Plugins/MelveVo.BillbeeIntegration/Areas/Admin/Views/View.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
    {
        // A null or empty selection returns 204 No Content without calling the log service.
        if (selectedIds == null || !selectedIds.Any())
            return NoContent();

        await logService.DeleteAsync(selectedIds.ToArray());

        return Json(new
        {
            Result = true,
            message = await localizationService.GetResourceAsync("Admin.MelveVo.BillbeeIntegration.Log.Deleted")
        });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ClearAll()
    {
        await logService.ClearAsync();

        return Json(new
        {
            Result = true,
            message = await localizationService.GetResourceAsync("Admin.MelveVo.BillbeeIntegration.Log.Cleared")
        });
    }
}
