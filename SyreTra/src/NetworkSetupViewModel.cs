/*
 * Drives a five-step setup wizard that lists the lights and groups of the assigned color control
 * device and edits group membership through it. Assigning syreTra picks _ccd, subscribes to the
 * SyreTra object's change events and chooses the step texts; PropertyChangedHandler then turns
 * AssociationPermit and LightsChanged events into binding refreshes. Each command getter wraps one
 * private method, and most of those methods act on two shared selections, _currentDevice and
 * _currentGroup, which drag and drop also overwrite. Long scans run in Task.Run bodies that stop
 * at their next check of _isClosing, and CloseWindow sets that flag, saves devices and groups, and
 * then detaches from syreTra.
 */
using GongSolutions.Wpf.DragDrop;
using Evvarix;
using Evvarix.Helpers;
using Microsoft.Win32;
using MvvmFoundation.Wpf;
using SyreTra.Properties;
using PILEDControl;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Management;
using System.Diagnostics;

namespace SyreTra
{
    /// <summary>
    /// View model for the setup wizard. It works only when the assigned color control device is a
    /// ColorControlDeviceGroups; most members read _ccd without a null check, so syreTra must
    /// be set before the view binds.
    /// </summary>
    class NetworkSetupViewModel : ObservableObject, IDropTarget
    {
        #region Public Properties

        #region Public Action CloseAction
        /// <summary>
        /// Invoked directly by CancelCommand and FinishSetup, so the view must assign it before
        /// either can run; invoking an unassigned delegate throws a NullReferenceException.
        /// </summary>
        public Action CloseAction { get; set; }
        #endregion

        #region public string ViewName
        private string _viewName;
        public string ViewName
        {
            get
            {
                return _viewName;
            }

            set
            {
                // Equal values return early, so rebinding the same name raises no notification.
                if (_viewName == value)
                {
                    return;
                }

                _viewName = value;
                RaisePropertyChanged("ViewName");
            }
        }
        #endregion

        #region public List<string> StepSource
        /// <summary>
        /// Filled with five step titles by the constructor; ChangeStep takes its Count as the upper
        /// bound of valid step indexes.
        /// </summary>
        public List<string> _stepSource;
        public List<string> StepSource
        {
            get
            {
                return _stepSource;
            }
        }
        #endregion

        #region private int _selectedStepIndex
        private int _selectedStepIndex;
        public int SelectedStepIndex
        {
            get { return _selectedStepIndex; }
            // The field is written before ChangeStep checks the range, so an index outside 0..4
            // stays stored even though ChangeStep then raises no visibility notifications.
            set
            {
                _selectedStepIndex = value;
                ChangeStep(value);
            }
        }
        #endregion

        #region public bool IsShowNetworkVisible
        public bool IsShowNetworkVisible
        {
            get
            {
                // Raised only by the blanket empty-name notification in the syreTra setter, which
                // is enough because the device type does not change afterwards.
                return _ccd is LTUbisys;
            }
        }
        #endregion

        #region public bool IsReinitializeVisible
        public bool IsReinitializeVisible
        {
            get
            {
                return _ccd is LTLunatone;
            }
        }
        #endregion

        #region public bool isCol1Visible
        /// <summary>
        /// The five isColNVisible getters each match one step index from 0 to 4, so exactly one
        /// column is visible; for example index 2 makes only isCol3Visible true. ChangeStep raises
        /// all five together.
        /// </summary>
        public bool isCol1Visible
        {
            get { return SelectedStepIndex == 0; }
        }

        #endregion

        #region public bool isCol2Visible
        public bool isCol2Visible
        {
            get { return SelectedStepIndex == 1; }
        }
        #endregion

        #region public bool isCol3Visible
        public bool isCol3Visible
        {
            get { return SelectedStepIndex == 2; }
        }
        #endregion

        #region public bool isCol4Visible
        public bool isCol4Visible
        {
            get { return SelectedStepIndex == 3; }
        }
        #endregion

        #region public bool isCol5Visible
        public bool isCol5Visible
        {
            get { return SelectedStepIndex == 4; }
        }
        #endregion

        #region public bool DoDALIReinitialize
        /// <summary>
        /// Read only by OpenNetwork, and only when _ccd is an LTLunatone, where it is passed as the
        /// second PermitJoin argument.
        /// </summary>
        public bool DoDALIReinitialize { get; set; }
        #endregion

        #region public bool IsIdentifyWhenSelected
        /// <summary>
        /// The constructor sets this to true, so picking a light in the list starts identifying it
        /// unless the view turns it off.
        /// </summary>
        public bool IsIdentifyWhenSelected { get; set; }
        #endregion

