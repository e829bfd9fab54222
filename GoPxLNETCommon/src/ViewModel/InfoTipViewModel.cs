/*
 * Backs an info tip control: setting the text raises change notices so that the bindings refresh
 * both the text and a visibility that hides an empty tip.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using GoPxLNETCommon.View;

namespace GoPxLNETCommon.ViewModel
{
    public class InfoTipViewModel: INotifyPropertyChanged
    {
        private readonly InfoTipControl _view;
        private string _tooltip;
        private Visibility _visibility;
        
        public InfoTipViewModel(InfoTipControl view)
        {
            _view = view;
            // Binds the control to this view model, so its bindings read TooltipText and
            // TipVisibility.
            _view.DataContext = this;
        }
        
        public string TooltipText
        {
            get => _tooltip;
            set
            {
                _tooltip = value;
                OnPropertyChanged();
                // TipVisibility is derived from the text, so its binding must be told to read it
                // again; null or empty text collapses the tip.
                OnPropertyChanged(nameof(TipVisibility));
            }
        }
        
        public Visibility TipVisibility
        {
            get => string.IsNullOrEmpty(_tooltip) ? Visibility.Collapsed : Visibility.Visible;
            set => _visibility = value;
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
