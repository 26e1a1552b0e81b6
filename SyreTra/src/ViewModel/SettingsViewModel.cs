/*
 * Backs a settings window. The constructor loads every setting group from the Settings instance
 * into private fields through InitSettings, and the view binds to the public properties. OK runs
 * ApplySettings, which writes the fields back group by group, then clears NewConfiguration and
 * calls Flush. Each group has an Init method and an Apply method that must use the same section
 * and key strings, so a renamed key has to be changed in both. Category selection drives five
 * visibility flags that show one panel at a time. Location lookup, device refresh and update
 * checks run from commands, and the update helper reports back through events.
 */
using Evvarix;
using Evvarix.Helpers;
using MvvmFoundation.Wpf;
using SyreTra.Properties;
using PILEDControl;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Text;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Input;
using UnManaged;
using Application = System.Windows.Application;
using FontFamily = System.Drawing.FontFamily;
using MessageBox = System.Windows.MessageBox;
using Settings = Evvarix.Helpers.Settings;

namespace SyreTra.ViewModel
{
    /// <summary>
    /// Holds one editable copy of every setting. Properties raise change notifications by passing
    /// their name as a string to RaisePropertyChanged, so renaming a property also means renaming
    /// that string.
    /// </summary>
    internal class SettingsViewModel : ObservableObject
    {
        #region General

        /// <summary>
        /// Maps panel index to the localized caption shown in the category list. Key 4 (Update) is
        /// added only for administrators, so on other accounts the list has four entries.
        /// </summary>
        public Dictionary<int, string> _categorySource;
        private int _selectedCategoryIndex;
        /// <summary>
        /// Index of the panel currently shown. Each isColNVisible getter compares it to one fixed
        /// value, so for indices 0 to 4 exactly one getter is true, and for any other index none
        /// is.
        /// </summary>
        private int ActiveCategory;
        private readonly Logger _log;
        private Settings _ini;

        public Dictionary<int, string> CategorySource { get { return _categorySource; } }

        /// <summary>
        /// Assigned from outside this class. RefreshCommDevice and getSerialNr skip all device work
        /// while it is null.
        /// </summary>
        public Evvarix.SyreTra syreTra;

        /// <summary>
        ///     Constructor
        /// </summary>
        public SettingsViewModel()
        {
            _ini = Settings.GetInstance();

            _log = Logger.GetInstance();
            _log.Debug("SettingsViewModel");

            // Capacity 5 matches the largest number of entries, which includes the optional Update
            // category.
            _categorySource = new Dictionary<int, string>(5);
            _categorySource.Add(0, Resources.Language);
            _categorySource.Add(1, Resources.Hotkeys);
            _categorySource.Add(2, Resources.DaytimeCycle);
            _categorySource.Add(3, Resources.ScenesAndSequences);
            if (Evvarix.SyreTra.IsUserAdministrator)
            {
                _categorySource.Add(4, Resources.Update);
            }

            ActiveCategory = 0;
            // These widths are set once and raise no notifications. With 600 and 200,
            // GroupboxWidth is 600 - 200 - 40 = 360, leaving 40 for margins.
            TotalWidth = 600;
            ListboxWidth = 200;
            GroupboxWidth = TotalWidth - ListboxWidth - 40;

            // Runs last because every Init method reads through _ini and logs through _log, and
            // both are assigned above.
            InitSettings();
        }

        /// <summary>
        /// Bound to the category list. Setting it switches panels through ChangeCategory, but no
        /// notification is raised for SelectedCategoryIndex itself.
        /// </summary>
        public int SelectedCategoryIndex
        {
            get { return _selectedCategoryIndex; }
            set
            {
                _selectedCategoryIndex = value;
                ChangeCategory(value);
            }
        }

        public bool isCol1Visible
        {
            get { return (ActiveCategory == 0); }
        }

        public bool isCol2Visible
        {
            get { return (ActiveCategory == 1); }
        }

        public bool isCol3Visible
        {
            get { return (ActiveCategory == 2); }
        }

        public bool isCol4Visible
        {
            get { return (ActiveCategory == 3); }
        }

        public bool isCol5Visible
        {
            get { return (ActiveCategory == 4); }
        }

        /// <summary>
        /// Evaluated on each read. This class raises no notification for it, so a bound view keeps
        /// the text it read last.
        /// </summary>
        public string FluxIsActive
        {
            get
            {
                return (MyMonitor.isfluxRunning()) ? "f.lux is active!" : String.Empty;
            }
        }

        public int ListboxWidth { get; set; }

        public int GroupboxWidth { get; set; }

        public int TotalWidth { get; set; }

        /// <summary>
        /// Each Init method fills its own group of fields, mostly straight into backing fields
        /// without notification. InitUpdate also starts an asynchronous version check, so its
        /// events can arrive after the constructor has returned.
        /// </summary>
        private void InitSettings()
        {
            InitLanguage();
            InitMouseHook();
            InitHotkeys();
            InitRedshift();
            InitSequence();
            InitDTCycle();
            InitLocation();
            InitCommunication();
            InitSphero();
            InitFont();
            InitCoverflow();
            InitUpdate();
            InitBalloon();
            InitSleepMode();
        }

