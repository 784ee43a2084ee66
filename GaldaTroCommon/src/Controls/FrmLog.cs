using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using GaldaTro.Common.Connectors;

namespace GaldaTro.Common.Controls
{
    /// <summary>
    /// The connection log of one order. Closing only hides the window, so the same window opens
    /// again with ShowDialog each time the log is asked for.
    /// </summary>
    public class FrmLog : Window
    {
        private readonly ListBox _lines = new ListBox();

        public FrmLog(InternalOrderEntry order)
        {
            Title = string.Format("Log of order #{0}", order.OrderId);
            Width = 640;
            Height = 400;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = _lines;
            Closing += (sender, e) =>
            {
                e.Cancel = true;
                Hide();
            };
        }

        /// <summary>
        /// Connector threads call this; the lines are copied and shown on the window's thread.
        /// </summary>
        public void SetItems(List<string> items)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action<List<string>>(SetItems), items);
                return;
            }
            _lines.ItemsSource = items.ToArray();
            if (_lines.Items.Count > 0)
                _lines.ScrollIntoView(_lines.Items[_lines.Items.Count - 1]);
        }
    }
}
