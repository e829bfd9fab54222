using System;
using System.Windows;
using NLog;

namespace GoPxLDiscovery.View
{
    /// <summary>
    /// Raised by an IpAddressControl when its address changes; the sender is that control.
    /// </summary>
    public delegate void OnIpModified(object sender, EventArgs e);

    /// <summary>
    /// Raised when a column header is clicked; the sender is the GridViewColumnHeader.
    /// </summary>
    public delegate void OnColumnHeaderClick(object sender, RoutedEventArgs e);

    public partial class DiscoveryView
    {
        public event OnIpModified IpModifiedEvent;
        public event OnColumnHeaderClick ColumnHeaderClickEvent;

        public DiscoveryView()
        {
            InitializeComponent();
            IpAddress.IpModifiedEvent += OnIpAddressModifiedEvent;
            Mask.IpModifiedEvent += OnIpAddressModifiedEvent;
            Gateway.IpModifiedEvent += OnIpAddressModifiedEvent;
        }

        // callback method from IpAddressControl:
        private void OnIpAddressModifiedEvent(object sender, EventArgs e)
        {
            // Forwards the change from a child IpAddressControl. The sender is that control and e
            // is null.
            IpModifiedEvent?.Invoke(sender, e);
        }

        private void GridViewColumnHeaderOnClick(object sender, RoutedEventArgs e)
        {
            ColumnHeaderClickEvent?.Invoke(sender, e);
        }
    }
}