        /// <summary>
        /// Apply steps run in sequence. The first exception stops the remaining steps, shows its
        /// message and returns false. Groups written before the failing step stay written, and
        /// later groups are not written.
        /// </summary>
        public bool ApplySettings()
        {
            try
            {
                // ApplySettings may be called from a worker thread. In that case it re-runs itself
                // through the dispatcher and returns its result. Invoke blocks until the UI-thread
                // run has finished, so callers see all settings written when this call returns.
                if (!Application.Current.CheckAccess())
                {
                    // invoke the UI thread
                    return Application.Current.Dispatcher.Invoke((Func<bool>)(() =>
                    {
                        return ApplySettings();
                    }));
                }

                /* Do some work that is already running in the UI thread. */

                ApplyLanguage();
                ApplyMouseHook();
                ApplyHotkeys();
                ApplyRedshift();
                ApplySequence();
                ApplyDTCycle();
                ApplyLocation();
                ApplyCommunication();
                ApplySphero();
                ApplyFont();
                ApplyCoverflow();
                ApplyUpdate();
                ApplyBalloon();
                ApplySleepMode();
                return true;
            }
            catch (Exception e)
            {
                // On false, CloseWindow returns before clearing NewConfiguration and before Flush.
                MessageBox.Show(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Casts Application.Current to App, so this only works while the running application
        /// object is this program's App class.
        /// </summary>
        private void RestartApp()
        {
            //restart the app
            ((App)System.Windows.Application.Current).RestartApp();
        }

        /// <summary>
        /// All five flags are raised so that the panel being hidden and the panel being shown both
        /// update. Raising only the new one would leave the old panel visible as well.
        /// </summary>
        public void ChangeCategory(int index)
        {
            ActiveCategory = index;
            RaisePropertyChanged("isCol1Visible");
            RaisePropertyChanged("isCol2Visible");
            RaisePropertyChanged("isCol3Visible");
            RaisePropertyChanged("isCol4Visible");
            RaisePropertyChanged("isCol5Visible");
        }

        /// <summary>
        /// A new RelayCommand is built on every read of this property.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // Closes the main window. None of the edited fields are written to the store.
                    CloseWindow(false);
                });
            }
        }

