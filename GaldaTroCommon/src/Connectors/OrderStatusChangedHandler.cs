/*
 * Callback signature for an order moving from one OrderStatus to another.
 */
namespace GaldaTro.Common.Connectors
{
    using GaldaTro.Common.Types;

    public delegate void OrderStatusChangedHandler(InternalOrderEntry order, OrderStatus oldStatus, OrderStatus newStatus);
}
