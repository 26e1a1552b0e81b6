/*
 * Presents device scenes, scenes, the daytime colour cycle and sequences as covers in a
 * FlowControl and acts on the cover in front. The constructor writes the fallback images to disk,
 * then fills the flow once, using the flags given to it. The flow's events then drive the class.
 * An index change stores the cover's object in _actualObject and sets the start and stop buttons.
 * A click or a button press goes to Call, which chooses an action by the type of that stored
 * object. Keys and the side menu move the index, call, edit or close.
 */
using Ded.Tutorial.Wpf.CoverFlow;
using Ded.Tutorial.Wpf.CoverFlow.FlowComponent;
using MaterialMenu;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace SyreTra
{
    class CoverFlowViewModel : MvvmFoundation.Wpf.ObservableObject
    {

        private Evvarix.SyreTra _p;
        /// <summary>
        /// Object behind the current cover. Every name, call and edit decision reads it. It is set
        /// by LoadScenesAndSequences to the first cover and replaced on each index change event.
        /// </summary>
        private object _actualObject;

        #region CoverFlow
        private FlowControl _flow;
        public int ActualIndex
        {
            get
            {
                return _flow.Index;
            }

            set
            {
                // Both property changes are raised here, but ActualSceneName reads _actualObject,
                // which only changes when the flow reports a new index.
                _flow.Index = value;
                RaisePropertyChanged("ActualIndex");
                RaisePropertyChanged("ActualSceneName");
            }
        }

        /// <summary>
        /// These keep the constructor's choice of cover kinds to load.
        /// </summary>
        private bool  _loadDeviceScenes = false; 
        private bool _loadScenes = false;
        private bool _loadSequences = false; 
        private bool _showDTCycle = false;
        public string ActualSceneName
        {
            get
            {
                // The order of the type tests decides the name. Any other object type, or no cover
                // at all, gives an empty string.
                if (_actualObject!=null)
                {
                    if (_actualObject is PILEDControl.DeviceScene)
                        return (_actualObject as PILEDControl.DeviceScene).Name;
                    if (_actualObject is PILEDControl.Scene)
                        return (_actualObject as PILEDControl.Scene).Name;
                    else if (_actualObject is PILEDControl.Sequence)
                        return (_actualObject as PILEDControl.Sequence).Name;
                    else if (_actualObject is Evvarix.Helpers.DaytimeCCT)
                        return Properties.Resources.DaytimeCycle;
                    else
                        return String.Empty;
                }
                else
                    return String.Empty;
            }
        }

        public int MaxSceneCountIndex
        {
            get
            {
                // With no covers this is -1. With 5 covers it is 4.
                return _flow.Count - 1;
            }
        }
        #endregion

        #region menu
        public SideMenu Menu { get; set; }
        public Action CloseAction { get; set; }
        #endregion

        public bool IsUserAdministrator
        {
            get { return Evvarix.SyreTra.IsUserAdministrator; }
        }

        #region ctor
        public CoverFlowViewModel(Evvarix.SyreTra p, FlowControl f, bool showDeviceScenes, bool showScenes, bool showSequences, bool showDTCycle)
        {
            _p = p;

            _flow = f;
            _flow.Cache = new ThumbnailManager();
            _flow.OnNewCoverFlowIndex += NewCoverFlowIndex;
            _flow.OnCoverFlowIndexClicked += CoverFlowIndexClicked;
            _flow.OnStartButtonClick += StartButtonClick;
            _flow.OnStopButtonClick += StopButtonClick;

            //falls das standardbild für scenen nicht existiert, dann erstellen wir es hier
            String filename = System.IO.Path.Combine(_p.Scenes.ImagePath, "NoImage.png");
            // These three files must exist before loading, because covers without their own image
            // point at them by path.
            SaveUriImageToFile(new Uri("pack://application:,,,/Images/NoImage.png"), filename);

            filename = System.IO.Path.Combine(_p.Sequences.ImagePath, "NoSequenceImage.png");
            SaveUriImageToFile(new Uri("pack://application:,,,/Images/NoSequenceImage.png"), filename);

            filename = System.IO.Path.Combine(_p.Scenes.ImagePath, "dtcycle.jpg");
            SaveUriImageToFile(new Uri("pack://application:,,,/Images/dtcycle.jpg"), filename);

            _loadDeviceScenes = showDeviceScenes;
            _loadScenes = showScenes;
            _loadSequences = showSequences;
            _showDTCycle = showDTCycle;

            LoadScenesAndSequences(_loadDeviceScenes, _loadScenes, _loadSequences, _showDTCycle);
        }

        private void SaveUriImageToFile(Uri uri, String filename)
        {
            // An existing file is left alone, so the resource is written at most once per folder.
            // The resource is decoded and written out through a PNG encoder.
            if (!System.IO.File.Exists(filename))
            {
                BitmapImage b = new BitmapImage(uri);
                var encoder = new PngBitmapEncoder();
                
                encoder.Frames.Add(BitmapFrame.Create(b));
                using (var stream = new System.IO.FileStream(filename, System.IO.FileMode.Create))
                {
                    encoder.Save(stream);
                }
            }
        }
        #endregion


        #region commands
        public ICommand MenuToggleCommand
        {
            get
            {
                // A new command is built on each read. It can only run while a Menu has been
                // assigned.
                return new MvvmFoundation.Wpf.RelayCommand(
                    () => ToggleMenu(),
                    () => { return (Menu != null); }
                    );
            }

        }

        #endregion

        #region menu
        void ToggleMenu()
        {
            if (Menu != null)
            {
                Menu.Toggle();
            }
        }
        #endregion
        #region methods

        private void LoadScenesAndSequences(bool loadDeviceScenes, bool loadScenes, bool loadSequences, bool showDTCycle)
        {
            if (_flow != null)
            {

                // Clearing first means a reload replaces the covers and does not add to them.
                _flow.Clear();

                //DeviceScenen zuerst
                if (loadDeviceScenes)
                {
                    // Covers are added in a fixed order: device scenes, scenes, the daytime cycle
                    // and then sequences. Index 0 is therefore the first visible device scene when
                    // those are loaded.
                    foreach (PILEDControl.DeviceScene s in _p.DeviceScenes.List.Values)
                    {
                        // Hidden device scenes get no cover.
                        if (s.isVisible)
                        {
                            // The image is looked up in three steps. The scene's own image is used
                            // if it exists, then a file named by its ID with .png in the scene
                            // image folder, then NoImage.png.
                            if (s.ImageInfo != null && s.ImageInfo.Exists)
                                _flow.Add(Environment.MachineName, s.ImageInfo.FullName, s);
                            else
                            {
                                String filename = System.IO.Path.Combine(_p.Scenes.ImagePath, s.ID + ".png");
                                if (System.IO.File.Exists(filename))
                                    _flow.Add(Environment.MachineName, filename, s);
                                else
                                    _flow.Add(Environment.MachineName, System.IO.Path.Combine(_p.Scenes.ImagePath, "NoImage.png"), s);
                            }
                        }
                    }
                }

                if (loadScenes)
                {
                    foreach (PILEDControl.Scene s in _p.Scenes)
                    {
                        if (s.ImageInfo != null && s.ImageInfo.Exists)
                            _flow.Add(Environment.MachineName, s.ImageInfo.FullName, s);
                        else
                            _flow.Add(Environment.MachineName, System.IO.Path.Combine(_p.Scenes.ImagePath, "NoImage.png"), s);
                    }
                }

                if (showDTCycle)
                {
                    // The cycle has a single cover, and its object is _p.DTCycle. It uses the
                    // dtcycle.jpg written by the constructor.
                    _flow.Add(Environment.MachineName, System.IO.Path.Combine(_p.Scenes.ImagePath, "dtcycle.jpg"), _p.DTCycle);
                }

                if (loadSequences)
                {
                    foreach (PILEDControl.Sequence s in _p.Sequences)
                    {
                        if (s.ImageInfo != null && s.ImageInfo.Exists)
                            _flow.Add(Environment.MachineName, s.ImageInfo.FullName, s);
                        else
                            _flow.Add(Environment.MachineName, System.IO.Path.Combine(_p.Sequences.ImagePath, "NoSequenceImage.png"), s);
                    }
                }
                // No index event has arrived yet, so the first cover's object is stored here.
                // Without this, the name and Call would see nothing until the user moved.
                if (_flow.List.Count > 0)
                {
                    _actualObject = _flow.List[0].o;
                }
            }
        }



        public void DoKeyDown(Key key)
        {

            switch (key)
            {
                case Key.Right:
                    ActualIndex++;
                    break;
                case Key.Left:
                    ActualIndex--;
                    break;
                case Key.PageUp:
                    // Page keys jump by half the cover count, rounded down. With 9 covers that is
                    // a jump of 4.
                    ActualIndex += _flow.Count / 2;
                    break;
                case Key.PageDown:
                    ActualIndex -= _flow.Count / 2;
                    break;
                case Key.Escape:
                    CloseAction();
                    break;
                case Key.End:
                    break;
                case Key.Home:
                    break;
                case Key.Up:
                    break;
                default:
                    break;
            }

        }

        private void NewCoverFlowIndex(int newIndex, CoverData d)
        {
            // Start and stop visibility shows what Call would do next. Stop is shown for a running
            // sequence or an enabled daytime cycle, start is shown otherwise, and scenes get
            // neither button.
            _actualObject = d.o;

            if (_actualObject is PILEDControl.Sequence)
            {
                if ((_actualObject as PILEDControl.Sequence).isRunning)
                {
                    _flow.ButtonStartVisibility = Visibility.Hidden;
                    _flow.ButtonStopVisibility = Visibility.Visible;
                }
                else
                {
                    _flow.ButtonStartVisibility = Visibility.Visible;
                    _flow.ButtonStopVisibility = Visibility.Hidden;
                }
            }
            else if (_actualObject is Evvarix.Helpers.DaytimeCCT)
            {
                if (_p.IsDTCycleEnabled)
                {
                    _flow.ButtonStartVisibility = Visibility.Hidden;
                    _flow.ButtonStopVisibility = Visibility.Visible;
                }
                else
                {
                    _flow.ButtonStartVisibility = Visibility.Visible;
                    _flow.ButtonStopVisibility = Visibility.Hidden;
                }
            }
            else
            {
                _flow.ButtonStartVisibility = Visibility.Hidden;
                _flow.ButtonStopVisibility = Visibility.Hidden;
            }

            // The flow changed its index itself, so bindings are told here to read it again.
            RaisePropertyChanged("ActualIndex");
            RaisePropertyChanged("ActualSceneName");
        }


        private void CoverFlowIndexClicked(int Index, CoverData d)
        {
            // A click on the cover itself only recalls scenes. Sequences and the cycle react only
            // to the start and stop buttons.
            if (_actualObject is PILEDControl.DeviceScene ||  _actualObject is PILEDControl.Scene )
            {
                Call(Index);
            }
        }

        private void StartButtonClick(int index, CoverData d)
        {
                // Start and stop both go to Call, which toggles from the current state and ignores
                // which button was pressed.
                Call(index);
        }

        private void StopButtonClick(int index, CoverData d)
        {
                Call(index);
        }


        /// <summary>
        /// The index argument is not used. Call acts on the object behind the current cover. Any
        /// exception is shown through ErrorText. Because the button visibility is changed after the
        /// call, a failed call leaves the buttons as they were.
        /// </summary>
        public void Call(int index)
        {
            try
            {
                if (_actualObject is PILEDControl.DeviceScene)
                {
                    // Device scenes are recalled by ID, while plain scenes go through CallScene.
                    _p.RecallScene((_actualObject as PILEDControl.DeviceScene).ID);
                }
                else if (_actualObject is PILEDControl.Scene)
                {
                    _p.CallScene((_actualObject as PILEDControl.Scene).ID);
                }
                else if (_actualObject is PILEDControl.Sequence)
                {
                    // The running state decides whether to stop or start. The buttons are then
                    // swapped by hand to match.
                    if ((_actualObject as PILEDControl.Sequence).isRunning)
                    {
                        (_actualObject as PILEDControl.Sequence).Stop();
                        _flow.ButtonStartVisibility = Visibility.Visible;
                        _flow.ButtonStopVisibility = Visibility.Hidden;
                    }
                    else
                    {
                        _p.StartSequence((_actualObject as PILEDControl.Sequence).ID);
                        _flow.ButtonStartVisibility = Visibility.Hidden;
                        _flow.ButtonStopVisibility = Visibility.Visible;
                    }
                }
                else if (_actualObject is Evvarix.Helpers.DaytimeCCT)
                {
                    // The cycle is toggled through the IsDTCycleEnabled flag of _p.
                    if (_p.IsDTCycleEnabled)
                    {
                        _p.IsDTCycleEnabled = false;
                        _flow.ButtonStartVisibility = Visibility.Visible;
                        _flow.ButtonStopVisibility = Visibility.Hidden;

                    }
                    else
                    {
                        _p.IsDTCycleEnabled = true;
                        _flow.ButtonStartVisibility = Visibility.Hidden;
                        _flow.ButtonStopVisibility = Visibility.Visible;
                    }
                }
            }
            catch (Exception ex)
            {
                _p.ErrorText = ex.Message;
            }
        }

        public void MenuMousDownClick(int tag)
        {
            try
            {
                // The tags 0, 2 and 4 map to start, edit and close. Other tags do nothing.
                switch (tag)
                {
                    case 0: //Start
                        Call(ActualIndex);
                        break;
                    case 2: //Edit
                        // Only administrators can edit, and the daytime cycle cannot be edited.
                        if (Evvarix.SyreTra.IsUserAdministrator && !(_actualObject is Evvarix.Helpers.DaytimeCCT))
                        {
                            ShowSceneDefinitionWindow(ActualIndex);
                        }
                        break;
                    case 4: //Close
                        CloseAction();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// A single window is reused while it stays open. Its Closed handler clears this field, so
        /// the next edit creates a new one.
        /// </summary>
        SceneDefinitionWindow _sceneDefinitionWindow;
        private void ShowSceneDefinitionWindow(int index)
        {
            if (_sceneDefinitionWindow == null)
            {
                _sceneDefinitionWindow = new SceneDefinitionWindow(_p, true, true);
                _sceneDefinitionWindow.FontSize = 16;
                _sceneDefinitionWindow.Left = 0;
                _sceneDefinitionWindow.Top = 0;
                _sceneDefinitionWindow.Closed += SceneDefinitionWindowClosed;
            }

            // A scene or sequence is handed to the window's view model. For a device scene neither
            // is set, so the window shows whatever it held before.
            if (_actualObject is PILEDControl.Scene)
            {
                (_sceneDefinitionWindow.DataContext as SceneDefinitionViewModel).CurrentScene = _actualObject as PILEDControl.Scene;
            }
            else if (_actualObject is PILEDControl.Sequence)
            {
                (_sceneDefinitionWindow.DataContext as SceneDefinitionViewModel).CurrentSequence = _actualObject as PILEDControl.Sequence;
            }

            _sceneDefinitionWindow.Show();
        }

        private void SceneDefinitionWindowClosed(object sender, EventArgs e)
        {
            _sceneDefinitionWindow = null;
        }
        #endregion
    }
}
