/*
 * Hosts the task-setup editor: the constructor builds a TaskSetupViewModel around the given
 * SyreTra object, binds it as DataContext, and gives it the tree control and a way to close this
 * window. Tree selection changes go to the view model, and Escape closes the window. Closing with
 * unsaved task changes asks whether to save first.
 */
using PILEDControl;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace SyreTra
{
    /// <summary>
    /// Interaction logic for TaskSetupWindow.xaml
    /// </summary>
    public partial class TaskSetupWindow : Window
    {
        TaskSetupViewModel _vm;

        public TaskSetupWindow(Evvarix.SyreTra p)
        {
            InitializeComponent();

            _vm = new TaskSetupViewModel(p);
            DataContext = _vm;

            _vm.tviTasks = tviTasks;

            // The window installs its close callback only if the view model has none yet, so the
            // view model can close this window.
            if (_vm.CloseAction == null)
            {
                _vm.CloseAction = () =>
                {
                    Close();
                };
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // This places the window flush with the right edge of the primary screen, 10 pixels
            // above its bottom edge, using the full screen size rather than the work area.
            Top = SystemParameters.PrimaryScreenHeight - Height - 10;
            Left = SystemParameters.PrimaryScreenWidth - Width;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is never cancelled here. Yes saves the tasks before the window goes, and No
            // closes without saving.
            if (_vm.Tasks.HasChanged)
            {
                if (MessageBox.Show(SyreTra.Properties.Resources.SaveChanges, SyreTra.Properties.Resources.Question,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _vm.SaveFile();
                }
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void trvTasks_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            _vm.OnSelectedItemChanged(e.NewValue);
        }

        private void _propertyGridGroupData_PreparePropertyItem(object sender, PropertyItemEventArgs e)
        {

        }
    }
}
