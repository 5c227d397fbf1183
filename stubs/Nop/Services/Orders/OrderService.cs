// Stand-in for nopCommerce (the host program): orders, their items and notes. Written from the plug-in's callers.
using System.Globalization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace Nop.Services.Orders;

public interface IOrderService
{
    Task<Order> GetOrderByIdAsync(int orderId);

    Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber);

    Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds);

    Task UpdateOrderAsync(Order order);

    Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);

    Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null);

    Task InsertOrderNoteAsync(OrderNote orderNote);

    /// <summary>
    /// The item's quantity not yet put into any shipment.
    /// </summary>
    Task<int> GetTotalNumberOfItemsCanBeAddedToShipmentAsync(OrderItem orderItem);

    /// <summary>
    /// Parses the order's tax rates, stored as "rate:amount;rate:amount;" with invariant numbers.
    /// </summary>
    SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr);
}

public class OrderService(IRepository<Order> orderRepository,
    IRepository<OrderItem> orderItemRepository,
    IRepository<OrderNote> orderNoteRepository,
    IRepository<ShipmentItem> shipmentItemRepository) : IOrderService
{
    public virtual async Task<Order> GetOrderByIdAsync(int orderId)
        => orderId > 0 ? await orderRepository.GetByIdAsync(orderId) : null;

    public virtual async Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber)
    {
        if (string.IsNullOrEmpty(customOrderNumber))
            return null;

        return (await orderRepository.GetAllAsync(query => query.Where(order => order.CustomOrderNumber == customOrderNumber).OrderBy(order => order.Id)))
            .FirstOrDefault();
    }

    public virtual async Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds)
        => orderIds is { Length: > 0 } ? await orderRepository.GetByIdsAsync(orderIds) : new List<Order>();

    public virtual async Task UpdateOrderAsync(Order order) => await orderRepository.UpdateAsync(order);

    public virtual async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId)
        => await orderItemRepository.GetAllAsync(query => query.Where(item => item.OrderId == orderId).OrderBy(item => item.Id));

    public virtual async Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null)
        => await orderNoteRepository.GetAllAsync(query => query
            .Where(note => note.OrderId == orderId && (displayToCustomer == null || note.DisplayToCustomer == displayToCustomer))
            .OrderBy(note => note.Id));

    public virtual async Task InsertOrderNoteAsync(OrderNote orderNote) => await orderNoteRepository.InsertAsync(orderNote);

    public virtual async Task<int> GetTotalNumberOfItemsCanBeAddedToShipmentAsync(OrderItem orderItem)
    {
        var inShipments = (await shipmentItemRepository.GetAllAsync(query => query.Where(item => item.OrderItemId == orderItem.Id)))
            .Sum(item => item.Quantity);

        return Math.Max(0, orderItem.Quantity - inShipments);
    }

    public virtual SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr)
    {
        var taxRates = new SortedDictionary<decimal, decimal>();
        foreach (var pair in (taxRatesStr ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = pair.Split(':');
            if (parts.Length == 2
                && decimal.TryParse(parts[0].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var rate)
                && decimal.TryParse(parts[1].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
                taxRates[rate] = taxRates.GetValueOrDefault(rate) + amount;
        }

        return taxRates;
    }
}
