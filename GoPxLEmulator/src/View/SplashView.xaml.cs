/*
 * Relays the splash window's closing as ClosingEvent. The CancelEventArgs is forwarded typed as
 * plain EventArgs, so a subscriber must cast it to reach Cancel.
 */
using System.ComponentModel;
using System.Windows;

namespace GoPxLEmulator.View {
    /// <summary>
    /// Interaction logic for SplashView.xaml
    /// </summary>
    public partial class SplashView {
        public SplashView(){
            InitializeComponent();
        }

        public delegate void ClosingHandler(object sender, System.EventArgs e);

        public event ClosingHandler ClosingEvent;

        void SplashOnClosing(object sender, CancelEventArgs e) {
            ClosingEvent?.Invoke(sender, e);
        }
    }
}
