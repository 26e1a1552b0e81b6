using System.Windows;
using SyreTra.ViewModel;

namespace SyreTra
{
    /// <summary>
    /// Saves, recalls, views and removes the scenes stored in the lights (SceneSetupViewModel).
    /// </summary>
    public partial class SceneSetupWindow : Window
    {
        /// <summary>
        /// Creates the window over a new SceneSetupViewModel of the given client.
        /// </summary>
        public SceneSetupWindow(Evvarix.SyreTra p)
        {
            InitializeComponent();
            DataContext = new SceneSetupViewModel(p);
        }
    }
}
