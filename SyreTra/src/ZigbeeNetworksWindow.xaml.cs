/*
 * Lists the Zigbee networks known to the given LTUbisys device through ZigbeeNetworksViewModel,
 * refreshing them once the window has loaded. HasNetworkChanged passes the view model's flag on to
 * the caller.
 */
using PILEDControl;
using System.Windows;
using System.Windows.Controls;

namespace SyreTra
{
    public partial class ZigbeeNetworksWindow : Window
    {
        ZigbeeNetworksViewModel vm;

        public bool HasNetworkChanged { get { return vm.HasNetworkChanged; } }

        public ZigbeeNetworksWindow(LTUbisys ccd)
        {
            InitializeComponent();

            vm = new ZigbeeNetworksViewModel(ccd);
            DataContext = vm;

            if (vm.CloseAction == null)
            {
                vm.CloseAction = () =>
                {
                    Close();
                };
            }

            // The window sits at the bottom-right of the work area, 10 pixels above its lower
            // edge.
            Top = SystemParameters.WorkArea.Height - Height - 10;
            Left = SystemParameters.PrimaryScreenWidth - Width;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            vm.RefreshNetworks();
        }
    }
}