        #region public DeviceData CurrentDevice
        DeviceData _currentDevice;
        public DeviceData CurrentDevice
        {
            get
            {
                return _currentDevice;
            }
            set
            {
                // The previous light is told to stop (count 0) only while its address is still a
                // key in _ccd.Devices, so a light removed from the dictionary is not addressed
                // again.
                if (_currentDevice != null && _ccd.Devices.ContainsKey(_currentDevice.Address))
                {
                    Identify(_currentDevice.Address, 0);
                }
                // The order matters: the old light is stopped before the field changes and the new
                // one is started after, so moving from light A to light B sends Identify(A, 0) and
                // then Identify(B, 10).
                _currentDevice = value;
                RaisePropertyChanged("CurrentDevice");
                // DeviceInfo has no backing field and reads _currentDevice, so it is refreshed
                // here; code that writes _currentDevice directly, such as Drop or DeleteLight,
                // does not refresh it.
                RaisePropertyChanged("DeviceInfo");
                // GetGroups assigns this property from a worker thread, so with this flag set each
                // light in turn is identified while its groups are read.
                if (IsIdentifyWhenSelected && _currentDevice != null)
                {
                    Identify(_currentDevice.Address, 10);
                }
            }
        }
        #endregion

        #region public string DeviceInfo
        public string DeviceInfo
        {
            get
            {
                if (_currentDevice != null)
                {
                    return _currentDevice.Info;
                }
                else
                {
                    return string.Empty;
                }
            }
        }
        #endregion

        #region public IEnumerable<KeyValuePair<ushort, DeviceData>> Lights
        public IEnumerable<KeyValuePair<ushort, DeviceData>> Lights
        {
            get
            {
                // Sorted by DeviceData.Nr, not by the address key. The query is deferred, so each
                // binding refresh enumerates the live dictionary again.
                return from d in _ccd.Devices orderby d.Value.Nr select d;
            }
        }
        #endregion

        #region public IEnumerable<KeyValuePair<ushort, Group>> Groups
        public IEnumerable<KeyValuePair<ushort, Group>> Groups
        {
            get
            {
                return from g in _ccd.Groups orderby g.Key select g;
            }
        }
        #endregion

        #region public IEnumerable<KeyValuePair<ushort, DeviceData>> SelectedLights
        /// <summary>
        /// Null means no advanced selection is active; AdvancedSelection sets it from the dialog
        /// result or resets it to null.
        /// </summary>
        ObservableConcurrentDictionary<ushort, DeviceData> _selectedLights;
        public IEnumerable<KeyValuePair<ushort, DeviceData>> SelectedLights
        {
            get
            {
                if (_selectedLights != null)
                {
                    return from d in _selectedLights orderby d.Value.Nr select d;
                }
                else
                {
                    // With no advanced selection the list falls back to every device, so it shows
                    // the same lights as Lights.
                    return from d in _ccd.Devices orderby d.Value.Nr select d;
                }
            }
        }
        #endregion

        #region public IEnumerable<KeyValuePair<ushort, DeviceData>> LightsInGroup
        public IEnumerable<KeyValuePair<ushort, DeviceData>> LightsInGroup
        {
            get
            {
                // Returns null, not an empty sequence, while no group is selected.
                if (_currentGroup != null)
                {
                    // Membership is taken from each device's own Groups list, not from
                    // Group.Devices, and results are sorted by address; for group ID 3 the list
                    // shows every device whose Groups contains 3.
                    return from d in _ccd.Devices
                           where d.Value.Groups.Contains(_currentGroup.ID)
                           orderby d.Key ascending
                           select d;
                }
                else
                {
                    return null;
                }
            }
        }
        #endregion

        #region public IEnumerable<KeyValuePair<ushort, Group>> GroupsWithoutBroadcast
        public IEnumerable<KeyValuePair<ushort, Group>> GroupsWithoutBroadcast
        {
            get
            {
                // For an LTUbisys the filter drops only key 0xFFFF, since every ushort key is at
                // least 0; for keys {1, 5, 0xFFFF} the result is {1, 5}. Other devices drop
                // whatever key equals their Broadcast_Address.
                if (_ccd is LTUbisys)
                {
                    return from d in _ccd.Groups
                           where d.Key >= 0 && d.Key < 0xFFFF
                           orderby d.Key
                           select d;
                }
                else
                {
                    return from d in _ccd.Groups
                           where d.Key != _ccd.Broadcast_Address
                           orderby d.Key
                           select d;
                }
            }
        }
        #endregion

        #region public Group CurrentGroup
        Group _currentGroup;
        public Group CurrentGroup
        {
            get
            {
                return _currentGroup;
            }
            set
            {
                // There is no equality check, so assigning the same group again still raises every
                // group-dependent notification through RaiseGroupChanged.
                _currentGroup = value;
                RaiseGroupChanged();
            }
        }
        #endregion

        #region public ushort NewGroupID
        /// <summary>
        /// NewGroupID and NewGroupName are bound inputs read only by CreateGroup; an existing ID
        /// renames that group instead of creating one.
        /// </summary>
        public ushort NewGroupID { get; set; }
        #endregion

        #region public string NewGroupName
        public string NewGroupName { get; set; }
        #endregion

        #region public bool IsNetworkOpen
        public bool IsNetworkOpen
        {
            get
            {
                // Raised only by the blanket notification in the syreTra setter;
                // PropertyChangedHandler raises IsBusy and TextButtonOpenNetwork on permit changes
                // but not this name.
                return _ccd.AssociationPermit;
            }
        }
        #endregion

