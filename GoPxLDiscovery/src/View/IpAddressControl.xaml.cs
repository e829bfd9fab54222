/*
 * Wraps an IP address editor: its view model receives this control and calls back through
 * Modified, which raises IpModifiedEvent to subscribers.
 */
using System.Windows;
using System.Windows.Controls;
using GoPxLDiscovery.ViewModel;

namespace GoPxLDiscovery.View
{
    public partial class IpAddressControl
    {
        public IpAddressViewModel ViewModel;
        public event OnIpModified IpModifiedEvent;

        public IpAddressControl()
        {
            InitializeComponent();
            ViewModel = new IpAddressViewModel(this);
        }

        // callback method from IpAddressViewModel:
        public void Modified()
        {
            // Handlers always get null event args.
            IpModifiedEvent?.Invoke(this, null);
        }
    }
}
