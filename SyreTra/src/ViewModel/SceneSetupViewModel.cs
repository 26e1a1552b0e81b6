/*
 * Drives a scene editor for a controller that supports groups. The user picks a target (broadcast,
 * group or single device), a color mode (CCT, x/y or RGB), brightness, fade time and a scene
 * number, and GoAction saves, recalls, reads back or removes that scene on the controller. The
 * editing setters write straight into the shared DT8LampState _sceneSetting. The address setters
 * keep _mode and _actualID up to date, and every controller call uses them as its target. Viewing
 * a scene works the other way: the stored values are fed back through the same setters so the form
 * shows them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Collections;
using MvvmFoundation.Wpf;
using Evvarix;
using Evvarix.Helpers;
using PILEDControl;
using SyreTra.Properties;

namespace SyreTra.ViewModel {
    class SceneSetupViewModel : ObservableObject
    {
        private Evvarix.SyreTra _p;
        private ColorControlDeviceGroups _ccd;

        // Adressierung
        private List<string> _addressType;
        private int _currentAddressType;
        private Visibility _isAddressTypeAddress;
        private Visibility _isAddressTypeGroup;

        // Ausgewählte Scenen-Einstellung
        private List<string> _sceneType;
        private int _currentSceneType;
        private Visibility _isSceneTypeCCT;
        private Visibility _isSceneTypeXY;
        private Visibility _isSceneTypeRGB;
        private DeviceData _currentDevice;
        private Group _currentGroup;
        private int _cct;        
        private double _duv;
        private int _brightness;
        private byte[] _rgb;
        private Single[] _xy;
        private int _fadetimeMS;

        private int _currentSceneNr;

        private List<string> _actionType;
        private int _currentActionType;
        
        // Scene-Setting
        private DT8LampState _sceneSetting;
        /// <summary>
        /// Together, _mode and _actualID name the target of every controller call;
        /// CurrentAddressType, CurrentDevice and CurrentGroup keep them current.
        /// </summary>
        private DestinationMode _mode;
        private int _actualID;

        public List<string> AddressType { get { return _addressType; } }
        public int CurrentAddressType
        {
            get
            {
                return this._currentAddressType;
            }
            set
            {
                // Assigning the current index again does nothing. The constructor starts from -1
                // so that its first assignment of 0 runs the switch.
                if (this._currentAddressType != value)
                {
                    this._currentAddressType = value;
                    // Indexes follow the order of _addressType: 0 Broadcast, 1 Group, 2 Address.
                    // For group or device, _actualID changes only when a selection exists;
                    // otherwise the previous ID stays. Any other index changes only the stored
                    // number.
                    switch (this._currentAddressType)
                    {
                        case 0:
                            this._mode = DestinationMode.Broadcast;
                            this._isAddressTypeAddress = Visibility.Collapsed;
                            this._isAddressTypeGroup = Visibility.Collapsed;
                            // Reads the broadcast address from _ccd, so _ccd must be set by the
                            // time this runs.
                            this._actualID = this._ccd.Broadcast_Address;
                            break;
                        case 1:
                            this._mode = DestinationMode.Group;
                            this._isAddressTypeAddress = Visibility.Collapsed;
                            this._isAddressTypeGroup = Visibility.Visible;
                            if (this._currentGroup != null)
                            {
                                this._actualID = this._currentGroup.ID;
                            }
                            break;
                        case 2:
                            this._mode = DestinationMode.Device;
                            this._isAddressTypeAddress = Visibility.Visible;
                            this._isAddressTypeGroup = Visibility.Collapsed;
                            if (this._currentDevice != null)
                            {
                                this._actualID = this._currentDevice.Address;
                            }
                            break;
                    }

                    this.RaisePropertyChanged("CurrentAddressType");
                    this.RaisePropertyChanged("IsAddressTypeAddress");
                    this.RaisePropertyChanged("IsAddressTypeGroup");
                }
            }
        }
        public Visibility IsAddressTypeAddress { get { return _isAddressTypeAddress; } }
        public Visibility IsAddressTypeGroup { get { return _isAddressTypeGroup; } }

        public List<string> SceneType { get { return _sceneType; } }
        public int CurrentSceneType
        {
            get
            {
                return this._currentSceneType;
            }
            set
            {
                if (this._currentSceneType != value)
                {
                    this._currentSceneType = value;
                    // Indexes follow the order of _sceneType: 0 CCT, 1 x/y, 2 RGB. Only the state
                    // flag and which editor is visible change; the stored color values stay as
                    // they are.
                    switch (this._currentSceneType)
                    {
                        case 0:
                            this._sceneSetting.state = ColorStatus.CCT;
                            this._isSceneTypeCCT = Visibility.Visible;
                            this._isSceneTypeXY = Visibility.Collapsed;
                            this._isSceneTypeRGB = Visibility.Collapsed;
                            break;
                        case 1:
                            this._sceneSetting.state = ColorStatus.xy;
                            this._isSceneTypeCCT = Visibility.Collapsed;
                            this._isSceneTypeXY = Visibility.Visible;
                            this._isSceneTypeRGB = Visibility.Collapsed;
                            break;
                        case 2:
                            this._sceneSetting.state = ColorStatus.RGB;
                            this._isSceneTypeCCT = Visibility.Collapsed;
                            this._isSceneTypeXY = Visibility.Collapsed;
                            this._isSceneTypeRGB = Visibility.Visible;
                            break;
                    }
                    this.RaisePropertyChanged("CurrentSceneType");
                    this.RaisePropertyChanged("IsSceneTypeCCT");
                    this.RaisePropertyChanged("IsSceneTypeXY");
                    this.RaisePropertyChanged("IsSceneTypeRGB");
                }
            }
        }

        public Boolean IsSceneTypeCCT { get { return _isSceneTypeCCT == Visibility.Visible; } }
        public Boolean IsSceneTypeXY { get { return _isSceneTypeXY == Visibility.Visible; } }
        public Boolean IsSceneTypeRGB { get { return _isSceneTypeRGB == Visibility.Visible; } }

        // Alle Lampen / Gruppen
        public IEnumerable<KeyValuePair<UInt16, DeviceData>> Lights
        {
            get
            {
                // Devices are listed by their Nr value and groups by their key.
                return this._ccd.Devices.OrderBy(d => d.Value.Nr);
            }
        }
        public IEnumerable<KeyValuePair<UInt16, Group>> Groups
        {
            get
            {
                return this._ccd.Groups.OrderBy(g => g.Key);
            }
        }

        // Aktuelle Lampe / Gruppe
        public DeviceData CurrentDevice
        {
            get { return _currentDevice; }
            set {
                _currentDevice = value;
                // _actualID follows whichever of device or group was chosen last, whatever
                // CurrentAddressType shows; changing the address type afterwards reads the
                // selection again.
                this._actualID = this._currentDevice.Address;
                this.RaisePropertyChanged("CurrentDevice");
            }
        }

        public Group CurrentGroup { 
            get {
                return this._currentGroup;
            }
            set
            {
                this._currentGroup = value;
                this._actualID = this._currentGroup.ID;
                this.RaisePropertyChanged("CurrentGroup");
            }
        }
                        
        public int CCT
        {
            get { return this._cct; }
            set
            {
                this._cct = value;
                // Mirek is one million divided by kelvin: 4000 K gives 1000000 / 4000 = 250.
                this._sceneSetting.Mirek = (int)(1000000.0 / this._cct);
                this.RaisePropertyChanged("CCT");
            }
        }

        public double duv
        {
            // Read-only here; the constructor sets it to 0 and nothing in this class changes it.
            get { return this._duv; }
        }

        public int Brightness
        {
            get { return this._brightness; }
            set
            {
                // The byte cast wraps values above 255 to their low byte, and Level receives that
                // wrapped value.
                this._brightness = (byte)value;
                this._sceneSetting.Level = this._brightness;
                this.RaisePropertyChanged("Brightness");
                this.RaisePropertyChanged("BrightnessPercent");
            }
        }

        public int BrightnessPercent
        {
            // Percent uses 254 as the full scale: 50 % gives (byte)127.0 = 127, which reads back
            // as 50, and 254 reads back as 100.
            get { return (int)(this._brightness / 254.0 * 100.0); }
            set
            {
                this.Brightness = (byte)((value / 100.0) * 254.0);
                this.RaisePropertyChanged("BrightnessPercent");
            }
        }

        public byte R
        {
            get { return this._rgb[0]; }
            set
            {
                this._rgb[0] = value;
                // Each channel setter copies its value into the scene setting, so a save always
                // stores what the editor shows.
                this._sceneSetting.r = this._rgb[0];
                this.RaisePropertyChanged("R");
            }
        }

        public byte G
        {
            get { return this._rgb[1]; }
            set 
            {
                this._rgb[1] = value;
                this._sceneSetting.g = this._rgb[1];
                this.RaisePropertyChanged("G");
            }
        }

        public byte B
        {
            get { return this._rgb[2]; }
            set
            {
                this._rgb[2] = value;
                this._sceneSetting.b = this._rgb[2];
                this.RaisePropertyChanged("B");
            }
        }

        public Single[] XY
        {
            get { return this._xy; }
            set
            {
                // Replaces the whole pair and scales both coordinates to 16 bits: x = 0.3804 gives
                // (int)(0.3804 * 65535) = 24929. Unlike X and Y, it raises no notifications and
                // leaves CCT as it is.
                this._xy = value;
                this._sceneSetting.x = (int)(this._xy[0] * 65535);
                this._sceneSetting.y = (int)(this._xy[1] * 65535);
            }
        }

        public Single X
        {
            get { return this._xy[0]; }
            set
            {
                // Only the Y setter recomputes CCT, so when both coordinates change, X must be set
                // first, as the constructor and View both do.
                this._xy[0] = value;
                this._sceneSetting.x = (int)(this._xy[0] * 65535);
                this.RaisePropertyChanged("X");
            }
        }

        public Single Y
        {
            get { return this._xy[1]; }
            set
            {
                this._xy[1] = value;
                this._sceneSetting.y = (int)(this._xy[1] * 65535);
                this.RaisePropertyChanged("Y");
                Evvarix.Helpers.CCTDuv cctDuv = Evvarix.Helpers.Photometric.xy2CCTDuv(new Evvarix.Helpers.CIECoords(this._xy[0], this._xy[1]), Evvarix.Helpers.Observer.e2Function, false);
                // A CCT is kept only when the point lies within 1e-3 of the Planckian locus, on
                // either side. Otherwise CCT shows 0. The CCT setter is bypassed here, so Mirek is
                // not updated.
                if (Math.Abs(cctDuv.duv) < 1e-3)
                {
                    this._cct = (int)cctDuv.CCT;
                }
                else
                {
                    this._cct = 0;
                }
                this.RaisePropertyChanged("CCT");
            }
        }

        public int Fadetime { 
            get { return this._fadetimeMS; }
            set
            {
                this._fadetimeMS = value;
                this._sceneSetting.fadetime = this._fadetimeMS;
                // For an LTLunatone controller the new fade time is sent to the current target at
                // once, narrowed to ushort; other controllers only keep it in _sceneSetting.
                if (this._ccd is LTLunatone)
                {
                    (this._ccd as LTLunatone).setFadingTime((ushort)this._fadetimeMS, (uint)this._mode, (uint)this._actualID);
                }
                this.RaisePropertyChanged("Fadetime");
            } 
        }

        public int CurrentSceneNr
        {
            get { return this._currentSceneNr; }
            set
            {
                this._currentSceneNr = value;
                this.RaisePropertyChanged("CurrentSceneNr");
                // The scene name, image and visibility are refreshed after every assignment, even
                // when the number did not change.
                this.RaiseSceneNrChanged();
            }
        }

        public List<string> ActionType { get { return this._actionType; } }
        public int CurrentActionType
        {
            get
            {
                return this._currentActionType;
            }
            set
            {
                this._currentActionType = value;
                this.RaisePropertyChanged("CurrentActionType");
            }
        }

        public DeviceSceneCollection DeviceScenes { get { return _p.DeviceScenes; } }

        public String ActualSceneName
        {
            get
            {
                // A scene number that is missing from the list reads as an empty string here and
                // in ActualImage, and as false in IsActualSceneVisible; the matching setters then
                // do nothing.
                if (_p.DeviceScenes.List.ContainsKey(this._currentSceneNr))
                {
                    return _p.DeviceScenes.List[this._currentSceneNr].Name;
                }
                return String.Empty;
            }
            set
            {
                if (_p.DeviceScenes.List.ContainsKey(this._currentSceneNr))
                {
                    _p.DeviceScenes.List[this._currentSceneNr].Name = value;
                }
            }
        }
        public String ActualImage
        {
            get
            {
                if (_p.DeviceScenes.List.ContainsKey(this._currentSceneNr))
                {
                    return _p.DeviceScenes.List[this._currentSceneNr].ImageFile;
                }
                return String.Empty;
            }
            set
            {
                if (_p.DeviceScenes.List.ContainsKey(this._currentSceneNr))
                {
                    _p.DeviceScenes.List[this._currentSceneNr].ImageFile = value;
                }
            }
        }
        public Boolean IsActualSceneVisible
        {
            get
            {
                if (_p.DeviceScenes.List.ContainsKey(this._currentSceneNr))
                {
                    return _p.DeviceScenes.List[this._currentSceneNr].isVisible;
                }
                return false;
            }
            set
            {
                if (_p.DeviceScenes.List.ContainsKey(this._currentSceneNr))
                {
                    _p.DeviceScenes.List[this._currentSceneNr].isVisible = value;
                }
            }
        }

        public SceneSetupViewModel(Evvarix.SyreTra p)
        {
            this._p = p;
            // The device must be a ColorControlDeviceGroups, because setting CurrentAddressType to
            // 0 reads _ccd.Broadcast_Address straight away.
            this._ccd = this._p.AssignedColorControlDevice as ColorControlDeviceGroups;
            this._addressType = new List<string>(3);
            this._addressType.Add("Broadcast");
            this._addressType.Add("Group");
            this._addressType.Add("Address");
            // -1 makes the setter's change check pass for the first real index.
            this._currentAddressType = -1;

            this.CurrentAddressType = 0;

            this._sceneType = new List<string>(3);
            this._sceneType.Add("CCT");
            this._sceneType.Add("x/y");
            this._sceneType.Add("RGB");
            this._currentSceneType = -1;

            this.CurrentSceneType = 0;
            this._rgb = new byte[3];
            this._xy = new Single[2];
            this._duv = 0.0;

            // Makes the scene-name bindings read the client's list for scene 0.
            this.CurrentSceneNr = 0;

            // The order of these entries matches the case numbers in GoAction: Save, Recall, View,
            // Remove, RemoveAll.
            this._actionType = new List<string>(3);
            this._actionType.Add(Resources.Save);
            this._actionType.Add(Resources.Recall);
            this._actionType.Add(Resources.View);
            this._actionType.Add(Resources.Remove);
            this._actionType.Add(Resources.RemoveAll);
            this._sceneSetting = new DT8LampState();

            this.CurrentActionType = 0;

            this.Brightness = 254;
            this.CCT = 4000;
            this.R = 0;
            this.G = 0;
            this.B = 0;
            // x/y is derived from the starting 4000 K so that both editors show the same color.
            // Setting Y then replaces _cct with the CCT computed again from that point, truncated
            // to an int.
            CIECoords tmp = Photometric.CCT2xy(this._cct, Observer.e2Function);
            this.X = (float)tmp.x;
            this.Y = (float)tmp.y;
            // _sceneSetting was replaced by a new DT8LampState after CurrentSceneType ran, so the
            // CCT state is set again here.
            _sceneSetting.state = ColorStatus.CCT;
            _sceneSetting.fadetime = 200;
            // This goes through the setter, so for an LTLunatone controller the 200 ms fade time
            // is already sent to the broadcast target during construction.
            this.Fadetime = _sceneSetting.fadetime;
        }

        public ICommand GoActionCommand
        {
            get { return new RelayCommand<int>(action => this.GoAction(action)); }
        }
        public ICommand IdentifyCommand
        {
            get { return new RelayCommand(() => this.Identify()); }
        }
            
        /// <summary>
        /// action is an index into ActionType. Every case calls the controller through IScene with
        /// the current target and scene number, and any exception is shown in a message box.
        /// </summary>
        public void GoAction(int action)
        {
            try
            {
                switch (action)
                {
                    // Save writes _sceneSetting under the current scene number, then recalls it so
                    // the target shows the stored scene at once.
                    case 0: // Save
                        (this._ccd as IScene).AddScene((uint)_actualID, 0, (byte)_currentSceneNr, _sceneSetting, _mode);
                        (this._ccd as IScene).RecallScene((uint)_actualID, 0, (byte)_currentSceneNr, _mode);
                        break;
                    case 1: // Recall
                        (this._ccd as IScene).RecallScene((uint)_actualID, 0, (byte)_currentSceneNr, _mode);
                        break;
                    case 2: // View
                        DT8LampState view = (this._ccd as IScene).ViewScene((uint)_actualID, 0, (byte)_currentSceneNr, _mode);
                        // An UnDef state means the addressed device has no scene with this number.
                        if (view.state == ColorStatus.UnDef)
                            MessageBox.Show(String.Format("Scene {0} not defined on device {1}", this._currentSceneNr, view.address),
                                Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Stop);
                        else
                        {
                            this.Brightness = view.Level;
                            // Goes through the Fadetime setter, which for LTLunatone also sends
                            // the value back to the device.
                            this.Fadetime = view.fadetime;
                            if (view.state == ColorStatus.CCT)
                            {
                                // A CCT outside 2500 to 7042 K is shown in the x/y editor instead;
                                // a stored 2000 K scene, for example, opens with its stored x and
                                // y.
                                if (view.CCT < 2500 || view.CCT > 7042)
                                    view.state = ColorStatus.xy;
                            }
                            switch (view.state)
                            {
                                case ColorStatus.CCT:
                                    this.CurrentSceneType = 0;
                                    this.CCT = view.CCT;
                                    break;
                                case ColorStatus.xy:
                                    this.CurrentSceneType = 1;
                                    // Scales back from 16 bits, e.g. 24929 / 65535 ≈ 0.3804.
                                    // Setting CCT after Y overrides the CCT that Y derived, and it
                                    // updates Mirek through the CCT setter.
                                    this.X = view.x / 65535.0f;
                                    this.Y = view.y / 65535.0f;
                                    this.CCT = view.CCT;
                                    break;
                                // A RecallRGB state is shown in the same RGB editor as RGB.
                                case ColorStatus.RecallRGB:
                                case ColorStatus.RGB:
                                    this.CurrentSceneType = 2;
                                    this.R = (byte)view.r;
                                    this.G = (byte)view.g;
                                    this.B = (byte)view.b;
                                    break;
                            }
                        }
                        break;
                    case 3: // Remove
                        (this._ccd as IScene).RemoveScene((uint)_actualID, 0, (byte)_currentSceneNr, _mode);
                        break;
                    case 4: // RemoveAll
                        // Only Yes deletes the scenes; No and Cancel both leave them in place.
                        if (MessageBox.Show(Resources.ReallyDeleteAllScenes, Resources.Confirmation, MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            (this._ccd as IScene).RemoveAllScenes((uint)_actualID, 0, _mode);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void RaiseSceneNrChanged()
        {
            RaisePropertyChanged("ActualSceneName");
            RaisePropertyChanged("ActualImage");
            RaisePropertyChanged("IsActualSceneVisible");
        }
        
        private void Identify()
        {
            try
            {
                // Does nothing unless the controller implements IIdentify. Any exception is
                // discarded, so a failed identify shows no message.
                if (this._ccd != null && this._ccd is IIdentify)
                {
                    (this._ccd as IIdentify).Identify((uint)this._actualID, 3, this._mode);
                }
            }
            catch (Exception) { }
        }
    }
}
