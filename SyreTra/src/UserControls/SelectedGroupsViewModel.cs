using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using MvvmFoundation.Wpf;
using PILEDControl;

namespace SyreTra.UserControls
{
    /// <summary>
    /// View model of SelectGroupsWindow: splits the gateway's groups into those in AssociatedGroups and
    /// the others; the buttons move a group between them by editing AssociatedGroups in place.
    /// </summary>
    public class SelectedGroupsViewModel : ObservableObject
    {
        #region Fields
        ColorControlDeviceGroups _ccd;
        IList<int> _associatedGroups = new List<int>();
        #endregion

        #region Constructors
        /// <summary>
        /// Creates the view model without gateway; Ccd is set later.
        /// </summary>
        public SelectedGroupsViewModel()
        {
        }

        /// <summary>
        /// Creates the view model over the groups of the given gateway.
        /// </summary>
        public SelectedGroupsViewModel(ColorControlDeviceGroups c)
        {
            _ccd = c;
        }
        #endregion

        #region Properties
        /// <summary>
        /// The gateway whose groups are shown.
        /// </summary>
        public ColorControlDeviceGroups Ccd
        {
            get { return _ccd; }
            set { _ccd = value; RaiseLists(); }
        }

        /// <summary>
        /// The ids of the selected groups; this list object itself is changed by the buttons.
        /// </summary>
        public IList<int> AssociatedGroups
        {
            get { return _associatedGroups; }
            set { _associatedGroups = value ?? new List<int>(); RaiseLists(); }
        }

        /// <summary>
        /// The gateway's groups that are not selected, by id.
        /// </summary>
        public IEnumerable<Group> AllGroups => Groups.Where(g => !_associatedGroups.Contains(g.ID));

        /// <summary>
        /// The gateway's groups that are selected, by id.
        /// </summary>
        public IEnumerable<Group> SelectedGroups => Groups.Where(g => _associatedGroups.Contains(g.ID));
        #endregion

        #region Commands
        /// <summary>
        /// Selects the group given as parameter.
        /// </summary>
        public ICommand AddGroupCommand => new RelayCommand<Group>(g => { _associatedGroups.Add(g.ID); RaiseLists(); }, g => g != null);

        /// <summary>
        /// Deselects the group given as parameter.
        /// </summary>
        public ICommand RemoveGroupCommand => new RelayCommand<Group>(g => { _associatedGroups.Remove(g.ID); RaiseLists(); }, g => g != null);
        #endregion

        #region Methods
        IEnumerable<Group> Groups => _ccd == null ? Enumerable.Empty<Group>() : _ccd.Groups.Values.OrderBy(g => g.ID).ToList();

        void RaiseLists()
        {
            RaisePropertyChanged("AllGroups");
            RaisePropertyChanged("SelectedGroups");
        }
        #endregion
    }
}
