using System.Windows;
using System.Windows.Input;

namespace SyreTra
{
    /// <summary>
    /// Shows the device scenes, scenes, daytime cycle and sequences as covers to start (CoverFlowViewModel),
    /// with a side menu to start, edit or close.
    /// </summary>
    public partial class CoverFlowWindow : Window
    {
        CoverFlowViewModel _vm;

        /// <summary>
        /// Creates the window over a new CoverFlowViewModel of the given client; the flags choose the kinds of covers.
        /// </summary>
        public CoverFlowWindow(Evvarix.SyreTra p, bool showDeviceScenes, bool showScenes, bool showSequences, bool showDTCycle)
        {
            InitializeComponent();
            // The view model fills the window's flow control, so it is created after InitializeComponent.
            _vm = new CoverFlowViewModel(p, flow, showDeviceScenes, showScenes, showSequences, showDTCycle) { Menu = menu, CloseAction = Close };
            DataContext = _vm;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            _vm.DoKeyDown(e.Key);
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            _vm.MenuMousDownClick(int.Parse((string)((FrameworkElement)sender).Tag));
        }
    }
}
