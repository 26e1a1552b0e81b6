/*
 * Code-behind for the network setup window. It creates a NetworkSetupViewModel as DataContext and
 * gives it a close action. It sizes the window and places it at the right edge of the work area.
 * Enter or double-click on three lists is forwarded to view-model actions, and any exception is
 * shown in a message box. It also restricts group ID input to numeric characters and disables the
 * open-network button for five seconds after a click. Every close path runs the view model's
 * CloseWindow.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Management;
using System.Windows.Threading;
using PILEDControl;
using Evvarix.Helpers;

namespace SyreTra
{
    public partial class NetworkSetupWindow : Window
    {
        /// <summary>
        /// Same object as DataContext; the event handlers reach it through a DataContext cast
        /// instead.
        /// </summary>
        NetworkSetupViewModel dc;

        public NetworkSetupWindow()
        {
            InitializeComponent();
            dc = new NetworkSetupViewModel();
            this.DataContext = dc;

            // Only filled in if the view model does not supply its own close action.
            if (dc.CloseAction == null)
            {
                dc.CloseAction = new Action(() => { Close(); });
            }
        }

        /// <summary>
        /// Runs once the window handle exists and before the first layout pass and render.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            (this.DataContext as NetworkSetupViewModel).ViewName = "GridView";
            SetWindowSizeAndPos();
        }

        public void SetWindowSizeAndPos()
        {
            // The list is measured here, since ActualWidth stays zero until the first layout pass.
            lbSteps.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The width adds 20 of padding, and the window adds the group box width plus 40. For
            // example, a desired list width of 180 with GroupboxWidth 400 gives ListboxWidth 200
            // and window width 640.
            dc.ListboxWidth = (int)lbSteps.DesiredSize.Width + 20;
            this.Width = dc.ListboxWidth + dc.GroupboxWidth + 40;
            // Uses the window's current Height, which is not changed here, to sit 10 above the
            // bottom of the work area and flush with its right edge.
            this.Top = SystemParameters.WorkArea.Height - this.Height - 10;
            this.Left = SystemParameters.WorkArea.Width - this.Width;
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs on both showing and hiding, each time resetting the step list to its first
            // entry.
            lbSteps.SelectedIndex = 0;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        private void txtGroupID_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the last character of the composed text is tested, and a non-numeric one
            // cancels the insert. Char.IsNumber also accepts Unicode numerics beyond 0 to 9.
            if (!Char.IsNumber(e.Text, e.Text.Length - 1))
            {
                e.Handled = true;
            }
        }

        private void lbLights1_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter)
                {
                    (this.DataContext as NetworkSetupViewModel).DisplayPropertiesWindow();
                }
            }
            catch (Exception ex)
            {
                // Errors are reported here instead of propagating out of the key handler.
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }
        }

        private void lbLights2_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter)
                {
                    (this.DataContext as NetworkSetupViewModel).IdentifyLight();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }
        }

        private void lbGroups3_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter)
                {
                    (this.DataContext as NetworkSetupViewModel).IdentifyGroup();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }
        }

        private void lbLights1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                (this.DataContext as NetworkSetupViewModel).DisplayPropertiesWindow();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }
        }

        private void lbLights2_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                (this.DataContext as NetworkSetupViewModel).IdentifyLight();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }
        }

        private void lbGroups3_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                (this.DataContext as NetworkSetupViewModel).IdentifyGroup();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing by Escape, the title bar or CloseAction all raise this event, so cleanup in
            // the view model runs once per close.
            dc.CloseWindow();
        }

        private void btnOpenNetwork_Click(object sender, RoutedEventArgs e)
        {
            btnOpenNetwork.IsEnabled = false;
            // The continuation runs on a thread-pool thread, which is why EnableButton has to
            // marshal back to the UI thread.
            Task.Delay(5000).ContinueWith(t => { EnableButton(); });
        }

        private void EnableButton()
        {
            // If current thread is not a Dispatcher thread, then reinvoke this method on Dispatcher thread
            if (!Application.Current.CheckAccess())
            {
                // Invoke is synchronous, and the re-entered call passes the access check and
                // enables the button on the UI thread.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    EnableButton();
                }));
                return;
            }

            // We are in Dispatcher thread, perform operation
            btnOpenNetwork.IsEnabled = true;
        }
    }
}
