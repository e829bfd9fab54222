using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using GoPxLDiscovery.View;

namespace GoPxLDiscovery.ViewModel
{
    /// <summary>
    /// View model of one IpAddressControl. Every change of the address, typed or set, calls the
    /// control's Modified.
    /// </summary>
    public class IpAddressViewModel : INotifyPropertyChanged
    {
        private readonly IpAddressControl _control;
        private string _ipAddress;

        public IpAddressViewModel(IpAddressControl control)
        {
            _control = control;
            control.AddressTextBox.DataContext = this;
        }

        public string IpAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; OnPropertyChanged("IpAddress"); _control.Modified(); }
        }

        public void SetIpAddress(string address)
        {
            IpAddress = address;
        }

        /// <summary>
        /// The typed address as a dotted IPv4 address, or null when it is not one.
        /// </summary>
        public string GetIpAddress()
        {
            return _ipAddress?.Split('.').Length == 4 && IPAddress.TryParse(_ipAddress, out var ip) &&
                   ip.AddressFamily == AddressFamily.InterNetwork ? ip.ToString() : null;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
