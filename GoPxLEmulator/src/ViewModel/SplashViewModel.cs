/*
 * Drives a splash window that binds to this model's progress value and status text.
 * ShowSplashWindow creates the window once and afterwards only activates it, and Close closes it
 * and clears the reference. Both run on the dispatcher given at construction, so callers on other
 * threads can use them. The view's closing is passed on as SplashClosingEvent.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using GoPxLEmulator.Properties;
using GoPxLEmulator.View;
using GoPxLNETCommon.Model;
using NLog;

namespace GoPxLEmulator.ViewModel {
    public class SplashViewModel : INotifyPropertyChanged {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private SplashView _view;
        /// <summary>
        /// Dispatcher the splash window is created on; every creation, activation and close of the
        /// window runs through it.
        /// </summary>
        private readonly Dispatcher _currentDispatcher;
        private int _progressValue;
        private string _progressStatus;

        public SplashViewModel(Dispatcher dispatcher) {
            _currentDispatcher = dispatcher;
        }

        /// <summary>
        /// Raises a change notice on every set, even when the value is unchanged, and does so on
        /// the caller's thread.
        /// </summary>
        public int ProgressValue {
            get => _progressValue;
            set {
                _progressValue = value;
                OnPropertyChanged();
            }
        }

        public string ProgressStatus {
            get => _progressStatus;
            set {
                _progressStatus = value;
                OnPropertyChanged();
            }
        }

        public void ShowSplashWindow() {
            // Invoke blocks the caller until the window has been shown or activated on the
            // dispatcher's thread.
            _currentDispatcher.Invoke(() => {
                                          if (_view == null) {
                                              _view = new SplashView { DataContext = this };
                                              _view.ClosingEvent += OnClosing;
                                              Logger.Info("Displaying emulator splash window.");
                                              _view.Show();
                                          }
                                          else {
                                              _view.Activate();
                                          }
                                      });
        }

        public SplashView View {
            get => _view;
        }

        public void Close() {
            // This check skips dispatching when no window exists. The inner ?. checks again on the
            // dispatcher's thread before closing.
            if (_view == null) return;
            _currentDispatcher.Invoke(() => {
                                          _view?.Close();
                                          _view = null;
                                      });
        }

        private void OnClosing(object sender, EventArgs e) {
            SplashClosingEvent?.Invoke(sender, e);
        }

        public delegate void SplashClosingHandler(object sender, EventArgs e);

        public event SplashClosingHandler SplashClosingEvent;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
