/*
 * Acts as the view model between a WPF interface and a lighting controller. It holds the current
 * colour state (brightness, CCT, CIE xy, RGB), pushes changes to the selected groups of the
 * connected ColorControlDevice through SendValue, and raises property changes so bindings refresh.
 * Init must run once after construction. It reads settings and builds, in a fixed order, hotkeys,
 * mouse hooks, the daytime CCT cycle, the device, the sequence player, scene and sequence hotkeys,
 * the UDP broadcaster and the async tasks, because later steps use objects made by earlier ones.
 * Setters, hotkeys, mouse hooks, the daytime cycle, the sequence player and task events all work
 * on the same fields and device. Dispose saves the group selection and settings, then releases the
 * hooks, device and workers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using MvvmFoundation.Wpf;
using PILEDControl;
using SyreTra;
using Evvarix.Helpers;
using System.IO;
using System.Reflection;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Management;
using System.Runtime.InteropServices.ComTypes;
using System.Net.Sockets;
using System.Net;
using UnManaged;

namespace Evvarix
{
    public class SyreTra : ObservableObject, IDisposable
    {
        #region Constant Values
        /// <summary>
        /// Step for one hotkey press or one wheel notch: 255 / 10 = 25.5, so ten steps span the
        /// whole byte range.
        /// </summary>
        public const float BRIGHTNESS_STEP = 255 / 10f;
        public const int CCT_STEP = 100;
        /// <summary>
        /// MIN_CCT..MAX_CCT is the range that the cct setter and the image-capture handler send as
        /// a native CCT command. Values outside it are converted to CIE xy and sent that way
        /// instead.
        /// </summary>
        public const int MIN_CCT = 2500;
        public const int MAX_CCT = 7000;
        public const Observer obs = Observer.OBSERVER2;
        #endregion

        #region Fields
        private bool _disposed = false;
        /// <summary>
        /// Holds CIE x and y in [0,1]. The xy getter returns this array itself, so a caller writing
        /// into the returned array changes the state without anything being sent.
        /// </summary>
        private float[] _xy = new float[2];
        /// <summary>
        /// RGB bytes, shared in the same way as _xy: the r, g and b setters write into this array
        /// and then reassign it to rgb, which sends it.
        /// </summary>
        private byte[] _rgb = new byte[3];
        /// <summary>
        /// Created in InitDaytimeCycle. IsDTCycleEnabled dereferences it, so that property must not
        /// be read before Init has reached that step.
        /// </summary>
        private DaytimeCCT _dtCycle = null;

        private const int GROUP_DIRECT = 899;
        private const int GROUP_INDIRECT = 999;

        /// <summary>
        /// The device every send goes through. It is null when nothing was discovered or
        /// configured; SendValue then returns false and most commands do nothing.
        /// </summary>
        private ColorControlDevice _ccd = null;
        /// <summary>
        /// Fade in milliseconds used by SendValue. SetStartUpParams changes it for its own sends
        /// and then restores it from _stdfadetime.
        /// </summary>
        private int _fadetime;
        private int _stdfadetime;
        /// <summary>
        /// Rewritten inside SendValue for each target group, choosing between group addressing and
        /// broadcast addressing.
        /// </summary>
        private DestinationMode _destMode;
        private DateTime _lastSend;
        bool _useHotKeys = false;
        private HotKey _keyBrightnessUp;
        private HotKey _keyBrightnessDown;
        private HotKey _keyCCTUp;
        private HotKey _keyCCTDown;
        private HotKey _keyPauseSequence;
        private HotKey _keySequenceLog;
        private HotKey _keyStopSequence;
        /// <summary>
        /// Scene hotkeys matched by position: the key at index i calls the scene at index i of the
        /// player's Scenes.
        /// </summary>
        private List<HotKey> _keyScenes;
        private List<HotKey> _keySequences;
        bool _useMouseHookup = false;
        private MouseHook _mouseBrightness;
        private MouseHook _mouseCCT;
        /// <summary>
        /// Created in InitSequencePlayer with the current device, which may still be null at that
        /// point.
        /// </summary>
        SequencePlayer _player = null;
        /// <summary>
        /// When true, starting a sequence marks the first scene on Ubisys devices, and the mark is
        /// cleared after each scene.
        /// </summary>
        bool _useFadetimeFlagsForSequences = false;
        /// <summary>
        /// Forces the cct setter to send xy even when the CCT lies inside the native range.
        /// </summary>
        bool _alwaysSendAsXY = false;
        /// <summary>
        /// Port for broadcasting scenes over UDP. Zero or a negative value leaves the UDP client
        /// uncreated.
        /// </summary>
        private int _udpPort;
        UdpClient _udpClient = null;
        bool _lightsChanged;
        private bool _isTimeLapseEnabled;
        int _cct;
        byte _brightness;
        double _duv;
        bool _isAutostart;
        bool _isAudioEnabled;
        string _errorText;
        Logger _log;
        /// <summary>
        /// Last mode sent or announced by the sequence player. SendValue and
        /// OnBeforeNextSceneSettingHandler both overwrite it.
        /// </summary>
        public PILEDMode mode;
        DeviceSceneCollection _deviceScenes = null;
        SequenceLogWindow _sequenceLogWindow = null;
        
        private bool _isTasksEnabled = false;
        private AsyncTaskCollection _tasks = null;
        #endregion

        #region Property
        public SequencePlayer Player => _player;

        public VersionHelper versionHelper { get; private set; }

        public bool followMonitor { get; set; }

        /// <summary>
        /// This is only a settings value, read on each access and defaulting to false; the code
        /// does not query the account's rights.
        /// </summary>
        public static bool IsUserAdministrator => Settings.GetInstance().Read("SyreTra", "IsUserAdministrator",false);

        public CompanyType Company { get; private set; }
        public DaytimeCCT DTCycle { get { return _dtCycle; } }
        public bool IsDTCycleEnabled
        {
            get
            {
                // The cycle counts as on in either normal mode or time-lapse mode.
                return this._dtCycle.IsEnabled || this._dtCycle.IsTimeLapse;
            }
            set
            {
                // The cycle is started or stopped only when the value actually changes, but the
                // change notification is raised on every assignment.
                if (value != IsDTCycleEnabled)
                {
                    if (value)
                    {
                        if(IsTimeLapseEnabled)
                            this._dtCycle.Enable(true, true, DateTime.Now);
                        else
                        {
                            // The first-scene flag is set before the first CCT is pushed, and
                            // NewCCTfromCTCycle clears it after that send.
                            if (_ccd != null)
                            {
                                (_ccd as IColorControl).IsFirstScene = true;
                            }
                            this._dtCycle.Enable(true, false);
                        }
                        // Pushes the cycle's current CCT at once rather than waiting for the
                        // cycle's next callback. During Init the device is still null here, so
                        // NewCCTfromCTCycle returns without sending, and InitCCD sends the CCT
                        // itself later.
                        this.NewCCTfromCTCycle(null, this._dtCycle.getCCT(), DateTime.Now, DaySpecialEvent.NONE);
                    }
                    else
                    {
                        this._dtCycle.Enable(false, false);
                    }
                }
                RaisePropertyChanged("IsDTCycleEnabled");
            }
        }

        public bool IsTimeLapseEnabled
        {
            get
            {
                return _isTimeLapseEnabled;
            }
            set
            {
                // The flag is stored first because the IsDTCycleEnabled setter reads it to choose
                // time-lapse mode. Turning time lapse on while the normal cycle already runs
                // changes nothing, since the cycle already counts as enabled.
                this._isTimeLapseEnabled = value;
                this.IsDTCycleEnabled = value;
            }
        }

        public bool IsDirectIndirectEnabled { get; private set; }

        public ObservableCollection<int> groupids { get; private set; }

        public IEnumerable<Group> SelectedGroups
        {
            get
            {
                if (_ccd != null)
                {
                    // Returns the device's groups whose ID appears in groupids, casting the device
                    // to ColorControlDeviceGroups. With no device it returns null instead of an
                    // empty sequence.
                    return (_ccd as ColorControlDeviceGroups).Groups.Values.Where(g => groupids.Contains(g.ID));
                }
                else
                {
                    return null;
                }
            }
        }

        public int cct
        {
            get
            {
                return _cct;
            }
            set
            {
                // Setting a CCT resets duv to 0 and recomputes xy from the CCT, so x, y and cct
                // stay consistent. For example, 4000 is in range and is sent as TemperatureQuick
                // with the integer value. By contrast 2000 or 8000, or any value while
                // _alwaysSendAsXY is set, goes out as TemperatureData with the xy pair. The
                // notifications are raised whether or not the send succeeded.
                _cct = value;
                _duv = 0.0d;
                CIECoords c = Photometric.CCT2xy(_cct, Observer.OBSERVER2);
                _xy[0] = (float)c.x;
                _xy[1] = (float)c.y;
                if (value >= MIN_CCT && value <= MAX_CCT && !_alwaysSendAsXY)
                    SendValue(_cct, PILEDMode.TemperatureQuick);
                else
                    SendValue(_xy, PILEDMode.TemperatureData);
                RaisePropertyChanged("x");
                RaisePropertyChanged("y");
                RaisePropertyChanged("duv");
                RaisePropertyChanged("cct");
            }
        }

        public byte brightness
        {
            get
            {
                return _brightness;
            }
            set
            {
                // The stored value and its notification change only when SendValue succeeds,
                // meaning a connected device exists.
                if (SendValue(value, PILEDMode.BrightnessQuick))
                {
                    _brightness = value;
                    RaisePropertyChanged("brightness");
                }
            }
        }

        public float[] xy
        {
            get
            {
                return _xy;
            }
            set
            {
                // A value with either coordinate outside [0,1] is ignored without notice. On
                // success the caller's array becomes the stored array, and cct and duv are
                // recomputed from it.
                if (value[0] >= 0 && value[0] <= 1 && value[1] >= 0 && value[1] <= 1)
                {
                    if (SendValue(value, PILEDMode.TemperatureData))
                    {
                        _xy = value;
                        RaisePropertyChanged("x");
                        RaisePropertyChanged("y");
                        CalcCCTDuv();
                    }
                }
            }
        }

        public float x
        {
            get
            {
                return _xy[0];
            }
            set
            {
                if (value >= 0 && value <= 1)
                {
                    // The coordinate is stored before sending, so it stays changed even when no
                    // device is connected; only the notification and the CCT/duv recalculation
                    // depend on the send.
                    _xy[0] = value;
                    if(SendValue(_xy, PILEDMode.TemperatureData))
                    { 
                        RaisePropertyChanged("x");
                        CalcCCTDuv();
                    }
                }
            }
        }

        public float y
        {
            get
            {
                return _xy[1];
            }
            set
            {
                if (value >= 0 && value <= 1)
                {
                    _xy[1] = value;
                    if (SendValue(_xy, PILEDMode.TemperatureData))
                    {
                        RaisePropertyChanged("y");
                        CalcCCTDuv();
                    }
                }
            }
        }

        public double duv
        {
            get
            {
                return _duv;
            }
        }

        public byte[] rgb
        {
            get
            {
                return _rgb;
            }
            set
            {
                // The bytes are widened to floats because SendValue takes float[]; SendValue casts
                // them back to bytes for the RGB command.
                float[] val = new float[] { value[0], value[1], value[2] };
                if (SendValue(val, PILEDMode.RGB))
                {
                    _rgb = value;
                    RaisePropertyChanged("r");
                    RaisePropertyChanged("g");
                    RaisePropertyChanged("b");
                }
            }
        }

        public byte r
        {
            get
            {
                return _rgb[0];
            }
            set
            {
                // Writes into the shared array and reassigns it to rgb, which sends all three
                // channels. For example, setting g to 128 sends the current r, 128 and the current
                // b.
                _rgb[0] = value;
                this.rgb = _rgb;
            }
        }

        public byte g
        {
            get
            {
                return _rgb[1];
            }
            set
            {
                _rgb[1] = value;
                this.rgb = _rgb;
            }
        }

        public byte b
        {
            get
            {
                return _rgb[2];
            }
            set
            {
                _rgb[2] = value;
                this.rgb = _rgb;
            }
        }

        public int fadetime
        {
            get
            {
                return _fadetime;
            }
            set
            {
                // Nothing is sent here; the new fade applies from the next SendValue on.
                _fadetime = value;
                RaisePropertyChanged("fadetime");
            }
        }

        public int stdfadetime
        {
            get
            {
                return _stdfadetime;
            }
        }

        public bool isConnected
        {
            get
            {
                if (_ccd != null && _ccd.isConnected)
                    return true;
                else
                    return false;
            }
        }

        public bool isAutostart
        {
            get
            {
                return _isAutostart;
            }
            set
            {
                if (value != _isAutostart)
                {
                    // The shortcut is created or removed before the field changes, and
                    // setAutostartLink also writes and flushes the setting.
                    this.setAutostartLink(value);
                    _isAutostart = value;
                    RaisePropertyChanged("isAutostart");
                }
            }
        }

        public Sequences Sequences => _player.Sequences;

        public Sequence RunningSequence
        {
            get
            {
                // Returns the first running sequence, or null when none is running.
                return _player.Sequences.ListRunning.FirstOrDefault();
            }
        }

        public Scenes Scenes => _player.Scenes;
        public bool IsAudioEnabled => _isAudioEnabled;

        public bool isNewVersionAvailable => this.versionHelper != null && this.versionHelper.isNewVersionAvailable;
        public ColorControlDevice AssignedColorControlDevice { get { return this._ccd; } }

        /// <summary>
        /// Returns the device info
        /// </summary>
        public DeviceInfo deviceInfo
        {
            get
            {
                // Without a device a fresh empty DeviceInfo is returned, so bindings never see
                // null.
                if (_ccd != null)
                    return _ccd.DeviceInfo;
                else
                    return new DeviceInfo();
            }
        }

        public bool AssociationPermit
        {
            get
            {
                if (_ccd != null)
                {
                    return (_ccd as ColorControlDeviceGroups).AssociationPermit;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Holds the last error text and shows it in a message box
        /// </summary>
        public string ErrorText
        {
            get
            {
                return _errorText;
            }
            set
            {
                // Every assignment opens a modal message box, so setting this blocks the calling
                // thread until the user closes the box.
                _errorText = value;
                MessageBox.Show(_errorText, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public bool IsInitialized { get; private set; }
        public Scene scene { get; private set; }
        public bool showBalloon { get; set; }

        public bool LightsChanged
        {
            get
            {
                return _lightsChanged;
            }
            private set
            {
                // The value is true only while the PropertyChanged handlers run and is reset right
                // after. Later reads therefore return false, and each device event acts as a
                // one-shot signal.
                _lightsChanged = value;
                RaisePropertyChanged("LightsChanged");
                _lightsChanged = false;
            }
        }

        /// <summary>
        /// If Multiple group selection is allowed, the MoreCommands button is part of the toolbar
        /// </summary>
        public bool allowMultipleGroupSelection { get; private set; }
        public DeviceSceneCollection DeviceScenes => _deviceScenes;
        public bool IsNewNetwork
        {
            get
            {
                // A connected group-capable device with no known devices and at most one group
                // counts as a new network.
                if (_ccd != null && 
                    _ccd.isConnected && 
                    _ccd as ColorControlDeviceGroups != null && 
                    (_ccd as ColorControlDeviceGroups).Devices.Count == 0 &&
                    (_ccd as ColorControlDeviceGroups).Groups.Count <= 1)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Defaults to true when the key is absent from the settings.
        /// </summary>
        public bool HasNoConfiguration => Settings.GetInstance().Read<bool>("SyreTra", "NewConfiguration", true);


        #endregion

        #region Methods

        /// <summary>
        /// Constructor
        /// </summary>
        public SyreTra()
        {
            // The constructor only fetches the logger; all settings and device work waits for
            // Init.
            this._log = Logger.GetInstance();
            IsInitialized = false;
        }

        /// <summary>
        /// Initializes the Color Control Device
        /// </summary>
        public void Init()
        {
            // The steps must keep this order. The device must exist before the sequence player
            // receives it, and the player before the scene and sequence hotkeys that index its
            // lists. The device is also needed before the tasks, which pass it to image-capture
            // tasks. An exception ends the chain and skips the remaining steps. IsInitialized is
            // still set, and the message is logged and shown in a box.
            try
            {
                InitCompany();
                InitVersionUpdate();
                InitHotKeys();
                InitMouseHookup();
                InitDaytimeCycle();
                InitCCD();
                InitSequencePlayer();
                InitSceneHotKeys();
                InitSequenceHotKeys();
                InitUDPClient();
                InitTasks();
                _deviceScenes = new DeviceSceneCollection();
                IsInitialized = true;
                this._lightsChanged = false;
            }
            catch (Exception ex)
            {
                IsInitialized = true;
                this._log.Error(ex.Message);
                ErrorText = ex.Message;
            }
        }

        public override string ToString()
        {
            // Produces text such as "g:3,5 --> m:RGB b:255 cct:4000 xy:0.380/0.377 rgb:10 / 20 /
            // 30".
            return string.Format("g:{0} --> m:{1} b:{2} cct:{3} xy:{4:0.000}/{5:0.000} rgb:{6} / {7} / {8}", string.Join(",", groupids.ToArray<int>()), this.mode, this._brightness, this._cct, this._xy[0], this._xy[1], this._rgb[0], this._rgb[1], this._rgb[2]);
        }

        /// <summary>
        /// Determines the company that uses this program.
        /// </summary>
        void InitCompany()
        {
            // A missing or unknown company name falls back to Evvarix.
            if (!Enum.TryParse<CompanyType>(Settings.GetInstance().Read<string>("SyreTra", "Company", "Evvarix"), out CompanyType c))
                c = CompanyType.Evvarix;
            this.Company = c;
            this._log.Debug($"Company:{c.ToString()}");
        }

        /// <summary>
        /// Initializes the daytime cycle feature.
        /// </summary>
        void InitDaytimeCycle()
        {
            this._log.Debug("InitDaytimeCycle");
            Settings s = Settings.GetInstance(true);
            this._dtCycle = new DaytimeCCT();
            this._dtCycle.OnNewCCT = this.NewCCTfromCTCycle;
            this._lastSend = DateTime.Now;
            // This runs before InitCCD, so no device exists yet and nothing is sent here; InitCCD
            // sends the cycle's CCT once connected.
            this.IsDTCycleEnabled = s.Read<bool>("DaytimeCycle", "DaytimeCycleEnabledOnStartup", false);
            this.IsDirectIndirectEnabled = s.Read<bool>("DaytimeCycle", "DirectIndirectEnabled", false);
            bool stdCycleEnabled = s.Read<bool>("DaytimeCycle", "StandardCycleEnabled", false);
            // -1000 is outside every latitude and marks an unset value.
            double lat = s.Read<double>("Location", "Latitude", -1000);
            this._useFadetimeFlagsForSequences = s.Read<bool>("SyreTra", "UseFadetimeFlagsForSequences", false);
            // The Luminer algorithm and the latitude are applied only when the standard cycle is
            // off and the latitude lies strictly between -90 and 90. Otherwise the cycle keeps its
            // own defaults.
            if (!stdCycleEnabled && lat > -90 && lat < 90)
            {
                this._dtCycle.latitude = lat;
                this._dtCycle.algorithm = DTAlgorithm.Luminer;
            }
        }

        /// <summary>
        /// Initializes the Color Control Device
        /// </summary>
        void InitCCD()
        {
            this._log.Debug("InitCCD");
            string ipAdr = IPAddress.None.ToString();
            this.groupids = new ObservableCollection<int>();
            // Subscribed before any group is added, so the additions made by GetGroups reach the
            // UI.
            this.groupids.CollectionChanged += this.OnGroupIdsChanged;

            Settings s = Settings.GetInstance(true);
            // An empty value triggers discovery. Otherwise the value must parse as a DeviceType,
            // and it also names the settings section that holds that device's Comport and
            // IPAddress. A value that does not parse leaves the device null.
            string lastdev = s.Read<string>("SyreTra", "ColorControl", "");
            this._stdfadetime = s.Read<int>("SyreTra", "FadeTimeMilliSeconds", 200);
            this._fadetime = this._stdfadetime;

            this._isAutostart = s.Read<bool>("SyreTra", "Autostart", false);
            this.followMonitor = s.Read<bool>("DaytimeCycle", "MonitorCCTfollowsDaylight", false);
            this._isAudioEnabled = s.Read<bool>("SyreTra", "EnableAudio", false);
            this.allowMultipleGroupSelection = s.Read<bool>("SyreTra", "AllowMultipleGroupSelection", true);
            this._alwaysSendAsXY = s.Read<bool>("SyreTra", "AlwaysSendAsXY", false);
            
            // With autostart on, the startup shortcut is created if it is missing; an existing
            // shortcut is kept.
            if (this._isAutostart)
                this.setAutostartLink(true);

            if (lastdev.Length == 0)
            {
                this._log.Debug("Discovering Device...");
                if (this.DiscoverDevice())
                    ipAdr = this._ccd.DeviceInfo.ipAddress.ToString();
            }
            else
            {
                this._log.Debug("Device from INI");
                if (Enum.TryParse<DeviceType>(lastdev, out DeviceType dt))
                {
                    string port = s.Read<string>(lastdev, "Comport", "");
                    ipAdr = s.Read<string>(lastdev, "IPAddress", "");
                    this._ccd = ColorControlDevicesCollection.getColorControlDevice(dt, port, ipAdr);
                }
            }

            if (_ccd != null)
            {
                this._log.Debug("ccd NOT null");
                try
                {
                    // A missing native library is reported in a message box but does not stop
                    // startup; the device then stays uninitialized and is not connected.
                    _ccd.Initialize(ipAdr);
                }
                catch (DllNotFoundException ex)
                {
                    this._log.Error(ex.Message);
                    MessageBox.Show(ex.Message);
                }
                if (this._ccd.isInitialized)
                    this._ccd.Connect();
                // Local state is reset to full brightness and black RGB whether or not the
                // connection succeeds.
                this._brightness = 255;
                this._rgb = new byte[3];
                if (this._ccd.isConnected)
                {
                    // Saved groups are restored only after connecting, because GetGroups checks
                    // each ID against the device's group table.
                    this.GetGroups(s.Read<string>("SyreTra", "Group", ""));
                    // With the daytime cycle on, its CCT takes priority over the configured
                    // startup values, and the first-scene flag marks this first send.
                    if (IsDTCycleEnabled)
                    {
                        (_ccd as IColorControl).IsFirstScene = true;
                        this.cct = this._dtCycle.getCCT();
                        if(this.followMonitor) MyMonitor.SetCCTBrightness(cct);
                    }
                    else
                        this.SetStartUpParams();
                    (this._ccd as ColorControlDeviceGroups).OnPermitJoin += new OnPermitJoinDelegate(this.PermitJoin);
                    (this._ccd as ColorControlDeviceGroups).OnNewData += new OnNewDataDelegate(this.NewDataAvailable);
                    (this._ccd as ColorControlDeviceGroups).OnDeviceAnnounced += new OnDeviceAnnouncedDelegate(this.DeviceAnnounced);
                    (this._ccd as ColorControlDeviceGroups).OnDeviceLeave += new OnDeviceLeaveDelegate(this.DeviceLeave);
                    return;
                }
            }
            else
                this._log.Debug("ccd is null");
        }

        /// <summary>
        /// Checks Setting-Values if usage startup fades is enabled
        /// If true, values from settings will be used.
        /// </summary>
        private void SetStartUpParams()
        {
            try
            {
                Settings s = Settings.GetInstance(true);
                if (s.Read<bool>("Startup", "UseStartUpValues", false))
                {

                    // A value of -1 means unset. The colour source is chosen in the order CCT,
                    // then xy, then rgb, and brightness is applied afterwards. For example, with
                    // CCT -1 and xy "0.31;0.33", xy 0.31/0.33 is sent using FadetimeMS as the
                    // fade. An empty xy or rgb string splits into one empty element, so its length
                    // check fails and that source is skipped.
                    int iCCT = s.Read<int>("Startup", "CCT", -1);
                    int iBrightness = s.Read<int>("Startup", "Brightness", -1);
                    int iFadetime = s.Read<int>("Startup", "FadetimeMS", 200);
                    string[] sxy = s.Read<string>("Startup", "xy", "").Split(';');
                    string[] srgb = s.Read<string>("Startup", "rgb", "").Split(';');
                    this.fadetime = iFadetime;
                    if (iCCT > 0)
                    {
                        this.cct = iCCT;
                    }
                    else if (sxy.Length == 2)
                    {
                        float[] flxy = new float[2];
                        // float.Parse uses the current culture. A malformed number throws, which
                        // skips the remaining steps (brightness included); the error is only
                        // logged.
                        flxy[0] = float.Parse(sxy[0]);
                        flxy[1] = float.Parse(sxy[1]);
                        this.xy = flxy;
                    }
                    else if (srgb.Length == 3)
                    {
                        byte[] flrgb = new byte[3];
                        flrgb[0] = byte.Parse(srgb[0]);
                        flrgb[1] = byte.Parse(srgb[1]);
                        flrgb[2] = byte.Parse(srgb[2]);
                        this.rgb = flrgb;
                    }
                    if (iBrightness > 0)
                    {
                        this.brightness = (byte)iBrightness;
                    }
                }
            }
            catch (Exception ex)
            {
                this._log.Error(ex.Message);
            }
            // This runs after the catch too, so the standard fade time returns even when parsing
            // failed.
            this._fadetime = this._stdfadetime;
        }



        /// <summary>
        /// Forces the UI to refresh.
        /// </summary>
        private void OnGroupIdsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged("groupids");
        }

        /// <summary>
        /// Sets the active group of the device 
        /// from the INI-File
        /// </summary>
        /// <param name="fromIni"></param>
        private void GetGroups(string fromIni)
        {
            // For example, "3,5,x," yields 3 and 5: "x" and the trailing empty entry written by
            // SaveCurrentGroup fail to parse, and IDs missing from the device's group table are
            // dropped. A repeated ID is added twice. Parsing as ushort skips negative values and
            // values above 65535.
            string[] gids = fromIni.Split(',');
            foreach (string gid in gids)
            {
                if (ushort.TryParse(gid, out ushort g))
                {
                    if ((_ccd as ColorControlDeviceGroups).Groups.ContainsKey(g))
                        groupids.Add(g);
                }
            }
        }

        /// <summary>
        /// Discovers the PILed Controller within the network or
        /// the comport if the board uses USB
        /// Currently implemented: XBee and XComfort
        /// </summary>
        public bool DiscoverDevice()
        {
            // Device types are tried in a fixed order, XBee first and then XComfort, and the first
            // whose Discover reports OK is kept. _ccd is reset to null after each failed attempt,
            // so a false result leaves no device. A missing native library ends the search and is
            // logged.
            bool allTried = false;
            bool flReturn = false;
            ColorControlDevice colDev = null;
            int i = 0;
            try
            {
                while (!allTried)
                {
                    switch (i++)
                    {
                        case 0:
                            {
                                colDev = ColorControlDevicesCollection.getColorControlDevice(DeviceType.XBee);
                                break;
                            }
                        case 1:
                            {
                                colDev = ColorControlDevicesCollection.getColorControlDevice(DeviceType.XComfort);
                                break;
                            }
                        default:
                            allTried = true;
                            break;
                    }
                    if (colDev != null)
                    {
                        if (colDev.Discover() == DeviceDiscoverResult.OK)
                        {
                            this._ccd = colDev;
                            flReturn = true;
                            break;
                        }
                        this._ccd = null;
                    }
                }
            }
            catch (DllNotFoundException ex)
            {
                this._log.Error(ex.Message);
            }
            return flReturn;
        }

        /// <summary>
        /// Updates the brightness per step, checkes for limits
        /// </summary>
        /// <param name="deltaB"></param>
        void UpdateBrightness(float deltaB)
        {
            // Clamps to the byte range. For example, 240 + 25.5 = 265.5 becomes 255, 10 - 25.5
            // becomes 0, and 200 + 25.5 = 225.5 truncates to 225.
            float b = this._brightness + deltaB;
            if (b < 0)
            {
                this._brightness = 0;
            }
            else if (b > 255)
            {
                this._brightness = 255;
            }
            else
            {
                this._brightness = (byte)b;
            }
            // The field already holds the new value. The setter sends it and notifies, but its own
            // store and notification happen only when the device is connected.
            this.brightness = this._brightness;
        }

        /// <summary>
        /// Updates the CCT per step, checkes for limits
        /// </summary>
        /// <param name="deltaCCT"></param>
        void UpdateCCT(int deltaCCT)
        {
            // For example, 6950 + 100 = 7050 clamps to 7000, and 2550 - 100 = 2450 clamps to 2500.
            // The clamped CCT therefore always stays in the native range, and the cct setter sends
            // it as a CCT command unless _alwaysSendAsXY is set.
            float ncct = this.cct + deltaCCT;
            if (ncct < MIN_CCT) // MIN_CCT K
            {
                this._cct = MIN_CCT;
            }
            else if (ncct > MAX_CCT) // 7000
            {
                this._cct = MAX_CCT;
            }
            else
            {
                this._cct = (int)ncct;
            }
            this.cct = this._cct;
        }

        /// <summary>
        ///  Handles the new CCT from an the DaytimeCycle
        /// </summary>
        void NewCCTfromCTCycle(object sender, int NewCCT, DateTime ActualTime, DaySpecialEvent dayEvent)
        {
            // Civil twilight events send nothing. The notifications below and the clearing of
            // IsFirstScene still run for them.
            if (dayEvent != DaySpecialEvent.CIVILTWILIGHT_BEGIN && dayEvent != DaySpecialEvent.CIVILTWILIGHT_END)
            {
                // With no device the method returns before the notifications, so nothing
                // refreshes.
                if (this._ccd == null)
                {
                    return;
                }
                // Ubisys devices get the CCT on endpoint 11, flagged as coming from the daytime
                // cycle, and the fields are updated here directly. Other devices go through the
                // cct setter, which picks CCT or xy by range.
                if ((this._ccd as LTUbisys) != null)
                {
                    List<int> grps = new List<int>(1);
                    this._cct = NewCCT;
                    this._duv = 0.0d;
                    CIECoords xy = Photometric.CCT2xy(_cct, Observer.OBSERVER2);
                    this._xy[0] = (float)xy.x;
                    this._xy[1] = (float)xy.y;
                    foreach (int id in this.groupids)
                    {
                        if (id == 65535)
                            grps.Add(id);
                        else
                            grps.Add(id + 100);
                    }
                    this.SendValue(new float[] { NewCCT }, groupids, PILEDMode.TemperatureQuick, 11, true);
                }
                else
                {
                    this.cct = NewCCT;
                }
                if (this.followMonitor) MyMonitor.SetCCTBrightness(this.cct);
                // The direct/indirect points are sent after the main CCT, on each cycle callback
                // that sends.
                if (this.IsDirectIndirectEnabled)
                    this.SendDirectIndirect(ActualTime, NewCCT);
            }
            RaisePropertyChanged("cct");
            RaisePropertyChanged("duv");
            RaisePropertyChanged("x");
            RaisePropertyChanged("y");
            // Cleared after every callback, so only the first send after enabling carries the
            // first-scene flag.
            if (this._ccd != null)
                (this._ccd as IColorControl).IsFirstScene = false;
        }

        /// <summary>
        /// Sends the direct and indirect colour points to the offset groups.
        /// </summary>
        /// <param name="actDT"></param>
        /// <param name="directCCT"></param>
        private void SendDirectIndirect(DateTime actDT, int directCCT)
        {
            if (this._ccd == null)
            {
                return;
            }
            if (!this._ccd.isConnected)
            {
                return;
            }
            int[] cct = new int[2];
            double[] dim = new double[2];
            // Fills two CCTs. The first is sent as xy to each selected group plus 200 on endpoint
            // 12, and the second to each group plus 300 on endpoint 14; for example, group 5
            // yields 205 and 305, while 65535 is kept as is. Only Ubisys devices receive anything.
            this._dtCycle.getDirectIndirect(ref cct, ref dim);
            List<int> grps = new List<int>(1);
            CIECoords xy = Photometric.CCT2xy(cct[0], Observer.OBSERVER2);
            if ((this._ccd as LTUbisys) != null)
            {
                foreach (int id in this.groupids)
                {
                    if (id == 65535)
                        grps.Add(id);
                    else
                        grps.Add(id + 200);
                }
                this.SendValue(new float[] { (float)xy.x,(float)xy.y }, grps, PILEDMode.TemperatureData, 12, true);
            }
            xy = Photometric.CCT2xy(cct[1], Observer.OBSERVER2);
            if ((this._ccd as LTUbisys) != null)
            {
                // The list is reused, so it is cleared first to keep the first set of offset IDs
                // out of the second send.
                grps.Clear();
                foreach (int id in this.groupids)
                {
                    if (id == 65535)
                        grps.Add(id);
                    else
                        grps.Add(id + 300);
                }
                this.SendValue(new float[] { (float)xy.x, (float)xy.y }, grps, PILEDMode.TemperatureData, 14, true);
            }
        }

        public bool SendValue(float val, PILEDMode mode)
        {
            // Wraps a single value into the first slot; the brightness and CCT commands read only
            // val[0].
            return this.SendValue(new float[] { val, 0, 0 }, mode);
        }

        public bool SendValue(float[] val, PILEDMode _mode)
        {
            // Targets the current group selection.
            return SendValue(val, groupids, _mode);
        }

        public bool SendValue(float[] val, ICollection<int> lclGroups, PILEDMode _mode, byte EndPoint = 0, bool fromDTCycle = false)
        {
            // Returns false only when there is no device or it is disconnected. Once connected it
            // returns true even when the group list is empty, every ID is out of range, or the
            // mode has no case below (such as TemperatureDuvPlus). A true result therefore means
            // the send was attempted, not that anything was delivered.
            if (this._ccd == null)
            {
                return false;
            }
            if (!this._ccd.isConnected)
            {
                return false;
            }
            this.mode = _mode;
            // The fade is taken once per call and narrowed to ushort for each command.
            int ms = this._fadetime;

            foreach (int id in lclGroups)
            {
                // IDs outside 0..65535 are skipped. An ID equal to the device's broadcast address
                // is sent in broadcast mode, any other ID in group mode.
                if (id >= 0 && id <= 65535 )
                {
                    this._destMode = DestinationMode.DEST_GROUP;
                   if(id == _ccd.Broadcast_Address)
                        this._destMode = DestinationMode.DEST_BROADCAST;
                    switch (this.mode)
                    {
                        case PILEDMode.BrightnessQuick:
                            (this._ccd as IColorControl).setBrightness((uint)id, (byte)val[0], (ushort)ms, this._destMode);
                            break;
                        case PILEDMode.TemperatureQuick:
                            if (this._ccd is LTUbisys)
                            {
                                // For Ubisys devices an endpoint of 0 stands for the default and
                                // is replaced by 255.
                                if (EndPoint <= 0)
                                    EndPoint = 255;
                                (this._ccd as LTUbisys).setCCT((uint)id, val[0], (ushort)ms, this._destMode, EndPoint);
                            }
                            else
                                (this._ccd as IColorControl).setCCT((uint)id, val[0], (ushort)ms, this._destMode);
                            break;
                        case PILEDMode.RGB:
                            byte[] rgbValues = new byte[] { (byte)val[0], (byte)val[1], (byte)val[2] };
                            if (this._ccd is LTUbisys)
                            {
                                if (EndPoint <= 0)
                                    EndPoint = 255;
                                (this._ccd as LTUbisys).setRGB((uint)id, rgbValues, (ushort)ms, this._destMode, EndPoint);
                            }
                            else
                                (this._ccd as IColorControl).setRGB((uint)id, rgbValues, (ushort)ms, this._destMode);
                            break;
                        case PILEDMode.TemperatureData:
                            CIECoords c = new CIECoords(val[0], val[1]);
                            if (this._ccd is LTUbisys)
                            {
                                if (EndPoint <= 0)
                                    EndPoint = 255;
                                (this._ccd as LTUbisys).setXy((uint)id, c, (ushort)ms, this._destMode, EndPoint);
                            }
                            else
                                (this._ccd as IColorControl).setXy((uint)id, c, (ushort)ms, this._destMode);
                            break;
                            
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Saves the current group(s) that are actively selected
        /// </summary>
        void SaveCurrentGroup()
        {
            if (this._ccd != null)
            {
                Settings s = Settings.GetInstance();
                StringBuilder sb = new StringBuilder(100);
                foreach (Group g in SelectedGroups)
                {
                    // Writes a trailing comma, for example "3,5,", which GetGroups skips when
                    // reading back. The value is only written to the settings object here; Dispose
                    // saves the settings afterwards.
                    sb.Append(g.ID + ",");
                }
                s.Write<string>("SyreTra", "Group", sb.ToString());
            }
        }

        /// <summary>
        /// Calculates the new CCT and CCD-deviation from the
        /// actual xy-value.
        /// </summary>
        void CalcCCTDuv()
        {
            CCTDuv cct = Photometric.xy2CCTDuv(new CIECoords(_xy[0], _xy[1]), Observer.OBSERVER2);
            // NaN means no CCT could be computed for this xy, and it is stored as 0. The cast
            // truncates, so 4123.9 becomes 4123.
            if (Double.IsNaN(cct.CCT))
                this._cct = 0;
            else
                this._cct = (int)cct.CCT;
            this._duv = cct.duv;
            RaisePropertyChanged("cct");
            RaisePropertyChanged("duv");
        }

        /// <summary>
        /// Store the actual Scene by the given SceneNumber.
        /// </summary>
        /// <param name="sceneid"></param>
        public void StoreCurrentSettingAsScene(int sceneid)
        {
            // Only devices implementing IScene store scenes. The scene ID is cast to byte, so 300
            // is stored as 44, and the broadcast group is addressed in broadcast mode.
            if (this._ccd is IScene)
            {
                foreach (Group grp in this.SelectedGroups)
                {
                    if (grp.ID == this._ccd.Broadcast_Address)
                        (this._ccd as IScene).StoreScene(grp.ID, 0u, (byte)sceneid, DestinationMode.DEST_BROADCAST);
                    else
                        (this._ccd as IScene).StoreScene(grp.ID, 0u, (byte)sceneid, DestinationMode.DEST_GROUP);

                }
            }
            return;
        }

        /// <summary>
        /// Sends the given scene to the actual CCD
        /// </summary>
        /// <param name="sceneid"></param>
        public void RecallScene(int sceneid)
        {
            // Mirrors StoreCurrentSettingAsScene: each selected group recalls the byte-cast scene
            // ID, with broadcast mode for the broadcast address.
            if (this._ccd is IScene)
            {
                foreach (Group grp in SelectedGroups)
                {
                    if (grp.ID == this._ccd.Broadcast_Address)
                        (this._ccd as IScene).RecallScene(grp.ID, 0u, (byte)sceneid, DestinationMode.DEST_BROADCAST);
                    else
                        (this._ccd as IScene).RecallScene(grp.ID, 0u, (byte)sceneid, DestinationMode.DEST_GROUP);
                }
            }
        }

        /// <summary>
        /// Issues a autostart shortcut in the Windows Startup-folder.
        /// </summary>
        /// <param name="val"></param>
        void setAutostartLink(bool val)
        {
            // The shortcut lives in the current user's Startup folder.
            string linkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "SyreTra.lnk");
            this._log.Debug($"setAutostartLink:{val}");
            if (val)
            {
                // An existing shortcut is left untouched, even if it points to another executable.
                if (!File.Exists(linkPath))
                {
                    Helper.IShellLink link = (Helper.IShellLink)new Helper.ShellLink();

                    // setup shortcut information
                    string pathToExe = Assembly.GetExecutingAssembly().Location;
                    link.SetDescription("PILED Client");
                    link.SetPath(pathToExe);

                    // save it
                    IPersistFile file = (IPersistFile)link;
                    // The shell link is written to disk through its COM IPersistFile interface.
                    file.Save(linkPath, false);
                }
            }
            else
            {
                if (File.Exists(linkPath))
                    File.Delete(linkPath);
            }

            // The setting is written and flushed immediately in both cases.
            Settings s = Settings.GetInstance();
            s.Write("SyreTra", "Autostart", val);
            s.Flush();
        }

        /// <summary>
        /// Initializes the brightness, CCT and sequence hotkeys.
        /// </summary>
        void InitHotKeys()
        {
            try
            {
                this._log.Debug("InitHotKeys");
                Settings s = Settings.GetInstance();
                // Each key is parsed on its own; an empty or unparsable entry leaves that key
                // null, which the handler's null checks allow for.
                this._useHotKeys = s.Read<bool>("SyreTra", "UseHotKeys", false);
                if (this._useHotKeys)
                {
                    if (HotKey.TryParse(s.Read<string>("SyreTra", "HotKey_BrightnessUp", ""), out KeyModifier kMod, out System.Windows.Input.Key k))
                        this._keyBrightnessUp = new HotKey(k, kMod, this.OnHotKeyHandler);
                    if (HotKey.TryParse(s.Read<string>("SyreTra", "HotKey_BrightnessDown", ""), out kMod, out k))
                        this._keyBrightnessDown = new HotKey(k, kMod, this.OnHotKeyHandler);
                    if (HotKey.TryParse(s.Read<string>("SyreTra", "HotKey_CCTUp", ""), out kMod, out k))
                        this._keyCCTUp = new HotKey(k, kMod, this.OnHotKeyHandler);
                    if (HotKey.TryParse(s.Read<string>("SyreTra", "HotKey_CCTDown", ""), out kMod, out k))
                        this._keyCCTDown = new HotKey(k, kMod, this.OnHotKeyHandler);
                    if (HotKey.TryParse(s.Read<string>("SyreTra", "HotKey_PauseSequence", ""), out kMod, out k))
                        this._keyPauseSequence = new HotKey(k, kMod, this.OnHotKeyHandler);
                    if (HotKey.TryParse(s.Read<string>("SyreTra", "HotKey_StopSequence", ""), out kMod, out k))
                        this._keyStopSequence = new HotKey(k, kMod, this.OnHotKeyHandler);
                    if (HotKey.TryParse(s.Read<string>("SyreTra", "HotKey_SequenceLog", ""), out kMod, out k))
                        this._keySequenceLog = new HotKey(k, kMod, this.OnHotKeyHandler);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so Init carries on with the following steps.
                this._log.Error(ex.Message);
            }
        }

        private void OnHotKeyHandler(HotKey hotKey)
        {
            // The brightness keys do not return, so the later checks still run. The CCT keys are
            // ignored while the daytime cycle controls the CCT.
            if (_keyBrightnessUp != null && _keyBrightnessUp.Id == hotKey.Id)
            {
                this.UpdateBrightness(BRIGHTNESS_STEP);
            }
            if (_keyBrightnessDown != null && _keyBrightnessDown.Id == hotKey.Id)
            {
                this.UpdateBrightness(-BRIGHTNESS_STEP);
            }
            if (_keyCCTUp != null && _keyCCTUp.Id == hotKey.Id)
            {
                if(!this.IsDTCycleEnabled)
                    this.UpdateCCT(CCT_STEP);
                return;
            }
            if (_keyCCTDown != null && _keyCCTDown.Id == hotKey.Id)
            {
                if (!this.IsDTCycleEnabled)
                    this.UpdateCCT( -CCT_STEP);
                return;
            }
            if (_keySequenceLog != null && _keySequenceLog.Id == hotKey.Id)
            {
                this.CreateLogWindow();
                return;
            }
            if (_keyPauseSequence != null && _keyPauseSequence.Id == hotKey.Id)
            {
                // Toggles each running sequence: a running one pauses and a paused one restarts.
                foreach (Sequence sq in this._player.Sequences.ListRunning)
                {
                    if (sq.isRunning)
                        sq.Pause();
                    else
                        sq.Restart();
                }
            }
            if (_keyStopSequence != null && _keyStopSequence.Id == hotKey.Id)
            {
                StopAllSequences();
            }
            // The scene and sequence keys are registered by position in the player's lists.
            int idx = _keyScenes?.FindIndex(hk => hk.Id == hotKey.Id) ?? -1;
            // The position of the pressed key selects the scene at the same position, and that
            // scene's ID is called.
            if (idx >= 0)
                this.CallScene(this._player.Scenes.ElementAt(idx).ID);
            idx = _keySequences?.FindIndex(hk => hk.Id == hotKey.Id) ?? -1;
            if (idx >= 0)
                this.StartSequence(this._player.Sequences.ElementAt(idx).ID);
        }



        /// <summary>
        /// Initializes Hardware mouse controlled changes.
        /// </summary>
        private void InitMouseHookup()
        {
            try
            {
                this._log.Debug("InitMouseHookup");
                Settings s = Settings.GetInstance();
                this._useMouseHookup = s.Read<bool>("SyreTra", "UseMouseHookup", false);
                if (this._useMouseHookup)
                {
                    if (MouseHook.TryParse(s.Read<string>("SyreTra", "MouseHookup_Brightness", ""), out KeyModifier kMod, out MouseMessages mouseMsg))
                        this._mouseBrightness = new MouseHook(mouseMsg,kMod, this.OnMouseHookupHandler);
                    if (MouseHook.TryParse(s.Read<string>("SyreTra", "MouseHookup_CCT", ""), out kMod, out mouseMsg))
                        this._mouseCCT = new MouseHook(mouseMsg, kMod, this.OnMouseHookupHandler);
                }
            }
            catch (Exception ex)
            {
                this._log.Error(ex.Message);
            }
        }

        private void OnMouseHookupHandler(MouseHook mouseHook)
        {
            if(_mouseBrightness != null && _mouseBrightness.Id == mouseHook.Id)
            {
                // A delta of 120 moves one step and -240 moves two steps down.
                this.UpdateBrightness(mouseHook.Delta / 120 * BRIGHTNESS_STEP);
            }
            // Mouse CCT changes are ignored while the daytime cycle runs.
            if (_mouseCCT != null && _mouseCCT.Id == mouseHook.Id && !IsDTCycleEnabled)
            {
                this.UpdateCCT(mouseHook.Delta / 120 * CCT_STEP);
            }
        }

        /// <summary>
        /// Initializes the sequence player
        /// </summary>
        bool InitSequencePlayer()
        {
            this._log.Debug("InitSequencePlayer");

            string sequenceFile = Settings.GetInstance(true).Read<string>("SyreTra", "SequenceFile", "");
            // A null device passes through the cast, so the player can exist without a device.
            this._player = new SequencePlayer((IColorControl)this._ccd);
            // The handlers are attached whatever Load returns; the result only goes back to the
            // caller.
            bool res = this._player.Load(sequenceFile, false);
                this._player.DoAfterNextScene += this.AfterNextScene;
                this._player.DoBeforeNextScene += this.BeforeNextScene;
                this._player.DoOnStart += this.SequenceStarted;
                this._player.DoOnStop += this.SequenceStopped;
                this._player.OnSequencesReloaded += this.OnSequencesReloadedHandler;
                this._player.OnBeforeNextSceneSetting += this.OnBeforeNextSceneSettingHandler;
            return res;
        }

        /// <summary>
        /// Initialize the Hotkues for scenes
        /// </summary>
        void InitSceneHotKeys()
        {
            try
            {
                this._log.Debug("InitSceneHotKeys");

                // Old keys are unregistered first, so that a reload does not leave the same
                // Ctrl+digit registered twice.
                if (_keyScenes != null)
                {
                    foreach (HotKey hk in _keyScenes)
                        hk.Unregister();
                }
                // The list is replaced even with hotkeys off, so the handler's index lookup then
                // finds nothing.
                this._keyScenes = new List<HotKey>(this._player.Scenes.Count());
                if (this._useHotKeys)
                {
                    System.Windows.Input.Key k;
                    for (int i = 0; i < this._player.Scenes.Count; i++)
                    {
                        if (i < 10)
                        {
                            // For example, i = 0 gives D1 (Ctrl+1) and i = 8 gives D9 (Ctrl+9).
                            // Only the first ten scenes get a key.
                            k = (System.Windows.Input.Key)(((int)System.Windows.Input.Key.D0) + (i + 1));
                            this._keyScenes.Add(new HotKey(k, KeyModifier.Ctrl, this.OnHotKeyHandler));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this._log.Error(ex.Message);
            }
        }

        /// <summary>
        /// initializes the sequence hotkeys
        /// </summary>
        void InitSequenceHotKeys()
        {
            try
            {
                this._log.Debug("InitSequenceHotKeys");

                if (_keySequences != null)
                {
                    foreach (HotKey hk in _keySequences)
                    {
                        // Old sequence keys are disposed rather than unregistered before the list
                        // is rebuilt.
                        hk?.Dispose();
                    }
                }
                this._keySequences = new List<HotKey>(this._player.Sequences.Count());
                if (this._useHotKeys)
                {
                    System.Windows.Input.Key k;
                    for (int i = 0; i < this._player.Sequences.Count(); i++)
                    {
                        if (i < 10)
                        {
                            k = (System.Windows.Input.Key)(((int)System.Windows.Input.Key.D0) + (i+1));
                            // Sequences use the same digits as scenes, but with Alt instead of
                            // Ctrl.
                            this._keySequences.Add(new HotKey(k, KeyModifier.Alt, this.OnHotKeyHandler));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this._log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Handler for async reload of sequences
        /// </summary>
        /// <param name="o"></param>
        public void OnSequencesReloadedHandler(object o)
        {
            // The reload may be reported from another thread. The handler re-runs itself on the UI
            // thread and waits for it with Invoke.
            if (!Application.Current.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(new Action(() => this.OnSequencesReloadedHandler(o)));
                return;
            }
            // Both key lists are rebuilt because the positions of scenes and sequences may have
            // changed.
            InitSceneHotKeys();
            InitSequenceHotKeys();
            RaisePropertyChanged("Sequences");
        }

        /// <summary>
        /// Handles the wrapped begin of the next scenes.
        /// </summary>
        /// <param name="sc"></param>
        /// <param name="s"></param>
        /// <param name="groups"></param>
        public void OnBeforeNextSceneSettingHandler(Scene sc, SceneSettings s, IList<int> groups)
        {
            try
            {
                // Mirrors the scene's values into the local fields and notifies the UI; nothing is
                // sent from here.
                this.mode = s.pimode;

                if (s.pimode == PILEDMode.TemperatureData || s.pimode == PILEDMode.TemperatureQuick || s.pimode == PILEDMode.TemperatureDuvPlus)
                {
                    this._xy[0] = (float)s.cie.x;
                    this._xy[1] = (float)s.cie.y;
                    // A negative brightness leaves the current brightness unchanged, and a CCT of
                    // 0 or less leaves the current CCT. duv is notified but not recomputed.
                    if (s.brightness >= 0)
                        this._brightness = (byte)s.brightness;
                    if (s.CCT > 0)
                        this._cct = s.CCT;

                    RaisePropertyChanged("x");
                    RaisePropertyChanged("y");
                    RaisePropertyChanged("cct");
                    RaisePropertyChanged("duv");
                    RaisePropertyChanged("brightness");
                }
                else if (s.pimode == PILEDMode.BrightnessQuick)
                {
                    if (s.brightness >= 0)
                        this._brightness = (byte)s.brightness;

                    RaisePropertyChanged("brightness");
                }
                else if (s.pimode == PILEDMode.RGB)
                {

                    this._rgb[0] = s.rgb.r;
                    this._rgb[1] = s.rgb.g;
                    this._rgb[2] = s.rgb.b;

                    if (s.brightness >= 0)
                        this._brightness = (byte)s.brightness;

                    RaisePropertyChanged("r");
                    RaisePropertyChanged("g");
                    RaisePropertyChanged("b");
                    RaisePropertyChanged("brightness");
                }
            }
            catch { }
        }

        /// <summary>
        /// Only Ubisys devices carry the flag, which has three states: null, true and false.
        /// </summary>
        void SetIsFirstScene(IList<IColorControl> ccdList, bool? val)
        {
            foreach (IColorControl ccd in ccdList)
            {
                if (ccd is LTUbisys)
                    (ccd as LTUbisys).IsFirstScene = val;
            }
        }

        /// <summary>
        ///  Calls the given scene number.
        /// </summary>
        /// <param name="id"></param>
        public void CallScene(int id)
        {
            // The first-scene flag is cleared to null first. The scene is then called on all of
            // the player's devices, independent of the selected groups.
            SetIsFirstScene(_player.Scenes.ccdList, null);
            _player.Scenes[id].Call(_player.Scenes.ccdList, false);
            return;
        }

        /// <summary>
        /// Starts the scene sequence given by its numer
        /// </summary>
        /// <param name="id"></param>
        public void StartSequence(int id)
        {
            try
            {
                // With fadetime flags enabled, the first scene of the sequence is marked;
                // AfterNextScene clears the mark again.
                if (this._useFadetimeFlagsForSequences)
                    SetIsFirstScene(_player.Scenes.ccdList, true);
                else
                    SetIsFirstScene(_player.Scenes.ccdList, null);

                this._player.Start((uint)id, DateTime.Now, false, this._isAudioEnabled);
            }
            catch (Exception ex)
            {
                this._log.Error(ex.Message);
                this.ErrorText = ex.Message;
            }
        }

        /// <summary>
        /// Stops a running sequence
        /// </summary>
        public void StopAllSequences()
        {
            try
            {
                // Stops only if something is running; errors are logged and shown.
                if (this._player.Sequences.isSequenceRunning)
                    this._player.StopAll();
            }
            catch (Exception ex)
            {
                this._log.Error(ex.Message);
                this.ErrorText = ex.Message;
            }
        }

        /// <summary>
        /// Handles the actions after the next scene is done
        /// </summary>
        /// <param name="s"></param>
        private void AfterNextScene(Scene s)
        {
            try
            {
                // Clears the first-scene mark after each scene, so only the sequence's opening
                // scene carries it.
                if (this._useFadetimeFlagsForSequences)
                    SetIsFirstScene(this._player.Scenes.ccdList, false);

                AddLogEntry(s.InfoString);
            }
            catch (Exception ex)
            {
                this._log.Error(ex.Message);
                this.ErrorText = ex.Message;
            }
        }

        /// <summary>
        /// Standard initialisations for the log feature.
        /// </summary>
        /// <param name="LogString"></param>
        void AddLogEntry(string LogString)
        {
            // The player and the capture tasks call from their own threads; the window is used on
            // the UI thread.
            if (!Application.Current.CheckAccess())
            {
                // BeginInvoke queues the call without waiting. Entries are dropped while the log
                // window is absent or hidden.
                Application.Current.Dispatcher.BeginInvoke(new Action(() => this.AddLogEntry(LogString)));
                return;
            }
            if (this._sequenceLogWindow != null && this._sequenceLogWindow.Visibility == Visibility.Visible)
            {
                this._sequenceLogWindow.AddLogEntry(LogString);
            }
        }

        /// <summary>
        /// Does the actions before the next scene is set.
        /// </summary>
        /// <param name="s"></param>
        private void BeforeNextScene(Scene s)
        {
            this.scene = s;
            // The scene is broadcast over UDP before the UI is notified.
            this.SendScene(s);
            RaisePropertyChanged("scene");
        }

        /// <summary>
        /// When a new Sequence is started, log entry is made (if activated) and
        /// UI is forced to refresh the properties.
        /// </summary>
        /// <param name="player"></param>
        /// <param name="s"></param>
        private void SequenceStarted(SequencePlayer player, Sequence s)
        {
            if (s != null)
            {
                AddLogEntry("----- Sequence started:" + s.Name);
                RaisePropertyChanged("RunningSequence");
            }
        }

        /// <summary>
        /// When a Sequence is stopped, log entry is made (if activated)  and
        /// UI is forced to refresh the properties.
        /// </summary>
        /// <param name="player"></param>
        /// <param name="s"></param>
        private void SequenceStopped(SequencePlayer player, Sequence s)
        {
            if (s != null)
            {
                AddLogEntry("----- Sequence stopped:" + s.Name);
                RaisePropertyChanged("RunningSequence");
            }
        }

        /// <summary>
        /// Starts the log window feature
        /// </summary>
        private void CreateLogWindow()
        {
            try
            {
                if (this._sequenceLogWindow == null)
                {
                    this._sequenceLogWindow = new SequenceLogWindow();
                    this._sequenceLogWindow.DataContext = this;
                    // A closed window cannot be shown again; the next call creates a new one.
                    this._sequenceLogWindow.Closed += (o, e) => this._sequenceLogWindow = null;
                }
                this._sequenceLogWindow.Show();
                Application.Current.MainWindow = null;
            }
            catch (Exception ex)
            {
                this._log.Error(ex.Message);
                this.ErrorText = ex.Message;
            }
        }

        /// <summary>
        /// Initialization of the new-version feature. 
        /// </summary>
        public bool IsVersionUpdateEnabled { get; private set; }

        void InitVersionUpdate()
        {
            this._log.Debug("InitVersionUpdate");
            // Off by default; without it versionHelper stays null and isNewVersionAvailable
            // reports false.
            this.IsVersionUpdateEnabled = Settings.GetInstance().Read<bool>("SyreTra", "CheckForNewVersions", false);
            if (this.IsVersionUpdateEnabled)
            {
                this.versionHelper = new VersionHelper(true);
                this.versionHelper.OnNewVersionAvailable += this.NewVersionAvaiable;
            }
        }

        void NewVersionAvaiable(VersionHelper v)
        {
            RaisePropertyChanged("isNewVersionAvailable");
        }


        /// <summary>
        /// Inits the UDP Client, if activated
        /// </summary>
        void InitUDPClient()
        {
            Settings s = Settings.GetInstance();
            this.showBalloon = s.Read<bool>("SyreTra", "ShowBallon", true);
            this._udpPort = s.Read<int>("SyreTra", "BroadcastScenesViaUDPPort", -1);
            // Only a positive port creates the client, and SendScene does nothing without one.
            if (this._udpPort > 0)
            {
                this._udpClient = new UdpClient();
            }
        }

        /// <summary>
        /// Sends the next scene via UDP
        /// </summary>
        /// <param name="s"></param>
        void SendScene(Scene s)
        {
            try
            {
                if (this._udpClient != null)
                {
                    // Scenes go to the limited broadcast address on the configured port.
                    IPEndPoint endpoint = new IPEndPoint(IPAddress.Broadcast, this._udpPort);
                    MemoryStream strm = null;
                    strm = Scene.SerializeToStream(s);
                    if (strm != null)
                    {
                        // GetBuffer can return an array longer than the written data, so only
                        // Length bytes are sent. Any failure is swallowed, so a UDP error does not
                        // interrupt the sequence.
                        this._udpClient.Send(strm.GetBuffer(), (int)strm.Length, endpoint);
                    }
                }
            }
            catch (Exception)
            { }
        }

        void PermitJoin(bool AssociationPermit)
        {
            RaisePropertyChanged("AssociationPermit");
        }

        // Gets the information when new data is available for an already known device.
        void NewDataAvailable(ushort wAddress, DeviceData data)
        {
            // Updates from address 0x0001 are ignored; every other address pulses LightsChanged.
            if (wAddress != 0x0001)
            {
                LightsChanged = true;
            }
        }

        // Gets the information for a new device when the "announce" processing is done.
        void DeviceAnnounced(ushort wAddress, DeviceData data, int cnt)
        {
            LightsChanged = true;
        }

        void DeviceLeave(ushort wAddress, DeviceData data, int cnt)
        {
            LightsChanged = true;
        }
        #endregion

        #region ASYNC TASK CLIENT
        public bool IsTasksEnabled => _isTasksEnabled;

        public AsyncTaskCollection Tasks => _tasks;

        void InitTasks()
        {
            // The collection is created even when tasks are disabled, so Tasks is not null after
            // this step and Dispose can stop it.
            string jsonFile = Settings.GetInstance().Read<string>("SyreTra", "TaskFilename", "AsyncTasks.json");
            _tasks = new AsyncTaskCollection(jsonFile);
            _isTasksEnabled = Settings.GetInstance().Read<bool>("SyreTra", "EnableTasks", false);
            if (!_isTasksEnabled)
                return;

            try
            {
                _tasks.OnFileChanged += this.JsonFileChanged;
                // Wires the initial task list once without a notification; later file changes call
                // the handler again with raise set.
                JsonFileChanged(this._tasks, false);
                _tasks.Start(true);
            }
            catch (Exception ex)
            {
                this._log.Error(ex.Message);
            }
        }
        public void SetTaskChanged()
        {
            RaisePropertyChanged("Tasks");
        }

        private void JsonFileChanged(object sender, bool raise)
        {
            foreach (TaskBase t in _tasks.List)
            {
                t.OnTaskError = this.TaskError;
                // Matching uses the exact runtime type name, so a derived type with another name
                // gets neither the handler nor the device.
                if (t.GetType().Name == nameof(ImageCaptureTaskBase))
                {
                    (t as ImageCaptureTaskBase).OnNewImageCaptured += this.NewImageCaptured;
                    (t as ImageCaptureTaskBase).ccd = _ccd;
                }
                else if(t.GetType().Name == nameof(IPScannerRelaisTask))
                {
                    (t as IPScannerRelaisTask).OnNewScannerData += OnNewScannerData;
                }
            }
            if (raise) RaisePropertyChanged("Tasks");
        }

        /// <summary>
        /// Handles the sequence logging when new image captured
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="g"></param>
        private void NewImageCaptured(object sender, ImageCaptureGroupData g)
        {
            // Only image-capture tasks are handled. Each group listed in the capture data receives
            // the colour command and then the brightness.
            if(sender is ImageCaptureTaskBase)
            {
                AddLogEntry(g.LogString.ToString());
                foreach (int groupID in g.Groups)
                {
                    if(g.PILEDMode == PILEDMode.TemperatureQuick || g.PILEDMode == PILEDMode.TemperatureDuvPlus)
                    {
                        // Values outside the native CCT range are sent as xy. Every command here
                        // fades over 100 ms, and brightness is sent after the colour for each
                        // group.
                        if(g.ActualCCTDuv.CCT < MIN_CCT || g.ActualCCTDuv.CCT > MAX_CCT)
                        {
                            CIECoords xy = Photometric.CCT2xy(g.ActualCCTDuv.CCT, Observer.OBSERVER2);
                            (_ccd as IColorControl).setXy((uint)groupID, xy, 100, DestinationMode.DEST_GROUP);

                        }
                        else
                            (_ccd as IColorControl).setCCT((uint)groupID, (float)g.ActualCCTDuv.CCT, 100, DestinationMode.DEST_GROUP);
                    }
                    else if(g.PILEDMode == PILEDMode.TemperatureData)
                    {
                        (_ccd as IColorControl).setXy((uint)groupID, g.ActualCIECoords, 100, DestinationMode.DEST_GROUP);
                    }
                    else
                    {
                        (_ccd as IColorControl).setRGB((uint)groupID, new byte[] { g.ActualRGB.r, g.ActualRGB.g, g.ActualRGB.b }, 100, DestinationMode.DEST_GROUP);
                    }
                    (_ccd as IColorControl).setBrightness((uint)groupID, g.Brightness, 100, DestinationMode.DEST_GROUP);
                }

            }
        }

        private void OnNewScannerData(object sender, string scannedData)
        {
            try
            {
                // The scene is looked up by the scanned string. The conveyor is stopped before the
                // scene is called, and a missing scene is logged to the window and the log file.
                Scene s = this._player.Scenes[scannedData];
                if (s != null)
                {
                    (sender as IPScannerRelaisTask).Conveyor(ConveyorCommand.STOP);
                    s.Call();
                    AddLogEntry((sender as IPScannerRelaisTask).LogString.ToString());
                }
                else
                {
                    AddLogEntry($"Scene NOT found:{scannedData}\r\n");
                    this._log.Error("Scene NOT found:" + scannedData);
                }
            }
            catch (Exception ex)
            {
                this._log.Error($"Task Error:{ex.Message}");
            }
        }

        void TaskError(object sender, Exception ex)
        {
            // Shows the task's type and name in a message box, then refreshes the task list so its
            // state is redrawn.
            ErrorText = $"{sender.GetType().Name}:{(sender as TaskBase).Name}'\r\nError:{ex.Message}";
            RaisePropertyChanged("Tasks");
        }
        #endregion

        public bool ResetStick()
        {
            // Only Ubisys devices support a reset; any other device returns false.
            if ((_ccd as LTUbisys) != null)
                return (_ccd as LTUbisys).ResetStick();
            else
                return false;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    this._log.Debug("Disposing...");
                    // The group selection is saved first, while the device still holds its group
                    // table. The settings are saved last, so the group and the other writes are
                    // persisted.
                    this.SaveCurrentGroup();

                    if (_player != null)
                    {
                        // The player saves its data before the device disconnects, and is disposed
                        // later, after the hotkeys.
                        _player.Save();
                    }
                    if (_ccd != null)
                    {
                        _ccd.Disconnect();
                    }
                    if (_tasks != null)
                    {
                        _tasks.Stop();
                    }
                    if (_mouseBrightness != null) _mouseBrightness.Dispose();
                    if (_mouseCCT != null) _mouseCCT.Dispose();
                    if (_keyBrightnessUp != null) _keyBrightnessUp.Dispose();
                    if (_keyBrightnessDown != null) _keyBrightnessDown.Dispose();
                    if (_keyCCTUp != null) _keyCCTUp.Dispose();
                    if (_keyCCTDown != null) _keyCCTDown.Dispose();
                    if (_keySequenceLog != null) _keySequenceLog.Dispose();
                    if (_keyStopSequence != null) _keyStopSequence.Dispose();
                    if (_keyPauseSequence != null) _keyPauseSequence.Dispose();

                    if (_keyScenes != null)
                    {
                        foreach (HotKey kObj in _keyScenes)
                            kObj.Dispose();
                    }
                    if (_keySequences != null)
                    {
                        foreach (HotKey kObj in _keySequences)
                            kObj.Dispose();
                    }
                    if (_player != null)
                    {
                        _player.Dispose();
                    }
                    if (_udpClient != null)
                        _udpClient.Close();
                    if (this._dtCycle != null)
                        this._dtCycle.Dispose();
                    if (this._tasks != null)
                        this._tasks.Dispose();
                    if (this._deviceScenes != null)
                        this._deviceScenes.Dispose();
                    // The monitor is restored only if it was changed while following the daytime
                    // cycle.
                    if (MyMonitor.isActive)
                        MyMonitor.Restore();

                    Settings.GetInstance().Save();

                    this._log.Debug("Disposed");
                }
                // A second call does nothing, because this flag is checked first.
                _disposed = true;
            }
        }
    }
}
