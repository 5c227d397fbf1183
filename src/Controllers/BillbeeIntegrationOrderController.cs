/*
 * Adds two admin actions for a single order. Preview runs the Billbee order builder against the
 * order and its store's settings and shows whether the order is included, its Billbee state and
 * the JSON it maps to. Resend asks the sync service to mark the order for synchronization again.
 * It checks the license status first and reports every outcome as JSON with a success flag and a
 * localized message. Vendor users are refused by both actions.
 */
using MelveVo.Plugin.Misc.BillbeeIntegration.Api;
using MelveVo.Plugin.Misc.BillbeeIntegration.Domain;
using MelveVo.Plugin.Misc.BillbeeIntegration.Models;
using MelveVo.Plugin.Misc.BillbeeIntegration.Services;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Controllers;

/// <summary>
/// Admin tools scoped to a single Billbee order: Preview shows the JSON that would be sent (for debugging
/// mapping issues), Resend flags the order for synchronization again.
/// </summary>
public class BillbeeIntegrationOrderController(
    BillbeeOrderBuilder orderBuilder,
    IBillbeeOrderSyncService orderSyncService,
    ILocalizationService localizationService,
    IOrderService orderService,
    ISettingService settingService,
    IWorkContext workContext,
    TestDataPlugin TestData) : BaseAdminController
{
    [CheckPermission(StandardPermission.Orders.ORDERS_VIEW)]
    public async Task<IActionResult> Preview(int orderId)
    {
        // Vendor accounts get the access-denied view even when they hold the order-view
        // permission.
        if (await workContext.GetCurrentVendorAsync() != null)
            return AccessDeniedView();

        var order = await orderService.GetOrderByIdAsync(orderId);
        if (order == null || order.Deleted)
            return RedirectToAction("List", "Order");

        // Settings are loaded for the order's own store, so the preview follows that store's
        // configuration.
        var settings = await settingService.LoadSettingAsync<BillbeeIntegrationSettings>(order.StoreId);

        // The reason key becomes part of a resource name. For example, a key "X" is looked up as
        // "Plugins.MelveVo.BillbeeIntegration.Preview.NotIncluded.X".
        var (included, reasonKey) = orderBuilder.Evaluate(order, settings);

        // The order is built even when Evaluate excludes it, so the mapped JSON can still be
        // inspected.
        var (billbeeOrder, _) = await orderBuilder.BuildOrderAsync(order, settings);
        var stateId = orderBuilder.GetBillbeeState(order, settings);

        // A state id outside BillbeeOrderState is shown as its raw number instead of a localized
        // name. The JSON leaves out null properties and is indented for reading.
        var model = new OrderPreviewModel
        {
            OrderId = order.Id,
            CustomOrderNumber = order.CustomOrderNumber,
            IsIncluded = included,
            NotIncludedReason = included ? null : await localizationService.GetResourceAsync($"Plugins.MelveVo.BillbeeIntegration.Preview.NotIncluded.{reasonKey}"),
            StateId = stateId,
            StateName = Enum.IsDefined(typeof(BillbeeOrderState), stateId)
                ? await localizationService.GetLocalizedEnumAsync((BillbeeOrderState)stateId)
                : stateId.ToString(),
            Json = JsonConvert.SerializeObject(
                billbeeOrder,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.Indented })
        };

        return View("~/Plugins/MelveVo.BillbeeIntegration/Areas/Admin/Views/Preview.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> Resend(int orderId)
    {
        // Vendors get a JSON failure instead of a view, because this POST is answered with JSON in
        // every case.
        if (await workContext.GetCurrentVendorAsync() != null)
            return Json(new { 
                success = false, message = 
                    await localizationService.GetResourceAsync("Plugins.MelveVo.BillbeeIntegration.Resend.AccessDenied")
            });

        var licenseStatus = await TestData.GetLicenseStatusAsync();
        // An expired full or trial license stops the resend before the order is looked up. The
        // licensing component supplies the message.
        if (licenseStatus is LicenseStatus.Expired or LicenseStatus.TrialExpired)
        {
            var messageAboutLicence = await TestData.GetMessageAboutLicenceAsync();

            return Json(new
            {
                success = false,
                message = messageAboutLicence
            });
        }

        try
        {
            var order = await orderService.GetOrderByIdAsync(orderId);
            if (order == null || order.Deleted)
                return Json(new { success = false, message = await localizationService.GetResourceAsync("Plugins.MelveVo.BillbeeIntegration.Resend.NotFound") });

            // Only the order id and store id are passed on; marking the order is left to the sync
            // service.
            await orderSyncService.TouchAsync(order.Id, order.StoreId);
            return Json(new { success = true, message = await localizationService.GetResourceAsync("Plugins.MelveVo.BillbeeIntegration.Resend.Success") });
        }
        catch (Exception exception)
        {
            // Any exception is reported with the not-found text followed by the exception message,
            // rather than being thrown.
            return Json(new
            {
                success = false,
                message = await localizationService.GetResourceAsync("Plugins.MelveVo.BillbeeIntegration.Resend.NotFound") + " " + exception.Message
            });
        }
    }
}
