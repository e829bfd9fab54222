/*
 * Code-behind for the launcher window. It re-raises the column-header click and list double-click
 * handlers wired in XAML as public events, which the view model subscribes to after showing the
 * window.
 */
using System.Windows;
using System.Windows.Input;

namespace GoHmiLauncher.View
{
    public delegate void OnColumnHeaderClick(object sender, RoutedEventArgs e);

    public delegate void OnInstancesDoubleClick(object sender, MouseButtonEventArgs e);

    public partial class HmiDesignerView
    {
        public event OnColumnHeaderClick ColumnHeaderClickEvent;
        public event OnInstancesDoubleClick InstancesDoubleClickEvent;

        public HmiDesignerView()
        {
            InitializeComponent();
        }

        private void GridViewColumnHeaderOnClick(object sender, RoutedEventArgs e)
        {
            ColumnHeaderClickEvent?.Invoke(sender, e);
        }

        private void InstancesListOnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            InstancesDoubleClickEvent?.Invoke(sender, e);
        }
    }
}
