/*
 * Hosts an info tip whose text and visibility come from a view model set as the control's
 * DataContext.
 */
using System.Windows.Controls;
using GoPxLNETCommon.ViewModel;

namespace GoPxLNETCommon.View
{
    public partial class InfoTipControl : UserControl
    {
        public InfoTipViewModel ViewModel { get; }

        public InfoTipControl()
        {
            InitializeComponent();
            ViewModel = new InfoTipViewModel(this);
        }

        public void SetText(string tip)
        {
            ViewModel.TooltipText = tip;
        }
    }
}
