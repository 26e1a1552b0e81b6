using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using MvvmFoundation.Wpf;
using PILEDControl;

namespace SyreTra
{
    /// <summary>
    /// View model of ZigbeeNetworksWindow: lists the Zigbee networks the ubisys stick finds, and joins,
    /// leaves or forms one. HasNetworkChanged tells the network setup to reload its lights.
    /// </summary>
    class ZigbeeNetworksViewModel : ObservableObject
    {
        #region Fields
        LTUbisys _ccd;
        ZigbeeNetwork _selectedNetwork;
        #endregion

        #region Constructor
        /// <summary>
        /// Creates the view model over the given stick.
        /// </summary>
        public ZigbeeNetworksViewModel(LTUbisys ccd)
        {
            _ccd = ccd;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Closes the window.
        /// </summary>
        public Action CloseAction { get; set; }

        /// <summary>
        /// True once a network was joined, left or formed here.
        /// </summary>
        public bool HasNetworkChanged { get; private set; }

        /// <summary>
        /// The networks found by the last scan.
        /// </summary>
        public ObservableCollection<ZigbeeNetwork> Networks { get; } = new ObservableCollection<ZigbeeNetwork>();

        /// <summary>
        /// The network to join.
        /// </summary>
        public ZigbeeNetwork SelectedNetwork
        {
            get { return _selectedNetwork; }
            set { _selectedNetwork = value; RaisePropertyChanged("SelectedNetwork"); }
        }

        /// <summary>
        /// The PAN id of the network the stick is in.
        /// </summary>
        public ushort PANID => _ccd.PANID;
        #endregion

        #region Commands
        /// <summary>
        /// Scans for networks again.
        /// </summary>
        public ICommand RefreshCommand => new RelayCommand(RefreshNetworks);

        /// <summary>
        /// Joins the selected network.
        /// </summary>
        public ICommand JoinCommand => new RelayCommand(() => Changed(_ccd.JoinNetwork(SelectedNetwork)), () => SelectedNetwork != null);

        /// <summary>
        /// Leaves the stick's network.
        /// </summary>
        public ICommand LeaveCommand => new RelayCommand(() => Changed(_ccd.LeaveNetwork()));

        /// <summary>
        /// Forms a new network with the stick as coordinator.
        /// </summary>
        public ICommand FormCommand => new RelayCommand(() => Changed(_ccd.FormNetwork()));

        /// <summary>
        /// Closes the window.
        /// </summary>
        public ICommand OKCommand => new RelayCommand(() => CloseAction?.Invoke());
        #endregion

        #region Methods
        /// <summary>
        /// Lists the networks the stick finds.
        /// </summary>
        public void RefreshNetworks()
        {
            Networks.Clear();
            foreach (ZigbeeNetwork n in _ccd.ScanNetworks())
                Networks.Add(n);
            RaisePropertyChanged("PANID");
        }

        void Changed(bool ok)
        {
            HasNetworkChanged |= ok;
            RefreshNetworks();
        }
        #endregion
    }
}
