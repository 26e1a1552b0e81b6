/*
 * Connects the tray application's windows and context menu to one Evvarix.SyreTra instance, which
 * the constructor creates and initializes. Bindable properties read and write straight through to
 * that object. PropertyChangedHandler turns its change events into this class's notifications,
 * menu check marks, tooltip and balloon text, and CIE chart refreshes. SetupContextMenu takes the
 * menu from the App's notifyIcon and rebuilds its scene, sequence, group and task submenus; it
 * runs again when the sequence list or group list changes and after network setup closes. Menu and
 * balloon updates that may start off the UI thread re-dispatch themselves through
 * Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MvvmFoundation.Wpf;
using Evvarix;
using PILEDControl;
using SyreTra;
using SyreTra.UserControls;
using SyreTra.ViewModel;
using Evvarix.Helpers;
using SyreTra.Properties;
using Settings = Evvarix.Helpers.Settings;
using System.Windows.Controls;

namespace SyreTra.ViewModel
{
    /// <summary>
    /// View model behind the tray icon and its windows. It wraps one Evvarix.SyreTra, relays
    /// that object's property changes to bindings, and rebuilds the context menu from its scenes,
    /// sequences, groups and tasks.
    /// </summary>
    class SyreTraViewModel : ObservableObject, IDisposable
    {
        #region MemberVariables
        /// <summary>
        /// Holds the last message assigned to ErrorText. Assigning that property also pops up a
        /// modal error box.
        /// </summary>
        string _errorText;
        /// <summary>
        /// Current control mode. It starts as CCT in the constructor, and the code shown never
        /// writes it to _p.
        /// </summary>
        SyreTraMode _syreTraMode;
        /// <summary>
        /// The wrapped device model. The constructor creates and initializes it, and Shutdown or
        /// Dispose disposes it. Most value properties below read or write its members directly.
        /// </summary>
        Evvarix.SyreTra _p;
        /// <summary>
        /// Comma-joined group ids for the bound text field. The constructor and SetGroups rebuild
        /// it from _p.groupids, and SelectGroups parses it back.
        /// </summary>
        string _selectedGroupsString;
        double _fontSize;
        FontFamily _fontFamily;

        /// <summary>
        /// The tray context menu, fetched again from the App's notifyIcon on each SetupContextMenu
        /// call. The _mi fields below point at its items and are reassigned by the builder methods.
        /// </summary>
        ContextMenu _Menu;
        MenuItem _miScenes;
        MenuItem _miSequences;
        MenuItem _miGroups;
        MenuItem _miGroupsExtended;
        /// <summary>
        /// The (None) entry at the end of the groups submenu. It is tagged Int32.MaxValue, so
        /// SetGroups treats a click on it like a click on broadcast and clears the other
        /// selections.
        /// </summary>
        MenuItem _miGroupsNone;
        /// <summary>
        /// The daytime-cycle entry at the top of the sequences submenu. It is tagged -1, so
        /// SequenceClick, which matches only Sequence tags, takes its else branch.
        /// </summary>
        MenuItem _miDTCycle;
        MenuItem _miImageCaptureTasks;
        MenuItem _miTaskSetup;
        MenuItem _miCoverflow;
        MenuItem _miResetStick;
        /// <summary>
        /// The scene last reported by _p through its "scene" change. getBalloonText(Scene) reads it
        /// while a sequence runs, and CheckSequenceInMenu sets it back to null when nothing runs.
        /// </summary>
        Scene ActualScene;

        /// <summary>
        /// Filled by the getBalloonText overloads and consumed by SetBallonAndToolTipText right
        /// after.
        /// </summary>
        string BalloonTipTitle;
        string BalloonTipMessage;

        /// <summary>
        /// Modeless windows, at most one of each kind. A field is non-null while its window is
        /// open, and CloseAWindow nulls it when the window closes.
        /// </summary>
        SceneDefinitionWindow _sceneDefWindow;
        SceneSetupWindow _sceneSetupWindow;
        CoverFlowWindow _coverFlowWindow;
        TaskSetupWizard _taskSetupWizard;

        // settings for coverflow window
        private bool _showDeviceScenes = false;
        /// <summary>
        /// EnableCoverflowMenuItem and ShowCoverflowWindow both refresh these flags from settings.
        /// </summary>
        private bool _showScenes = false;
        private bool _showSequences = false;
        private bool _showDTCylce = false;
        /// <summary>
        /// Re-read from the ShowResetStickMenu setting each time EnableResetStickMenuItem runs.
        /// </summary>
        private bool _showResetStick = false;
        private Logger _log;
        /// <summary>
        /// ToggleBrightness saves the brightness here when switching off and writes it back when
        /// switching on.
        /// </summary>
        private byte _lastBrigthness;

        #endregion 

        #region DataBindableProperties
        
        #region GeneralSetting
        /// <summary>
        /// Setting this shows a modal error box with the text. Exceptions thrown by MessageBox are
        /// swallowed, and no property change is raised.
        /// </summary>
        public string ErrorText
        {
            get
            {
                return _errorText;
            }

            set
            {
                _errorText = value;
                try { 
                    System.Windows.MessageBox.Show(_errorText, SyreTra.Properties.Resources.Error,MessageBoxButton.OK,MessageBoxImage.Error); 
                } 
                catch (Exception){}
            }
        }
        #endregion

        #region ValueProperties
        /// <summary>
        /// The setter raises nothing itself. CCT is announced when _p reports "cct" to
        /// PropertyChangedHandler.
        /// </summary>
        public int CCT
        {
            get
            {
                return _p.cct;
            }

            set
            {
                _p.cct = value;
            }
        }

        /// <summary>
        /// Read-only. PropertyChangedHandler raises "duv" when _p reports it.
        /// </summary>
        public double duv { get { return _p.duv; } }

        /// <summary>
        /// The setter narrows the value to byte and raises both brightness views itself.
        /// PropertyChangedHandler raises them again if _p reports "brightness".
        /// </summary>
        public int Brightness
        {
            get
            {
                return _p.brightness;
            }

            set 
            {
                _p.brightness=(byte)value;               
                RaisePropertyChanged("Brightness");
                RaisePropertyChanged("BrightnessPercent");
            }
        }

        /// <summary>
        /// A percent view of the same 0–255 byte that Brightness exposes.
        /// </summary>
        public int BrightnessPercent
        {
            get
            {
                // Rounds: brightness 128 gives 128 / 255 * 100 = 50.2, returned as 50.
                return (int)Math.Round((double)_p.brightness / 255 * 100);
            }

            set
            {
                // Also rounds, so a percent value round-trips: 50 stores 128, which reads back as
                // 50; 100 stores 255.
                _p.brightness = (byte)Math.Round(value / 100.0 * 255);
                RaisePropertyChanged("BrightnessPercent");
                RaisePropertyChanged("Brightness");
            }

        }

        /// <summary>
        /// Reads the shared _p.rgb array but writes the separate _p.r member. Index 0 maps to R, 1
        /// to G and 2 to B.
        /// </summary>
        public byte R
        {
            get
            {
                return _p.rgb[0];
            }

            set
            {
                _p.r = value;
            }
        }

        public byte G
        {
            get
            {
                return _p.rgb[1];
            }

            set
            {
                _p.g = value;
            }
        }

        public byte B
        {
            get
            {
                return _p.rgb[2];
            }

            set
            {
                _p.b = value;
            }
        }

        /// <summary>
        /// The whole chromaticity pair as one array, alongside the single X and Y members below.
        /// ApplySetting writes it back to itself.
        /// </summary>
        public float[] XY
        {
            get
            {
                return _p.xy;
            }

            set
            {
                _p.xy = value;
            }
        }

        public float X
        {
            get
            {
                return _p.x;
            }

            set
            {
                _p.x = value;
            }
        }

        public float Y
        {
            get
            {
                return _p.y;
            }

            set
            {
                _p.y = value;
            }
        }

        /// <summary>
        /// A plain pass-through. ShowControlWindow resets it to _p.stdfadetime after the control
        /// window closes, and PropertyChangedHandler raises nothing for "fadetime".
        /// </summary>
        public int fadetime
        {
            get
            {
                return _p.fadetime;
            }

            set
            {
                _p.fadetime = value;
            }
        }

        #region DaytimeCycle
        /// <summary>
        /// Writes only on a real change, so repeated sets neither resize the window nor raise
        /// again. The extra notifications cover CCTSliderEnabled, whose getter reads this value,
        /// and the related mode and time-lapse flags.
        /// </summary>
        public bool DTCycleEnabled
        {
            get { return _p.IsDTCycleEnabled; }
            set
            {
                // enable or disable
                if (_p.IsDTCycleEnabled != value)
                {
                    _p.IsDTCycleEnabled = value;
                    // Refits an open MainWindow through SetWindowSizeAndPos. An XY chart window is
                    // left alone.
                    ResizeApplicationWindow();

                    RaisePropertyChanged("DTCycleEnabled");
                    RaisePropertyChanged("CCTModeEnabled");
                    RaisePropertyChanged("CCTSliderEnabled");
                    RaisePropertyChanged("IsDTCycleTimeLapseEnabled");
                }
            }
        }

        public DaytimeCCT DTCycle { get { return _p.DTCycle; } }

        /// <summary>
        /// A pass-through with no notification of its own. DTCycleEnabled raises it when the cycle
        /// is switched.
        /// </summary>
        public bool IsDTCycleTimeLapseEnabled
        {
            get { return _p.IsTimeLapseEnabled; }
            set 
            { 
                _p.IsTimeLapseEnabled = value; 
            }
        }
        #endregion

        /// <summary>
        /// A pass-through to _p that raises its own change.
        /// </summary>
        public bool isAutostart
        {
            get
            {
                return _p.isAutostart;
            }

            set
            {
                _p.isAutostart = value;
                RaisePropertyChanged("isAutostart");
            }
        }

        /// <summary>
        /// Only a real change raises the four mode flags and closes MainWindow; setting the same
        /// mode does nothing.
        /// </summary>
        public SyreTraMode SyreTraMode 
        { 
            get
            {
                return _syreTraMode;
            }

            set
            {
                if (_syreTraMode != value)
                {
                    _syreTraMode = value;
                    RaisePropertyChanged("RGBModeEnabled");
                    RaisePropertyChanged("CCTModeEnabled");
                    RaisePropertyChanged("ExpertModeEnabled");
                    RaisePropertyChanged("CCTSliderEnabled");

                    // close main Window to create CIE Window if neccessary
                    if (System.Windows.Application.Current.MainWindow != null)
                    {
                        // If ShowControlWindow is waiting in ShowDialog, this close ends the
                        // dialog. ShowControlWindow then resets fadetime and returns, and the
                        // window is not reopened.
                        System.Windows.Application.Current.MainWindow.Close();
                    }
                }
            }
        }

        /// <summary>
        /// The setter ignores the bound value and goes through TogglePILEDMode, so checking or
        /// unchecking both flip the mode.
        /// </summary>
        public bool RGBModeEnabled
        {
            get
            {
                return _syreTraMode == SyreTraMode.RGB;
            }

            set
            {
                TogglePILEDMode(SyreTraMode.RGB);
            }
        }

        public bool ExpertModeEnabled
        {
            get
            {
                return _syreTraMode == SyreTraMode.EXPERT;
            }

            set
            {
                TogglePILEDMode(SyreTraMode.EXPERT);
            }
        }

        public bool CCTModeEnabled
        {
            get
            {
                return _syreTraMode == SyreTraMode.CCT;
            }

            set
            {
                TogglePILEDMode(SyreTraMode.CCT);
            }
        }

        /// <summary>
        /// True only in CCT mode while the daytime cycle is off, because the cycle drives the
        /// colour temperature then.
        /// </summary>
        public bool CCTSliderEnabled
        {
            get
            {
                return _syreTraMode == SyreTraMode.CCT && (DTCycleEnabled == false);
            }
        }

        /// <summary>
        /// Pressing the active mode leaves it, and pressing another mode enters that mode. For
        /// example, RGB while in RGB gives CCT, CCT while in CCT gives RGB, EXPERT while in EXPERT
        /// gives CCT, and EXPERT while in RGB gives EXPERT. Every change goes through the
        /// SyreTraMode setter, so the notifications and the MainWindow close happen there.
        /// </summary>
        private void TogglePILEDMode(SyreTraMode mode)
        {
            if (mode == SyreTraMode.RGB)
            {
                if (_syreTraMode == SyreTraMode.RGB)
                {
                    SyreTraMode = SyreTraMode.CCT;
                }
                else
                {
                    SyreTraMode = SyreTraMode.RGB;
                }
            }
            else if (mode == SyreTraMode.CCT)
            {
                if (_syreTraMode == SyreTraMode.CCT)
                {
                    SyreTraMode = SyreTraMode.RGB;
                }
                else
                {
                    SyreTraMode = SyreTraMode.CCT;
                }
            }
            else if (mode == SyreTraMode.EXPERT)
            {
                if (_syreTraMode == SyreTraMode.EXPERT)
                {
                    SyreTraMode = SyreTraMode.CCT;
                }
                else
                {
                    SyreTraMode = SyreTraMode.EXPERT;
                }
            }
        }

        /// <summary>
        /// The label of the Exit menu item, built by GetVersionAndType. The auto-property raises
        /// nothing, so GetVersionAndType raises the change itself.
        /// </summary>
        public string ExitAndVersion { get; private set; }
        
        public Evvarix.SyreTra P
        {
            get { return _p; }
        }

        /// <summary>
        /// The assigned device's groups, sorted by their ushort key. The device must be a
        /// ColorControlDeviceGroups, because the cast result is dereferenced.
        /// </summary>
        public IEnumerable<KeyValuePair<ushort, PILEDControl.Group>> Groups
        {
            get
            {
                return (_p.AssignedColorControlDevice as ColorControlDeviceGroups).Groups.OrderBy(g => g.Key);
                
            }
        }

        /// <summary>
        /// The setter stores the text and raises the change but does not touch _p.groupids. The
        /// selection only follows the text when SelectGroupCommand runs SelectGroups.
        /// </summary>
        public string SelectedGroupsString
        {
            get
            {
                return _selectedGroupsString;
            }

            set
            {
                _selectedGroupsString = value;
                RaisePropertyChanged("SelectedGroupsString");
            }
        }

        /// <summary>
        /// Read by the CanExecute of ShowWindowCommand and ShowNetworkSetupCommand and by
        /// SetupContextMenu. No change is raised for it here.
        /// </summary>
        public bool isConnected
        {
            get { return _p.isConnected; }
        }

        public ColorControlDevice CcdDevice
        {
            get { return _p.AssignedColorControlDevice; }
        }

        /// <summary>
        /// Exposes _p.Player. PropertyChangedHandler reads its SequencePlayerParseException when
        /// the sequence list changes.
        /// </summary>
        public SequencePlayer Player
        {
            get { return _p.Player; }
        }

        #endregion

        #region FontProperties
        /// <summary>
        /// SetFont copies this into each window opened here. Changing it later does not restyle
        /// windows that are already open.
        /// </summary>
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

        public FontFamily FontFamily 
        { 
            get 
            { 
                return _fontFamily; 
            } 
            set 
            { 
                if (_fontFamily != value)
                { 
                    _fontFamily = value; 
                    RaisePropertyChanged("FontFamily"); 
                } 
            } 
        }
        #endregion

        #region TextProperties
        
        /// <summary>
        /// Set by the getBalloonText overloads and copied onto the tray icon by
        /// SetBallonAndToolTipText. No change is raised for it.
        /// </summary>
        public string ToolTipText
        {
            get;
            private set;
        }

        /// <summary>
        /// The on/off label. PropertyChangedHandler sets it and raises the change by hand, because
        /// the private auto-setter raises nothing.
        /// </summary>
        public string OnOffString
        {
            get;
            private set;
        }

        /// <summary>
        /// The setter raises a change on every assignment, even when the value is unchanged.
        /// </summary>
        public int CurrentSceneNr { get { return _currentSceneNr; } set { _currentSceneNr = value; RaisePropertyChanged("CurrentSceneNr"); } }
        /// <summary>
        /// A fixed list 0 through 15, filled in the constructor, offered as scene numbers.
        /// </summary>
        public List<int> SceneNr { get; private set; }

        private int _currentSceneNr;
        #endregion

        #region Administrator
        /// <summary>
        /// A static check on Evvarix.SyreTra. The menu builders use it to disable admin entries and
        /// to hide the broadcast group from other users.
        /// </summary>
        public bool IsUserAdministrator
        {
            get
            {
                return Evvarix.SyreTra.IsUserAdministrator;
            }
        }

        #endregion
        #endregion

        #region Constructor
        /// <summary>
        /// The handler is attached before Init, so _p can raise during Init. PropertyChangedHandler
        /// ignores those events until _p.IsInitialized.
        /// </summary>
        public SyreTraViewModel()
        {
            _log = Logger.GetInstance();
            _log.Debug("Starting SyreTraViewModel");
            
            _syreTraMode = SyreTraMode.CCT;
            _p = new Evvarix.SyreTra();
            _p.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(PropertyChangedHandler);
            _p.Init();

            // For example, groupids 1 and 4 give "1,4", and an empty set gives an empty string.
            _selectedGroupsString = string.Join(",", _p.groupids.ToArray());

            // Initial texts. The first brightness report replaces OnOffString, and the first
            // balloon update fills ToolTipText.
            OnOffString = SyreTra.Properties.Resources.Off;
            ToolTipText = string.Empty;

            // Capacity 16 matches the sixteen entries added on the next line.
            SceneNr = new List<int>(16);
            for(int t=0;t<16;t++) { SceneNr.Add(t); }
            CurrentSceneNr=0;

        }

        /// <summary>
        /// Maps property names from Evvarix.SyreTra to this view model's bindings. Nothing is
        /// forwarded until _p reports IsInitialized, so changes raised during Init are dropped.
        /// Branches that return early (new version, running sequence, sequence list, groups list)
        /// skip the balloon and chart refresh at the end.
        /// </summary>
        private void PropertyChangedHandler(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if( !( _p.IsInitialized) )
                return;

            if (args.PropertyName == "cct")
            {
                RaisePropertyChanged("CCT");
            }
            else if (args.PropertyName == "brightness")
            {
                RaisePropertyChanged("Brightness");
                RaisePropertyChanged("BrightnessPercent");
                // The label names the state a toggle would lead to: brightness above zero shows
                // the Off text, and zero shows On. This matches what ToggleBrightness does.
                if (_p.brightness > 0) OnOffString = SyreTra.Properties.Resources.Off;
                else OnOffString = SyreTra.Properties.Resources.On;
                RaisePropertyChanged("OnOffString");
            }
            else if (args.PropertyName == "r" || args.PropertyName == "g" || args.PropertyName == "b")
            {
                // One component change raises all three, because R, G and B all read from the
                // shared _p.rgb array.
                RaisePropertyChanged("R");
                RaisePropertyChanged("G");
                RaisePropertyChanged("B");
            }
            else if (args.PropertyName == "x" || args.PropertyName == "y")
            {
                // X and Y are raised together for a change in either one. XY itself is not raised
                // here.
                RaisePropertyChanged("X");
                RaisePropertyChanged("Y");
            }
            else if (args.PropertyName == "duv")
            {
                RaisePropertyChanged("duv");
            }
            else if (args.PropertyName == "fadetime")
            {
            }
            else if (args.PropertyName == "isNewVersionAvailable")
            {
                // Returns early: a version notice changes only the settings submenu and a balloon,
                // not the tooltip or chart.
                AddNewVersionItem(_p.isNewVersionAvailable);
                return;
            }
            else if (args.PropertyName == "RunningSequence")
            {
                // Returns early after syncing the sequence menu, so a sequence switch does not
                // refresh the tooltip or balloon here.
                CheckSequenceInMenu();
                return;
            }
            else if (args.PropertyName == "IsDTCycleEnabled")
            {
                // Unlike "RunningSequence", this falls through, so the tooltip and chart are
                // refreshed too. SetBallonAndToolTipText still shows no balloon while the cycle is
                // on.
                CheckSequenceInMenu();
            }
            else if (args.PropertyName == "Sequences")
            {
                // When the player reports a parse failure, the error is logged and shown instead
                // of rebuilding the menu, so the menu keeps its previous sequence entries.
                if (_p.Player.SequencePlayerParseException != null)
                {
                    _log.Error(_p.Player.SequencePlayerParseException.ToString());
                    MessageBox.Show(_p.Player.SequencePlayerParseException.ToString(), SyreTra.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    SetupContextMenu();
                }
                return;
            }
            else if (args.PropertyName == "groupids")
            {
                // Only the check marks and header change here; the list of group entries is
                // rebuilt by the "GroupsWithoutBroadcast" branch.
                CheckGroupInMenu();
            }
            else if (args.PropertyName == "GroupsWithoutBroadcast")
            {
                SetupContextMenu();
                return;
            }
            else if (args.PropertyName == "scene")
            {
                // Stored for getBalloonText(Scene), which SetBallonAndToolTipText uses while a
                // sequence runs.
                ActualScene = _p.scene;
            }
            else if (args.PropertyName == "Tasks")
            {
                // Keeps the task entries' check marks in line with the tasks' running state.
                SetTaskChecked();
            }
            // SetupContextMenu turns showBalloon off when the menu is configured to stay open. The
            // chart refresh runs either way.
            if (_p.showBalloon) SetBallonAndToolTipText();
            UpdateCIEChart();
        }

        /// <summary>
        /// Tear-down order: when the daytime cycle runs on a NeoLink, a last scene call is sent to
        /// it first. The cycle is then switched off through the property, which also refits the
        /// window and raises its changes. Finally _p is disposed before the WPF application shuts
        /// down.
        /// </summary>
        public void Shutdown()
        {
            if (DTCycleEnabled && (_p.AssignedColorControlDevice is NeoLink))
            {
                (_p.AssignedColorControlDevice as NeoLink).CallScene(2, false);
            }

            DTCycleEnabled = false;
            _p.Dispose();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Switching off stops all sequences, remembers the level and writes 0; switching on writes
        /// the remembered level back. For example, at 200, off stores 200 and writes 0, and the
        /// next toggle writes 200.
        /// </summary>
        public void ToggleBrightness()
        {
            if (_p.brightness > 0)
            {
                _p.StopAllSequences();
                _lastBrigthness = _p.brightness;
                _p.brightness = 0;
            }
            else
            {
                _p.brightness = _lastBrigthness;
            }
        }


        #endregion

        #region ContextMenu

        /// <summary>
        /// Rebuilds the tray menu in place. Called off the UI thread, it re-runs itself through
        /// Dispatcher.Invoke and returns, which blocks the caller until the rebuild ends. Any
        /// exception inside is shown in a plain message box instead of propagating.
        /// </summary>
        public void SetupContextMenu()
        {
            if (!Application.Current.CheckAccess())
            {
                App.Current.Dispatcher.Invoke(new System.Action(() => { SetupContextMenu(); }));
                return;
            }

            try
            {
                _Menu = (Application.Current as App).notifyIcon.ContextMenu;

                if (_Menu != null)
                {
                    // With ContextMenuStaysOpen set, balloons are turned off on _p and the menu is
                    // opened right away.
                    _Menu.StaysOpen = Settings.GetInstance().Read<bool>("SyreTra", "ContextMenuStaysOpen", false);
                    if (_Menu.StaysOpen)
                    {
                        _p.showBalloon = false;
                        _Menu.IsOpen = true;
                    }

                    // The builders below fill submenus and set their own visibility first.
                    // SetMenuItemsVisibility then only collapses items (Exit aside), so the
                    // MenuItemsVisible setting wins over the coverflow and reset-stick switches.
                    AddScenesMenuItems(_Menu);

                    AddSeqeuncesMenuItems(_Menu);

                    AddImageCaptureTasksMenuItems(_Menu);

                    EnableCoverflowMenuItem(_Menu);

                    EnableResetStickMenuItem(_Menu);

                    SetMenuItemsVisibility(_Menu);

                    // Groups are listed only while connected. Otherwise everything except Exit,
                    // Settings and Setup is disabled, though the submenus above are still built.
                    if (_p.isConnected)
                    {
                        AddGroupsMenuItems(_Menu);
                        CheckSequenceInMenu();
                        if (DTCycleEnabled) { _miDTCycle.IsChecked = true; }
                    }
                    else
                    {
                        DisableNearlyAllMenuItems(_Menu.Items);
                    }

                    // Refreshes the Exit label with version and device type whether or not the
                    // device is connected.
                    GetVersionAndType();

                    _Menu.UpdateLayout();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }

        }

        /// <summary>
        /// MenuItemsVisible holds item names. "ALL" changes nothing, and "NONE" collapses entries
        /// and then shows Exit. Any other value keeps visible only top-level items, and direct
        /// children of listed items, whose Name occurs in the string; this is a substring test, so
        /// an empty or missing setting collapses every named item except Exit. Unnamed entries,
        /// such as the device-scene ComboBox, always stay, since every string contains the empty
        /// name.
        /// </summary>
        private void SetMenuItemsVisibility(ContextMenu Menu)
        {
            var strMenuItemsVisible = Settings.GetInstance().Read<string>("SyreTra", "MenuItemsVisible", "");

            // hide every Item
            if (strMenuItemsVisible.Equals("NONE"))
            {
                setMenuItemsVisibility("ALL", Menu, Visibility.Collapsed);
                setMenuItemsVisibility("miExit", Menu, Visibility.Visible);
            }
            else if (!strMenuItemsVisible.Equals("ALL"))
            {

                foreach (object m in Menu.Items)
                {
                    // visibility of MainItems
                    if ((!strMenuItemsVisible.Contains((m as Control).Name)))
                    {
                        (m as Control).Visibility = Visibility.Collapsed;
                    }
                    // visibility of subitems
                    else if ((m is MenuItem) && ((m as MenuItem).Items.Count > 0))
                    {
                        foreach (object mm in (m as MenuItem).Items)
                        {
                            if ((!strMenuItemsVisible.Contains((mm as Control).Name)))
                            {
                                (mm as Control).Visibility = Visibility.Collapsed;
                            }

                        }

                    }

                }

                // anyway show exit
                setMenuItemsVisibility("miExit", Menu, Visibility.Visible);

            }

            // Non-administrators keep these entries visible but disabled. Each lookup searches the
            // whole menu tree.
            if (!Evvarix.SyreTra.IsUserAdministrator)
            {
                MenuItem admin = getMenuItemByName("miNetworkSetup", Menu.Items);
                if (admin != null)
                {
                    admin.IsEnabled = false;
                }
                admin = getMenuItemByName("miSceneSetup", Menu.Items);
                if (admin != null)
                {
                    admin.IsEnabled = false;
                }
                admin = getMenuItemByName("miSceneDefinition", Menu.Items);
                if (admin != null)
                {
                    admin.IsEnabled = false;
                }
            }
        }


        /// <summary>
        /// Refills miGroups: one checkable entry per group ordered by ID, then (Extended) if the
        /// setting allows it, then (None), and finally the check marks are synced. Each group
        /// entry's Tag is its id as an int; GroupClick passes it to SetGroups, and CheckGroupInMenu
        /// compares it with _p.groupids. The extra entries use the tags Int32.MaxValue - 1 and
        /// Int32.MaxValue.
        /// </summary>
        private void AddGroupsMenuItems(ContextMenu Menu)
        {
            _miGroups = getMenuItemByName("miGroups", Menu.Items);

            if (_miGroups != null)
            {
                _miGroups.Items.Clear();

                foreach (PILEDControl.Group gr in (_p.AssignedColorControlDevice as ColorControlDeviceGroups).Groups.Values.OrderBy(g => g.ID))
                {
                    MenuItem subitem = new MenuItem();

                    if (Settings.GetInstance().Read<bool>("SyreTra", "ShowGroupIDonMenuItems", false) == true)
                    {
                        // The "{0,2:##}" format right-aligns the ID in two characters, so ID 5
                        // gives " 5 - Kitchen" and ID 12 gives "12 - Kitchen". Underscores are
                        // doubled because WPF treats a single underscore in a header as an
                        // access-key marker.
                        subitem.Header = String.Format("{0,2:##} - ", gr.ID) + gr.Name.Replace("_", "__");
                    }
                    else
                    {
                        subitem.Header = gr.Name.Replace("_", "__");
                    }
                    subitem.Name = "miGroup" + gr.ID.ToString();
                    subitem.Click += new RoutedEventHandler(GroupClick);
                    subitem.IsCheckable = true;
                    subitem.Tag = (int)gr.ID;

                    // The broadcast group is listed only for administrators.
                    if ((gr.ID != (_p.AssignedColorControlDevice as ColorControlDeviceGroups).Broadcast_Address) || (Evvarix.SyreTra.IsUserAdministrator == true))
                    {
                        _miGroups.Items.Add(subitem);
                    }

                }

                if (Settings.GetInstance().Read<bool>("SyreTra", "AllowExtendedGroupSelection", false))
                {
                    _miGroupsExtended = new MenuItem();
                    _miGroupsExtended.Header = "(Extended)";
                    _miGroupsExtended.Name = "miGroupExtended";
                    _miGroupsExtended.Click += new RoutedEventHandler(GroupExtendedClick);
                    _miGroupsExtended.IsCheckable = true;
                    // SetGroups never receives this tag, because clicks on this entry go to
                    // GroupExtendedClick instead of GroupClick.
                    _miGroupsExtended.Tag = Int32.MaxValue - 1;

                    _miGroups.Items.Add(_miGroupsExtended);
                }

                _miGroupsNone = new MenuItem();


                _miGroupsNone = new MenuItem();
                _miGroupsNone.Header = "(None)";
                _miGroupsNone.Name = "miGroupNone";
                _miGroupsNone.Click += new RoutedEventHandler(GroupClick);
                _miGroupsNone.IsCheckable = true;
                _miGroupsNone.Tag = Int32.MaxValue;
                _miGroups.Items.Add(_miGroupsNone);

                // Runs after every entry exists, so each entry gets its check state and the header
                // gets the selected names.
                CheckGroupInMenu();
            }


        }

        /// <summary>
        /// Fills the given item with the same group list as AddGroupsMenuItems. The entries are
        /// named miDTCycleGroup plus the id and send their clicks to DTCycleGroupClick, and there
        /// are no (Extended) or (None) entries and no check-state sync.
        /// </summary>
        private void AddDTCycleGroupsMenuItems(MenuItem miDTCycle)
        {
            if (miDTCycle != null)
            {
                miDTCycle.Items.Clear();

                foreach (PILEDControl.Group gr in (_p.AssignedColorControlDevice as ColorControlDeviceGroups).Groups.Values.OrderBy(g => g.ID))
                {
                    MenuItem subitem = new MenuItem();

                    if (Settings.GetInstance().Read<bool>("SyreTra", "ShowGroupIDonMenuItems", false) == true)
                    {
                        subitem.Header = String.Format("{0,2:##} - ", gr.ID) + gr.Name.Replace("_", "__");
                    }
                    else
                    {
                        subitem.Header = gr.Name.Replace("_", "__");
                    }
                    subitem.Name = "miDTCycleGroup" + gr.ID.ToString();
                    subitem.Click += new RoutedEventHandler(DTCycleGroupClick);
                    subitem.IsCheckable = true;
                    subitem.Tag = (int)gr.ID;

                    if ((gr.ID != (_p.AssignedColorControlDevice as ColorControlDeviceGroups).Broadcast_Address) || (Evvarix.SyreTra.IsUserAdministrator == true))
                    {
                        miDTCycle.Items.Add(subitem);
                    }

                }
            }
        }


        /// <summary>
        /// Rebuilds miSequences with the daytime-cycle entry first, then one checkable entry per
        /// sequence tagged with its Sequence object. SequenceClick and CheckSequenceInMenu tell the
        /// entries apart by whether the Tag is a Sequence. A new _miDTCycle is made on every
        /// rebuild, so the field always points at the entry currently in the menu.
        /// </summary>
        private void AddSeqeuncesMenuItems(ContextMenu Menu)
        {
            _miSequences = getMenuItemByName("miSequences", Menu.Items);

            if (_miSequences != null)
            {
                _miSequences.Items.Clear();

                _miDTCycle = new MenuItem();
                _miDTCycle.Header = SyreTra.Properties.Resources.DaytimeCycle;
                _miDTCycle.Name = "miDaytimeCycle";
                _miDTCycle.Click += new RoutedEventHandler(SequenceClick);
                _miDTCycle.Icon = new System.Windows.Controls.Image {Source = new BitmapImage(new Uri("pack://application:,,,/Images/DTCycle.png"))};
                _miDTCycle.IsCheckable = true;
                _miDTCycle.Tag = -1;
                _miSequences.Items.Add(_miDTCycle);


                foreach (PILEDControl.Sequence seq in _p.Sequences)
                {
                    MenuItem subitem = new MenuItem();
                    subitem.Header = seq.Name;
                    subitem.Name = "miSequence" + seq.ID;
                    subitem.Click += new RoutedEventHandler(SequenceClick);
                    subitem.IsCheckable = true;
                    subitem.Tag = seq;
                    _miSequences.Items.Add(subitem);

                }
            }
        }

        /// <summary>
        /// Hides both task entries when tasks are off or absent. Otherwise it lists each visible
        /// task, and i counts every task, visible or not, so each Tag stays the index into
        /// _p.Tasks.List. For example, tasks A (visible), B (hidden) and C (visible) give entries
        /// tagged 0 and 2, named miImageCapture0 and miImageCapture2.
        /// </summary>
        private void AddImageCaptureTasksMenuItems(ContextMenu Menu)
        {
            _miImageCaptureTasks = getMenuItemByName("miImageCaptureTasks", Menu.Items);
            _miTaskSetup = getMenuItemByName("miTaskSetup", Menu.Items);

            if (_p.IsTasksEnabled == false || _p.Tasks == null)
            {
                _miImageCaptureTasks.Visibility = Visibility.Collapsed;
                _miTaskSetup.Visibility = Visibility.Collapsed;
                return;
            }

            // Non-administrators see the setup entry but cannot use it.
            if (Evvarix.SyreTra.IsUserAdministrator == false)
                    _miTaskSetup.IsEnabled = false;


            if (_miImageCaptureTasks != null)
            {
                _miImageCaptureTasks.Items.Clear();

                int i = 0;
                foreach (TaskBase tb in _p.Tasks.List)
                {
                    if (tb.IsVisible == true)
                    {
                        MenuItem subitem = new MenuItem();
                        subitem.Header = tb.Name;
                        subitem.Name = "miImageCapture" + i;
                        subitem.Click += new RoutedEventHandler(ImageCaptureTasksClick);
                        subitem.IsCheckable = true;
                        subitem.Tag = i;
                        _miImageCaptureTasks.Items.Add(subitem);


                        // Invalid or disabled tasks are listed greyed out, and a running task
                        // starts out checked.
                        if ( (tb.IsValid == false) || (tb.IsEnabled == false) )
                            subitem.IsEnabled = false;

                        if (tb.IsRunning == true)
                            subitem.IsChecked = true;
                    }
                    i++;
                }
            }
        }

        /// <summary>
        /// Refreshes the four coverflow flags from settings and shows the Coverflow entry only when
        /// at least one kind of content is enabled. ShowCoverflowWindow reads the same keys,
        /// including the spelling CoverflowShowDaytimeCylce, when it creates the window, so both
        /// places must use the same key.
        /// </summary>
        private void EnableCoverflowMenuItem(ContextMenu Menu)
        {
            _miCoverflow = getMenuItemByName("miCoverflow", Menu.Items);

            _showScenes = Settings.GetInstance().Read<bool>("SyreTra", "CoverflowShowScenes", false);
            _showSequences = Settings.GetInstance().Read<bool>("SyreTra", "CoverflowShowSequences", false);
            _showDeviceScenes = Settings.GetInstance().Read<bool>("SyreTra", "CoverflowShowDeviceScenes", false);
            _showDTCylce = Settings.GetInstance().Read<bool>("SyreTra", "CoverflowShowDaytimeCylce", false);

            if (_miCoverflow != null)
            {
                if (_showScenes || _showSequences || _showDeviceScenes || _showDTCylce)
                {
                    _miCoverflow.Visibility = Visibility.Visible;
                }
                else
                {
                    _miCoverflow.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Shows the reset-stick entry only when ShowResetStickMenu is true. It is hidden by
        /// default.
        /// </summary>
        private void EnableResetStickMenuItem(ContextMenu Menu)
        {
            _miResetStick = getMenuItemByName("miResetStick", Menu.Items);

            _showResetStick = Settings.GetInstance().Read<bool>("SyreTra", "ShowResetStickMenu", false);

            if (_miResetStick != null)
            {
                if (_showResetStick)
                {
                    _miResetStick.Visibility = Visibility.Visible;
                }
                else
                {
                    _miResetStick.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Rebuilds miScenes. A read-only ComboBox of the device scenes marked isVisible comes
        /// first, followed by one entry per _p.Scenes item tagged with its Scene. The ComboBox
        /// binds to the key/value entries of DeviceScenes.List, shows Value.Name and returns Key as
        /// the selected value, which b_SelectionChanged recalls.
        /// </summary>
        private void AddScenesMenuItems(ContextMenu Menu)
        {
            _miScenes = getMenuItemByName("miScenes", Menu.Items);

            if (_miScenes != null)
            {
                _miScenes.Items.Clear();

                ComboBox b = new ComboBox();
                b.IsReadOnly = true;
                b.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                // The Where query is lazy, so it runs when the ComboBox enumerates it, not here.
                b.ItemsSource = _p.DeviceScenes.List.Where(t => t.Value.isVisible == true);
                b.DisplayMemberPath = "Value.Name";
                b.SelectedValuePath = "Key";
                b.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(b_SelectionChanged);
                _miScenes.Items.Add(b);

                foreach (PILEDControl.Scene s in _p.Scenes)
                {
                    MenuItem subitem = new MenuItem();
                    subitem.Header = s.Name;
                    subitem.Name = "miScence" + s.ID;
                    subitem.Click += new RoutedEventHandler(SceneClick);
                    subitem.Tag = s;

                    _miScenes.Items.Add(subitem);
                }

                _miScenes.UpdateLayout();

            }


        }

        /// <summary>
        /// SelectedValue is the device-scene key, cast to int for RecallScene. The cast needs a
        /// non-null selection.
        /// </summary>
        void b_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            _p.RecallScene((int)((sender as ComboBox).SelectedValue));
        }

        private void GetVersionAndType()
        {
            // Get Version
            System.Version ver = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
            string strVersion = ver.Major.ToString() + "." + ver.Minor.ToString() + "." + ver.Build.ToString();

            // Get Type
            string strType = string.Empty;
            if (_p.deviceInfo.deviceType == DeviceType.Stick) strType = "Stick";
            else if (_p.deviceInfo.deviceType == DeviceType.Box) strType = "Box";
            else if (_p.deviceInfo.deviceType == DeviceType.Mouse) strType = "Mouse";

            ExitAndVersion = SyreTra.Properties.Resources.Exit + " (V " + strVersion + ") / " + strType;
            RaisePropertyChanged("ExitAndVersion");
        }

        /// <summary>
        /// With add true, it appends an "Update to &lt;version&gt;" entry under miSettings, when
        /// that item exists, and shows an info balloon either way. With false, it looks up
        /// miUpdateNewVersion and passes it to Menu.Items.Remove. Like the other menu methods, it
        /// re-dispatches itself to the UI thread first.
        /// </summary>
        private void AddNewVersionItem(bool add)
        {
            if (!Application.Current.CheckAccess())
            {
                App.Current.Dispatcher.Invoke(new System.Action(() => { AddNewVersionItem(add); }));
                return;
            }

            ContextMenu Menu = (Application.Current as App).notifyIcon.ContextMenu;

            if (Menu != null)
            {
                if (add)
                {
                    MenuItem miSetup = getMenuItemByName("miSettings", Menu.Items);
                    if (miSetup != null)
                    {
                        MenuItem subitem = new MenuItem();
                        subitem.Header = "Update to "+_p.versionHelper.NewVersion.ToString() ;
                        subitem.Name = "miUpdateNewVersion";
                        subitem.Click += new RoutedEventHandler(UpdatetoNewVersionClick);
                        miSetup.Items.Add(subitem);
                        miSetup.UpdateLayout();
                    }
                    (Application.Current as App).notifyIcon.ShowBalloonTip("SyreTra", string.Format("New Version ({0}) available!", _p.versionHelper.NewVersion), Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
                }
                else
                {
                    MenuItem mi = getMenuItemByName("miUpdateNewVersion", Menu.Items);
                    if (mi != null)
                    {
                        Menu.Items.Remove(mi);
                        mi.UpdateLayout();
                    }

                }            
                
            }
        }

        /// <summary>
        /// Recursive. At each level Exit, Settings and Setup stay enabled and are searched further,
        /// and every other MenuItem is disabled without visiting its children. Non-MenuItem entries
        /// such as separators are skipped. Inside Settings the same name rule applies, so its
        /// subitems are disabled unless named one of those three.
        /// </summary>
        public void DisableNearlyAllMenuItems(System.Windows.Controls.ItemCollection itemCollection)
        {

            try
            {

                if (itemCollection != null)

                    foreach (object mi in itemCollection)
                    {
                        if (mi is MenuItem)
                        {
                            string miName = (mi as MenuItem).Name;
                            if ((miName == "miExit") || (miName == "miSettings") || (miName == "miSetup"))
                            {
                                (mi as MenuItem).IsEnabled = true;
                                if ((mi as MenuItem).HasItems)
                                {
                                    DisableNearlyAllMenuItems((mi as MenuItem).Items);
                                }
                            }
                            else
                            {
                                (mi as MenuItem).IsEnabled = false;
                            }
                        }
                    }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing when no item of that name exists anywhere in the tree.
        /// </summary>
        private void setMenuItemsVisibility(string name, ContextMenu Menu, Visibility v)
        {
            MenuItem menuItem = getMenuItemByName(name, Menu.Items);
            if (menuItem != null)
            {
                menuItem.Visibility = v;
            }
        }

        /// <summary>
        /// A depth-first, pre-order search over MenuItems only. An item's own name is tested before
        /// its children, and the first hit wins. Non-MenuItem entries, such as the ComboBox in the
        /// scenes submenu, are neither matched nor searched. Returns null when nothing matches.
        /// </summary>
        private MenuItem getMenuItemByName(string name, System.Windows.Controls.ItemCollection Items)
        {
            MenuItem ret = null;


            for (int i = 0; i < Items.Count; i++)
            {
                if (Items.GetItemAt(i) is MenuItem)
                {
                    string itemName = (Items.GetItemAt(i) as MenuItem).Name;
                    if (itemName != null)
                        if (itemName == name)
                        {
                            ret = (Items.GetItemAt(i) as MenuItem);
                        }

                    if (ret != null)
                        break;

                    if ((Items.GetItemAt(i) as MenuItem).HasItems)
                    {
                        ret = getMenuItemByName(name, (Items.GetItemAt(i) as MenuItem).Items);
                    }

                    if (ret != null)
                        break;

                }
            }


            return ret;
        }


        #endregion

        #region ShowWindow
        /// <summary>
        /// Opens the control window modally and replaces any main window: EXPERT mode gets the XY
        /// chart window, and the other modes get MainWindow. ShowDialog blocks until the window
        /// closes, for example when SyreTraMode changes, and then fadetime goes back to
        /// stdfadetime. Failures are logged, the window is closed and the message is shown through
        /// ErrorText.
        /// </summary>
        private void ShowControlWindow()
        {
            try
            {
                if (Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.Close();
                }

                if (_syreTraMode == SyreTraMode.EXPERT)
                {
                   
                    CreateCIEChartWindow();
                }
                else
                {
                    CreateCCTAndRGBWindow();
                }

                SetFont(Application.Current.MainWindow);

                Application.Current.MainWindow.ShowDialog();

                _p.fadetime = _p.stdfadetime;
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
                if (Application.Current != null)
                {
                    Application.Current.MainWindow?.Close();
                    ErrorText = e.Message;
                }
            }
        }

        /// <summary>
        /// Opens the tray menu only when both the notify icon and its menu exist.
        /// </summary>
        private void ShowContextMenu()
        {
            if (((Application.Current as App).notifyIcon != null) && ((Application.Current as App).notifyIcon.ContextMenu != null))
            {
                (Application.Current as App).notifyIcon.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Both window factories set this view model as DataContext, so the window binds to the
        /// same properties and commands.
        /// </summary>
        private void CreateCIEChartWindow()
        {
            _log.Debug("CreateCIEChartWindow");
            Application.Current.MainWindow = new XYWindow();
            Application.Current.MainWindow.DataContext = this;

            SetCompanyStyle();
        }

        private void CreateCCTAndRGBWindow()
        {
            _log.Debug("CreateCCTAndRGBWindow");
            Application.Current.MainWindow = new MainWindow();
            Application.Current.MainWindow.DataContext = this;

            SetCompanyStyle();
        }

        /// <summary>
        /// The window takes the tray icon's image as its icon and a title chosen by the App's
        /// Company value.
        /// </summary>
        private static void SetCompanyStyle()
        {
            Application.Current.MainWindow.Icon = (Application.Current as App).notifyIcon.IconSource;
            if ((Application.Current as App).Company == CompanyType.Rendavex)
            {
                Application.Current.MainWindow.Title = "Rendavex";
            }
            else
            {
                Application.Current.MainWindow.Title = "Evvarix";
            }
        }

        /// <summary>
        /// Opens only when no main window is up, so it never replaces the control window. The
        /// window's own SettingsViewModel gets _p and loads the serial number before the modal
        /// dialog starts.
        /// </summary>
        public void ShowSettingsWindow()
        {
            try
            {
                if (Application.Current.MainWindow == null)
                {
                    Application.Current.MainWindow = new SettingsWindow();
                    (Application.Current.MainWindow.DataContext as SettingsViewModel).syreTra = _p;
                    (Application.Current.MainWindow.DataContext as SettingsViewModel).getSerialNr();

                    SetFont(Application.Current.MainWindow);

                    Application.Current.MainWindow.ShowDialog();
                }
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
                if (Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.Close();
                }
                ErrorText = e.Message;
            }
        }


        /// <summary>
        /// Uses the same guard and modal pattern as the settings window. The current group is the
        /// first selected group, or stays unset when SelectedGroups is null. The menu is rebuilt
        /// after the dialog returns, so the submenus reflect the state after setup.
        /// </summary>
        public void ShowNetworkSetupWindow()
        {
            try
            {
                if (Application.Current.MainWindow == null)
                {
                    Application.Current.MainWindow = new NetworkSetupWindow();
                    (Application.Current.MainWindow.DataContext as NetworkSetupViewModel).syreTra = _p;

                    if (_p.SelectedGroups != null)
                    {
                        (Application.Current.MainWindow.DataContext as NetworkSetupViewModel).CurrentGroup = _p.SelectedGroups.FirstOrDefault();
                    }


                    SetFont(Application.Current.MainWindow);


                    Application.Current.MainWindow.ShowDialog();



                    SetupContextMenu();

                }
            }
            catch (Exception e)
            {
                // An error is logged and shown only when a main window is still there to close.
                if (Application.Current != null && Application.Current.MainWindow != null)
                {
                    _log.Error(e.Message);
                    Application.Current.MainWindow.Close();
                    ErrorText = e.Message;
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as network setup: it opens only without a main window, gets _p
        /// and the first selected group, and runs modally. The menu is not rebuilt afterwards.
        /// </summary>
        private void ShowLoadImageWindow()
        {
            try
            {
                if (Application.Current.MainWindow == null)
                {
                    Application.Current.MainWindow = new LoadImageWindow();
                    (Application.Current.MainWindow.DataContext as LoadImageViewModel).syreTra = _p;

                    if (_p.SelectedGroups != null)
                    {
                        (Application.Current.MainWindow.DataContext as LoadImageViewModel).CurrentGroup = _p.SelectedGroups.FirstOrDefault();
                    }

                    SetFont(Application.Current.MainWindow);

                    Application.Current.MainWindow.ShowDialog();

                }
            }
            catch (Exception e)
            {
                if (Application.Current != null && Application.Current.MainWindow != null)
                {
                    _log.Error(e.Message);
                    Application.Current.MainWindow.Close();
                    ErrorText = e.Message;
                }
            }
        }

        private void ResizeApplicationWindow()
        {
             if( Application.Current.MainWindow != null && Application.Current.MainWindow is MainWindow )
               (Application.Current.MainWindow as MainWindow).SetWindowSizeAndPos();
        }

        /// <summary>
        /// Modeless and single-instance: a second call only brings the existing window into view.
        /// The window gets _p and two true flags as written.
        /// </summary>
        private void ShowSceneDefinitionWindow()
        {
            try
            {
                if (_sceneDefWindow == null)
                {
                    _sceneDefWindow = new SceneDefinitionWindow(_p,true,true);
                    _sceneDefWindow.Closed += new EventHandler(CloseAWindow);
                    SetFont(_sceneDefWindow);
                    _sceneDefWindow.Show();
                }
                _sceneDefWindow.BringIntoView();
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
                ErrorText = e.Message;
            }
        }

        /// <summary>
        /// The same single-instance pattern as the scene definition window, with _p as the only
        /// argument.
        /// </summary>
        private void ShowSceneSetupWindow()
        {
            try
            {
                if (_sceneSetupWindow == null)
                {
                    _sceneSetupWindow = new SceneSetupWindow(_p);
                    _sceneSetupWindow.Closed += new EventHandler(CloseAWindow);
                    SetFont(_sceneSetupWindow);
                    _sceneSetupWindow.Show();
                }
                _sceneSetupWindow.BringIntoView();
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
                ErrorText = e.Message;
            }
        }
        
        /// <summary>
        /// Re-reads the four flags only when creating the window, and moves it to the top-left
        /// corner of the screen on every call.
        /// </summary>
        public void ShowCoverflowWindow()
        {
            try
            {
                if (_coverFlowWindow == null)
                {
                    _showDeviceScenes = Settings.GetInstance().Read<bool>("SyreTra", "CoverflowShowDeviceScenes", false);
                    _showScenes = Settings.GetInstance().Read<bool>("SyreTra", "CoverflowShowScenes", false);
                    _showSequences = Settings.GetInstance().Read<bool>("SyreTra", "CoverflowShowSequences", false);
                    _showDTCylce = Settings.GetInstance().Read<bool>("SyreTra", "CoverflowShowDaytimeCylce", false);

                    _coverFlowWindow = new CoverFlowWindow(_p, _showDeviceScenes, _showScenes, _showSequences,_showDTCylce);
                    _coverFlowWindow.Closed += new EventHandler(CloseAWindow);
                    SetFont(_coverFlowWindow);
                    _coverFlowWindow.Show();
                }
                _coverFlowWindow.Left = 0;
                _coverFlowWindow.Top = 0;
                _coverFlowWindow.BringIntoView();
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
                ErrorText = e.Message;
            }

        }

        /// <summary>
        /// Stops the tasks before showing the wizard, passing false as written, and then re-syncs
        /// the task check marks with their running state.
        /// </summary>
        public void ShowTaskSetupWindow()
        {
            try
            {
                if (_taskSetupWizard == null)
                {
                    _taskSetupWizard = new TaskSetupWizard();
                    (_taskSetupWizard.DataContext as TaskSetupWizardViewModel).syreTra = _p;
                    _taskSetupWizard.Closed += new EventHandler(CloseAWindow);
                    SetFont(_taskSetupWizard);
                    _p.Tasks.Stop(false);
                    _taskSetupWizard.Show();

                    SetTaskChecked();
                }
                _taskSetupWizard.BringIntoView();
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
                ErrorText = e.Message;
            }
        }

        /// <summary>
        /// Unsubscribes from the window and clears the field of the window that closed; the next
        /// Show* call for it creates a new window.
        /// </summary>
        void CloseAWindow(object Sender, EventArgs args)
        {
            (Sender as Window).Closed -= CloseAWindow;
            if (Sender == _sceneDefWindow)
                _sceneDefWindow = null;
            if (Sender == _sceneSetupWindow)
                _sceneSetupWindow = null;
            if (Sender == _coverFlowWindow)
                _coverFlowWindow = null;
            if (Sender == _taskSetupWizard)
                _taskSetupWizard = null;

        }

        /// <summary>
        /// Copies this view model's font settings onto the window once, when it is opened.
        /// </summary>
        private void SetFont(Window w)
        {
            w.FontSize = FontSize;
            w.FontFamily = FontFamily;
        }

        #endregion

        #region Commands

        /// <summary>
        /// Each getter returns a new RelayCommand. CanExecute requires a connection here.
        /// </summary>
        public ICommand ShowWindowCommand
        {
            get
            {
                return new RelayCommand(() => ShowControlWindow(), () => isConnected == true);
            }
        }

        /// <summary>
        /// Always executable; it only opens the tray menu.
        /// </summary>
        public ICommand ShowContextMenuCommand
        {
            get
            {
                return new RelayCommand(() => ShowContextMenu(), () => true);
            }
        }

        public ICommand ShowSettingsCommand
        {
            get
            {
                return new RelayCommand(() => ShowSettingsWindow(), () => true);
            }
        }

        public ICommand ShowNetworkSetupCommand
        {
            get
            {
                return new RelayCommand(() => ShowNetworkSetupWindow(), () => isConnected == true);
            }
        }


        /// <summary>
        /// Runs Shutdown, which also ends the WPF application.
        /// </summary>
        public ICommand ExitApplicationCommand
        {
            get
            {
                return new RelayCommand(() => Shutdown());
            }
        }

        /// <summary>
        /// Runs ToggleBrightness; there is no CanExecute condition.
        /// </summary>
        public ICommand TurnOnOffCommand
        {
            get
            {
                return new RelayCommand(() => ToggleBrightness());
            }
        }

        public ICommand HideWindowCommand
        {
            get
            {
                // Enabled only while a main window exists.
                return new RelayCommand(() => Application.Current.MainWindow.Close(), () => Application.Current.MainWindow != null);
            }
        }


        public ICommand ShowSceneDefinitionCommand
        {
            get
            {
                return new RelayCommand(() => ShowSceneDefinitionWindow(), () => true);
            }
        }

        public ICommand LoadImageCommand
        {
            get
            {
                return new RelayCommand(() => ShowLoadImageWindow());
            }
        }

        public ICommand ShowSceneSetupCommand
        {
            get
            {
                return new RelayCommand(() => ShowSceneSetupWindow());
            }
        }

        public ICommand SaveAsSceneCommand
        {
            get
            {
                // Takes the scene id as the command parameter and stores the current light setting
                // under that id.
                return new RelayCommand<int>((int sceneid) => _p.StoreCurrentSettingAsScene(sceneid));
            }
        }

        public ICommand RecallSceneCommand
        {
            get
            {
                // Takes the scene id as the command parameter and recalls it through _p.
                return new RelayCommand<int>((int sceneid) => _p.RecallScene(sceneid));
            }
        }

        public ICommand ShowCoverflowCommand
        {
            get
            {
                return new RelayCommand(() => ShowCoverflowWindow());
            }
        }

        public ICommand ShowTaskSetupCommand
        {
            get
            {
                return new RelayCommand(() => ShowTaskSetupWindow());
            }
        }

        public ICommand ApplyCommand
        {
            get
            {
                return new RelayCommand(() => ApplySetting());
            }

        }

        /// <summary>
        /// Parses the bound group text through SelectGroups.
        /// </summary>
        public ICommand SelectGroupCommand
        {
            get
            {
                return new RelayCommand(() => SelectGroups());
            }
        }

        public ICommand ResetStickCommand
        {
            get
            {
                return new RelayCommand(() => ResetStickToFactoryNew());
            }
        }


        /// <summary>
        /// Assigns _p.xy to itself through the XY setter, so _p's xy setter runs again with the
        /// current value.
        /// </summary>
        private void ApplySetting()
        {
            XY = _p.xy;
        }

        /// <summary>
        /// Needs an explicit Yes: Cancel is the default button, and the box uses
        /// DefaultDesktopOnly. The app restarts only when ResetStick returns true.
        /// </summary>
        private void ResetStickToFactoryNew()
        {
            if (System.Windows.MessageBox.Show(SyreTra.Properties.Resources.ReallyResetStickQuestion,
                    SyreTra.Properties.Resources.Confirmation, MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question, MessageBoxResult.Cancel, MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.Yes)
            {
                if (_p.ResetStick() == true)
                {
                    (Application.Current as App).RestartApp();
                }
            }
        }

        /// <summary>
        /// Marshals to the UI thread, then refreshes the chart only when the main window is the XY
        /// window.
        /// </summary>
        private void UpdateCIEChart()
        {
            if (!Application.Current.CheckAccess())
            {
                App.Current.Dispatcher.Invoke(new System.Action(() => { UpdateCIEChart(); }));
                return;
            }
            if (((Application.Current.MainWindow) != null) && ((Application.Current.MainWindow) is XYWindow))
            {
                (Application.Current.MainWindow as XYWindow).Update();
            }

        }

        #endregion

        /// <summary>
        /// Builds the tooltip from live values for the current mode and copies it into the balloon
        /// title, leaving the message empty. For example, CCT at 50 % and 2700 K gives "50 % / 2700
        /// K ", RGB 255, 0, 0 gives "255 / 0  / 0 ", and EXPERT at 0.3127, 0.329 gives "XY 0.313 /
        /// 0.329  ". ToolTipText is not cleared first, so a mode outside these cases keeps the
        /// previous tooltip.
        /// </summary>
        private void getBalloonText(PILEDMode mode)
        {
            BalloonTipTitle = string.Empty;
            BalloonTipMessage = string.Empty;

            switch (mode)
            {
                case PILEDMode.CCT:

                    ToolTipText = string.Format("{0:0} % / {1:0} K ", BrightnessPercent, _p.cct);
                    break;

                case PILEDMode.BRIGHTNESS:
                    ToolTipText = string.Format("{0:0} %", BrightnessPercent);
                    break;

                case PILEDMode.INSTCCT:
                    ToolTipText = string.Format("{0:0} % / {1:0} K ", BrightnessPercent, _p.cct);
                    break;

                case PILEDMode.RGB:
                    ToolTipText = string.Format("{0} / {1}  / {2} ", _p.r, _p.g, _p.b);
                    break;

                case PILEDMode.EXPERT:

                    ToolTipText = string.Format("XY {0:0.000} / {1:0.000}  ", _p.x, _p.y);
                    break;

            }
            BalloonTipTitle = ToolTipText;
        }

        /// <summary>
        /// Uses the same layout, but takes the values from the scene's first setting (index 0), so
        /// the scene needs at least one setting. INSTCCT shows only the temperature here, unlike
        /// the live overload. The message is ActualScene's remark, and the only caller passes
        /// ActualScene as s.
        /// </summary>
        private void getBalloonText(Scene s)
        {
            BalloonTipTitle = string.Empty;
            BalloonTipMessage = string.Empty;
            ToolTipText = string.Empty;

            int j = 0;
            switch (s.SettingsList[j].pimode)
            {
                case PILEDMode.CCT:

                    // Like BrightnessPercent, the "0" format rounds: brightness 191 gives 74.9,
                    // shown as 75.
                    ToolTipText = string.Format("{0:0} % / {1:0} K ",
                                        (double)s.SettingsList[j].brightness / 255 * 100,
                                        s.SettingsList[j].CCT);
                    break;

                case PILEDMode.BRIGHTNESS:
                    ToolTipText = string.Format("{0:0} %", (double)s.SettingsList[j].brightness / 255 * 100);
                    break;

                case PILEDMode.INSTCCT:
                    ToolTipText = string.Format("{0:0} K ", s.SettingsList[j].CCT);
                    break;

                case PILEDMode.RGB:
                    ToolTipText = string.Format("{0} / {1}  / {2} ",
                                        s.SettingsList[j].rgb.r, s.SettingsList[j].rgb.g, s.SettingsList[j].rgb.b);
                    break;

                case PILEDMode.EXPERT:

                    ToolTipText = string.Format("XY {0:0.000} / {1:0.000}  ",
                                        s.SettingsList[j].cie.x, s.SettingsList[j].cie.y);
                    break;

            }
            BalloonTipTitle = ToolTipText;
            BalloonTipMessage = ActualScene.Remark;
        }

        
        /// <summary>
        /// Marshals to the UI thread, then builds text from the live mode or, while a sequence
        /// runs, from ActualScene. The tray tooltip changes only for non-empty text. A balloon
        /// appears only when no main window is open and the title is non-empty; any earlier balloon
        /// is closed first, and none is shown while the daytime cycle is on.
        /// </summary>
        private void SetBallonAndToolTipText()
        {
            if ( !Application.Current.CheckAccess())
            {
                App.Current.Dispatcher.Invoke(new System.Action(() => { SetBallonAndToolTipText(); }));
                return;
            }

            if(!_p.Sequences.isSequenceRunning)
            {
                getBalloonText(_p.mode);
            }
            else
            {
                getBalloonText(ActualScene);
            }

            if( ((Application.Current as App).notifyIcon != null) && ToolTipText.Length>0)
                (Application.Current as App).notifyIcon.ToolTipText = ToolTipText;

            if ( ((Application.Current as App).MainWindow == null) && BalloonTipTitle.Length > 0)
            {
                if( ((Application.Current as App).notifyIcon != null) )
                    (Application.Current as App).notifyIcon.CloseBalloon();
                
                if (!DTCycleEnabled)
                {
                    // Fades out after 4000 ms, and is shrunk to height 60 when there is no remark
                    // to show.
                    FancyBalloon b = new FancyBalloon();
                    b.BalloonTitle = BalloonTipTitle;
                    b.BalloonText = BalloonTipMessage;

                    if (BalloonTipMessage.Length == 0)
                        b.Height = 60;

                    (Application.Current as App).notifyIcon.ShowCustomBalloon(b, System.Windows.Controls.Primitives.PopupAnimation.Fade, 4000);
                }
            }
        }

        /// <summary>
        /// The Tag set by AddScenesMenuItems carries the Scene. Only its ID is passed to CallScene.
        /// </summary>
        private void SceneClick(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuItem).Tag is PILEDControl.Scene)
            {
                PILEDControl.Scene s = (PILEDControl.Scene)(sender as MenuItem).Tag;
                _log.Debug(string.Format("Call Scene:{0}",s.Name));
                _p.CallScene(s.ID);
            }
        }

        /// <summary>
        /// A three-way toggle on sequence entries: a running sequence stops, a paused one restarts,
        /// and any other is started through _p by ID. The daytime entry's Tag is -1, not a
        /// Sequence, so it lands in the else branch and flips DTCycleEnabled.
        /// </summary>
        private void SequenceClick(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuItem).Tag is PILEDControl.Sequence)
            {
                PILEDControl.Sequence s = (PILEDControl.Sequence)(sender as MenuItem).Tag;
                _log.Debug(string.Format("Call Sequence:{0}", s.Name));
                if (s.isRunning)
                {
                    s.Stop();
                }
                else if (s.isPaused)
                {
                    s.Restart();
                }
                else
                {
                    _p.StartSequence(s.ID);
                }
            }
            else //Daytimecycle
            {
                DTCycleEnabled = !DTCycleEnabled;
            }
        }

        /// <summary>
        /// Updates the icon, header and check marks of the sequences submenu, so it needs
        /// _miSequences and _miDTCycle built by AddSeqeuncesMenuItems.
        /// </summary>
        private void CheckSequenceInMenu()
        {
            if (!Application.Current.CheckAccess())
            {
                App.Current.Dispatcher.Invoke(new System.Action(() => { CheckSequenceInMenu(); }));
                return;
            }

            string s = SyreTra.Properties.Resources.Sequences;

            if ((_p.Sequences.ListRunning != null) && (_p.Sequences.ListRunning.Count() > 0) || DTCycleEnabled)
            {
                _miSequences.Icon = new System.Windows.Controls.Image {Source = new BitmapImage(new Uri("pack://application:,,,/Images/Play.png"))};
                // The count adds one for the daytime cycle. For example, two running sequences
                // with the cycle on give "(3)" after the Sequences text, with the play icon.
                int i = _p.Sequences.ListRunning.Count() + (DTCycleEnabled ? 1 : 0);
                s = string.Format("{0} ({1})",SyreTra.Properties.Resources.Sequences,i);
            }
            else
            {
                _miSequences.Icon = new System.Windows.Controls.Image { Source = new BitmapImage(new Uri("pack://application:,,,/Images/Sequence.png")) };
                // With nothing running, the stored scene is dropped, so stale scene data is not
                // kept.
                ActualScene = null;
            }

            foreach (MenuItem m in _miSequences.Items)
            {
                if (m.Tag is PILEDControl.Sequence)
                {
                    if ((m.Tag as PILEDControl.Sequence).isRunning == true)
                    {
                        m.IsChecked = true;
                    }
                    else
                    {
                        m.IsChecked = false;
                    }
                }
            }

            if (DTCycleEnabled) { _miDTCycle.IsChecked = true; }
            else { _miDTCycle.IsChecked = false; }

            _miSequences.Header = s;
            _miSequences.UpdateLayout();
        }

        /// <summary>
        /// WPF toggles IsChecked on a checkable item before Click fires, so IsChecked is already
        /// the new state: checked adds the group and unchecked removes it. SetGroups writes the
        /// backing field directly, hence the explicit notification.
        /// </summary>
        private void GroupClick(object sender, RoutedEventArgs e)
        {
            if ((sender is MenuItem) && ((sender as MenuItem).Tag != null) )
            {
                SetGroups((int)(sender as MenuItem).Tag, (sender as MenuItem).IsChecked, _p.allowMultipleGroupSelection);
                RaisePropertyChanged("SelectedGroupsString");

            }
        }

        /// <summary>
        /// Passes the clicked tag and check state on to SetDTCycleGroups and raises
        /// SelectedDTCycleGroupsString.
        /// </summary>
        private void DTCycleGroupClick(object sender, RoutedEventArgs e)
        {
            if ((sender is MenuItem) && ((sender as MenuItem).Tag != null))
            {
                SetDTCycleGroups((int)(sender as MenuItem).Tag, (sender as MenuItem).IsChecked, _p.allowMultipleGroupSelection);
                RaisePropertyChanged("SelectedDTCycleGroupsString");
            }
        }

        /// <summary>
        /// Adding applies these rules in order: single selection clears all; picking broadcast or
        /// (None) clears all; a previously chosen broadcast or (None) is dropped; then the id is
        /// added. With multiple selection, 1 plus 3 gives 1 and 3, adding broadcast then leaves
        /// only broadcast, and adding 2 after that leaves only 2. Removing only takes the id out.
        /// The comma string is rebuilt in both cases, but no change is raised here.
        /// </summary>
        private void SetGroups(int grpid, bool addGroup, bool allowMultiple)
        {
            if (addGroup)
            {
                if (!allowMultiple)
                {
                    _p.groupids.Clear();
                }
                if ((grpid == CcdDevice.Broadcast_Address) || (grpid == Int32.MaxValue))
                {
                    _p.groupids.Clear();
                }
                if (_p.groupids.Contains(CcdDevice.Broadcast_Address))
                {
                    _p.groupids.Remove(CcdDevice.Broadcast_Address);
                }
                if (_p.groupids.Contains(Int32.MaxValue))
                {
                    _p.groupids.Remove(Int32.MaxValue);
                }

                _p.groupids.Add(grpid);


            }
            else
            {
                _p.groupids.Remove(grpid);
            }

            _selectedGroupsString = string.Join(",", _p.groupids.ToArray());
        }

        private void SetDTCycleGroups(int grpid, bool addGroup, bool allowMultiple)
        {
        }

        /// <summary>
        /// Rebuilds the selection from the comma list by replaying SetGroups, so the same rules
        /// apply. "1,3" gives {1, 3} with multiple selection and {3} without, since each add then
        /// clears the set. Unless every entry parses as an integer (the middle entry of "1,,3"
        /// does not), the selection is left as it is.
        /// </summary>
        private void SelectGroups()
        {
            string[] grps = _selectedGroupsString.Split(',');
            if (!grps.All(s => Int32.TryParse(s, out _)))
            {
                return;
            }
            // Clearing first makes the text replace the selection instead of adding to it.
            _p.groupids.Clear();
            foreach (string s in grps)
            {
                SetGroups(Int32.Parse(s), true, _p.allowMultipleGroupSelection);
            }
            RaisePropertyChanged("SelectedGroupsString");

        }

        /// <summary>
        /// Opens ExtendedGroupWindow modally, and its view model's Result sets the check mark. On a
        /// true result the selection is replaced with SelectedDevices. On false the selection stays
        /// as it was.
        /// </summary>
        private void GroupExtendedClick(object sender, RoutedEventArgs e)
        {
            if ((sender is MenuItem) && ((sender as MenuItem).Tag != null))
            {
                ExtendedGroupWindow w = new ExtendedGroupWindow(_p);
                SetFont(w);
                w.ShowDialog();
                _miGroupsExtended.IsChecked = (w.DataContext as ExtendedGroupViewModel).Result;
                if (_miGroupsExtended.IsChecked)
                {
                    _p.groupids.Clear();
                    foreach (int i in (w.DataContext as ExtendedGroupViewModel).SelectedDevices)
                    {
                        _p.groupids.Add(i);
                    }
                    _miGroupsExtended.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Checks each groups entry whose Tag is in _p.groupids, so (None) and (Extended) are
        /// checked only when their tags are in the set. If _p.SelectedGroups is then empty, (None)
        /// is checked anyway. Every entry's Tag must be an int, and _miGroups must already be
        /// built.
        /// </summary>
        private void CheckGroupInMenu()
        {
            if (!Application.Current.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(new System.Action(() => { CheckGroupInMenu(); }));
                return;
            }

            string s = SyreTra.Properties.Resources.Groups;

            foreach (MenuItem m in _miGroups.Items)
            {
                if (_p.groupids.Contains((int)m.Tag))
                {
                    m.IsChecked = true;
                }
                else
                {
                    m.IsChecked = false;
                }
            }

            int selectedCount = _p.SelectedGroups.Count();
            if (selectedCount == 0)
            {
                if (_miGroupsNone != null)
                {
                    _miGroupsNone.IsChecked = true;
                }
            }
            else if (selectedCount == 1)
            {
                // The header names only the first selected group: one group gives the Groups text
                // plus " (Kitchen)", and several give " (Kitchen,...)".
                s = s + " (" + _p.SelectedGroups.First().Name + ")";
            }
            else
            {
                s = s + " (" + _p.SelectedGroups.First().Name + ",...)";
            }

            _miGroups.Header = s;
            _miGroups.UpdateLayout();
        }

        /// <summary>
        /// The Tag is the task index set by AddImageCaptureTasksMenuItems. A running task is
        /// stopped and its preview closed; otherwise the task starts and a preview opens without
        /// editing. IsChecked is then set to match, overriding WPF's own toggle.
        /// </summary>
        private void ImageCaptureTasksClick(object sender, RoutedEventArgs e)
        {
            int menuItemIndex = (int)(sender as MenuItem).Tag;

            if (_p.Tasks != null)
            {
                if (_p.Tasks.List[menuItemIndex].IsRunning == true)
                {
                    _p.Tasks.List[menuItemIndex].Stop();
                    (sender as MenuItem).IsChecked = false;

                    ImagePreviewStatic.CloseImagePreviewWindow(_p.Tasks.List[menuItemIndex]);
                }
                else
                {
                    _p.Tasks.List[menuItemIndex].Start();
                    (sender as MenuItem).IsChecked = true;

                    ShowImagePreviewWindow(_p.Tasks.List[menuItemIndex],false);
                }
            }
        }

        /// <summary>
        /// Syncs the check marks with Tasks.List through each item's Tag (its task index). Errors
        /// are shown through ErrorText.
        /// </summary>
        private void SetTaskChecked()
        {
            if (!Application.Current.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(new System.Action(() => { SetTaskChecked(); }));
                return;
            }

            try
            {
                // Null until the task menu has been built. After that each Tag indexes Tasks.List,
                // so a list that has shrunk since the last rebuild ends up in the catch and is
                // shown through ErrorText.
                if (_miImageCaptureTasks != null)
                    foreach (MenuItem mi in _miImageCaptureTasks.Items)
                        mi.IsChecked = _p.Tasks.List[(int)mi.Tag].IsRunning;
            }
            catch (Exception e)
            {
                ErrorText = e.Message;
            }

        }

        private void ShowImagePreviewWindow( TaskBase t, bool allowEdit)
        {
            ImagePreviewStatic.ShowImagePreviewWindow(t,allowEdit);
        }

        /// <summary>
        /// Asks versionHelper to download the new version. Failures appear in a plain error box.
        /// </summary>
        private void UpdatetoNewVersionClick(object sender, RoutedEventArgs e)
        {
            try
            {
                _log.Info("Update to New Version...");
                _p.versionHelper.DownloadNewVersion();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        #region Implement IDisposable via Dispose Pattern
        //Implement IDisposable
        public void Dispose()
        {
            // Releases _p through the disposing path, then tells the GC that this object needs no
            // finalization.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        //Dispose Pattern
        protected virtual void Dispose(bool disposing)
        {           
            // _disposed turns repeated calls into no-ops. Only the disposing path touches _p,
            // since other managed objects must not be used from a finalizer.
            if (!_disposed)
            {
                if (disposing)
                {
                    // free other managed objects that implement IDisposable only
                    if (_p != null)
                    {                                                
                        _p.Dispose();                        
                    }                    
                }

                _disposed = true;
            }
        }

        private bool _disposed = false;
        #endregion

        #region Test
        /// <summary>
        /// A bound hook that runs TEST_Config_UbisysC4.
        /// </summary>
        public ICommand TestCommand
        {
            get
            {
                return new RelayCommand(() => TEST_Config_UbisysC4());
            }
        }


        
        /// <summary>
        /// Builds four input-to-scene entries, where input n calls scene n on group 0, and sends
        /// them to the first LTUbisys device whose name contains "C4". With no match,
        /// FirstOrDefault yields a default pair whose Value is null, and the check below catches
        /// that. Other device types are left untouched.
        /// </summary>
        private void TEST_Config_UbisysC4()
        {
            
            GroupIDScenes[] t = new GroupIDScenes[4];

            t[0].inputid = 0;
            t[0].grpid = 0;
            t[0].sceneid = 0;
            
            t[1].inputid = 1;
            t[1].grpid = 0;
            t[1].sceneid = 1;
            
            t[2].inputid = 2;
            t[2].grpid = 0;
            t[2].sceneid = 2;
            
            t[3].inputid = 3;
            t[3].grpid = 0;
            t[3].sceneid = 3;
            
            if (_p.AssignedColorControlDevice is LTUbisys)
            {
                DeviceData device = (_p.AssignedColorControlDevice as LTUbisys).Devices.Where(x => x.Value.Name.Contains("C4")).FirstOrDefault().Value;
                if (device != null)
                    (_p.AssignedColorControlDevice as LTUbisys).C4SetInputActionScenes(device.Address, t);
            }

        }

        /// <summary>
        /// Tracks the last action of TEST_Color_Loop, so each call alternates between activating
        /// and deactivating the loop.
        /// </summary>
        private bool _isColorLoopStarted = false;
        /// <summary>
        /// Sends a fixed RGB value, then activates or deactivates the colour loop on the same
        /// address depending on the flag, and flips the flag. The device must be an LTUbisys.
        /// </summary>
        private void TEST_Color_Loop()
        {
            // prepare by setting color
            (_p.AssignedColorControlDevice as LTUbisys).setRGB(65535, new byte[] { 255, 0, 0 }, 0, DestinationMode.DEST_SIMPLE, 255);

            if (!_isColorLoopStarted)
            {       
                // enable
                (_p.AssignedColorControlDevice as LTUbisys).SetColorLoop(65535, COLOR_LOOP_ACTION.ACTIVATE_COLOR_LOOP, COLOR_LOOP_DIRECTION.FORWARD, 4, 0, DestinationMode.DEST_SIMPLE, 255);
            }
            else
            {
                // disable 
                (_p.AssignedColorControlDevice as LTUbisys).SetColorLoop(65535, COLOR_LOOP_ACTION.DEACTIVATE_COLOR_LOOP, COLOR_LOOP_DIRECTION.FORWARD, 4, 0, DestinationMode.DEST_SIMPLE, 255);
            }

            // Flipped after either branch, so the next call sends the opposite loop action.
            _isColorLoopStarted = !_isColorLoopStarted;

        }

        /// <summary>
        /// Sets CCT 2500 on the same address, then requests a downward CCT step using the step and
        /// transitionTime locals. The device must be an LTUbisys.
        /// </summary>
        private void TEST_StepCCT()
        {
            // prepare by setting color
            (_p.AssignedColorControlDevice as LTUbisys).setCCT(65535, 2500, 0, DestinationMode.DEST_SIMPLE, 255);

            UInt16 step = 142;
            UInt16 transitionTime = 400;

            (_p.AssignedColorControlDevice as LTUbisys).StepCCT(65535, PILEDControl.COLOR_STEPMODE.TRANSITION_MODE_DOWN, 100, 1000, step, transitionTime, DestinationMode.DEST_SIMPLE, 255);
        }
        #endregion


    }
}
