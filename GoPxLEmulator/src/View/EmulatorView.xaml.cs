/*
 * Exposes the emulator window's user actions as public events. Each private handler forwards its
 * sender and arguments unchanged to a matching event, so outside code can react to clicks, key
 * presses, web navigation and closing without touching the window's controls. When an event has no
 * subscribers, its handler does nothing.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;

namespace GoPxLEmulator.View {
    /// <summary>
    /// Interaction logic for EmulatorView.xaml
    /// </summary>
    public partial class EmulatorView {
        public EmulatorView() {
            InitializeComponent();
        }

        public delegate void ClosingHandler(object sender, System.EventArgs e);

        public event ClosingHandler ClosingEvent;

        /// <summary>
        /// The CancelEventArgs object itself is forwarded but typed as EventArgs, so a subscriber
        /// must cast it to reach Cancel.
        /// </summary>
        void EmulatorOnClosing(object sender, CancelEventArgs e) {
            ClosingEvent?.Invoke(sender, e);
        }


        public delegate void HomeHandler(object sender, RoutedEventArgs e);

        public event HomeHandler HomeEvent;

        /// <summary>
        /// The Home, Refresh, Launch, Restart, InternalLog and Info handlers forward the same
        /// RoutedEventArgs object. A subscriber that sets Handled therefore marks the routed event
        /// itself as handled.
        /// </summary>
        void HomeClick(object sender, RoutedEventArgs e) {
            HomeEvent?.Invoke(sender, e);
        }

        public delegate void RefreshHandler(object sender, RoutedEventArgs e);

        public event RefreshHandler RefreshEvent;

        void RefreshClick(object sender, RoutedEventArgs e) {
            RefreshEvent?.Invoke(sender, e);
        }
        public delegate void LaunchHandler(object sender, RoutedEventArgs e);

        public event LaunchHandler LaunchEvent;

        void LaunchClick(object sender, RoutedEventArgs e) {
            LaunchEvent?.Invoke(sender, e);
        }
        public delegate void RestartEmulationHandler(object sender, RoutedEventArgs e);

        public event RestartEmulationHandler RestartEmulationEvent;

        void RestartEmulationClick(object sender, RoutedEventArgs e) {
            RestartEmulationEvent?.Invoke(sender, e);
        }
        public delegate void InternalLogHandler(object sender, RoutedEventArgs e);

        public event InternalLogHandler InternalLogEvent;

        void InternalLogClick(object sender, RoutedEventArgs e) {
            InternalLogEvent?.Invoke(sender, e);
        }
        public delegate void InfoHandler(object sender, RoutedEventArgs e);

        public event InfoHandler InfoEvent;

        void InfoClick(object sender, RoutedEventArgs e) {
            InfoEvent?.Invoke(sender, e);
        }
        public delegate void WebViewSourceChangeHandler(object sender, CoreWebView2SourceChangedEventArgs e);   

        public event WebViewSourceChangeHandler WebViewSourceChangeEvent;


        /// <summary>
        /// Passes the WebView2 source change through with its original arguments, so subscribers
        /// can read IsNewDocument from them.
        /// </summary>
        void WebViewOnSourceChanged(object sender, CoreWebView2SourceChangedEventArgs e) {
            WebViewSourceChangeEvent?.Invoke(sender, e);
        }

        public event IpAddressKeyUpHandler IpAddressKeyUpEvent;
        public delegate void IpAddressKeyUpHandler(object sender, KeyEventArgs e);

        /// <summary>
        /// Raised for every key release this handler receives. Subscribers get the KeyEventArgs and
        /// must pick out the keys they act on.
        /// </summary>
        void IpAddressKeyUp(object sender, KeyEventArgs e) {
            IpAddressKeyUpEvent?.Invoke(sender, e);
        }

    }

}
