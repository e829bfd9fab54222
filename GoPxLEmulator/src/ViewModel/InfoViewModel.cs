/*
 * Shows one modeless info window that describes an emulation instance. ShowInfoWindow copies the
 * instance's details into plain string properties and raises a single change notice. It then
 * either builds an InfoView bound to this model or activates the window already open. The window's
 * closed event and Close both clear the stored window, so the next call builds a new one.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Forms.Integration;
using GoPxLEmulator.Model;
using GoPxLEmulator.Properties;
using GoPxLEmulator.View;
using GoPxLNETCommon.Model;
using NLog;

namespace GoPxLEmulator.ViewModel {
    public class InfoViewModel : INotifyPropertyChanged {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Null when no info window is open, so ShowInfoWindow chooses between activating the live
        /// window and building a new one.
        /// </summary>
        private InfoView _view;

        /// <summary>
        /// Copies the instance's fields and notifies the bindings, so an open or reopened window
        /// shows fresh values; a null instance throws here.
        /// </summary>
        public void ShowInfoWindow(EmulationInstance instance) {
            SetInstance(instance);

            if (_view == null) {
                _view = new InfoView {
                                         DataContext = this,
                                         WindowStartupLocation = WindowStartupLocation.CenterScreen,
                                         Icon = Resources.ICON_GoPxL_Emulator.ToImageSource()
                                     };
                // Lets this modeless WPF window receive keyboard input correctly when it is opened
                // from a Windows Forms message loop.
                ElementHost.EnableModelessKeyboardInterop(_view);
                _view.ClosedEvent += delegate(object sender, EventArgs e) {
                                         _view = null;
                                     };
                _view.Show();
            }
            else {
                _view.Activate();
            }

        }

        public void Close() {
            _view?.Close();
            _view = null;
        }

        /// <summary>
        /// These properties raise no change notice themselves; SetInstance raises one for all of
        /// them.
        /// </summary>
        public string Title { get; set; }
        public string Description { get; set; }
        public string AppType { get; set; }
        public string AppId { get; set; }
        public string OriginalAppId { get; set; }
        public string Version { get; set; }

        private void SetInstance(EmulationInstance instance) {
            Title = instance.AppConfig.Title;
            Description = instance.Description;
            AppType = instance.AppType;
            AppId = instance.AppConfig.ApplicationId;
            OriginalAppId = instance.OriginalAppId;
            // Version is converted with its own ToString. A null AppConfig or Version throws
            // partway through, before any change notice is raised.
            Version = instance.Version.ToString();
            // An empty property name tells WPF bindings that every property changed, so all six
            // plain properties refresh at once.
            OnPropertyChanged(string.Empty);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
