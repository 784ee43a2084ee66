/*
 * Process-wide static events for the connection lifecycle, configuration changes and order
 * changes, with helper methods that raise each event only when it has subscribers. Connectors call
 * the helpers with themselves as sender and the affected order.
 */
using DotRas;
using GaldaTro.Common.Connectors;

namespace GaldaTro.Common
{
	public class OrderEventArgs : System.EventArgs
	{
		public InternalOrderEntry Order;

		public OrderEventArgs(InternalOrderEntry order)
		{
			Order = order;
		}

	}
	public class GlobalEvents
	{
		public static event OrderEventHandler OnConnecting;

		public static event OrderEventHandler OnConnected;

		public static event OrderEventHandler OnDisconnected;

		public static event OrderEventHandler OnDisconnecting;
		
		public static event System.EventHandler OnConfigurationChanged;

		public static event OrderChangedHandler OnOrderChanged;


		public static void Connecting(object sender, InternalOrderEntry order)
		{
			if (GlobalEvents.OnConnecting != null)
				GlobalEvents.OnConnecting(sender, new OrderEventArgs(order));
		}

		public static void Disconnecting(object sender, InternalOrderEntry order)
		{
			if (GlobalEvents.OnDisconnecting != null)
				GlobalEvents.OnDisconnecting(sender, new OrderEventArgs(order));
		}

		public static void Connected(object sender, InternalOrderEntry order)
		{
			if (GlobalEvents.OnConnected != null)
				GlobalEvents.OnConnected(sender, new OrderEventArgs(order));
		}

		/// <summary>
		/// Saves the order's state before notifying; any exception from saving or from a handler is
		/// logged and swallowed, so callers never see it.
		/// </summary>
		public static void Disconnected(object sender, InternalOrderEntry order)
		{
			try
			{
				if (order != null)
				{
					order.SaveOrderState();
				}

				if (GlobalEvents.OnDisconnected != null)
					GlobalEvents.OnDisconnected(sender, new OrderEventArgs(order));
			}
			catch (System.Exception exc)
			{
				Logger.Log.Error(exc.Message, exc);
			}
		}

		public static void ConfigurationChanged() 
		{
			// Raised with a null sender and null arguments.
			if (GlobalEvents.OnConfigurationChanged != null)
				GlobalEvents.OnConfigurationChanged(null, null);
		}

		public static void NetworkStatusChanged()
		{
		}

		public static void OrderChanged(OrderChange change, InternalOrderEntry order)
		{
			if (OnOrderChanged != null)
				OnOrderChanged(change, order);
		}
	}
}
