// Host example (stand-in for nopCommerce): the host pages the plug-in plugs into, and the host's own admin actions.
using MelveVo.Plugin.Misc.BillbeeIntegration;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Events;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Menu;

namespace Host;

public class HostController(HostState state, IEventPublisher eventPublisher) : Controller
{
    /// <summary>
    /// The system warnings page: publishes SystemWarningCreatedEvent and lists what the consumers add.
    /// </summary>
    [HttpGet("Admin/Common/Warnings")]
    public async Task<IActionResult> SystemWarnings()
    {
        var warnings = new List<SystemWarningModel>();
        await eventPublisher.PublishAsync(new SystemWarningCreatedEvent(warnings));
        return View("~/Views/Host/SystemWarnings.cshtml", warnings);
    }

    /// <summary>
    /// Runs a schedule task at once.
    /// </summary>
    [HttpGet("Admin/ScheduleTask/RunNow/{id:int}")]
    public async Task<IActionResult> RunNow(int id, [FromServices] IRepository<ScheduleTask> taskRepository)
    {
        var task = await taskRepository.GetByIdAsync(id);
        if (task is null)
            return NotFound();

        await state.RunTaskAsync(HttpContext.RequestServices, task);
        return Content($"Task {task.Name} ran at {DateTime.UtcNow:O}");
    }

    /// <summary>
    /// Uninstalls the plug-in (UninstallAsync and the migrations' Down); the next start installs it again.
    /// </summary>
    [HttpPost("Admin/Plugin/Uninstall")]
    public async Task<IActionResult> Uninstall()
    {
        await state.UninstallAsync(HttpContext.RequestServices);
        return Content("Uninstalled");
    }
}

/// <summary>
/// The host's order pages: the list the plug-in's admin pages return to, and an order's details page with its edit.
/// </summary>
[Area("Admin")]
public class OrderController(IRepository<Order> orderRepository, IOrderService orderService) : Controller
{
    [HttpGet("Admin/Order/List")]
    public async Task<IActionResult> List()
        => View("~/Views/Host/OrderList.cshtml", await orderRepository.GetAllAsync(query => query.Where(order => !order.Deleted).OrderByDescending(order => order.Id)));

    /// <summary>
    /// An order's details page with the widgets of AdminWidgetZones.OrderDetailsBlock of the active widget plug-ins.
    /// </summary>
    [HttpGet("Admin/Order/Edit/{id:int}")]
    public async Task<IActionResult> Edit(int id, [FromServices] BillbeeIntegrationPlugin plugin, [FromServices] WidgetSettings widgetSettings)
    {
        var order = await orderService.GetOrderByIdAsync(id);
        if (order is null)
            return NotFound();

        var widgets = new List<Type>();
        if (widgetSettings.ActiveWidgetSystemNames.Contains(PluginLog.SystemName)
            && (await plugin.GetWidgetZonesAsync()).Contains(AdminWidgetZones.OrderDetailsBlock))
            widgets.Add(plugin.GetWidgetViewComponent(AdminWidgetZones.OrderDetailsBlock));

        ViewBag.Widgets = widgets;
        return View("~/Views/Host/OrderEdit.cshtml", order);
    }

    /// <summary>
    /// The host's own plain edit of an order: a new order status, and a shipment with a tracking number.
    /// </summary>
    [HttpPost("Admin/Order/Edit/{id:int}")]
    public async Task<IActionResult> Edit(int id, OrderStatus? orderStatus, string trackingNumber, [FromServices] IShipmentService shipmentService)
    {
        var order = await orderService.GetOrderByIdAsync(id);
        if (order is null)
            return NotFound();

        if (orderStatus is { } status && status != order.OrderStatus)
        {
            order.OrderStatus = status;
            await orderService.UpdateOrderAsync(order);
        }

        if (!string.IsNullOrWhiteSpace(trackingNumber))
            await shipmentService.InsertShipmentAsync(new Shipment { OrderId = id, TrackingNumber = trackingNumber.Trim(), CreatedOnUtc = DateTime.UtcNow });

        return Redirect($"/Admin/Order/Edit/{id}");
    }
}
