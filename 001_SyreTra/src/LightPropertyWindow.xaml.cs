using PILEDControl;
using System.Windows;

namespace SyreTra
{
    /// <summary>
    /// Shows and edits one light's name (LightPropertyViewModel); edits go straight to the light.
    /// </summary>
    public partial class LightPropertyWindow : Window
    {
        /// <summary>
        /// Creates the window over a new LightPropertyViewModel of the light and its gateway.
        /// </summary>
        public LightPropertyWindow(DeviceData d, ColorControlDevice ccd)
        {
            InitializeComponent();
            DataContext = new LightPropertyViewModel(d, ccd) { CloseAction = Close };
        }
    }
}
