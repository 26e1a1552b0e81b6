/*
 * Backs a WPF editor for a tree of sequences, scenes and scene settings reached through _p.Player.
 * The view reports each tree selection to OnSelectedItemChanged. That method keeps at most one of
 * the current sequence, current scene, current setting or selected root TreeViewItem, and it
 * switches which property panel is visible. The add, delete, cut, copy, paste, start and stop
 * commands all act on that single selection. Drag and drop over the TreeView goes through
 * IDropTarget: DragOver decides between move and copy, and Drop reads that decision back from the
 * drag info. The file commands load and save through the player, and SaveFile offers an
 * application restart.
 */
using GongSolutions.Wpf.DragDrop;
using Evvarix.Helpers;
using Microsoft.Win32;
using MvvmFoundation.Wpf;
using PILEDControl;
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Xceed.Wpf.Toolkit.PropertyGrid;

namespace SyreTra
{
    internal class SceneDefinitionViewModel : ObservableObject, IDropTarget
    {
        /// <summary>
        /// tviSequences must be assigned before AddItem runs its sequence branch, because that
        /// branch calls Items.Refresh on it.
        /// </summary>
        public TreeViewItem tviScenes;
        public TreeViewItem tviSequences;

        #region private variables
        private Evvarix.Helpers.Logger _log;
        private string _errorText;
        private object _selectedItem;
        private bool _isSelected;
        private Sequence _currentSequence;
        private Scene _currentScene;
        private SceneSettings _currentSetting;
        private Visibility _sequencesPropsVisibility;
        private Visibility _sequencePropsVisibility;
        private Visibility _scenesPropsVisibility;
        private Visibility _scenePropsVisibility;
        private Visibility _sceneSettingPropsVisibility;
        private Evvarix.SyreTra _p;
        /// <summary>
        /// Set with an as-cast in the constructor, so it is null when the assigned device is not a
        /// ColorControlDeviceGroups.
        /// </summary>
        public ColorControlDeviceGroups _ccd;
        /// <summary>
        /// CopyItem stores a reference to the item here. The shown code never clears it, so the
        /// same item can be pasted any number of times.
        /// </summary>
        private object _copyItem;
        /// <summary>
        /// Non-null only while a root TreeViewItem is selected. Its Tag is compared with "0"
        /// (scenes root) and "1" (sequences root).
        /// </summary>
        private TreeViewItem _tvItemSelected;
        #endregion

        #region public properties
        public Action CloseAction { get; set; }

