/*
 * Drives a five-step setup wizard over a task collection: SelectedStepIndex and ChangeStep choose
 * the step, and the five isColNVisible flags tell the view which column to show. Setting syreTra
 * raises a change for every property. Setting CurrentTask or CurrentImageCaptureGroup pushes the
 * selection into whichever of the user controls are assigned. Commands add and delete tasks and
 * areas, send group numbers to the color control device for identification, open property and
 * preview windows, and load or save the collection as JSON, with errors shown through ErrorText.
 * FinishSetup saves before closing through CloseAction, while CancelCommand closes without saving.
 */
using Microsoft.Win32;
using Evvarix;
using Evvarix.Helpers;
using Newtonsoft.Json;
using SyreTra.UserControls;
using PILEDControl;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.IO;

namespace SyreTra
{
    /// <summary>
    /// View model for the step-by-step setup wizard. Its user controls and syreTra are assigned
    /// from outside after construction.
    /// </summary>
    class TaskSetupWizardViewModel : MvvmFoundation.Wpf.ObservableObject
    {
        private string _errorText;
        private string _viewName;
        #region TaskSetupWizard Parameters
        /// <summary>
        /// Holds the step labels. Its Count sets the upper bound that ChangeStep accepts, so with
        /// five labels the steps run from 0 to 4.
        /// </summary>
        public List<string> _stepSource;
        private int _selectedStepIndex;
        private bool _isBusy;
        private Logger _log;
        /// <summary>
        /// Read from the settings store in the constructor with 14 passed as the default; later
        /// FontSize changes are not written back.
        /// </summary>
        private double _fontSize;
        /// <summary>
        /// The three widths are set once in the constructor, so TotalWidth is 400 + 350 + 40 = 790.
        /// Later changes to ListboxWidth or GroupboxWidth do not recompute it.
        /// </summary>
        private int _listboxWidth;
        private int _groupboxWidth;
        private int _totalWidth;
        /// <summary>
        /// Assigned by the owner. The CurrentTask and CurrentImageCaptureGroup setters skip these
        /// while they are null, but AddTask and the can-execute check of AddTaskCommand read
        /// ucSelectVideoDevice directly, so it must be set before those run.
        /// </summary>
        public UserControls.SelectVideoDevice ucSelectVideoDevice;
        public UserControls.SelectGroupsWindow ucSelectGroupsWindow;
        public UserControls.TimesEditorControl ucTimesEditorControl;

        /// <summary>
        /// This property contains the current selected Task
        /// </summary>
        private TaskBase _currentTask;

        /// <summary>
        /// This property contains the current selected ImageCaptureGroupData
        /// </summary>
        private ImageCaptureGroupData _currentImageCaptureGroup;

        /// <summary>
        /// Set by the syreTra setter only when the assigned device is a ColorControlDeviceGroups.
        /// The identify methods also need it to implement IIdentify.
        /// </summary>
        private PILEDControl.ColorControlDeviceGroups _ccd;

        // use for changed / execute
        Evvarix.SyreTra _p;

        /// <summary>
        /// At most one window of each kind exists at a time. The Closed handlers null these fields,
        /// so the next show creates a new window whose DataContext is the selection at that moment.
        /// </summary>
        UserControls.ImageCaptureTaskPropertyWindow _propWnd;
        UserControls.ImageGroupDataPropertyWindow _propWndGroup;

        #endregion


        #region Ctor