        public ICommand OKCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    CloseWindow(true);
                });
            }
        }

        /// <summary>
        /// With saveSettings true the window is not closed here. Instead the settings are stored
        /// and the user is offered a restart, unless an Apply step failed.
        /// </summary>
        private void CloseWindow(bool saveSettings)
        {
            if (saveSettings)
            {
                if (!ApplySettings())
                {
                    return;
                }
                // NewConfiguration is cleared only after every Apply step has succeeded. Flush then
                // persists everything written above in one go.
                _ini.Write("SyreTra", "NewConfiguration", false);
                // Flush comes after all Write calls, including the NewConfiguration reset, so it
                // covers every value written by ApplySettings.
                _ini.Flush();

                //If user tries to leave shortly after having configured the hotkeys
                //the hooks could not have been established yet, hence this save, restart
                //insanity :(
                if (MessageBox.Show(Resources.ApplicationNeedRestart,
                    Resources.Question, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                {
                    // If the user declines the restart, the window stays open showing the values
                    // just saved.
                    this.RestartApp();
                }
            }
            else
            {
                //close window, discard settings.
                if (System.Windows.Application.Current.MainWindow != null)
                    System.Windows.Application.Current.MainWindow.Close();
            }
        }

        #endregion General

        #region Language

        /// <summary>
        /// Positions match the index cases in SelectedLanguageIndex and Language: 0 default, 1
        /// English, 2 Deutsch, 3 Français. Adding a language takes an entry here and a case in both
        /// switches.
        /// </summary>
        public List<string> _languageSource;

        public List<string> LanguageSource { get { return _languageSource; } }

        private int _selectedLanguageIndex;

        /// <summary>
        /// Maps the list index to the stored language code. Index 0 and any out-of-range index map
        /// to the empty code, which stands for the default. Example: selecting 2 sets _language to
        /// "de".
        /// </summary>
        public int SelectedLanguageIndex
        {
            get { return _selectedLanguageIndex; }
            set
            {
                _selectedLanguageIndex = value;
                switch (value)
                {
                    case 0:
                        _language = "";
                        break;

                    case 1:
                        _language = "en";
                        break;

                    case 2:
                        _language = "de";
                        break;

                    case 3:
                        _language = "fr";
                        break;

                    default:
                        _language = "";
                        break;
                }
                RaisePropertyChanged("SelectedLanguageIndex");
            }
        }

        private string _language;

        /// <summary>
        /// Reverse mapping used while loading. Matching ignores case through ToLower, so "DE"
        /// selects index 2, but _language keeps "DE" as read. An unknown code shows as
        /// &lt;default&gt; while _language still holds that code, and ApplyLanguage writes it back
        /// unchanged unless the user picks another entry.
        /// </summary>
        private string Language
        {
            get { return _language; }
            set
            {
                _language = value;
                switch (value.ToLower())
                {
                    case "":
                        _selectedLanguageIndex = 0;
                        break;

                    case "en":
                        _selectedLanguageIndex = 1;
                        break;

                    case "de":
                        _selectedLanguageIndex = 2;
                        break;

                    case "fr":
                        _selectedLanguageIndex = 3;
                        break;

                    default:
                        _selectedLanguageIndex = 0;
                        break;
                }
                // Raises SelectedLanguageIndex, not Language, so that the list selection follows
                // the loaded code.
                RaisePropertyChanged("SelectedLanguageIndex");
            }
        }

        private void InitLanguage()
        {
            _log.Debug("InitLanguage");
            _languageSource = new List<string>(4);
            _languageSource.Add("<default>");
            _languageSource.Add("English");
            _languageSource.Add("Deutsch");
            _languageSource.Add("Français");

            // Goes through the Language property rather than _language so that the list selection
            // is positioned as well.
            Language = _ini.Read("SyreTra", "Language", "");
        }

        private void ApplyLanguage()
        {
            _ini.Write("SyreTra", "Language", _language);
            _log.Debug("ApplyLanguage");
        }

        #endregion Language

        #region Hotkeys

        /// <summary>
        /// Modifier choices for the mouse-hook combo boxes: Alt, Ctrl and Shift.
        /// </summary>
        public List<KeyModifier> _hotkeyMouseHookSource;
        public List<KeyModifier> HotkeyMouseHookSource { get { return _hotkeyMouseHookSource; } }

        private Boolean _useMousehook;

        public Boolean useMousehook
        {
            get { return _useMousehook; }
            set
            {
                _useMousehook = value;
                RaisePropertyChanged("useMousehook");
            }
        }

        private KeyModifier _mouseHookKeyCCT;

        public KeyModifier MouseHookKeyCCT
        {
            get { return _mouseHookKeyCCT; }
            set
            {
                _mouseHookKeyCCT = value;
                RaisePropertyChanged("MouseHookKeyCCT");
            }
        }

        private KeyModifier _mouseHookKeyBrightness;

        public KeyModifier MouseHookKeyBrightness
        {
            get { return _mouseHookKeyBrightness; }
            set
            {
                _mouseHookKeyBrightness = value;
                RaisePropertyChanged("MouseHookKeyBrightness");
            }
        }

        public List<KeyModifier> _hotkeyHookupSource;
        public List<KeyModifier> HotkeyHookupSource { get { return _hotkeyHookupSource; } }

        public List<Key> _UpSource;
        public List<Key> UpSource { get { return _UpSource; } }

        public List<Key> _DownSource;
        public List<Key> DownSource { get { return _DownSource; } }

        private Boolean _useHotkeyHookup;

        public Boolean UseHotkeyHookup
        {
            get { return _useHotkeyHookup; }
            set
            {
                _useHotkeyHookup = value;
                RaisePropertyChanged("UseHotkeyHookup");
            }
        }

        private KeyModifier _HookKeyCCT;

        public KeyModifier HookKeyCCT
        {
            get { return _HookKeyCCT; }
            set
            {
                _HookKeyCCT = value;
                RaisePropertyChanged("HookKeyCCT");
            }
        }

        private KeyModifier _HookKeyBrightness;

        public KeyModifier HookKeyBrightness
        {
            get { return _HookKeyBrightness; }
            set
            {
                _HookKeyBrightness = value;
                RaisePropertyChanged("HookKeyBrightness");
            }
        }

        private Key _keyUp;

        public Key KeyUp
        {
            get { return _keyUp; }
            set
            {
                _keyUp = value;
                RaisePropertyChanged("KeyUp");
            }
        }

        private Key _keyDown;

        public Key KeyDown
        {
            get { return _keyDown; }
            set
            {
                _keyDown = value;
                RaisePropertyChanged("KeyDown");
            }
        }

        private void InitMouseHook()
        {
            _log.Debug("InitMouseHook");
            _hotkeyMouseHookSource = new List<KeyModifier>(4);
            _hotkeyMouseHookSource.AddRange(new KeyModifier[] { KeyModifier.Alt, KeyModifier.Ctrl, KeyModifier.Shift });
            // The property setter notifies the view. The two key fields below are filled through
            // out parameters, which bypass their setters, so each needs its own
            // RaisePropertyChanged. The second out value of each TryParse is discarded.
            useMousehook = _ini.Read("SyreTra", "UseMouseHookup", false);
            MouseHook.TryParse(_ini.Read("SyreTra", "MouseHookup_Brightness", ""), out _mouseHookKeyBrightness, out _);
            RaisePropertyChanged("MouseHookKeyBrightness");
            MouseHook.TryParse(_ini.Read("SyreTra", "MouseHookup_CCT", ""), out _mouseHookKeyCCT, out _);
            RaisePropertyChanged("MouseHookKeyCCT");
        }

        private void ApplyMouseHook()
        {
            _ini.Write("SyreTra", "UseMouseHookup", _useMousehook);
            // Stored as the enum name from ToString, the form MouseHook.TryParse reads back in
            // InitMouseHook.
            _ini.Write("SyreTra", "MouseHookup_Brightness", _mouseHookKeyBrightness.ToString());
            _ini.Write("SyreTra", "MouseHookup_CCT", _mouseHookKeyCCT.ToString());
            _log.Debug("ApplyMouseHook");
        }

        /// <summary>
        /// Out parameters are assigned on every normal return, so each TryParse overwrites its
        /// target fields even for an empty or unparsable entry. Several reads target the same
        /// fields, and the last one wins. After this runs, _HookKeyBrightness holds what the
        /// BrightnessDown entry produced and _keyUp holds what the CCTUp entry produced. The four
        /// notifications at the end refresh all four bindings together.
        /// </summary>
        private void InitHotkeys()
        {
            _log.Debug("InitHotkeys");
            _hotkeyHookupSource = new List<KeyModifier>(4);
            _hotkeyHookupSource.AddRange(new KeyModifier[] { KeyModifier.Alt, KeyModifier.Ctrl, KeyModifier.Shift });
            _UpSource = new List<Key>(4);
            // The up and down lists pair by position: Up/Down, PageUp/PageDown, U/D, Left/Right.
            _UpSource.AddRange(new Key[] { Key.Up, Key.PageUp, Key.U, Key.Left });
            _DownSource = new List<Key>(4);
            _DownSource.AddRange(new Key[] { Key.Down, Key.PageDown, Key.D, Key.Right });
            UseHotkeyHookup = _ini.Read("SyreTra", "UseHotKeys", false);
            HotKey.TryParse(_ini.Read("SyreTra", "HotKey_BrightnessUp", ""), out _HookKeyBrightness, out _keyUp);
            HotKey.TryParse(_ini.Read("SyreTra", "HotKey_BrightnessDown", ""), out _HookKeyBrightness, out _keyDown);
            HotKey.TryParse(_ini.Read("SyreTra", "HotKey_CCTUp", ""), out _HookKeyCCT, out _keyUp);
            RaisePropertyChanged("HookKeyCCT");
            RaisePropertyChanged("HookKeyBrightness");
            RaisePropertyChanged("KeyUp");
            RaisePropertyChanged("KeyDown");
        }

        private void ApplyHotkeys()
        {
            _ini.Write("SyreTra", "UseHotKeys", _useHotkeyHookup);
            // Each entry is written as "modifier;key". For example, Ctrl with Key.Up gives
            // "Ctrl;Up". Brightness and CCT share the same up and down keys and differ only by
            // modifier.
            _ini.Write("SyreTra", "HotKey_BrightnessUp", _HookKeyBrightness.ToString() + ";" + _keyUp.ToString());
            _ini.Write("SyreTra", "HotKey_BrightnessDown", _HookKeyBrightness.ToString() + ";" + _keyDown.ToString());
            _ini.Write("SyreTra", "HotKey_CCTUp", _HookKeyCCT.ToString() + ";" + _keyUp.ToString());
            _ini.Write("SyreTra", "HotKey_CCTDown", _HookKeyCCT.ToString() + ";" + _keyDown.ToString());
            _log.Debug("ApplyHotkeys");
        }

        #endregion Hotkeys

        #region Daylight CCT

        private Boolean _redshift;

        public Boolean Redshift
        {
            get { return _redshift; }
            set
            {
                _redshift = value;
                RaisePropertyChanged("Redshift");
            }
        }

        private void InitRedshift()
        {
            _log.Debug("InitRedshift");
            // Assigned to the field, so no notification is raised. The view gets the value when it
            // reads Redshift.
            _redshift = _ini.Read("DaytimeCycle", "MonitorCCTfollowsDaylight", false);
        }

        private void ApplyRedshift()
        {
            _ini.Write("DaytimeCycle", "MonitorCCTfollowsDaylight", _redshift);
            _log.Debug("ApplyRedshift");
        }

        #endregion Daylight CCT

        #region Sequence

        private Boolean _isAudioEnabled;

        public Boolean IsAudioEnabled
        {
            get { return _isAudioEnabled; }
            set
            {
                _isAudioEnabled = value;
                RaisePropertyChanged("IsAudioEnabled");
            }
        }

        private String _sequenceFile;

        /// <summary>
        /// A path is accepted only if the file exists and Sequences.isValidXML passes. A rejected
        /// path leaves _sequenceFile unchanged with no message. An exception during the check is
        /// shown in an error box. Both name properties are raised because both read the same field.
        /// </summary>
        public string SequenceFullPath
        {
            get { return _sequenceFile; }
            set
            {
                try
                {
                    if (File.Exists(value) &&
                        Sequences.isValidXML(value, true, out _))
                    {
                        _sequenceFile = value;
                        RaisePropertyChanged("SequenceFullPath");
                        RaisePropertyChanged("SequenceFileName");
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// The getter returns only the file name part, for example "a.xml" from a full path. The
        /// setter still expects a full path and stores it unchanged, exactly as SequenceFullPath
        /// does.
        /// </summary>
        public string SequenceFileName
        {
            get
            {
                return Path.GetFileName(_sequenceFile);
            }
            set
            {
                try
                {
                    if (File.Exists(value) &&
                        Sequences.isValidXML(value, true, out _))
                    {
                        _sequenceFile = value;
                        RaisePropertyChanged("SequenceFileName");
                        RaisePropertyChanged("SequenceFullPath");
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }
        /// <summary>
        /// Neither loaded nor stored by the Init and Apply methods of this class.
        /// </summary>
        public bool AllowMultipleSequences { get; set; }

        private void InitSequence()
        {
            _log.Debug("InitSequence");
            // Read without the existence or XML check that the setters apply.
            _sequenceFile = _ini.Read("SyreTra", "SequenceFile", "");
            _isAudioEnabled = _ini.Read("SyreTra", "EnableAudio", false);
        }

        private void ApplySequence()
        {
            _ini.Write("SyreTra", "SequenceFile", _sequenceFile);
            _ini.Write("SyreTra", "EnableAudio", _isAudioEnabled);
            _log.Debug("ApplySequence");
        }

        #endregion Sequence

        #region Daytime Cycle

        public Boolean IsDtCycleAutostart { get; set; }
        public Boolean IsDirectIndirectEnabled { get; set; }

        public Boolean IsStandardCycleEnabled { get; set; }

        /// <summary>
        /// Inverse of IsStandardCycleEnabled for a second control. Neither property raises
        /// notifications, so changing one does not by itself refresh the binding of the other.
        /// </summary>
        public Boolean NotIsStandardCycleEnabled
        {
            // no binding on lsit box possible because of obscure dependency properties.
            // enable and disable property manually as a workaround
            get
            {
                return !IsStandardCycleEnabled;
            }
            set
            {
                IsStandardCycleEnabled = !value;
            }
        }

        private void InitDTCycle()
        {
            _log.Debug("InitDTCycle");
            // Defaults to true, unlike the other daytime-cycle flags, so a missing key means the
            // cycle starts on startup.
            IsDtCycleAutostart = _ini.Read("DaytimeCycle", "DaytimeCycleEnabledOnStartup", true);
            IsDirectIndirectEnabled = _ini.Read("DaytimeCycle", "DirectIndirectEnabled", false);
            IsStandardCycleEnabled = _ini.Read("DaytimeCycle", "StandardCycleEnabled", false);
        }

        private void ApplyDTCycle()
        {
            _ini.Write("DaytimeCycle", "DaytimeCycleEnabledOnStartup", IsDtCycleAutostart);
            _ini.Write("DaytimeCycle", "DirectIndirectEnabled", IsDirectIndirectEnabled);
            _ini.Write("DaytimeCycle", "StandardCycleEnabled", IsStandardCycleEnabled);
            _log.Debug("ApplyDTCycle");
        }

        #endregion Daytime Cycle

        #region Location

        /// <summary>
        /// Set only through CurrentLocation from a geocode result. ApplyLocation writes the
        /// location keys only when this is non-null, so a session without a lookup leaves the
        /// stored location unchanged even if LocationText was edited.
        /// </summary>
        private GoogleGeoCodeResponseResults _currentLocation;

        private string _locationText;

        private double _longitude;

        private double _latitude;

        /// <summary>
        /// Null is ignored. Coordinates arrive as strings and are parsed with the invariant
        /// culture, so "48.5" reads as 48.5 whatever the system locale. Exceptions are swallowed,
        /// and assignments made before the failure keep their new values. For example, if lng fails
        /// to parse, _currentLocation and LocationText are updated but Longitude and Latitude are
        /// not.
        /// </summary>
        public GoogleGeoCodeResponseResults CurrentLocation
        {
            get { return _currentLocation; }
            set
            {
                if (value != null)
                {
                    try
                    {
                        _currentLocation = value;
                        LocationText = _currentLocation.formatted_address;
                        Longitude = Double.Parse(_currentLocation.geometry.location.lng, System.Globalization.CultureInfo.InvariantCulture);
                        Latitude = Double.Parse(_currentLocation.geometry.location.lat, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch { }
                }
            }
        }

        public string LocationText
        {
            get { return _locationText; }
            set
            {
                _locationText = value;
                RaisePropertyChanged("LocationText");
            }
        }

        public double Longitude
        {
            get { return _longitude; }
            set
            {
                _longitude = value;
                RaisePropertyChanged("Longitude");
            }
        }

        public double Latitude
        {
            get { return _latitude; }
            set
            {
                _latitude = value;
                RaisePropertyChanged("Latitude");
            }
        }

        private ObservableCollection<GoogleGeoCodeResponseResults> _locationList;

        public ObservableCollection<GoogleGeoCodeResponseResults> LocationList
        {
            get { return _locationList; }
            set
            {
                _locationList = value;
                RaisePropertyChanged("LocationList");
            }
        }

        private GoogleGeoCodeResponse _geocodeResponse;

        private bool _isLocationDropDownOpen;

        public bool IsLocationDropDownOpen
        {
            get { return _isLocationDropDownOpen; }
            private set
            {
                _isLocationDropDownOpen = value;
                RaisePropertyChanged("IsLocationDropDownOpen");
            }
        }

        private void InitLocation()
        {
            _log.Debug("InitLocation");
            // Missing keys give an empty text and coordinates of 0.0, 0.0.
            _locationText = _ini.Read<String>("Location", "LocationText", "");
            _longitude = _ini.Read<Double>("Location", "Longitude", 0.0);
            _latitude = _ini.Read<Double>("Location", "Latitude", 0.0);
            _locationList = new ObservableCollection<GoogleGeoCodeResponseResults>();
        }

        /// <summary>
        /// setup current location
        /// </summary>
        private void ApplyLocation()
        {
            // Writes the property values, which hold the result selected through CurrentLocation
            // unless they were changed afterwards.
            if (_currentLocation != null)
            {
                try
                {
                    _ini.Write("Location", "LocationText", LocationText);
                    _ini.Write("Location", "Longitude", Longitude);
                    _ini.Write("Location", "Latitude", Latitude);
                }
                catch (Exception e)
                {
                    _log.Error(e.Message);
                    MessageBox.Show(e.Message);
                }
            }
            _log.Debug("InitLocation");
        }

        public ICommand FindLocationCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    FindLocation();
                });
            }
        }

        /// <summary>
        /// Sends LocationText to GeoCode.Address, replaces LocationList with every result and
        /// selects the first one as CurrentLocation. With no results, the list keeps its previous
        /// contents and a message is shown. Exceptions from the lookup are not caught in this
        /// method.
        /// </summary>
        private void FindLocation()
        {
            //get address from searchterm
            _geocodeResponse = GeoCode.Address(_locationText);
            if (_geocodeResponse.results.Length > 0)
            {
                _locationList.Clear();
                foreach (GoogleGeoCodeResponseResults result in _geocodeResponse.results)
                {
                    _locationList.Add(result);
                }
                // Selecting the first result overwrites LocationText, so the search term is
                // replaced by the formatted address.
                CurrentLocation = _locationList[0];
                RaisePropertyChanged("LocationList");
                if (_locationList.Count > 1)
                {
                    // The drop-down opens only when there is more than one match. This class only
                    // ever sets the flag to true.
                    IsLocationDropDownOpen = true;
                }
            }
            else
            {
                MessageBox.Show("No Location found!");
            }
        }

        #endregion Location

        #region Communication

        private String _usbStickSerialNr;

        /// <summary>
        /// Filled only by getSerialNr. The setter ignores any value.
        /// </summary>
        public String USBStickSerialNr
        {
            get { return _usbStickSerialNr; }
            set { }
        }

        /// <summary>
        /// BoxIPAddress accepts only text that IPAddress.TryParse can parse. Any other text is
        /// ignored and the previous address is kept.
        /// </summary>
        private IPAddress _boxIPAddress;

        public String BoxIPAddress
        {
            get { return _boxIPAddress.ToString(); }
            set
            {
                IPAddress ip;
                if (IPAddress.TryParse(value, out ip))
                {
                    _boxIPAddress = ip;
                    RaisePropertyChanged("BoxIPAddress");
                }
            }
        }

        private String _daliMouseSerialNr;

        public String DaliMouseSerialNr
        {
            get { return _daliMouseSerialNr; }
            set { }
        }

        private void InitCommunication()
        {
            _log.Debug("InitCommunication");
            // Falls back to IPAddress.None when the key is missing.
            _boxIPAddress = _ini.Read<IPAddress>("NEOLINK_UDP", "IPAddress", IPAddress.None);
            _usbStickSerialNr = string.Empty;
            _daliMouseSerialNr = string.Empty;
        }

        private void ApplyCommunication()
        {
            _ini.Write("NEOLINK_UDP", "IPAddress", _boxIPAddress);
            _log.Debug("ApplyCommunication");
        }

        public ICommand RefreshCommDeviceCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    RefreshCommDevice();
                });
            }
        }

        /// <summary>
        /// Runs discovery only when syreTra exists and is not yet connected, then reads identifiers
        /// from the assigned device. The three notifications are raised even when syreTra is null
        /// and then show the current fields. Errors are logged and shown rather than propagated.
        /// </summary>
        private void RefreshCommDevice()
        {
            try
            {
                if (syreTra != null)
                {
                    if (!syreTra.isConnected)
                    {
                        syreTra.DiscoverDevice();
                    }
                    getSerialNr();
                }
                RaisePropertyChanged("USBStickSerialNr");
                RaisePropertyChanged("DaliMouseSerialNr");
                RaisePropertyChanged("BoxIPAddress");
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Fills exactly one field, chosen by the assigned device's type. Each cast matches its
        /// case label. Other device types, or a missing device, leave all three fields unchanged.
        /// </summary>
        public void getSerialNr()
        {
            if ((syreTra != null) && (syreTra.AssignedColorControlDevice != null))
            {
                switch (syreTra.AssignedColorControlDevice.DeviceInfo.deviceType)
                {
                    case (PILEDControl.DeviceType.LUNATONE):
                        _daliMouseSerialNr = ((LTLunatone)syreTra.AssignedColorControlDevice).SerialNumber;
                        break;
                    case (PILEDControl.DeviceType.UBISYS):
                        _usbStickSerialNr = ((LTUbisys)syreTra.AssignedColorControlDevice).SerialNumber;
                        break;
                    case (PILEDControl.DeviceType.NEOLINK):
                        // The configured address is replaced by the device's own, so the next
                        // ApplyCommunication stores the address that was discovered.
                        _boxIPAddress = ((NeoLink)syreTra.AssignedColorControlDevice).DeviceInfo.ipAddress;
                        break;
                }
            }
        }

        #endregion Communication

        #region Sphero

        public Boolean IsSpheroEnabled
        {
            get { return _isSpheroEnabled; }
            set
            {
                _isSpheroEnabled = value;
                RaisePropertyChanged("IsSpheroEnabled");
            }
        }

        private Boolean _isSpheroEnabled;

        public String SpheroName
        {
            get { return _spheroName; }
            set
            {
                _spheroName = value;
                RaisePropertyChanged("SpheroName");
            }
        }

        private String _spheroName;

        private void InitSphero()
        {
            _log.Debug("InitSphero");
            // Assigned to the fields without notification, like the other Init methods.
            _isSpheroEnabled = _ini.Read("Sphero", "UseSphero", false);
            _spheroName = _ini.Read("Sphero", "SpheroName", "");
        }

        private void ApplySphero()
        {
            _ini.Write("Sphero", "UseSphero", _isSpheroEnabled);
            _ini.Write("Sphero", "SpheroName", _spheroName);
            _log.Debug("ApplySphero");
        }

        #endregion Sphero

        #region Font

        public Boolean StaysContextMenuOpen
        {
            get { return _staysContextMenuOpen; }
            set
            {
                _staysContextMenuOpen = value;
                RaisePropertyChanged("StaysContextMenuOpen");
            }
        }

        private Boolean _staysContextMenuOpen;

        public Int32 FontSize
        {
            get { return _fontSize; }
            set
            {
                _fontSize = value;
                RaisePropertyChanged("FontSize");
            }
        }

        private Int32 _fontSize;

        public FontFamily Font
        {
            get { return _font; }
            set
            {
                _font = value;
                RaisePropertyChanged("Font");
            }
        }

        private FontFamily _font;

        public IList<int> ListFontSizes
        {
            get { return _listFontSizes; }
        }

        private IList<int> _listFontSizes;

        public FontFamily[] ListFonts
        {
            get { return _listFonts; }
        }

        private FontFamily[] _listFonts;

        private void InitFont()
        {
            _log.Debug("InitFont");
            // Fixed size choices. A stored FontSize outside this list still loads into _fontSize
            // unchanged.
            _listFontSizes = new List<int>(new int[] { 8, 10, 12, 14, 16, 18, 20 });
            InstalledFontCollection installedFonts = new InstalledFontCollection();
            // The font list and the name matching below both use this one InstalledFontCollection.
            _listFonts = installedFonts.Families;
            _staysContextMenuOpen = _ini.Read("SyreTra", "ContextMenuStaysOpen", false);
            _fontSize = _ini.Read("SyreTra", "FontSize", 14);
            String fontName = _ini.Read("SyreTra", "FontFamily", "Arial");
            // Matching is by exact family name. If the stored name is not installed, _font is not
            // set here, and ApplyFont keeps the stored name.
            foreach (FontFamily font in installedFonts.Families)
            {
                if (font.Name == fontName)
                {
                    _font = font;
                    break;
                }
            }
        }

        private void ApplyFont()
        {
            _ini.Write("SyreTra", "ContextMenuStaysOpen", _staysContextMenuOpen);
            _ini.Write("SyreTra", "FontSize", _fontSize);
            // _font is null when InitFont found no match and the user chose nothing. In that case
            // the stored family name is left as it is.
            if (_font != null)
            {
                _ini.Write("SyreTra", "FontFamily", _font.Name);
            }
            _log.Debug("ApplyFont");
        }

        #endregion Font

        #region Coverflow

        public Boolean CoverflowShowDeviceScenes
        {
            get { return _coverflowShowDeviceScenes; }
            set
            {
                _coverflowShowDeviceScenes = value;
                RaisePropertyChanged("CoverflowShowDeviceScenes");
            }
        }

        private Boolean _coverflowShowDeviceScenes;

        public Boolean CoverflowShowScenes
        {
            get { return _coverflowShowScenes; }
            set
            {
                _coverflowShowScenes = value;
                RaisePropertyChanged("CoverflowShowScenes");
            }
        }

        private Boolean _coverflowShowScenes;

        public Boolean CoverflowShowSequences
        {
            get { return _coverflowShowSequences; }
            set
            {
                _coverflowShowSequences = value;
                RaisePropertyChanged("CoverflowShowSequences");
            }
        }

        private Boolean _coverflowShowSequences;

        public Boolean CoverflowShowDaytimeCycle
        {
            get { return _coverflowShowDaytimeCycle; }
            set
            {
                _coverflowShowDaytimeCycle = value;
                RaisePropertyChanged("CoverflowShowDaytimeCycle");
            }
        }

        private Boolean _coverflowShowDaytimeCycle;

        public Boolean EnableCoverflowOnStartup
        {
            get { return _enableCoverflowOnStartup; }
            set
            {
                _enableCoverflowOnStartup = value;
                RaisePropertyChanged("EnableCoverflowOnStartup");
            }
        }

        private Boolean _enableCoverflowOnStartup;

        private void InitCoverflow()
        {
            _log.Debug("InitCoverflow");
            _coverflowShowDeviceScenes = _ini.Read("SyreTra", "CoverflowShowDeviceScenes", false);
            _coverflowShowScenes = _ini.Read("SyreTra", "CoverflowShowScenes", false);
            _coverflowShowSequences = _ini.Read("SyreTra", "CoverflowShowSequences", false);
            // The key string must match the one in ApplyCoverflow character for character, and
            // both use the same spelling.
            _coverflowShowDaytimeCycle = _ini.Read("SyreTra", "CoverflowShowDaytimeCylce", false);
            _enableCoverflowOnStartup = _ini.Read("SyreTra", "CoverflowShowOnStartup", false);
        }

        private void ApplyCoverflow()
        {
            _ini.Write("SyreTra", "CoverflowShowDeviceScenes", _coverflowShowDeviceScenes);
            _ini.Write("SyreTra", "CoverflowShowScenes", _coverflowShowScenes);
            _ini.Write("SyreTra", "CoverflowShowSequences", _coverflowShowSequences);
            _ini.Write("SyreTra", "CoverflowShowDaytimeCylce", _coverflowShowDaytimeCycle);
            _ini.Write("SyreTra", "CoverflowShowOnStartup", _enableCoverflowOnStartup);
            _log.Debug("ApplyCoverflow");
        }

        #endregion Coverflow

        #region Update

        /// <summary>
        /// Created in InitUpdate. ActualVersion, IsNewVersionAvailable, NewVersionText and
        /// VersionURL all dereference it, so they depend on the constructor having run
        /// InitSettings.
        /// </summary>
        private VersionHelper _versionHelper;
        private Boolean _isBusy;

        public Boolean IsBusy
        {
            get { return _isBusy; }
            private set
            {
                _isBusy = value;
                RaisePropertyChanged("IsBusy");
            }
        }

        public String ActualVersion
        {
            get { return _versionHelper.ActualVersion.ToString(); }
        }

        public Boolean IsNewVersionAvailable
        {
            get { return _versionHelper.isNewVersionAvailable; }
        }

        /// <summary>
        /// Empty until NewVersion is known. After that, the text says "NewVersion available" or
        /// "Last Version" depending on isNewVersionAvailable, followed by name, version and date in
        /// the current culture's short date format ("d").
        /// </summary>
        public String NewVersionText
        {
            get
            {
                return (_versionHelper.NewVersion != null) ?
                _versionHelper.isNewVersionAvailable ?
                String.Format("NewVersion available:\r\n{0} / {1} / {2}", _versionHelper.Name, _versionHelper.NewVersion, _versionHelper.Date.ToString("d")) :
                String.Format("Last Version:\r\n{0} / {1}  / {2}", _versionHelper.Name, _versionHelper.NewVersion, _versionHelper.Date.ToString("d")) :
                String.Empty;
            }
        }

        public String VersionURL
        {
            get { return _versionHelper.VersionURL; }
            // Changes only the helper's value. ApplyUpdate stores it under SyreTra/VersionURL.
            set { _versionHelper.VersionURL = value; }
        }

        public String DownloadOrInstallText
        {
            get;
            private set;
        }

        private void InitUpdate()
        {
            _versionHelper = new VersionHelper(false);
            // The handlers are attached before CheckForNewVersion starts, so a result reported
            // straight away still reaches them.
            _versionHelper.OnNewVersionAvailable += NewVersionAvailable;
            _versionHelper.OnDownloadComplete += DownloadComplete;
            DownloadOrInstallText = "Download";
            CheckForNewVersion();
        }

        private void ApplyUpdate()
        {
            // Written on every ApplySettings call, whether or not the Update category was shown.
            Settings.GetInstance().Write("SyreTra", "VersionURL", _versionHelper.VersionURL);
        }

        /// <summary>
        /// Raises both properties so that the text and the flag that depends on it refresh
        /// together.
        /// </summary>
        private void NewVersionAvailable(VersionHelper v)
        {
            RaisePropertyChanged("NewVersionText");
            RaisePropertyChanged("IsNewVersionAvailable");
        }

        /// <summary>
        /// Clears IsBusy and sets the button caption from isDownloadComplete. If the helper raises
        /// this event while isDownloadComplete is false, the caption stays "Download".
        /// </summary>
        private void DownloadComplete(VersionHelper v)
        {
            IsBusy = false;

            // update and refresh the download/install button
            DownloadOrInstallText = (_versionHelper.isDownloadComplete) ? "Install" : "Download";
            RaisePropertyChanged("DownloadOrInstallText");
        }

        public ICommand CheckForNewVersionCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    CheckForNewVersion();
                });
            }
        }

        public ICommand DownloadOrInstallCommand
        {
            get
            {
                // The command is enabled only while a new version is reported or a download has
                // finished.
                return new RelayCommand(() =>
                {
                    DownloadOrInstall();
                }, () => _versionHelper.isNewVersionAvailable || _versionHelper.isDownloadComplete);
            }
        }

        private void CheckForNewVersion()
        {
            _versionHelper.CheckForNewVersionAsync(0); // because this code is running async, we use the errorCounter to indicate how many tries the code should run. Otherwise it an endless loop
            // if there's an new version available, the "NewVersionAvailable" event will raise
        }

        /// <summary>
        /// Works in two steps. The first run starts the asynchronous download and sets IsBusy.
        /// After DownloadComplete, a later run asks for confirmation and installs. When neither
        /// flag is set, nothing happens.
        /// </summary>
        private void DownloadOrInstall()
        {
            try
            {
                if (_versionHelper.isNewVersionAvailable && !_versionHelper.isDownloadComplete)
                {
                    IsBusy = true;
                    _versionHelper.DownloadNewVersionAsync();
                    //if download is complete, the "DownloadComplete" event will raise
                }
                else if (_versionHelper.isDownloadComplete)
                {
                    if (MessageBox.Show(Resources.InstallNewVersion, Resources.Question, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                    {
                        _versionHelper.Install();
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        #endregion Update

        #region Balloon

        public Boolean ShowBalloon { get; set; }

        private void InitBalloon()
        {
            _log.Debug("InitBalloon");
            // Defaults to true. The key string is the same as in ApplyBalloon.
            ShowBalloon = _ini.Read("SyreTra", "ShowBallon", true);
        }

        private void ApplyBalloon()
        {
            _ini.Write("SyreTra", "ShowBallon", ShowBalloon);
            _log.Debug("ApplyBalloon");
        }

        #endregion Balloon

        #region Sleep Mode

        /// <summary>
        /// Plain auto-property with no notification, stored and loaded under
        /// SyreTra/PreventSleepMode.
        /// </summary>
        public Boolean PreventSleepMode { get; set; }

        private void InitSleepMode()
        {
            _log.Debug("InitSleepMode");
            PreventSleepMode = _ini.Read("SyreTra", "PreventSleepMode", false);
        }

        private void ApplySleepMode()
        {
            _ini.Write("SyreTra", "PreventSleepMode", PreventSleepMode);
            _log.Debug("ApplySleepMode");
        }
        #endregion Sleep Mode
    }
}