        /// <summary>
        /// Every assignment opens a modal error box, even when the text has not changed. The catch
        /// blocks report failures by assigning to this property.
        /// </summary>
        public string ErrorText
        {
            get { return _errorText; }
            set
            {
                _errorText = value;
                MessageBox.Show(_errorText, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public object SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                _selectedItem = value;
                RaisePropertyChanged("SelectedItem");
            }
        }

        /// <summary>
        /// Raises a notification only on a real change. Setting it to true also points SelectedItem
        /// at this view model.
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
                    if (_isSelected == true)
                    {
                        SelectedItem = this;
                    }
                }
            }
        }

        /// <summary>
        /// This value is computed and not stored, so OpenFile raises its change notification by
        /// hand after a load.
        /// </summary>
        public string ActualFileName
        {
            get
            {
                if (_p != null && _p.Player != null)
                {
                    return _p.Player.SequenceFile;
                }
                return "No File selected!";
            }
        }

        /// <summary>
        /// Sequences, Scenes and HasChanged are read from the player on every access, with nothing
        /// cached here.
        /// </summary>
        public Sequences Sequences
        {
            get
            {
                return _p.Player.Sequences;
            }
        }

        public Scenes Scenes
        {
            get
            {
                return _p.Player.Scenes;
            }
        }

        /// <summary>
        /// A null assignment leaves the selection unchanged. A non-null one goes through
        /// OnSelectedItemChanged, which clears the scene, setting and root selections. CurrentScene
        /// and CurrentSetting follow the same rule.
        /// </summary>
        public Sequence CurrentSequence
        {
            get
            {
                return _currentSequence;
            }
            set
            {
                if (value != null)
                {
                    _currentSequence = value;
                    OnSelectedItemChanged(_currentSequence);
                }
            }
        }

        public Scene CurrentScene
        {
            get
            {
                return _currentScene;
            }
            set
            {
                if (value != null)
                {
                    _currentScene = value;
                    OnSelectedItemChanged(_currentScene);
                }
            }
        }

        public SceneSettings CurrentSetting
        {
            get
            {
                return _currentSetting;
            }
            set
            {
                if (value != null)
                {
                    _currentSetting = value;
                    OnSelectedItemChanged(_currentSetting);
                }
            }
        }

        /// <summary>
        /// The five visibility properties have no setters. Only their fields change, and
        /// RaisePropertyVisibility announces all five together.
        /// </summary>
        public Visibility SequencesPropsVisibility
        {
            get
            {
                return _sequencesPropsVisibility;
            }
        }

        public Visibility SequencePropsVisibility
        {
            get
            {
                return _sequencePropsVisibility;
            }
        }

        public Visibility ScenesPropsVisibility
        {
            get
            {
                return _scenesPropsVisibility;
            }
        }

        public Visibility ScenePropsVisibility
        {
            get
            {
                return _scenePropsVisibility;
            }
        }

        public Visibility SceneSettingPropsVisibility
        {
            get
            {
                return _sceneSettingPropsVisibility;
            }
        }

        public bool HasChanged
        {
            get
            {
                return _p.Player.HasChanged;
            }
        }
        #endregion

        #region Constructor
        public SceneDefinitionViewModel(Evvarix.SyreTra p)
        {
            _log = Evvarix.Helpers.Logger.GetInstance();
            _p = p;
            _ccd = _p.AssignedColorControlDevice as ColorControlDeviceGroups;
            // All property panels stay collapsed until the first selection arrives.
            SetPropertyVisibility(Visibility.Collapsed);
        }

        #endregion

        #region command properties
        /// <summary>
        /// Each get builds a new RelayCommand, and no can-execute predicate is passed.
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
        #endregion

        #region private functions
        private void OpenFile()
        {
            try
            {
                OpenFileDialog ofd = new OpenFileDialog();
                // The folder name comes from the entry assembly's file name. For example, an entry
                // assembly at C:\Apps\Foo.exe gives "Foo", so the dialog opens in the common
                // application data folder plus \Foo.
                string directory = System.IO.Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
                ofd.InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), directory);
                ofd.CheckFileExists = true;
                ofd.Filter = "XML files (*.xml)|*.xml";
                if (ofd.ShowDialog() == true)
                {
                    // After a successful load, the path the player reports is written to Settings
                    // under "SyreTra" / "SequenceFile".
                    _p.Player.Load(ofd.FileName, false);
                    RaisePropertyChanged("ActualFileName");
                    Settings.GetInstance().Write<string>("SyreTra", "SequenceFile", _p.Player.SequenceFile);
                }
            }
            catch (Exception ex)
            {
                // Cancelling the dialog is not an error and does nothing. Exceptions from the
                // dialog, the load or the settings write end up in the error box.
                ErrorText = ex.Message;
            }
        }

        public void SaveFile()
        {
            try
            {
                _p.Player.Save();
                // The restart question appears only when Save returns without throwing. Answering
                // No keeps the application running.
                if (MessageBox.Show(Properties.Resources.ApplicationNeedRestart, Properties.Resources.Question, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    RestartApp();
                }
            }
            catch (Exception ex)
            {
                ErrorText = ex.Message;
            }
        }

        private void RestartApp()
        {
            (System.Windows.Application.Current as App).RestartApp();
        }

        private void SaveFileAs()
        {
            try
            {
                SaveFileDialog sfd = new SaveFileDialog();
                string directory = System.IO.Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
                sfd.InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), directory);
                sfd.Filter = "XML files (*.xml)|*.xml";
                if (sfd.ShowDialog() == true)
                {
                    // Unlike SaveFile, no restart question follows, and ActualFileName is not
                    // re-raised.
                    _p.Player.SaveAs(sfd.FileName);
                }
            }
            catch (Exception ex)
            {
                ErrorText = ex.Message;
            }
        }
        #endregion

        #region TreeView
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
        /// Does nothing unless the user is an administrator. The branches are checked in order
        /// (sequence, scene, setting, root item), and only one can match because
        /// OnSelectedItemChanged keeps a single selection.
        /// </summary>
        private void AddItem()
        {
            if (Evvarix.SyreTra.IsUserAdministrator)
            {
                if (_currentSequence != null)
                {
                    // The list's current count is the first constructor argument. With three
                    // scenes in the sequence, the new scene gets 3.
                    Scene s = new Scene(_currentSequence.Scenes.Count, null, _currentSequence.Scenes);
                    _currentSequence.Scenes.Add(s);
                    tviSequences.Items.Refresh();
                }
                else if (_currentScene != null)
                {
                    // With a scene selected, a new setting is appended to that scene. With a
                    // setting selected, the new setting goes to the setting's parent scene
                    // instead.
                    SceneSettings s = new SceneSettings(null, _currentScene);
                    _currentScene.SettingsList.Add(s);
                }
                else if (_currentSetting != null)
                {
                    SceneSettings s = new SceneSettings(null, _currentSetting.Parent);
                    _currentSetting.Parent.SettingsList.Add(s);
                }
                else if (_tvItemSelected != null)
                {
                    // On the root tag "0", a top-level scene is created with the top-level scene
                    // count. On "1", a sequence is created with the sequence count. Any other tag
                    // adds nothing.
                    if (_tvItemSelected.Tag.ToString().Equals("0"))
                    {
                        Scene s = new Scene(_p.Player.Scenes.Count, null, _p.Player.Scenes);
                        _p.Player.Scenes.Add(s);
                    }
                    else if (_tvItemSelected.Tag.ToString().Equals("1"))
                    {
                        Sequence s = new Sequence(_p.Player.Sequences.Count, null, _p.Player.Sequences);
                        _p.Player.Sequences.Add(s);
                    }
                }
            }
        }
        /// <summary>
        /// Administrator-only. The selected item is removed only after the user answers Yes, while
        /// No and Cancel both leave everything unchanged.
        /// </summary>
        private void DeleteItem()
        {
            if (Evvarix.SyreTra.IsUserAdministrator)
            {
                if (_currentSequence != null)
                {
                    if (MessageBox.Show(Properties.Resources.ReallyDeleteSequence, Properties.Resources.Confirmation, MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        _p.Sequences.List.Remove(_currentSequence);
                    }
                }
                else if (_currentScene != null)
                {
                    if (MessageBox.Show(Properties.Resources.ReallyDeleteScene, Properties.Resources.Confirmation, MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // A scene whose parent list belongs to a sequence is removed from that
                        // list. Otherwise it is removed from the top-level scene list.
                        if (_currentScene._scenesParent.SequenceParent != null)
                        {
                            _currentScene._scenesParent.List.Remove(_currentScene);
                        }
                        else
                        {
                            _p.Scenes.List.Remove(_currentScene);
                        }
                    }
                }
                else if (_currentSetting != null)
                {
                    if (MessageBox.Show(Properties.Resources.ReallyDeleteSetting, Properties.Resources.Confirmation, MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // A setting without a parent is left in place even after the user
                        // confirms.
                        if (_currentSetting.Parent != null)
                        {
                            _currentSetting.Parent.SettingsList.Remove(_currentSetting);
                        }
                    }
                }
            }
        }


        public ICommand CutItemCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    CutItem();
                });
            }
        }
        public ICommand CopyItemCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    CopyItem();
                });
            }
        }
        public ICommand PasteItemCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    PasteItem();
                });
            }
        }
        public ICommand UndoItemCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    Undo();
                });
            }
        }
        private void Undo()
        {
        }

        /// <summary>
        /// CopyItem runs first, so the item stays in _copyItem even when the delete is refused or
        /// the user is not an administrator. A later paste then adds a duplicate next to the item
        /// that was kept.
        /// </summary>
        private void CutItem()
        {
            CopyItem();
            DeleteItem();
        }

        /// <summary>
        /// Because only one current item can be set, at most one branch assigns. With nothing
        /// selected, _copyItem keeps its previous value.
        /// </summary>
        private void CopyItem()
        {
            if (_currentSequence != null)
            {
                _copyItem = _currentSequence;
            }
            if (_currentScene != null)
            {
                _copyItem = _currentScene;
            }
            if (_currentSetting != null)
            {
                _copyItem = _currentSetting;
            }
        }
        /// <summary>
        /// Adds a copy of the copied item, as a copy drop does: a setting to the selected scene or
        /// the selected setting's scene, a scene to the selected sequence, the selected scene's list
        /// or the scenes root, a sequence beside the selected sequence or under the sequences root.
        /// </summary>
        private void PasteItem()
        {
            if (_copyItem == null)
            {
                return;
            }

            // Null unless a root node is selected, so a scene or sequence can only be pasted at
            // the root level while that root node is selected.
            string root = _tvItemSelected != null ? _tvItemSelected.Tag.ToString() : null;
            if (_copyItem is SceneSettings)
            {
                // A selected scene takes precedence. Otherwise the selected setting's parent scene
                // is used, and with neither selected the paste is skipped.
                Scene scene = _currentScene ?? (_currentSetting != null ? _currentSetting.Parent : null);
                if (scene != null)
                {
                    // The new setting is built from the copied one, and its Parent is set to the
                    // target scene before it is added.
                    scene.SettingsList.Add(new SceneSettings(_copyItem as SceneSettings) { Parent = scene });
                }
            }
            else if (_copyItem is Scene)
            {
                // The precedence is: selected sequence, then selected scene's own list, then the
                // scenes root. For example, with a scene copied and a setting selected, all three
                // are absent, scenes is null and nothing is pasted.
                Scenes scenes = _currentSequence != null ? _currentSequence.Scenes : _currentScene != null ? _currentScene.ScenesParent : root == "0" ? _p.Player.Scenes : null;
                if (scenes != null)
                {
                    scenes.Add(new Scene(_copyItem as Scene) { ScenesParent = scenes });
                }
            }
            else if (_copyItem is Sequence)
            {
                // A sequence is pasted into the selected sequence's parent list or under the
                // sequences root. In any other case nothing is pasted.
                Sequences sequences = _currentSequence != null ? _currentSequence.SequencesParent : root == "1" ? _p.Player.Sequences : null;
                if (sequences != null)
                {
                    sequences.Add(new Sequence(_copyItem as Sequence) { SequencesParent = sequences });
                }
            }
        }
        #endregion

        #region Properties Grid
        public ICommand StartCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    StartSequenceOrCallScene();
                });
            }
        }
        public ICommand StopCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    StopSequence();
                });
            }
        }

        /// <summary>
        /// A sequence is started by its ID through _p. A scene is called directly. A selected
        /// setting calls its parent scene, and with no selection nothing happens.
        /// </summary>
        private void StartSequenceOrCallScene()
        {
            if (_currentSequence != null)
            {
                _p.StartSequence(_currentSequence.ID);
            }
            else if (_currentScene != null)
            {
                _currentScene.Call();
            }
            else if (_currentSetting != null && _currentSetting.Parent != null)
            {
                _currentSetting.Parent.Call();
            }
        }

        private void StopSequence()
        {
            // Stops everything the player runs, whatever is selected.
            _p.Player.StopAll();
        }

        /// <summary>
        /// Writes the backing fields directly, because the CurrentSequence, CurrentScene and
        /// CurrentSetting setters call back into this method and would recurse.
        /// </summary>
        public void OnSelectedItemChanged(object sender)
        {
            // Collapsing every panel and clearing every selection first leaves at most one panel
            // visible and one current item set.
            SetPropertyVisibility(Visibility.Collapsed);
            _currentScene = null;
            _currentSequence = null;
            _currentSetting = null;
            _tvItemSelected = null;

            if (sender is TreeViewItem)
            {
                _tvItemSelected = sender as TreeViewItem;
                // Only root nodes tagged "0" or "1" open a panel. Any other TreeViewItem is still
                // recorded in _tvItemSelected, but every panel stays collapsed.
                if (((sender as Control).Tag.ToString()) == "0")
                {
                    _scenesPropsVisibility = Visibility.Visible;
                }
                else if (((sender as Control).Tag.ToString()) == "1")
                {
                    _sequencesPropsVisibility = Visibility.Visible;
                }
            }
            else if (sender is Sequence)
            {
                _currentSequence = sender as Sequence;
                _sequencePropsVisibility = Visibility.Visible;
                RaisePropertyChanged("CurrentSequence");
            }
            else if (sender is Scene)
            {
                _currentScene = sender as Scene;
                _scenePropsVisibility = Visibility.Visible;
                RaisePropertyChanged("CurrentScene");
            }
            else if (sender is SceneSettings)
            {
                _sceneSettingPropsVisibility = Visibility.Visible;
                _currentSetting = sender as SceneSettings;
                RaisePropertyChanged("CurrentSetting");
            }
            // All five visibilities are announced every time, because any of them may have
            // switched between Visible and Collapsed.
            RaisePropertyVisibility();
        }

        private void RaisePropertyVisibility()
        {
            RaisePropertyChanged("SequencesPropsVisibility");
            RaisePropertyChanged("SequencePropsVisibility");
            RaisePropertyChanged("ScenesPropsVisibility");
            RaisePropertyChanged("ScenePropsVisibility");
            RaisePropertyChanged("SceneSettingPropsVisibility");
        }

        private void SetPropertyVisibility(Visibility what)
        {
            _sequencesPropsVisibility = what;
            _sequencePropsVisibility = what;
            _scenesPropsVisibility = what;
            _scenePropsVisibility = what;
            _sceneSettingPropsVisibility = what;
        }

        /// <summary>
        /// Swaps in the SelectGroupsEditor for the property shown as "Groups", while every other
        /// property keeps the grid's default editor.
        /// </summary>
        public void PreparePropertyItem_Settings(object sender, PropertyItemEventArgs e)
        {
            try
            {
                PropertyItem pi = e.Item as PropertyItem;
                if (pi.DisplayName == "Groups")
                {
                    SelectGroupsEditor sge = new SelectGroupsEditor();
                    // If e.Item is not a PropertyItem, pi is null and the DisplayName read throws.
                    // The empty catch then leaves the default editor in place.
                    pi.Editor = sge.ResolveEditor(pi);
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
        #region DragDrop
        /// <summary>
        /// Move or copy is allowed only when both the dragged item and the target are of the same
        /// type (setting, scene or sequence) and the drop lands on a TreeView. Every other drop
        /// gets DragDropEffects.None.
        /// </summary>
        void IDropTarget.DragOver(IDropInfo dropInfo)
        {
            try
            {
                if (dropInfo != null)
                {
                    dropInfo.DestinationText = "???";
                    // The default handler runs first, and the branches below overwrite the effects
                    // it sets.
                    GongSolutions.Wpf.DragDrop.DragDrop.DefaultDropHandler.DragOver(dropInfo);
                    if (dropInfo.VisualTarget is TreeView)
                    {
                        if (dropInfo.TargetItem is SceneSettings && dropInfo.Data is SceneSettings)
                        {
                            // Holding either Ctrl key forces a copy, even within the same parent.
                            if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))
                            {
                                dropInfo.Effects = DragDropEffects.Copy;
                                // DragInfo.Effects is set as well because Drop reads its decision
                                // from there, not from dropInfo.Effects.
                                dropInfo.DragInfo.Effects = DragDropEffects.Copy;
                            }
                            else if ((dropInfo.TargetItem as SceneSettings).Parent == (dropInfo.Data as SceneSettings).Parent)
                            {
                                dropInfo.Effects = DragDropEffects.Move;
                                dropInfo.DragInfo.Effects = DragDropEffects
                                    .Move;
                            }
                            else
                            {
                                dropInfo.Effects = DragDropEffects.Copy;
                                dropInfo.DragInfo.Effects = DragDropEffects.Copy;
                            }
                        }
                        else if (dropInfo.TargetItem is Scene && dropInfo.Data is Scene)
                        {
                            if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))
                            {
                                dropInfo.Effects = DragDropEffects.Copy;
                                dropInfo.DragInfo.Effects = DragDropEffects.Copy;
                            }
                            else if ((dropInfo.TargetItem as Scene).ScenesParent == (dropInfo.Data as Scene).ScenesParent)
                            {
                                dropInfo.Effects = DragDropEffects.Move;
                                dropInfo.DragInfo.Effects = DragDropEffects
                                    .Move;
                            }
                            else
                            {
                                dropInfo.Effects = DragDropEffects.Copy;
                                dropInfo.DragInfo.Effects = DragDropEffects.Copy;
                            }
                        }
                        else if (dropInfo.TargetItem is Sequence && dropInfo.Data is Sequence)
                        {
                            if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))
                            {
                                dropInfo.Effects = DragDropEffects.Copy;
                                dropInfo.DragInfo.Effects = DragDropEffects.Copy;
                            }
                            else if ((dropInfo.TargetItem as Sequence).SequencesParent == (dropInfo.Data as Sequence).SequencesParent)
                            {
                                dropInfo.Effects = DragDropEffects.Move;
                                dropInfo.DragInfo.Effects = DragDropEffects.Move;
                            }
                            else
                            {
                                dropInfo.Effects = DragDropEffects.Copy;
                                dropInfo.DragInfo.Effects = DragDropEffects.Copy;
                            }
                        }
                        else
                        {
                            dropInfo.Effects = DragDropEffects.None;
                        }

                    }
                    else
                    {
                        dropInfo.Effects = DragDropEffects.None;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only shown. The drag itself is not cancelled here.
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Each drop inserts a new object built from the dragged one, with its parent set to the
        /// target's parent. For a move, the original is then removed, and a target of a different
        /// type does nothing.
        /// </summary>
        void IDropTarget.Drop(IDropInfo dropInfo)
        {
            try
            {
                if (dropInfo != null)
                {
                    if (dropInfo.VisualTarget is TreeView)
                    {
                        if (dropInfo.Data is SceneSettings)
                        {

                            SceneSettings ssItem = dropInfo.Data as SceneSettings;
                            if (dropInfo.TargetItem is SceneSettings)
                            {
                                SceneSettings ss = dropInfo.TargetItem as SceneSettings;

                                SceneSettings insertSetting = new SceneSettings(ssItem);
                                insertSetting.Parent = ss.Parent;
                                // A Move decision from DragOver implies the two items share a
                                // parent, so both calls reach the same list.
                                if (dropInfo.DragInfo.Effects == DragDropEffects.Move)
                                {
                                    // The copy is inserted before the original is removed, because
                                    // InsertIndex refers to the list before the drop. For [A,B,C]
                                    // with A dropped at index 2: the insert gives [A,B,A',C], then
                                    // the removal gives [B,A',C]. Removing first would give [B,C]
                                    // and then [B,C,A'].
                                    ss.Parent.SettingsList.Insert(dropInfo.InsertIndex, insertSetting);
                                    ssItem.Parent.SettingsList.Remove(ssItem);
                                }
                                else if (dropInfo.DragInfo.Effects.HasFlag(DragDropEffects.Copy))
                                {
                                    ss.Parent.SettingsList.Insert(dropInfo.InsertIndex, insertSetting);
                                }
                            }
                        }
                        else if (dropInfo.Data is Scene)
                        {
                            Scene scItem = dropInfo.Data as Scene;
                            if (dropInfo.TargetItem is Scene)
                            {
                                Scene sc = dropInfo.TargetItem as Scene;
                                Scene insertScene = new Scene(scItem);
                                insertScene.ScenesParent = sc.ScenesParent;

                                if (dropInfo.DragInfo.Effects == DragDropEffects.Move)
                                {
                                    // Same insert-then-remove order as for settings, through the
                                    // shared scene list.
                                    sc.ScenesParent.List.Insert(dropInfo.InsertIndex, insertScene);
                                    scItem.ScenesParent.List.Remove(scItem);
                                }
                                else if (dropInfo.DragInfo.Effects.HasFlag(DragDropEffects.Copy))
                                {
                                    sc.ScenesParent.List.Insert(dropInfo.InsertIndex, insertScene);
                                }
                            }
                        }
                        else if (dropInfo.Data is Sequence)
                        {
                            Sequence seItem = dropInfo.Data as Sequence;
                            if (dropInfo.TargetItem is Sequence)
                            {
                                Sequence se = dropInfo.TargetItem as Sequence;
                                Sequence insertSequence = new Sequence(seItem);
                                insertSequence.SequencesParent = se.SequencesParent;

                                if (dropInfo.DragInfo.Effects == DragDropEffects.Move)
                                {
                                    // Same insert-then-remove order, through the shared sequence
                                    // list.
                                    se.SequencesParent.List.Insert(dropInfo.InsertIndex, insertSequence);
                                    seItem.SequencesParent.List.Remove(seItem);
                                }
                                else if (dropInfo.DragInfo.Effects.HasFlag(DragDropEffects.Copy))
                                {
                                    se.SequencesParent.List.Insert(dropInfo.InsertIndex, insertSequence);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Hand);
            }
        }
        #endregion
    }
}