        /// <summary>
        /// Reads settings and fills the step labels and widths. syreTra and the user controls stay
        /// unset here, so nothing that reads Tasks may run until the owner assigns them.
        /// </summary>
        public TaskSetupWizardViewModel()
        {
            _log = Logger.GetInstance();
            _log.Debug("Starting Task Setup");

            _fontSize = Evvarix.Helpers.Settings.GetInstance().Read<double>("SyreTra", "FontSize", 14);

            _stepSource = new List<string>(4);
            _stepSource.Add(SyreTra.Properties.Resources.Step1TaskSetup);
            _stepSource.Add(SyreTra.Properties.Resources.Step2TaskSetup);
            _stepSource.Add(SyreTra.Properties.Resources.Step3TaskSetup);
            _stepSource.Add(SyreTra.Properties.Resources.Step4TaskSetup);
            _stepSource.Add(SyreTra.Properties.Resources.Step5TaskSetup);
            _selectedStepIndex = 0;

            _groupboxWidth = 400;
            _listboxWidth = 350;
            _totalWidth = _groupboxWidth + _listboxWidth + 40;
            _isBusy = false;

            vmSelectedGroupsViewModel = new SelectedGroupsViewModel();
        }
        /// <summary>
        /// Empty; it exists so the syreTra setter can subscribe and later unsubscribe the same
        /// delegate.
        /// </summary>
        private void PropertyChangedHandler(object sender, PropertyChangedEventArgs args)
        {

        }
        #endregion