        #region public string TextButtonOpenNetwork
        public string TextButtonOpenNetwork
        {
            get
            {
                // Four outcomes: an LTUbisys shows open or close network texts, any other device
                // shows start or stop addressing texts, each chosen by the current
                // AssociationPermit.
                if (_ccd is LTUbisys)
                {
                    if (!_ccd.AssociationPermit)
                    {
                        return Resources.OpenNetwork;
                    }
                    else
                    {
                        return Resources.CloseNetwork;
                    }
                }
                else
                {
                    if (!_ccd.AssociationPermit)
                    {
                        return Resources.StartAddressing;
                    }
                    else
                    {
                        return Resources.StopAddressing;
                    }
                }
            }
        }
        #endregion

        #region public bool IsBusy
        bool _isBusy;
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            // The setter always raises, and it is also called inside Task.Run bodies, so these
            // notifications can come from a thread-pool thread.
            private set
            {
                _isBusy = value;
                RaisePropertyChanged("IsBusy");
            }
        }
        #endregion

        #region public double FontSize
        /// <summary>
        /// Starts from the SyreTra/FontSize setting with a default of 14 and is passed on to the
        /// advanced selection dialog.
        /// </summary>
        double _fontSize;
        public double FontSize
        {
            get
            {
                return _fontSize;
            }
            set
            {
                if (_fontSize != value)
                {
                    _fontSize = value;
                    RaisePropertyChanged("FontSize");
                }
            }
        }
        #endregion

        #region public ushort NetworkShortAddress
        public ushort NetworkShortAddress
        {
            get
            {
                // Returns the LTUbisys PANID, or 0 for any other device type;
                // DisplayZigbeeNetworks raises it after the network dialog reports a change.
                if (_ccd is LTUbisys)
                {
                    return (_ccd as LTUbisys).PANID;
                }
                else
                {
                    return 0;
                }
            }
        }
        #endregion

        #region public ushort USBStickShortAddress
        public ushort USBStickShortAddress
        {
            get
            {
                if (_ccd is LTUbisys)
                {
                    // Returns 0 for every device type other than LTUbisys.
                    return (_ccd as LTUbisys).USBStickShortAddress;
                }
                else
                {
                    return 0;
                }
            }
        }
        #endregion

        #region public bool IsZigbee
        public bool IsZigbee
        {
            get
            {
                // Same test as IsShowNetworkVisible; both are true only for an LTUbisys.
                return _ccd is LTUbisys;
            }
        }
        #endregion

        #region public int ListboxWidth
        private int _listboxWidth;
        public int ListboxWidth
        {
            get
            {
                return _listboxWidth;
            }
            set
            {
                // The three width setters are independent, so changing ListboxWidth or
                // GroupboxWidth later does not recompute TotalWidth.
                _listboxWidth = value;
                RaisePropertyChanged("ListboxWidth");
            }
        }
        #endregion

        #region public int GroupboxWidth
        private int _groupboxWidth;
        public int GroupboxWidth
        {
            get
            {
                return _groupboxWidth;
            }
            set
            {
                _groupboxWidth = value;
                RaisePropertyChanged("GroupboxWidth");
            }
        }
        #endregion

        #region public int TotalWidth
        private int _totalWidth;
        public int TotalWidth
        {
            get
            {
                return _totalWidth;
            }
            set
            {
                _totalWidth = value;
                RaisePropertyChanged("TotalWidth");
            }
        }
        #endregion

        #region LongDescriptions
        /// <summary>
        /// These five auto-properties do not notify on their own; ChangeLongDescription sets them
        /// and raises all five, and they stay null until syreTra is assigned a
        /// ColorControlDeviceGroups device.
        /// </summary>
        public string Step1DescLong { get; set; }
        public string Step2DescLong { get; set; }
        public string Step3DescLong { get; set; }
        public string Step4DescLong { get; set; }
        public string Step5DescLong { get; set; }
        #endregion
        #endregion

        #region Private Fields
        private Logger _log;
        /// <summary>
        /// Stays null when the assigned device is not a ColorControlDeviceGroups, and the syreTra
        /// setter never clears it, so it still refers to the device after CloseWindow.
        /// </summary>
        private ColorControlDeviceGroups _ccd;
        private Evvarix.SyreTra _syreTra;
        /// <summary>
        /// Volatile because CloseWindow sets it on the UI thread while the loops in GetGroups and
        /// RefreshLights read it on worker threads.
        /// </summary>
        private volatile bool _isClosing;
        #endregion

