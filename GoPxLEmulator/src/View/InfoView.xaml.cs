/*
 * Relays the info window's closing as ClosedEvent, with sender and arguments unchanged.
 * InfoViewModel uses it to drop its window reference so a fresh window can be created.
 */
using System;

namespace GoPxLEmulator.View {
    /// <summary>
    /// Interaction logic for InfoView.xaml
    /// </summary>
    public partial class InfoView {
        public InfoView() {
            InitializeComponent();

        }
        public delegate void ClosedHandler(object sender, EventArgs e);
        public event ClosedHandler ClosedEvent;

        void InfoViewClosed(object sender, EventArgs e) {
            ClosedEvent?.Invoke(sender, e);
        }
    }
}