        #region --- Properties ---
        public Action CloseAction { get; set; }
        /// <summary>
        /// Each assignment opens a modal error box with the fixed caption "Error". The file
        /// methods' catch blocks report through it.
        /// </summary>
        public string ErrorText
        {
            get { return _errorText; }
            set
            {
                _errorText = value;
                MessageBox.Show(_errorText, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Raises only when the value really changes.
        /// </summary>
        public string ViewName
        {
            get { return _viewName; }
            set
            {
                if (_viewName == value)
                {
                    return;
                }
                _viewName = value;
                RaisePropertyChanged("ViewName");
            }
        }
        #endregion
        #region TaskSetupWizard Properties
        public List<string> StepSource
        {
            get { return _stepSource; }
        }
        /// <summary>
        /// The value is stored before ChangeStep checks it. An out-of-range index such as 5 is kept
        /// but raises nothing, leaving every isColNVisible false without the view being told.
        /// </summary>
        public int SelectedStepIndex
        {
            get { return _selectedStepIndex; }
            set
            {
                _selectedStepIndex = value;
                ChangeStep(value);
            }
        }
        /// <summary>
        /// For indexes 0 to 4 exactly one of these is true; ChangeStep raises all five together.
        /// </summary>
        public bool isCol1Visible { get { return SelectedStepIndex == 0; } }
        public bool isCol2Visible { get { return SelectedStepIndex == 1; } }
        public bool isCol3Visible { get { return SelectedStepIndex == 2; } }
        public bool isCol4Visible { get { return SelectedStepIndex == 3; } }
        public bool isCol5Visible { get { return SelectedStepIndex == 4; } }
        /// <summary>
        /// The private setter raises on every assignment, changed or not.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                _isBusy = value;
                RaisePropertyChanged("IsBusy");
            }
        }
        public double FontSize
        {
            get { return _fontSize; }
            set
            {
                if (_fontSize != value)
                {
                    _fontSize = value;
                    RaisePropertyChanged("FontSize");
                }
            }
        }
        public int ListboxWidth
        {
            get { return _listboxWidth; }
            set
            {
                _listboxWidth = value;
                RaisePropertyChanged("ListboxWidth");
            }
        }
        public int GroupboxWidth
        {
            get { return _groupboxWidth; }
            set
            {
                _groupboxWidth = value;
                RaisePropertyChanged("GroupboxWidth");
            }
        }
        public int TotalWidth
        {
            get { return _totalWidth; }
            set
            {
                _totalWidth = value;
                RaisePropertyChanged("TotalWidth");
            }
        }
        /// <summary>
        /// Created once in the constructor, and the private setter keeps it from being replaced
        /// from outside.
        /// </summary>
        public SelectedGroupsViewModel vmSelectedGroupsViewModel { get; private set; }
        #endregion

        /// <summary>
        /// Falls back to a fixed text when syreTra or its Tasks is null; OpenFile raises this name
        /// after loading.
        /// </summary>
        public string ActualFileName
        {
            get
            {
                if (_p != null && _p.Tasks != null)
                {
                    return _p.Tasks.FileName;
                }
                return "No File selected!";
            }
        }
        /// <summary>
        /// Requires syreTra to be set; CloseWindow reads HasChanged through it.
        /// </summary>
        public AsyncTaskCollection Tasks
        {
            get
            {
                return _p.Tasks;
            }
        }
        /// <summary>
        /// Null is ignored, and the change is raised first. For an ImageCaptureTaskBase, the
        /// video-device control is then put in edit mode and given the task, and the times editor
        /// gets it too. Other TaskBase types are only stored.
        /// </summary>
        public TaskBase CurrentTask
        {
            get { return _currentTask; }
            set
            {
                if (value != null)
                {
                    _currentTask = value;
                    RaisePropertyChanged("CurrentTask");

                    if (_currentTask is ImageCaptureTaskBase)
                    {
                        if (ucSelectVideoDevice != null)
                        {
                            ucSelectVideoDevice.AllowEdit = true;
                            ucSelectVideoDevice.Task = _currentTask as ImageCaptureTaskBase;
                        }
                        if (ucTimesEditorControl != null)
                        {
                            ucTimesEditorControl.CurrentTask = _currentTask as ImageCaptureTaskBase;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Null is ignored. When the group-selection control is set, its DataContext must be a
        /// SelectedGroupsViewModel. The group must also have a Parent whose ccd is a
        /// ColorControlDeviceGroups, because that view model receives the parent's device and the
        /// group's Groups list through direct casts.
        /// </summary>
        public ImageCaptureGroupData CurrentImageCaptureGroup
        {
            get { return _currentImageCaptureGroup; }
            set
            {
                if (value != null)
                {
                    _currentImageCaptureGroup = value;
                    if (ucSelectGroupsWindow != null)
                    {
                        (ucSelectGroupsWindow.DataContext as SelectedGroupsViewModel).Ccd = (PILEDControl.ColorControlDeviceGroups)_currentImageCaptureGroup.Parent.ccd;
                        (ucSelectGroupsWindow.DataContext as SelectedGroupsViewModel).AssociatedGroups = _currentImageCaptureGroup.Groups;
                    }
                    RaisePropertyChanged("CurrentImageCaptureGroup");
                }
            }
        }

        /// <summary>
        /// Plain auto-properties with no change notification.
        /// </summary>
        public RunAtTime SelectedTimeItem {get; set;}
        public string NewTime { get; set; }

        /// <summary>
        /// Unsubscribes from the old object only when the new value is null. It subscribes only
        /// when the new object's device is a ColorControlDeviceGroups, and in that case also stores
        /// the device in _ccd.
        /// </summary>
        public Evvarix.SyreTra syreTra
        {
            get { return _p; }
            set 
            {
                if (value == null && _p != null)
                {
                    // Unregister Event if NULL
                    _p.PropertyChanged -= this.PropertyChangedHandler;
                }

                _p = value;
                if (_p != null && _p.AssignedColorControlDevice is ColorControlDeviceGroups)
                {
                    _ccd = _p.AssignedColorControlDevice as PILEDControl.ColorControlDeviceGroups;
                    // Register Event
                    _p.PropertyChanged += this.PropertyChangedHandler;
                }
                // The window binds before syreTra is set: every value read through it is new now.
                RaisePropertyChanged(string.Empty);
            }
        }

        /// <summary>
        /// Accepts 0 to Count - 1 (0 to 4) and ignores anything else, so the Next commands stop at
        /// the last step. Every accepted call raises all five column flags and SelectedStepIndex,
        /// even when the index is unchanged.
        /// </summary>
        public void ChangeStep(int index)
        {
            if (index >= 0 && index <= _stepSource.Count - 1)
            {
                _selectedStepIndex = index;
                RaisePropertyChanged("isCol1Visible");
                RaisePropertyChanged("isCol2Visible");
                RaisePropertyChanged("isCol3Visible");
                RaisePropertyChanged("isCol4Visible");
                RaisePropertyChanged("isCol5Visible");
                RaisePropertyChanged("SelectedStepIndex");

                // On the group-selection step, the current group is assigned to itself so its
                // setter pushes it into ucSelectGroupsWindow again. With no current group the
                // setter ignores the null and nothing is pushed.
                if (_selectedStepIndex == 2) // select groups window !!!
                {
                    CurrentImageCaptureGroup = _currentImageCaptureGroup;
                }
            }
        }

        #region ICommand properties
        /// <summary>
        /// Closes through CloseAction without saving or asking; the owner must set CloseAction.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(() =>
                {
                    CloseAction();
                });
            }
        }

        /// <summary>
        /// NextCommand1 and NextCommand2 both move one step forward; ChangeStep ignores a move past
        /// index 4.
        /// </summary>
        public ICommand NextCommand1
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(() =>
                {
                    this.ChangeStep(this._selectedStepIndex + 1);
                });
            }
        }
        public ICommand NextCommand2
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(() =>
                {
                    this.ChangeStep(this._selectedStepIndex + 1);
                });
            }
        }

