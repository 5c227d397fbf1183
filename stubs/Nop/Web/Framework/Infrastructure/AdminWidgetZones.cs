// Stand-in for nopCommerce (the host program): the widget zones of the admin pages. Written from the plug-in's callers.
namespace Nop.Web.Framework.Infrastructure;

/// <summary>
/// Names of the places on the admin pages where widget plug-ins render their view components
/// </summary>
public static class AdminWidgetZones
{
    /// <summary>
    /// A block on an order's details page (Admin/Order/Edit/{id}); the widget gets the order's id
    /// </summary>
    public const string OrderDetailsBlock = "admin_order_details_block";
}
