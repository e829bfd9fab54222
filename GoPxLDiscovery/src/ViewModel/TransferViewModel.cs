using System;
using System.Collections.Generic;
using System.Windows.Input;
using GoPxLDiscovery.View;
using GoPxLNETCommon.Model;
using GoPxLNETCommon.ViewModel;

namespace GoPxLDiscovery.ViewModel
{
    /// <summary>
    /// View model of the transfer window: the user picks the target instance of a transfer.
    /// Completed is raised once: true after the user confirms a target, false when the user
    /// cancels or closes the window.
    /// </summary>
    public class TransferViewModel
    {
        private TransferView _view;
        private bool _confirmed;
        private ICommand _confirmCommand;
        private ICommand _cancelCommand;

        public event CompletedHandler Completed;

        public List<DiscoveryInstance> Instances { get; private set; }

        public DiscoveryInstance SelectedInstance { get; set; }

        public void Initialize(List<DiscoveryInstance> targets)
        {
            Instances = targets;
        }

        /// <summary>
        /// Modal, so the selected source instance cannot change while a target is chosen.
        /// </summary>
        public void ShowTransferView()
        {
            _view = new TransferView { DataContext = this };
            _view.ClosingEvent += OnClosing;
            _view.ShowDialog();
        }

        public ICommand ConfirmCommand
        {
            get
            {
                return _confirmCommand ??
                       (_confirmCommand = new RelayCommand(execute => OnConfirm(), canExecute => SelectedInstance != null));
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                return _cancelCommand ?? (_cancelCommand = new RelayCommand(execute => _view.Close(), canExecute => true));
            }
        }

        private void OnConfirm()
        {
            // Set before Close, so OnClosing does not report a cancel.
            _confirmed = true;
            _view.Close();
            Completed?.Invoke(true);
        }

        private void OnClosing(object sender, EventArgs e)
        {
            if (!_confirmed)
            {
                Completed?.Invoke(false);
            }
        }

        public delegate void CompletedHandler(bool success);
    }
}
