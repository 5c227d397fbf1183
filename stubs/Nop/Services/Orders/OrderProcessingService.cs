// Stand-in for nopCommerce (the host program): the order workflow moving order, payment and shipping states. Written from the plug-in's callers.
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Shipping;

namespace Nop.Services.Orders;

/// <summary>
/// Order workflow. Every change is written to the order with an order note; the stand-in sends no e-mails,
/// so notifyCustomer has no effect.
/// </summary>
public interface IOrderProcessingService
{
    bool CanMarkOrderAsPaid(Order order);

    Task MarkOrderAsPaidAsync(Order order);

    bool CanCancelOrder(Order order);

    /// <summary>
    /// Cancels the order and returns its items to stock.
    /// </summary>
    Task CancelOrderAsync(Order order, bool notifyCustomer);

    Task ShipAsync(Shipment shipment, bool notifyCustomer);

    Task ReadyForPickupAsync(Shipment shipment, bool notifyCustomer);

    Task DeliverAsync(Shipment shipment, bool notifyCustomer);
}

public class OrderProcessingService(IOrderService orderService,
    IProductService productService,
    IShipmentService shipmentService) : IOrderProcessingService
{
    protected virtual async Task AddOrderNoteAsync(Order order, string note)
        => await orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });

    /// <summary>
    /// Moves the order to Processing once it is paid or on its way, and to Complete once it is paid and delivered.
    /// </summary>
    protected virtual async Task CheckOrderStatusAsync(Order order)
    {
        var status = order.OrderStatus;
        if (status == OrderStatus.Pending && (order.PaymentStatus is PaymentStatus.Authorized or PaymentStatus.Paid
                || order.ShippingStatus is ShippingStatus.PartiallyShipped or ShippingStatus.Shipped or ShippingStatus.Delivered))
            status = OrderStatus.Processing;

        if (status is OrderStatus.Pending or OrderStatus.Processing && order.PaymentStatus == PaymentStatus.Paid
            && order.ShippingStatus is ShippingStatus.ShippingNotRequired or ShippingStatus.Delivered)
            status = OrderStatus.Complete;

        if (status == order.OrderStatus)
            return;

        order.OrderStatus = status;
        await orderService.UpdateOrderAsync(order);
        await AddOrderNoteAsync(order, $"Order status has been changed to {status}");
    }

    /// <summary>
    /// Sets the order's shipping status from the quantities of its shipped (or ready for pickup) and delivered shipments.
    /// </summary>
    protected virtual async Task UpdateShippingStatusAsync(Shipment shipment, string note)
    {
        var order = await orderService.GetOrderByIdAsync(shipment.OrderId) ?? throw new NopException($"Order {shipment.OrderId} of shipment {shipment.Id} is not found");

        var total = 0;
        foreach (var orderItem in await orderService.GetOrderItemsAsync(order.Id))
            if ((await productService.GetProductByIdAsync(orderItem.ProductId))?.IsShipEnabled == true)
                total += orderItem.Quantity;

        int shipped = 0, delivered = 0;
        foreach (var orderShipment in await shipmentService.GetShipmentsByOrderIdAsync(order.Id))
        {
            var quantity = (await shipmentService.GetShipmentItemsByShipmentIdAsync(orderShipment.Id)).Sum(item => item.Quantity);
            if (orderShipment.ShippedDateUtc.HasValue || orderShipment.ReadyForPickupDateUtc.HasValue)
                shipped += quantity;
            if (orderShipment.DeliveryDateUtc.HasValue)
                delivered += quantity;
        }

        order.ShippingStatus = total > 0 && delivered >= total ? ShippingStatus.Delivered
            : total > 0 && shipped >= total ? ShippingStatus.Shipped
            : shipped > 0 ? ShippingStatus.PartiallyShipped
            : ShippingStatus.NotYetShipped;
        await orderService.UpdateOrderAsync(order);
        await AddOrderNoteAsync(order, note);
        await CheckOrderStatusAsync(order);
    }

    public virtual bool CanMarkOrderAsPaid(Order order)
        => order.OrderStatus != OrderStatus.Cancelled
           && order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.PartiallyRefunded or PaymentStatus.Refunded);

    public virtual async Task MarkOrderAsPaidAsync(Order order)
    {
        if (!CanMarkOrderAsPaid(order))
            throw new NopException("The order cannot be marked as paid");

        order.PaymentStatus = PaymentStatus.Paid;
        order.PaidDateUtc = DateTime.UtcNow;
        await orderService.UpdateOrderAsync(order);
        await AddOrderNoteAsync(order, "Order has been marked as paid");
        await CheckOrderStatusAsync(order);
    }

    public virtual bool CanCancelOrder(Order order) => order.OrderStatus != OrderStatus.Cancelled;

    public virtual async Task CancelOrderAsync(Order order, bool notifyCustomer)
    {
        if (!CanCancelOrder(order))
            throw new NopException("The order cannot be cancelled");

        order.OrderStatus = OrderStatus.Cancelled;
        await orderService.UpdateOrderAsync(order);
        await AddOrderNoteAsync(order, "Order has been cancelled");

        foreach (var orderItem in await orderService.GetOrderItemsAsync(order.Id))
            if (await productService.GetProductByIdAsync(orderItem.ProductId) is { } product)
                await productService.AdjustInventoryAsync(product, orderItem.Quantity, orderItem.AttributesXml,
                    $"The stock quantity has been increased by cancelling the order #{order.Id}");
    }

    /// <summary>
    /// nopCommerce's ShipAsync, DeliverAsync and MarkOrderAsPaidAsync publish ShipmentSentEvent,
    /// ShipmentDeliveredEvent and OrderPaidEvent. This stub publishes no events at all, so their
    /// consumers are never reached through it.
    /// </summary>
    public virtual async Task ShipAsync(Shipment shipment, bool notifyCustomer)
    {
        if (shipment.ShippedDateUtc.HasValue)
            throw new NopException($"Shipment {shipment.Id} is already shipped");

        shipment.ShippedDateUtc = DateTime.UtcNow;
        await shipmentService.UpdateShipmentAsync(shipment);
        await UpdateShippingStatusAsync(shipment, $"Shipment #{shipment.Id} has been sent");
    }

    public virtual async Task ReadyForPickupAsync(Shipment shipment, bool notifyCustomer)
    {
        if (shipment.ReadyForPickupDateUtc.HasValue)
            throw new NopException($"Shipment {shipment.Id} is already ready for pickup");

        shipment.ReadyForPickupDateUtc = DateTime.UtcNow;
        await shipmentService.UpdateShipmentAsync(shipment);
        await UpdateShippingStatusAsync(shipment, $"Shipment #{shipment.Id} is ready for pickup");
    }

    public virtual async Task DeliverAsync(Shipment shipment, bool notifyCustomer)
    {
        if (!shipment.ShippedDateUtc.HasValue && !shipment.ReadyForPickupDateUtc.HasValue)
            throw new NopException($"Shipment {shipment.Id} is not shipped yet");
        if (shipment.DeliveryDateUtc.HasValue)
            throw new NopException($"Shipment {shipment.Id} is already delivered");

        shipment.DeliveryDateUtc = DateTime.UtcNow;
        await shipmentService.UpdateShipmentAsync(shipment);
        await UpdateShippingStatusAsync(shipment, $"Shipment #{shipment.Id} has been delivered");
    }
}
