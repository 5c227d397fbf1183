using MelveVo.Plugin.Misc.BillbeeIntegration.Factories;
using MelveVo.Plugin.Misc.BillbeeIntegration.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Components;

/// <summary>
/// The Billbee card on an order's details page (widget zone AdminWidgetZones.OrderDetailsBlock).
/// </summary>
public class BillbeeIntegrationViewComponent(BillbeeModelFactory modelFactory,
    IBillbeeLogService logService,
    IBillbeeOrderSyncService orderSyncService,
    IOrderService orderService,
    ISettingService settingService,
    IWorkContext workContext,
    TestDataPlugin testData) : NopViewComponent
{
    private const string ViewName = "~/Plugins/MelveVo.BillbeeIntegration/Views/OrderCard.cshtml";

    private readonly BillbeeModelFactory _modelFactory = modelFactory;
    private readonly IBillbeeLogService _logService = logService;
    private readonly IBillbeeOrderSyncService _orderSyncService = orderSyncService;
    private readonly IOrderService _orderService = orderService;
    private readonly ISettingService _settingService = settingService;
    private readonly IWorkContext _workContext = workContext;
    private readonly TestDataPlugin _testData = testData;

    /// <summary>
    /// Invoke view component
    /// </summary>
    /// <param name="widgetZone">Widget zone name</param>
    /// <param name="additionalData">The order: its id, its entity or its model</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the view component result
    /// </returns>
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        var orderId = additionalData switch
        {
            int id => id,
            Order entity => entity.Id,
            BaseNopEntityModel entityModel => entityModel.Id,
            _ => 0
        };

        var order = orderId > 0 ? await _orderService.GetOrderByIdAsync(orderId) : null;
        if (order == null || order.Deleted)
            return Content(string.Empty);

        var settings = await _settingService.LoadSettingAsync<BillbeeIntegrationSettings>(order.StoreId);
        var row = await _orderSyncService.GetByOrderIdAsync(order.Id);

        var model = await _modelFactory.PrepareOrderCardModelAsync(order, row, settings);

        //vendors neither see the log nor preview or resend, as the log and order controllers deny them
        var isAdmin = await _workContext.GetCurrentVendorAsync() == null;
        model.CanViewLog = isAdmin;
        model.CanEdit = isAdmin;
        model.LogCount = isAdmin ? await _logService.CountByOrderAsync(order.Id) : 0;

        var licenseStatus = await _testData.GetLicenseStatusAsync();
        model.LicenseBlocked = licenseStatus is LicenseStatus.Expired or LicenseStatus.TrialExpired;
        model.LicenseMessage = model.LicenseBlocked ? await _testData.GetMessageAboutLicenceAsync() : null;

        return View(ViewName, model);
    }
}
