/*
 * Callback signature receiving the kind of change and the affected order.
 */
namespace GaldaTro.Common.Connectors
{
    public delegate void OrderChangedHandler(OrderChange change, InternalOrderEntry order);
}
