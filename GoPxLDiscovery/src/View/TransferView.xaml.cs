/*
 * Relays this window's closing notification to ClosingEvent subscribers, forwarding the original
 * sender and the CancelEventArgs typed as plain EventArgs.
 */
using System.ComponentModel;
using System.Windows;

namespace GoPxLDiscovery.View
{
    public partial class TransferView
    {
        public delegate void ClosingHandler(object sender, System.EventArgs e);
        public event ClosingHandler ClosingEvent;

        public TransferView()
        {
            InitializeComponent();
        }

        private void TransferViewOnClosing(object sender, CancelEventArgs e)
        {
            // Nothing runs when no handler subscribed.
            ClosingEvent?.Invoke(sender, e);
        }
    }
}
