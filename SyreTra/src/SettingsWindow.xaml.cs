/*
 * Hosts a settings window bound to a new SettingsViewModel. Whenever its visibility changes, it
 * takes its width from the view model's TotalWidth, docks to the bottom-right of the screen and
 * reselects the first category. Escape closes it, and a chosen sequence file path is passed to the
 * view model.
 */
using Evvarix.Helpers;
using SyreTra.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyreTra
{
    /// <summary>
    /// Interaktionslogik für SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow( )
        {
            InitializeComponent();
            // The other handlers cast DataContext back to SettingsViewModel, so it must stay this
            // type.
            this.DataContext = new SettingsViewModel();
        }

     

        public void SetWindowSizeAndPos()
        {
            this.Width = (DataContext as SettingsViewModel).TotalWidth;
            // Keeps a 10-unit gap above the work area's bottom; e.g. work area 1040, height 400
            // gives Top 630.
            this.Top = System.Windows.SystemParameters.WorkArea.Height - this.Height - 10;
            // Aligns the right edge with the primary screen's right edge.
            this.Left = System.Windows.SystemParameters.PrimaryScreenWidth - this.Width;
        }


        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SetWindowSizeAndPos();
            // Runs on both showing and hiding, so reopening always starts at the first category.
            lbCategories.SelectedIndex = 0;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        private void cbRedshift_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void cbRedshift_Click(object sender, RoutedEventArgs e)
        {
            // Only checking the box can show the notice; unchecking never does.
            if (cbRedshift.IsChecked == true && MyMonitor.isfluxRunning())
                MessageBox.Show("f.lux is active", "Info", MessageBoxButton.OK, MessageBoxImage.Information);

        }

        /// <summary>
        /// Lets the user pick the sequence file; the view model keeps it only when it is a valid
        /// sequence file.
        /// </summary>
        private void btnSequencefile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Sequence files (*.xml)|*.xml", CheckFileExists = true };
            // ShowDialog returns a nullable bool; cancelling leaves the current path untouched.
            if (dlg.ShowDialog(this) == true)
                (DataContext as SettingsViewModel).SequenceFullPath = dlg.FileName;
        }
    }
}
