// Stand-in for nopCommerce (the host program): shipments, shipping methods and warehouses. Written from the plug-in's callers.
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace Nop.Services.Shipping;

/// <summary>
/// Reads and writes shipments and their items, and lists shipping methods by display order then id
/// and warehouses by name, each passed straight to a repository with no filter beyond the order or
/// shipment id.
/// </summary>
public interface IShipmentService
{
    Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId);

    Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId);

    Task InsertShipmentAsync(Shipment shipment);

    Task UpdateShipmentAsync(Shipment shipment);

    Task InsertShipmentItemAsync(ShipmentItem shipmentItem);
}

public interface IShippingMethodsService
{
    Task<IList<ShippingMethod>> GetAllShippingMethodsAsync();
}

public interface IWarehouseService
{
    Task<IList<Warehouse>> GetAllWarehousesAsync();
}

public class ShipmentService(IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository) : IShipmentService
{
    public virtual async Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId)
        => await shipmentRepository.GetAllAsync(query => query.Where(shipment => shipment.OrderId == orderId).OrderBy(shipment => shipment.Id));

    public virtual async Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId)
        => await shipmentItemRepository.GetAllAsync(query => query.Where(item => item.ShipmentId == shipmentId));

    public virtual async Task InsertShipmentAsync(Shipment shipment) => await shipmentRepository.InsertAsync(shipment);

    public virtual async Task UpdateShipmentAsync(Shipment shipment) => await shipmentRepository.UpdateAsync(shipment);

    public virtual async Task InsertShipmentItemAsync(ShipmentItem shipmentItem) => await shipmentItemRepository.InsertAsync(shipmentItem);
}

public class ShippingMethodsService(IRepository<ShippingMethod> shippingMethodRepository) : IShippingMethodsService
{
    public virtual async Task<IList<ShippingMethod>> GetAllShippingMethodsAsync()
        => await shippingMethodRepository.GetAllAsync(query => query.OrderBy(method => method.DisplayOrder).ThenBy(method => method.Id));
}

public class WarehouseService(IRepository<Warehouse> warehouseRepository) : IWarehouseService
{
    public virtual async Task<IList<Warehouse>> GetAllWarehousesAsync()
        => await warehouseRepository.GetAllAsync(query => query.OrderBy(warehouse => warehouse.Name));
}
