using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit.PropertyGrid;

namespace SyreTra
{
    /// <summary>
    /// Edits the scenes and sequences of the sequence file: a tree of both and a property grid for
    /// the selected item (SceneDefinitionViewModel).
    /// </summary>
    public partial class SceneDefinitionWindow : Window
    {
        SceneDefinitionViewModel _vm;
        Evvarix.SyreTra _p;

        /// <summary>
        /// Creates the window over a new SceneDefinitionViewModel of the given client; the flags show
        /// the scenes' and the sequences' branch of the tree.
        /// </summary>
        public SceneDefinitionWindow(Evvarix.SyreTra p, bool showScenes, bool showSequences)
        {
            InitializeComponent();
            _p = p;
            _vm = new SceneDefinitionViewModel(p) { tviScenes = tviScenes, tviSequences = tviSequences, CloseAction = Close };
            tviScenes.Visibility = showScenes ? Visibility.Visible : Visibility.Collapsed;
            tviSequences.Visibility = showSequences ? Visibility.Visible : Visibility.Collapsed;
            DataContext = _vm;
            // A file opened in the editor comes with new scene and sequence lists of the player: the tree takes them up.
            _vm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "ActualFileName")
                    foreach (TreeViewItem t in new[] { tviScenes, tviSequences })
                        t.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateTarget();
            };
        }

        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            _vm.OnSelectedItemChanged(e.NewValue);
        }

        private void Grid_PreparePropertyItem(object sender, PropertyItemEventArgs e)
        {
            _vm.PreparePropertyItem_Settings(sender, e);
        }

        /// <summary>
        /// Offers to save unsaved changes; No gives the player its file back, Cancel keeps the window open.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!_vm.HasChanged)
                return;
            MessageBoxResult r = MessageBox.Show(Properties.Resources.SaveChanges, Properties.Resources.Question, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Yes)
                _vm.SaveFile();
            else if (r == MessageBoxResult.No)
                _p.Player.Load(_p.Player.SequenceFile, false);
            e.Cancel = r == MessageBoxResult.Cancel;
        }
    }
}
