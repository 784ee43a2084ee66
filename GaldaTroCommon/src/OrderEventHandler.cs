/*
 * Callback signature for order events, passing the sender and OrderEventArgs.
 */
namespace GaldaTro.Common
{
    public delegate void OrderEventHandler(object sender, OrderEventArgs args);
}