        #region public SyreTra syreTra
        public Evvarix.SyreTra syreTra
        {
            get
            {
                return _syreTra;
            }

            set
            {
                // The null branch removes the handler from the instance being replaced, which is
                // how CloseWindow detaches; a non-null value is subscribed each time it is
                // assigned, so assign each instance once.
                if (value == null)
                    _syreTra.PropertyChanged -= PropertyChangedHandler;

                _syreTra = value;
                // The handler is attached only when the device has group support, so for other
                // device types no permit or light events reach this view model.
                if (_syreTra != null && _syreTra.AssignedColorControlDevice is ColorControlDeviceGroups)
                {
                    _ccd = _syreTra.AssignedColorControlDevice as ColorControlDeviceGroups;
                    _syreTra.PropertyChanged += PropertyChangedHandler;
                    ChangeLongDescription();
                }
                // The window binds before syreTra is set: every value read through it is new now.
                RaisePropertyChanged(string.Empty);
            }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Sets only local defaults; no device is touched here because _ccd is not available until
        /// syreTra is assigned.
        /// </summary>
        public NetworkSetupViewModel()
        {
            _log = Logger.GetInstance();
            _log.Debug("Starting Network Setup");
            // The same setting key and default are read again by DisplayPropertiesWindow for its
            // dialog.
            _fontSize = Evvarix.Helpers.Settings.GetInstance().Read<double>("SyreTra", "FontSize", 14);
            _stepSource = new List<string>(4);
            _stepSource.Add(Resources.Step1);
            _stepSource.Add(Resources.Step2);
            _stepSource.Add(Resources.Step3);
            _stepSource.Add(Resources.Step4);
            _stepSource.Add(Resources.Step5);

            _selectedStepIndex = 0;

            _groupboxWidth = 400;
            _listboxWidth = 350;
            // With the defaults this gives 400 + 350 + 40 = 790.
            _totalWidth = _groupboxWidth + _listboxWidth + 40;

            _isClosing = false;

            _isBusy = false;
            IsIdentifyWhenSelected = true;
            DoDALIReinitialize = false;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Reacts to names raised by the SyreTra object, yet reads the permit from _ccd, so it
        /// depends on SyreTra raising "AssociationPermit" and "LightsChanged"; other names are
        /// ignored.
        /// </summary>
        void PropertyChangedHandler(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "AssociationPermit")
            {
                // IsBusy mirrors the permit, so the view stays busy for the whole time association
                // is open and clears when the permit is withdrawn.
                if (_ccd.AssociationPermit)
                {
                    IsBusy = true;
                }
                else
                {
                    IsBusy = false;
                }
                _log.Debug(string.Format("Association Permit:{0}", _ccd.AssociationPermit));
                RaisePropertyChanged("TextButtonOpenNetwork");
            }
            else if (args.PropertyName == "LightsChanged")
            {
                RaiseLightsChanged();
            }
        }

        void ChangeLongDescription()
        {
            // The LTUbisys branch and the fallback branch pick the same resource texts; only an
            // LTLunatone gets the DALI variants.
            if (_ccd is LTUbisys)
            {
                Step1DescLong = Resources.Step1DescLong;
                Step2DescLong = Resources.Step2DescLong;
                Step3DescLong = Resources.Step3DescLong;
                Step4DescLong = Resources.Step4DescLong;
                Step5DescLong = Resources.Step5DescLong;
            }
            else if (_ccd is LTLunatone)
            {
                Step1DescLong = Resources.Step1DescLongDALI;
                Step2DescLong = Resources.Step2DescLongDALI;
                Step3DescLong = Resources.Step3DescLongDALI;
                Step4DescLong = Resources.Step4DescLongDALI;
                Step5DescLong = Resources.Step5DescLongDALI;
            }
            else
            {
                Step1DescLong = Resources.Step1DescLong;
                Step2DescLong = Resources.Step2DescLong;
                Step3DescLong = Resources.Step3DescLong;
                Step4DescLong = Resources.Step4DescLong;
                Step5DescLong = Resources.Step5DescLong;
            }
            RaisePropertyChanged("Step1DescLong");
            RaisePropertyChanged("Step2DescLong");
            RaisePropertyChanged("Step3DescLong");
            RaisePropertyChanged("Step4DescLong");
            RaisePropertyChanged("Step5DescLong");
        }
        #endregion

        #region public Methods

        public void ChangeStep(int index)
        {
            // Valid indexes are 0 through Count - 1, that is 0..4; NextCommand on the last step
            // passes 5 and nothing changes.
            if (index >= 0 && index <= _stepSource.Count - 1)
            {
                // detected Identified light -> stop identifying
                if (_currentDevice != null)
                {
                    // Count 0 is what every caller passes to stop identifying, so a light selected
                    // on one step stops before the next step shows.
                    Identify(_currentDevice.Address, 0);
                }
                // Writes the field rather than SelectedStepIndex because that setter calls back
                // into ChangeStep.
                _selectedStepIndex = index;
                RaisePropertyChanged("isCol1Visible");
                RaisePropertyChanged("isCol2Visible");
                RaisePropertyChanged("isCol3Visible");
                RaisePropertyChanged("isCol4Visible");
                RaisePropertyChanged("isCol5Visible");
                RaisePropertyChanged("SelectedStepIndex");
            }
        }

        /// <summary>
        /// Every command getter builds a new RelayCommand on each read and passes no can-execute
        /// predicate, so the bound buttons are not disabled by the view model; the guards live
        /// inside the called methods.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    CloseAction();
                });
            }
        }

        public ICommand NextCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // Reads the field, so the step advances from the last index that ChangeStep
                    // accepted.
                    ChangeStep(_selectedStepIndex + 1);
                });
            }
        }

        public ICommand OpenNetworkCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    OpenNetwork();
                });
            }
        }

        public ICommand CreateGroupCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    CreateGroup();
                });
            }
        }

        public ICommand DeleteGroupCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    DeleteGroup();
                });
            }
        }

        public ICommand FinishCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    FinishSetup();
                });
            }
        }

        public ICommand IdentifyGroupCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    IdentifyGroup();
                });
            }
        }

        public ICommand IdentifyLightCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    IdentifyLight();
                });
            }
        }

        /// <summary>
        /// Does the same as IdentifyLightCommand, identifying the selected light with count 3.
        /// </summary>
        public ICommand LightDblClickCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    IdentifyLight();
                });
            }
        }

        public ICommand AddLightToGroupCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    AddLighttoGroup();
                });
            }
        }

        public ICommand DeleteLightfromGroupCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    DeleteLightfromGroup();
                });
            }
        }

        public ICommand DeleteLightCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    DeleteLight();
                });
            }
        }

        /// <summary>
        /// Unlike DeleteLightfromGroupCommand, the forced variant only edits the in-memory group
        /// and device lists and makes no _ccd call.
        /// </summary>
        public ICommand DeleteLightfromGroupForcedCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    DeleteLightfromGroupForced();
                });
            }
        }

        public ICommand RefreshLightsCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    RefreshLights();
                });
            }
        }

        public ICommand GetGroupsCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    GetGroups();
                });
            }
        }

        public ICommand ReleaseLightfromNetworkCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    ReleaseLightfromNetwork();
                });
            }
        }

        public ICommand ReleaseAllLightsCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    ReleaseAllLights();
                });
            }
        }

        public ICommand DisplayPropertiesCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    DisplayPropertiesWindow();
                });
            }
        }

        public ICommand ShowNetworkCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    DisplayZigbeeNetworks();
                });
            }
        }

        public ICommand AdvancedSelectionCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    AdvancedSelection();
                });
            }
        }

        public ICommand ShowAttributesCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    ShowAttributes();
                });
            }
        }

        public void CloseWindow()
        {
            // Set first so that GetGroups and RefreshLights loops still running on worker threads
            // exit at their next check before anything is saved or detached.
            _isClosing = true;
            _ccd.SaveDevices();
            _ccd.SaveGroups();
            // Goes through the property so its null branch removes PropertyChangedHandler from the
            // SyreTra object; _ccd keeps its reference.
            syreTra = null;
        }

        #endregion

        #region Private ICommand Methods
        void OpenNetwork()
        {
            if (_ccd != null)
            {
                // Toggles the permit: opening passes DoDALIReinitialize only to an LTLunatone,
                // while closing always uses the base PermitJoin(false). The button text and IsBusy
                // change later, when the permit change comes back through PropertyChangedHandler.
                if (!_ccd.AssociationPermit)
                {
                    if (_ccd is LTLunatone)
                    {
                        (_ccd as LTLunatone).PermitJoin(true, DoDALIReinitialize);
                    }
                    else
                    {
                        _ccd.PermitJoin(true);
                    }
                }
                else
                {
                    _ccd.PermitJoin(false);
                }
            }
        }

        void CreateGroup()
        {
            try
            {
                // An existing ID only changes Name on the stored Group object and does not call
                // CreateGroup, and the current group stays as it was. For example, ID 5 named "A"
                // with NewGroupName "B" is simply renamed to "B".
                if (_ccd.Groups.ContainsKey(NewGroupID))
                {
                    _ccd.Groups[NewGroupID].Name = NewGroupName;
                }
                else
                {
                    if (_ccd.CreateGroup(NewGroupID, NewGroupName))
                    {
                        // Stores into the field, not the CurrentGroup property, so
                        // RaiseGroupChanged does not run; the three notifications below refresh
                        // the group lists and the selection instead.
                        _ccd.Groups.TryGetValue(NewGroupID, out _currentGroup);
                    }
                    else
                    {
                        MessageBox.Show(Resources.CouldNotCreateGroup,
                            Resources.Error,
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Error);
                    }
                }
                RaisePropertyChanged("CurrentGroup");
                RaisePropertyChanged("Groups");
                RaisePropertyChanged("GroupsWithoutBroadcast");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,
                            Resources.Error,
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Error);
            }
        }

        void DeleteGroup()
        {
            try
            {
                if (_currentGroup != null)
                {
                    // Only Yes goes on; No and Cancel both leave the group in place.
                    if (MessageBox.Show(Resources.ReallyDeleteGroup, Resources.Confirmation, MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // _currentGroup is not cleared afterwards, so it still refers to the
                        // removed group until another group is picked.
                        if (!_ccd.RemoveGroup(_currentGroup.ID))
                        {
                            MessageBox.Show(Resources.CouldNotDeleteGroup,
                                Resources.Error,
                                MessageBoxButton.OKCancel,
                                MessageBoxImage.Error);
                        }
                        RaisePropertyChanged("Groups");
                        RaisePropertyChanged("GroupsWithoutBroadcast");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,
                            Resources.Error,
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Error);
            }
        }

        public void IdentifyGroup()
        {
            // A device that does not implement IIdentify makes this a silent no-op, and the group
            // is addressed by its ID in group mode with count 3.
            if (_ccd != null && _ccd is IIdentify)
            {
                if (_currentGroup != null)
                {
                    (_ccd as IIdentify).Identify(_currentGroup.ID, 3, DestinationMode.GroupAdress);
                }
            }
        }

        public void IdentifyLight()
        {
            if (_currentDevice != null)
            {
                // Explicit identify uses count 3, while selecting a light uses 10 and stopping
                // uses 0.
                Identify(_currentDevice.Address, 3);
            }
        }

        public void Identify(ushort address, int cnt)
        {
            // Every single-light identify call goes through here in short-address mode; without
            // IIdentify the call does nothing.
            if (_ccd != null && _ccd is IIdentify)
            {
                (_ccd as IIdentify).Identify(address, cnt, DestinationMode.ShortAdress);
            }
        }

        void DeleteLightfromGroup()
        {
            if (_currentGroup != null)
            {
                if (_currentDevice != null)
                {
                    // The group list is refreshed only when the device layer reports success, and
                    // the refresh runs 500 ms later on a thread-pool continuation rather than
                    // right away.
                    if (_ccd.RemoveFromGroup(_currentDevice.Address, _currentGroup.ID))
                    {
                        Task.Delay(500).ContinueWith((t) =>
                        {
                            RaisePropertyChanged("LightsInGroup");
                        });
                    }
                }
            }
        }

        void AddLighttoGroup()
        {
            if (_currentGroup != null)
            {
                if (_currentDevice != null)
                {
                    // The broadcast group is skipped, matching DragOver, which sets no drop effect
                    // for that group.
                    if (_currentGroup.ID != _ccd.Broadcast_Address)
                    {
                        // Passes the group's ShortName along with the IDs; Drop calls this once
                        // for each dropped light.
                        if (_ccd.AddToGroup(_currentDevice.Address, _currentGroup.ID, _currentGroup.ShortName))
                        {
                            Task.Delay(500).ContinueWith((t) =>
                            {
                                RaisePropertyChanged("LightsInGroup");
                            });
                        }
                    }
                }
            }
        }

        void DeleteLightfromGroupForced()
        {
            if (_currentGroup != null)
            {
                if (_currentDevice != null)
                {
                    if (MessageBox.Show(Resources.ReallyDeleteDeviceFromGroup, Resources.Confirmation, MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // Both sides of the link are edited locally. LightsInGroup filters on the
                        // device's Groups list, so the refresh is scheduled only when that list
                        // actually held the group ID.
                        _currentGroup.Devices.Remove(_currentDevice.Address);
                        if (_currentDevice.Groups.Remove(_currentGroup.ID))
                        {
                            Task.Delay(500).ContinueWith((t) =>
                            {
                                RaisePropertyChanged("LightsInGroup");
                            });
                        }
                    }
                }
            }
        }

        void GetGroups()
        {
            Task.Run(() =>
            {
                // Runs on a worker thread, so the IsBusy and CurrentDevice notifications below
                // come from that thread.
                IsBusy = true;
                foreach (KeyValuePair<ushort, DeviceData> d in _ccd.Devices)
                {
                    // Assigning through the property stops identifying the previous light and,
                    // with IsIdentifyWhenSelected, starts identifying this one, so the user sees
                    // which light is being read.
                    CurrentDevice = d.Value;
                    // An early return skips the IsBusy reset below, so the flag stays true when
                    // the window is closing.
                    if (_isClosing)
                        return;
                    // Each light waits 200 ms before its groups are requested, so ten lights take
                    // at least 2 seconds.
                    Thread.Sleep(200);
                    _ccd.GetGroups(d.Key);
                }
                IsBusy = false;
            });
        }

        void doGetGroups()
        {
        }

        void DeleteLight()
        {
            if (_currentDevice != null)
            {
                if (MessageBox.Show(Resources.ReallyDeleteLight, Resources.Confirmation, MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Works only on the in-memory collections: the device is removed from
                    // _ccd.Devices and then its address is scrubbed from every group's Devices.
                    // ReleaseLightfromNetwork is the path that calls the device layer.
                    if (_ccd.Devices.TryRemove(_currentDevice.Address, out _))
                    {
                        foreach (var g in _ccd.Groups)
                        {
                            g.Value.Devices.Remove(_currentDevice.Address);
                        }
                        // Clears the field without the setter, so no stop-identify call or
                        // CurrentDevice notification is raised.
                        _currentDevice = null;
                        Task.Delay(500).ContinueWith((t) =>
                        {
                            RaiseLightsChanged();
                        });
                    }
                }
            }
        }

        void RefreshLights()
        {
            Task.Run(() =>
            {
                IsBusy = true;
                // Each device type refreshes its own way; a type that matches none of the three
                // branches is only saved and re-listed.
                if (_ccd is LTUbisys)
                {
                    (_ccd as LTUbisys).ScanAllNeighbours();
                    // The LTUbisys path reads attribute 5 of the ColorControlServer cluster for
                    // every known device once the neighbour scan has returned.
                    foreach (KeyValuePair<ushort, DeviceData> d in _ccd.Devices)
                    {
                        if (_isClosing)
                        {
                            // Returning here skips the save and leaves IsBusy true, the same as
                            // the exit in GetGroups.
                            return;
                        }
                        (_ccd as LTUbisys).ReadAttributes(d.Key,
                            Ubisys.CLUSTER_ID.ColorControlServer,
                            new List<int> { 5 }
                            );
                    }
                }
                else if (_ccd is NeoLink)
                {
                    (_ccd as NeoLink).GetNetworkState();
                }
                else if (_ccd is LTLunatone)
                {
                    (_ccd as LTLunatone).GetNetworkState(-1);
                }
                // Devices and groups are saved before the lists refresh, and DisplayZigbeeNetworks
                // also reaches this path after a network change.
                _ccd.SaveDevices();
                _ccd.SaveGroups();
                Task.Delay(500).ContinueWith((t) =>
                {
                    RaiseLightsChanged();
                });
                // Goes through the setter, so the last selected light is told to stop identifying.
                CurrentDevice = null;
                IsBusy = false;
            });
        }

        async void ReleaseLightfromNetwork()
        {
            if (_ccd != null)
            {
                if (_currentDevice != null)
                {
                    if (MessageBox.Show(Resources.ReleaseOne, Resources.Confirmation, MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        IsBusy = true;
                        // The lambda reads _currentDevice when it runs on the worker thread, not
                        // when the user confirmed, and the await brings the rest of the method
                        // back to the calling thread.
                        await Task.Run(() =>
                        {
                            _ccd.ReleaseDevice(_currentDevice.Address);
                        });
                        IsBusy = false;
                        // The selection is cleared without raising CurrentDevice or the light
                        // lists.
                        _currentDevice = null;
                    }
                }
            }
        }

        async void ReleaseAllLights()
        {
            if (_ccd != null)
            {
                // Only Yes releases; No and Cancel leave every light in place.
                if (MessageBox.Show(Resources.ReleaseALL2, Resources.Confirmation, MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    IsBusy = true;
                    await Task.Run(() =>
                    {
                        _ccd.ReleaseAllDevices();
                    });
                    IsBusy = false;
                    // Runs after the await, back on the thread that invoked the command, so the
                    // lists are re-read once the release has finished.
                    RaiseLightsChanged();
                }
            }
        }

        void FinishSetup()
        {
            if (_ccd != null)
            {
                if (_currentGroup != null)
                {
                    // Replaces the whole list with the chosen group, so groupids {2, 7} with
                    // current group 4 becomes {4}; with no group selected the list is left
                    // unchanged.
                    _syreTra.groupids.Clear();
                    _syreTra.groupids.Add(_currentGroup.ID);
                }
            }
            CloseAction();
        }

        public void DisplayPropertiesWindow()
        {
            try
            {
                if (_currentDevice != null)
                {
                    LightPropertyWindow dialog = new LightPropertyWindow(_currentDevice, _ccd);
                    // Reads the stored setting again instead of this view model's FontSize, so a
                    // FontSize changed through the binding is not used here.
                    dialog.FontSize = Evvarix.Helpers.Settings.GetInstance().Read<double>("SyreTra", "FontSize", 14);
                    dialog.ShowDialog();
                    // Runs after the modal dialog closes, so the lists show any changes made to
                    // the light.
                    RaiseLightsChanged();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,
                            Resources.Error,
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Error);
            }
        }

        private void DisplayZigbeeNetworks()
        {
            try
            {
                if (_ccd != null && _ccd is LTUbisys)
                {
                    ZigbeeNetworksWindow olw = new ZigbeeNetworksWindow(_ccd as LTUbisys);
                    olw.ShowDialog();
                    // Also refreshes when ExtendedPANID is 0, even if the dialog reports no
                    // change.
                    if (olw.HasNetworkChanged || (_ccd as LTUbisys).ExtendedPANID == 0)
                    {
                        RaisePropertyChanged("NetworkShortAddress");
                        RefreshLights();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,
                            Resources.Error,
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Error);
            }
        }

        private void AdvancedSelection()
        {
            try
            {
                ExtendedGroupWindow egw = new ExtendedGroupWindow(_syreTra);
                egw.FontSize = FontSize;
                egw.ShowDialog();
                // Assumes the dialog's DataContext is an ExtendedGroupViewModel. A false Result
                // resets the selection to null, so SelectedLights falls back to every device.
                if ((egw.DataContext as ExtendedGroupViewModel).Result)
                {
                    _selectedLights = (egw.DataContext as ExtendedGroupViewModel).SelectedLights;
                }
                else
                {
                    _selectedLights = null;
                }
                RaisePropertyChanged("SelectedLights");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,
                            Resources.Error,
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Error);
            }
        }

        private void ShowAttributes()
        {
            try
            {
                bool bFound = false;
                if ((_ccd is LTUbisys) && _currentDevice != null)
                {
                    // Attribute windows are not modal, so any open window for this short address
                    // is refreshed instead of opening a second one.
                    foreach (Window wnd in Application.Current.Windows)
                    {
                        if ((wnd is ZigbeeAttributesWindow) && (wnd as ZigbeeAttributesWindow).ShortAddress == _currentDevice.Address)
                        {
                            ((wnd as ZigbeeAttributesWindow).DataContext as ZigbeeAttributesViewModel).RefreshAttributes();
                            bFound = true;
                        }
                    }
                    if (!bFound)
                    {
                        ZigbeeAttributesWindow dialog = new ZigbeeAttributesWindow(_ccd as LTUbisys, _currentDevice.Address);
                        // Uses a fixed size of 12 rather than FontSize.
                        dialog.FontSize = 12;
                        dialog.Show();
                    }
                    Task.Delay(500).ContinueWith((t) =>
                    {
                        RaiseLightsChanged();
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,
                            Resources.Error,
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Error);
            }
        }
        #endregion

        #region implementation of interface IDropTarget
        void IDropTarget.DragOver(IDropInfo dropInfo)
        {
            try
            {
                if (dropInfo != null && _currentGroup != null)
                {
                    // The default handler runs first, and the branches below then override the
                    // Effects it set.
                    dropInfo.DestinationText = "???";
                    GongSolutions.Wpf.DragDrop.DragDrop.DefaultDropHandler.DragOver(dropInfo);
                    // ListView derives from ListBox, so this cast also succeeds for lvLights4;
                    // that is why the name, not the type, decides the branch.
                    if ((dropInfo.VisualTarget as ListBox).Name == "lbLightsInGroup")
                    {
                        // Copy into the group list is refused for the broadcast group, matching
                        // the check in AddLighttoGroup.
                        if (_currentGroup.ID != _ccd.Broadcast_Address)
                        {
                            dropInfo.Effects = System.Windows.DragDropEffects.Copy;
                        }
                        else
                        {
                            dropInfo.Effects = System.Windows.DragDropEffects.None;
                        }
                    }
                    else if ((dropInfo.VisualTarget as ListView).Name == "lvLights4")
                    {
                        dropInfo.Effects = System.Windows.DragDropEffects.Move;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,
                            Resources.Error,
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Error);
            }

        }

        void IDropTarget.Drop(IDropInfo dropInfo)
        {
            try
            {
                if (dropInfo != null)
                {
                    // Dropping on the group list adds the lights and dropping on lvLights4 removes
                    // them; both accept a single KeyValuePair or a List of them, and any other
                    // payload is ignored.
                    if ((dropInfo.VisualTarget as ListBox).Name == "lbLightsInGroup")
                    {
                        if (_currentGroup != null)
                        {
                            if (dropInfo.Data is KeyValuePair<ushort, DeviceData>)
                            {
                                // Writes the field directly, so a dropped light is not identified
                                // and CurrentDevice is not raised.
                                _currentDevice = ((KeyValuePair<ushort, DeviceData>)dropInfo.Data).Value;
                                AddLighttoGroup();
                            }
                            else if (dropInfo.Data is List<KeyValuePair<ushort, DeviceData>>)
                            {
                                foreach (var element in dropInfo.Data as List<KeyValuePair<ushort, DeviceData>>)
                                {
                                    // Each pass overwrites _currentDevice, so after a multi-drop
                                    // the last dropped light stays current.
                                    _currentDevice = element.Value;
                                    AddLighttoGroup();
                                }
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                    else if ((dropInfo.VisualTarget as ListView).Name == "lvLights4")
                    {
                        if (_currentGroup != null)
                        {
                            if (dropInfo.Data is KeyValuePair<ushort, DeviceData>)
                            {
                                _currentDevice = ((KeyValuePair<ushort, DeviceData>)dropInfo.Data).Value;
                                DeleteLightfromGroup();
                            }
                            else if (dropInfo.Data is List<KeyValuePair<ushort, DeviceData>>)
                            {
                                // Each element becomes current in turn before its removal call, so
                                // after the loop the last light stays selected.
                                foreach (var element in dropInfo.Data as List<KeyValuePair<ushort, DeviceData>>)
                                {
                                    _currentDevice = element.Value;
                                    DeleteLightfromGroup();
                                }
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,
                            Resources.Error,
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Error);
            }
        }
        #endregion

        #region raise property changed events
        void RaiseGroupChanged()
        {
            RaisePropertyChanged("CurrentGroup");                   //can be dependent on Group Items
            RaisePropertyChanged("CurrentDevice");
            // SelectedLights and LightsInGroup also depend on the selection and the group data, so
            // they are raised with it.
            RaisePropertyChanged("SelectedLights");
            RaisePropertyChanged("LightsInGroup");
        }

        void RaiseLightsChanged()
        {
            // Raised after light and group changes from PropertyChangedHandler and the delayed
            // continuations; the group lists are included because removing a light also edits each
            // group's Devices.
            RaisePropertyChanged("Lights");
            RaisePropertyChanged("SelectedLights");
            RaisePropertyChanged("Groups");
            RaisePropertyChanged("GroupsWithoutBroadcast");
        }
        #endregion
    }
}
