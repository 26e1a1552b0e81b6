/*
 * A property window that closes when Escape is pressed and moves itself every time it is
 * activated. The caller sets ShowAtActualPosition before showing it. The window then opens either
 * at the mouse pointer or near the bottom-right corner of the work area.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SyreTra.UserControls
{
    /// <summary>
    /// Interaction logic for ImageCaptureTaskPropertyWindow.xaml
    /// </summary>
    public partial class ImageCaptureTaskPropertyWindow : Window
    {
        /// <summary>
        /// Read on every activation, so changing it while the window is open affects where the
        /// window jumps next.
        /// </summary>
        public bool ShowAtActualPosition;
        public ImageCaptureTaskPropertyWindow()
        {
            InitializeComponent();
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
                this.Close();
        }

        /// <summary>
        /// Runs on each activation, not only the first showing. The window therefore snaps back to
        /// its chosen spot whenever it regains focus.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            if (ShowAtActualPosition) {
                // The pointer position is taken relative to the main window, then turned into
                // screen coordinates for Top and Left.
                System.Windows.Point p = System.Windows.Input.Mouse.GetPosition(System.Windows.Application.Current.MainWindow);
                System.Windows.Point screenPosition = System.Windows.Application.Current.MainWindow.PointToScreen(p);

                this.Top = screenPosition.Y;
                this.Left = screenPosition.X;
            }
            else {
                // Leaves a 10-unit gap above the work area's bottom. For example, a height of 1040
                // and an ActualHeight of 300 give Top = 730.
                this.Top = System.Windows.SystemParameters.WorkArea.Height - this.ActualHeight - 10;
                this.Left = System.Windows.SystemParameters.WorkArea.Width - this.ActualWidth;
            }            
        }
    }
}
