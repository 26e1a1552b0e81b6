using System.ComponentModel;
using System.Windows;
using ColorPickerControls;
using SyreTra.ViewModel;

namespace SyreTra
{
    /// <summary>
    /// Loads an image (file, drop or camera snapshot) and sends the colour picked in it to the lights
    /// (LoadImageViewModel).
    /// </summary>
    public partial class LoadImageWindow : Window
    {
        LoadImageViewModel _vm;

        /// <summary>
        /// Creates the window over a new LoadImageViewModel; the caller sets its client afterwards.
        /// </summary>
        public LoadImageWindow()
        {
            InitializeComponent();
            _vm = new LoadImageViewModel { _colorPicker = picker, _tbAverage = tbAverage, CloseAction = Close };
            DataContext = _vm;
            // The picked colour becomes the view model's RGB, which computes CCT and xy from it.
            DependencyPropertyDescriptor.FromProperty(ImageColorPicker.SelectedColorProperty, typeof(ImageColorPicker)).AddValueChanged(picker, (s, e) =>
                _vm.rgb = new byte[] { picker.SelectedColor.R, picker.SelectedColor.G, picker.SelectedColor.B });
        }

        /// <summary>
        /// Closes the camera window with this one.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            _vm.ClosePreview();
        }
    }
}
