using System.ComponentModel;
using System.Windows;

namespace SyreTra
{
    /// <summary>
    /// The camera window: picks a camera, shows its frames and saves a snapshot (ImageCaptureViewModel).
    /// </summary>
    public partial class ImageCapture : Window
    {
        ImageCaptureViewModel _vm;

        /// <summary>
        /// Creates the window over a new ImageCaptureViewModel.
        /// </summary>
        public ImageCapture()
        {
            InitializeComponent();
            _vm = new ImageCaptureViewModel { CloseAction = Close };
            DataContext = _vm;
        }

        /// <summary>
        /// Releases the camera.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            _vm.Disconnect();
        }
    }
}
