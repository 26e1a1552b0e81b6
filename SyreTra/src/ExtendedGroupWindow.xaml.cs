using System.ComponentModel;
using System.Windows;

namespace SyreTra
{
    /// <summary>
    /// Selects lights by an expression (ExtendedGroupViewModel); the caller reads the view model's
    /// Result and selection after ShowDialog.
    /// </summary>
    public partial class ExtendedGroupWindow : Window
    {
        ExtendedGroupViewModel _vm;
        bool _closedByButton;

        /// <summary>
        /// Creates the window over a new ExtendedGroupViewModel of the given client.
        /// </summary>
        public ExtendedGroupWindow(Evvarix.SyreTra p)
        {
            InitializeComponent();
            _vm = new ExtendedGroupViewModel(p);
            _vm.CloseAction = () => { _closedByButton = true; Close(); };
            DataContext = _vm;
        }

        /// <summary>
        /// Closing through the title bar counts as Cancel, so a checked expression is not applied.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!_closedByButton)
            {
                _vm.CloseAction = () => { };
                _vm.CancelCommand.Execute(null);
            }
        }
    }
}
