/*
 * Same behaviour as the capture-task property window. Escape closes it, and each activation places
 * it at the mouse pointer or at the bottom-right of the work area, depending on
 * ShowAtActualPosition.
 */
using System;
using System.Windows;

namespace SyreTra.UserControls
{
    /// <summary>
    /// Interaction logic for ImageGroupDataPropertyWindow.xaml
    /// </summary>
    public partial class ImageGroupDataPropertyWindow : Window
    {
        /// <summary>
        /// Must be set before Show. Window_Activated reads it each time the window gains focus.
        /// </summary>
        public bool ShowAtActualPosition;
        public ImageGroupDataPropertyWindow()
        {
            InitializeComponent();
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
                this.Close();
        }

        /// <summary>
        /// Fires on every activation, so the window returns to this position whenever it is
        /// refocused.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            if (ShowAtActualPosition) {
                // Mouse coordinates relative to the main window are converted to screen
                // coordinates so they can be used for Top and Left.
                System.Windows.Point p = System.Windows.Input.Mouse.GetPosition(System.Windows.Application.Current.MainWindow);
                System.Windows.Point screenPosition = System.Windows.Application.Current.MainWindow.PointToScreen(p);

                this.Top = screenPosition.Y;
                this.Left = screenPosition.X;
            }
            else {
                // Places the window flush right, 10 units above the work area's bottom edge.
                this.Top = System.Windows.SystemParameters.WorkArea.Height - this.ActualHeight - 10;
                this.Left = System.Windows.SystemParameters.WorkArea.Width - this.ActualWidth;
            }            
        }
    }
}