        /// <summary>
        /// Enabled only while the video-device control has a device selected.
        /// </summary>
        public ICommand AddTaskCommand
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(() =>
                {
                    AddTask();
                },
                ()=>(ucSelectVideoDevice.CurrentVideoDevice != null));
            }
        }
        public ICommand DeleteTaskCommand
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(() =>
                {
                    DeleteTask();
                });
            }
        }

        public ICommand AddAreaCommand
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(() =>
                {
                    AddArea();
                });
            }
        }
        public ICommand DeleteAreaCommand
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(() =>
                {
                    DeleteArea();
                });
            }
        }

        public ICommand IdentifyTaskGroupsCommand
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(() =>
                {
                    IdentifyTaskGroups();
                });
            }
        }
        public ICommand IdentifyGroupCommand
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(() =>
                {
                    IdentifyImageCaptureGroup();
                });
            }
        }

        public ICommand ShowTaskPropertiesCommand
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(() =>
                {
                    ShowTaskProperties();
                });
            }
        }
        public ICommand ShowGroupPropertiesCommand
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(() =>
                {
                    ShowGroupProperties();
                });
            }
        }
        public ICommand ShowImagePreviewWindowCommand
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(() =>
                {
                    ShowImagePreviewWindow();
                });
            }
        }

        public ICommand FinishCommand
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(() =>
                {
                    FinishSetup();
                });
            }
        }
        #endregion

        /// <summary>
        /// The new task takes the control's current video device, and the assigned color control
        /// device as its ccd. It is appended to the list but does not become CurrentTask.
        /// </summary>
        private void AddTask()
        {
            ImageCaptureTaskBase tb = new ImageCaptureTaskBase(new AsyncTaskData(typeof(ImageCaptureTaskBase).ToString()));
            tb.Videodevice = ucSelectVideoDevice.CurrentVideoDevice;
            tb.ccd = _p.AssignedColorControlDevice;
            _p.Tasks.List.Add(tb);
        }

        /// <summary>
        /// Delete selected task.
        /// </summary>
        private void DeleteTask()
        {
            if (_currentTask != null)
            {
                // No and Cancel both keep the task. After a removal, _currentTask still refers to
                // the removed task.
                if (MessageBox.Show(SyreTra.Properties.Resources.ReallyDeleteTask, SyreTra.Properties.Resources.Confirmation, MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _p.Tasks.List.Remove(_currentTask);
                }
            }
        }

        /// <summary>
        /// Works only when the current task is an ImageCaptureTaskBase. Existing groups are
        /// renumbered 0, 1, 2 in list order, leaving max_index at their count. For example, IDs 2,
        /// 4 become 0, 1 and the new area gets 2; with no groups it gets 0. Unlike the tree editor,
        /// there is no administrator check and no tree refresh.
        /// </summary>
        private void AddArea()
        {
            int max_index = 0;
            if (_currentTask != null && _currentTask is ImageCaptureTaskBase)
            {
                ImageCaptureTaskBase parent = _currentTask as ImageCaptureTaskBase;

                // Compute new id
                if (parent.ImagetaskData.GroupData.Count() > 0)
                {
                    foreach (ImageCaptureGroupData g in parent.ImagetaskData.GroupData)
                    {
                        g.ID = max_index++;
                    }
                }

                parent.ImagetaskData.GroupData.Add(new ImageCaptureGroupData(max_index, parent));
            }
        }

        /// <summary>
        /// Delete selected area.
        /// </summary>
        private void DeleteArea()
        {
            if (_currentImageCaptureGroup != null)
            {
                if (MessageBox.Show(SyreTra.Properties.Resources.ReallyDeleteGroup, SyreTra.Properties.Resources.Confirmation, MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // A group with no Parent is not removed even after Yes.
                    if (_currentImageCaptureGroup.Parent != null)
                    {
                        _currentImageCaptureGroup.Parent.ImagetaskData.GroupData.Remove(_currentImageCaptureGroup);
                    }
                }
            }
        }
        /// <summary>
        /// Does nothing unless _ccd is set and implements IIdentify and the current task is an
        /// ImageCaptureTaskBase. Each group number in each area of that task is sent to Identify
        /// with 3 and DestinationMode.Normal, so a number listed in two areas is sent twice. The
        /// int to uint cast in the default unchecked context turns -1 into 4294967295.
        /// </summary>
        public void IdentifyTaskGroups()
        {
            if (_ccd != null)
            {
                if (_ccd is IIdentify)
                {
                    if (_currentTask != null)
                    {
                        if (_currentTask is ImageCaptureTaskBase)
                        {
                            foreach (ImageCaptureGroupData d in (_currentTask as ImageCaptureTaskBase).ImagetaskData.GroupData)
                            {
                                foreach (int gr in d.Groups)
                                {
                                    (_ccd as IIdentify).Identify((uint)gr, 3, DestinationMode.Normal);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same guards and call as IdentifyTaskGroups, limited to the group numbers of the current
        /// area.
        /// </summary>
        public void IdentifyImageCaptureGroup()
        {
            if (_ccd != null)
            {
                if (_ccd is IIdentify)
                {
                    if (_currentImageCaptureGroup != null)
                    {
                        foreach (int gr in _currentImageCaptureGroup.Groups)
                        {
                            (_ccd as IIdentify).Identify((uint)gr, 3, DestinationMode.Normal);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Opens modally only when a task is selected. Because the Closed handler clears _propWnd,
        /// each opening builds a window bound to the task current at that moment.
        /// </summary>
        private void ShowTaskProperties()
        {
            if (_currentTask != null)
            {
                if (_propWnd == null)
                {
                    _propWnd = new UserControls.ImageCaptureTaskPropertyWindow();
                    _propWnd.DataContext = _currentTask;
                    _propWnd.Closed += PropWindowClosed;
                }
                _propWnd.ShowDialog();
            }
        }
        private void PropWindowClosed(object sender, EventArgs e)
        {
            _propWnd = null;
        }

        /// <summary>
        /// Same pattern for the current area, with ShowAtActualPosition turned off before the
        /// window is shown.
        /// </summary>
        private void ShowGroupProperties()
        {
            if (_currentImageCaptureGroup != null)
            {
                if (_propWndGroup == null)
                {
                    _propWndGroup = new UserControls.ImageGroupDataPropertyWindow();
                    _propWndGroup.DataContext = _currentImageCaptureGroup;
                    _propWndGroup.ShowAtActualPosition = false;
                    _propWndGroup.Closed += PropWindowGroupClosed;
                }
                _propWndGroup.ShowDialog();
            }
        }
        private void PropWindowGroupClosed(object sender, EventArgs e)
        {
            _propWndGroup = null;
        }

        /// <summary>
        /// SaveFile catches its own exceptions, so CloseAction runs even when saving fails. The
        /// restart question is asked before the window closes.
        /// </summary>
        private void FinishSetup()
        {
            SaveFile();
            CloseAction.Invoke();
        }


        /// <summary>
        /// Passes the current task and true to the static preview helper; without a current task
        /// nothing opens.
        /// </summary>
        private void ShowImagePreviewWindow()
        {
            if (_currentTask != null)
            {
                UserControls.ImagePreviewStatic.ShowImagePreviewWindow(_currentTask, true);
            }
        }

        /// <summary>
        /// Asks only when the collection reports changes. Yes saves through SaveFile, including its
        /// restart question; No returns without saving.
        /// </summary>
        public void CloseWindow()
        {
            if (Tasks.HasChanged)
            {
                if (MessageBox.Show(SyreTra.Properties.Resources.SaveChanges, SyreTra.Properties.Resources.Question, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    SaveFile();
                }
            }
        }
        #region --- Command Properties ---
        public ICommand OpenFileCommand
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(() =>
                {
                    OpenFile();
                });
            }
        }
        public ICommand SaveFileCommand
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(() =>
                {
                    SaveFile();
                });
            }
        }
        public ICommand SaveFileAsCommand
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(() =>
                {
                    SaveFileAs();
                });
            }
        }

        /// <summary>
        /// Starts in the folder named after the entry assembly under CommonApplicationData; for
        /// example, Foo.exe gives CommonApplicationData\Foo. Only a confirmed, existing JSON file
        /// is loaded, and cancelling leaves the collection unchanged.
        /// </summary>
        private void OpenFile()
        {
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();

                string appName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
                openFileDialog.InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), appName);
                openFileDialog.CheckFileExists = true;
                openFileDialog.Filter = "JSON files (*.json)|*.json";
                if ((bool)openFileDialog.ShowDialog())
                {
                    _p.Tasks.Load(openFileDialog.FileName);
                    // After Load, the dependent names are raised and the file name is stored in
                    // the settings under section SyreTra, key TaskFilename. Any exception on the
                    // way is shown through ErrorText.
                    RaisePropertyChanged("ActualFileName");
                    RaisePropertyChanged("Tasks");
                    Evvarix.Helpers.Settings.GetInstance().Write("SyreTra", "TaskFilename", _p.Tasks.TaskFilename);
                }
            }
            catch (Exception e)
            {
                ErrorText = e.Message;
            }
        }
        /// <summary>
        /// Saves to the collection's current file, then offers a restart. If Save throws, the
        /// message is shown and no restart is offered.
        /// </summary>
        public void SaveFile()
        {
            try
            {
                _p.Tasks.Save();
                if (MessageBox.Show(SyreTra.Properties.Resources.ApplicationNeedRestart, SyreTra.Properties.Resources.Question, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    RestartApp();
                }

            }
            catch (Exception e)
            {
                ErrorText = e.Message;
            }
        }

        /// <summary>
        /// Requires the running Application to be this program's App type.
        /// </summary>
        public void RestartApp()
        {
            (Application.Current as App).RestartApp();
        }

        /// <summary>
        /// Same starting folder as OpenFile. Writes to the chosen file without a restart question
        /// or a file-name notification.
        /// </summary>
        private void SaveFileAs()
        {
            try
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                string appName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
                saveFileDialog.InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), appName);
                saveFileDialog.Filter = "JSON files (*.json)|*.json";
                if ((bool)saveFileDialog.ShowDialog())
                {
                    _p.Tasks.SaveAs(saveFileDialog.FileName);
                }
            }
            catch (Exception e)
            {
                ErrorText = e.Message;
            }
        }

        #endregion

        #region --- Command Properties ---
        public ICommand StartOrStopCommand
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(() =>
                {
                    StartOrStopTask();
                });
            }
        }

        /// <summary>
        /// Toggles on IsRunning: a running task is stopped and any other is started. SetTaskChanged
        /// follows either way, and nothing happens without a current task.
        /// </summary>
        private void StartOrStopTask()
        {
            if (_currentTask != null)
            {
                if (_currentTask.IsRunning)
                {
                    _currentTask.Stop();
                }
                else
                {
                    _currentTask.Start();

                }
                _p.SetTaskChanged();
            }
        }
        #endregion
    }
}
