using System.Windows;
using System.Windows.Controls;
using PILEDControl;
using Newtonsoft.Json;
using System.Web.Script.Serialization;
using Evvarix.Helpers;

namespace SyreTra.UserControls
{
    /// <summary>
    /// Interaction logic for SelectGroupsWindow.xaml
    /// </summary>
    public partial class SelectGroupsWindow : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Both lists get the same height so they stay level, and the getter reports only the left
        /// list.
        /// </summary>
        public double ListViewHeight
        {
            get { return lvAllGroups.Height; }
            set
            {
                lvAllGroups.Height = value;
                lvSelectedGroups.Height = value;
            }
        }
        public SelectGroupsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The lists and buttons bind to a SelectedGroupsViewModel built over the given device
        /// groups.
        /// </summary>
        public SelectGroupsWindow(ColorControlDeviceGroups c) : this()
        {
            this.DataContext = new SelectedGroupsViewModel(c);
        }
    }
}
