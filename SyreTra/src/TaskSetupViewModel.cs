/*
 * Backs a task-setup editor over the task collection held by the object given to the constructor:
 * it tracks the tree selection and switches which property panel is visible. Every selection goes
 * through OnSelectedItemChanged, which clears both current-item fields and both panel flags before
 * setting the one that matches the selected type, so afterwards at most one of CurrentTask and
 * CurrentImageCaptureGroup is set. Add and delete commands change the task list or a task's group
 * list in place, and only administrators may use them. File commands load, save or save-as the
 * collection as JSON and report any exception through ErrorText. Construction stops the collection
 * first, so editing starts on stopped tasks.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Evvarix;
using Evvarix.Helpers;
using SyreTra.UserControls;
using PILEDControl;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Xml.Linq;
using System.IO;
using Xceed.Wpf.Toolkit.PropertyGrid;
using MvvmFoundation.Wpf;

namespace SyreTra
{
    public class TaskSetupViewModel : ObservableObject
    {
        /// <summary>
        /// Assigned from outside. AddItem calls Items.Refresh on it after adding a group, so it
        /// must be set before a group can be added.
        /// </summary>
        public TreeViewItem tviTasks;
        private Logger _log;

        private string _errorText;
        /// <summary>
        /// Holds whatever was last selected: a TreeViewItem, an ImageCaptureTaskBase, an
        /// ImageCaptureGroupData, or this view model itself through IsSelected. AddItem branches on
        /// its runtime type.
        /// </summary>
        private Object _selectedItem;
        private bool _isSelected;

        private TaskBase _currentTask;

        private ImageCaptureGroupData _currentImageCaptureGroup;

        /// <summary>
        /// SetPropertyVisibility collapses both visibility fields together, and
        /// OnSelectedItemChanged switches at most one of them to Visible. Their getters are
        /// read-only, so bindings learn of changes only through RaisePropertyVisibility.
        /// </summary>
        private Visibility _taskPropsVisibility;

        private Visibility _imageCaptureGroupDataPropsVisibility;

        // use for changed / execute
        Evvarix.SyreTra _p;

        public Action CloseAction { get; set; }

        /// <summary>
        /// Every assignment, even of the same text, opens a modal error box. The catch blocks of
        /// the file commands report through it.
        /// </summary>
        public string ErrorText
        {
            get { return _errorText; }
            set
            {
                _errorText = value;
                MessageBox.Show(_errorText, SyreTra.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public Object SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                _selectedItem = value;
                RaisePropertyChanged("SelectedItem");
            }
        }

        /// <summary>
        /// Raises only on a real change. Turning it on makes this view model the selection through
        /// the SelectedItem setter, so that change is raised too; turning it off leaves
        /// SelectedItem as it was.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    RaisePropertyChanged("IsSelected");
                    if (_isSelected)
                    {
                        SelectedItem = this;
                    }
                }
            }
        }        
        /// <summary>
        /// Falls back to a fixed text when the constructor argument or its Tasks is null. OpenFile
        /// raises the change for this name by hand after loading.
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
        /// Passes the collection through; OpenFile raises this name after Load so bindings re-read
        /// it.
        /// </summary>
        public AsyncTaskCollection Tasks
        {
            get 
            {
                return _p.Tasks;
            }
        }
        /// <summary>
        /// A null value is ignored, so a binding can't clear the selection here. A non-null value
        /// goes through OnSelectedItemChanged, which keeps it only if it is an
        /// ImageCaptureTaskBase, so any other TaskBase ends up cleared again.
        /// </summary>
        public TaskBase CurrentTask
        {
            get { return _currentTask; }
            set
            {
                if (value != null)
                {
                    _currentTask = value;
                    OnSelectedItemChanged(_currentTask);
                }
            }
        }
        /// <summary>
        /// Null is ignored as for CurrentTask; choosing a group through OnSelectedItemChanged
        /// clears CurrentTask.
        /// </summary>
        public ImageCaptureGroupData CurrentImageCaptureGroup
        {
            get { return _currentImageCaptureGroup; }
            set
            {
                if (value != null)
                {
                    _currentImageCaptureGroup = value;
                    OnSelectedItemChanged(_currentImageCaptureGroup);
                }
            }
        }
        public Visibility TaskPropsVisibility
        {
            get { return _taskPropsVisibility; }
        }
        public Visibility ImageCaptureGroupDataPropsVisibility
        {
            get { return _imageCaptureGroupDataPropsVisibility; }
        }

        /// <summary>
        /// Exposes the object given to the constructor.
        /// </summary>
        public Evvarix.SyreTra p
        {
            get { return _p; }
        }

        /// <summary>
        /// Order matters: the collection is stopped and flagged changed before anything is edited.
        /// Both property panels start collapsed, with only the fields set and no change raised.
        /// </summary>
        public TaskSetupViewModel(Evvarix.SyreTra p)
        {
            _log = Logger.GetInstance();
            _p = p;
            _p.Tasks.Stop(false);
            _p.SetTaskChanged();
            ImageCaptureDevices.FindWebCams();
            SetPropertyVisibility(Visibility.Collapsed);
        }

        #region --- Command Properties ---
        /// <summary>
        /// Each read of a command property builds a new RelayCommand with no can-execute check.
        /// </summary>
        public ICommand OpenFileCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    OpenFile();
                });
            }
        }
        public ICommand SaveFileCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    SaveFile();
                });
            }
        }
        public ICommand SaveFileAsCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    SaveFileAs();
                });
            }
        }

        /// <summary>
        /// The dialog opens in a folder named after the entry assembly under CommonApplicationData;
        /// for example, an entry file Foo.exe gives CommonApplicationData\Foo.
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
                // ShowDialog returns a nullable bool. Only a confirmed choice loads, so cancelling
                // leaves the collection as it was.
                if ((bool)openFileDialog.ShowDialog())
                {
                    _p.Tasks.Load(openFileDialog.FileName);
                    // After Load, both dependent names are raised so bindings re-read them. Then
                    // the collection's TaskFilename is written to the settings store under section
                    // SyreTra, key TaskFilename.
                    RaisePropertyChanged("ActualFileName");
                    RaisePropertyChanged("Tasks");
                    Evvarix.Helpers.Settings.GetInstance().Write("SyreTra", "TaskFilename", _p.Tasks.TaskFilename);
                }
            }
            catch (Exception e)
            {
                // Any exception from the dialog, Load or the settings write ends here and is shown
                // through ErrorText.
                ErrorText = e.Message;
            }
        }
        /// <summary>
        /// Saves to the collection's current file, then asks whether to restart; only Yes restarts.
        /// If Save throws, the question is skipped and the message is shown instead.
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
        /// Uses the same starting folder as OpenFile but without CheckFileExists. Unlike SaveFile,
        /// it neither asks about a restart nor raises ActualFileName.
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
        public ICommand StartCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    StartTask();
                });
            }
        }
        public ICommand StopCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    StopTask();
                });
            }
        }

        /// <summary>
        /// Does nothing without a current task. SetTaskChanged is called after Start, so the change
        /// is flagged once the task has been started.
        /// </summary>
        private void StartTask()
        {
            if (_currentTask != null)
            {
                _currentTask.Start();
                _p.SetTaskChanged();
            }
        }
        private void StopTask()
        {
            if (_currentTask != null)
            {
                _currentTask.Stop();
                _p.SetTaskChanged();
            }
        }
        #endregion

        #region --- Edit Properties / ItemsSource Change Events  ---
        /// <summary>
        /// Called by the two current-item setters and from outside with the new selection. It
        /// writes _selectedItem directly, so no SelectedItem change is raised. It collapses both
        /// panels and clears both current fields first, so a stale task or group never stays
        /// visible next to a new selection.
        /// </summary>
        public void OnSelectedItemChanged(Object sender)
        {
            _selectedItem = sender;
            // deactivate existing views
            SetPropertyVisibility(Visibility.Collapsed);
            // Reset objects
            _currentTask = null;
            _currentImageCaptureGroup = null;

            // ImageCaptureTaskBase is checked first. A selection of any other type, such as the
            // task root TreeViewItem, leaves both panels collapsed and both fields null.
            if (_selectedItem is ImageCaptureTaskBase)
            {
                _currentTask = sender as ImageCaptureTaskBase;
                _taskPropsVisibility = Visibility.Visible;
                RaisePropertyChanged("CurrentTask");
            }
            else if (_selectedItem is ImageCaptureGroupData)
            {
                _imageCaptureGroupDataPropsVisibility = Visibility.Visible;
                _currentImageCaptureGroup = sender as ImageCaptureGroupData;
                RaisePropertyChanged("CurrentImageCaptureGroup");
            }
            // Raised on every call, including when nothing matched, so the view always sees a
            // collapse.
            RaisePropertyVisibility();
        }
        private void RaisePropertyVisibility()
        {
            RaisePropertyChanged("TaskPropsVisibility");
            RaisePropertyChanged("ImageCaptureGroupDataPropsVisibility");
        }
        /// <summary>
        /// Only sets the fields; callers must follow with RaisePropertyVisibility for the view to
        /// notice.
        /// </summary>
        private void SetPropertyVisibility(Visibility what)
        {
            _taskPropsVisibility = what;
            _imageCaptureGroupDataPropsVisibility = what;
        }
        #endregion

        #region --- Tree View Context Menu Properties ---
        public ICommand AddItemCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    AddItem();
                });
            }
        }
        public ICommand DeleteItemCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    DeleteItem();
                });
            }
        }

        /// <summary>
        /// Only administrators may add; anyone else returns silently.
        /// </summary>
        private void AddItem()
        {
            if (!Evvarix.SyreTra.IsUserAdministrator)
            {
                return;
            }

            // A TreeViewItem whose Tag text is "0" is treated as the task root and gets a new task
            // built from its type name. Any other tree item adds nothing.
            if (_selectedItem is TreeViewItem)
            {
                // add "task" to task root
                if ((_selectedItem as TreeViewItem).Tag.ToString().Equals("0"))
                {
                    _p.Tasks.List.Add(new ImageCaptureTaskBase(new AsyncTaskData(typeof(ImageCaptureTaskBase).ToString())));
                }
            }
            else if (_selectedItem is ImageCaptureTaskBase || _selectedItem is ImageCaptureGroupData)
            {
                int max_index = 0;
                // A selected group adds to its Parent task; a group without a Parent adds nothing.
                ImageCaptureTaskBase parent = (_selectedItem is ImageCaptureTaskBase) ? (_selectedItem as ImageCaptureTaskBase) : (_selectedItem as ImageCaptureGroupData).Parent;
                if (parent != null)
                {
                    // Compute new id
                    if (parent.ImagetaskData.GroupData.Count() > 0)
                    {
                        // Renumbers the existing groups 0, 1, 2 in list order and leaves max_index
                        // equal to their count, so the new group takes the next ID. For example,
                        // IDs 0, 5, 7 become 0, 1, 2 and the new group gets 3; with no groups it
                        // gets 0.
                        foreach (ImageCaptureGroupData g in parent.ImagetaskData.GroupData)
                        {
                            g.ID = max_index++;
                        }
                    }
                    parent.ImagetaskData.GroupData.Add(new ImageCaptureGroupData(max_index, parent));
                    // Refreshes the tree's items so the added group is shown.
                    tviTasks.Items.Refresh();
                    
                }
            }
        }

        /// <summary>
        /// Only administrators may delete. A current task takes precedence over a current group,
        /// and only Yes deletes, while No and Cancel keep the item. After a removal, the current
        /// field still refers to the removed item.
        /// </summary>
        private void DeleteItem()
        {
            if (!Evvarix.SyreTra.IsUserAdministrator)
            {
                return;
            }

            if (_currentTask != null)
            {
                if (MessageBox.Show(SyreTra.Properties.Resources.ReallyDeleteTask, SyreTra.Properties.Resources.Confirmation, MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _p.Tasks.List.Remove(_currentTask);
                }
            }
            else if (_currentImageCaptureGroup != null)
            {
                if (MessageBox.Show(SyreTra.Properties.Resources.ReallyDeleteGroup, SyreTra.Properties.Resources.Confirmation, MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // A group with no Parent stays in place even after Yes.
                    if (_currentImageCaptureGroup.Parent != null)
                    {
                        _currentImageCaptureGroup.Parent.ImagetaskData.GroupData.Remove(_currentImageCaptureGroup);
                    }
                }
            }
        }
        #endregion

        #region --- PropertyGrid Events ---
        public void PreparePropertyItem_Settings(object sender, PropertyItemEventArgs e)
        {
        }
        #endregion
    }
}
