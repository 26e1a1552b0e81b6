/*
 * Exposes one DeviceData's name, coordinates and identifier for binding. It also lets the user ask
 * the color control device to identify that light. Setters write straight into the shared
 * DeviceData, so edits take effect at once; OK only closes the window.
 */
using System;
using MvvmFoundation.Wpf;
using PILEDControl;
using System.Windows.Input;

namespace SyreTra
{
    class LightPropertyViewModel : ObservableObject
    {
        private DeviceData _device = null;
        public Action CloseAction { get; set; }

        private ColorControlDevice _ccd = null;

        public String DeviceName
        {
            get { return _device.Name; }
            set
            {
                _device.Name = value;
                RaisePropertyChanged("DeviceName");
            }
        }

        /// <summary>
        /// The getter returns the device's array itself, so element changes made through it also
        /// alter the device without raising a notification.
        /// </summary>
        public float[] Coords
        {
            get { return _device.coords; }
            set
            {
                _device.coords = value;
                RaisePropertyChanged("Coords");
            }
        }

        public string[] Identifier
        {
            get { return _device.identifier; }
            set
            {
                _device.identifier = value;
                RaisePropertyChanged("Identifier");
            }
        }

        public LightPropertyViewModel(DeviceData d, ColorControlDevice ccd)
        {
            _device = d;
            _ccd = ccd;
        }

        // COMMANDS

        public ICommand IdentifyLightCommand
        {
            // Identify is called with argument 100 for this single light.
            get { return new RelayCommand(() => { this.IdentifyLight(100); }); }
        }

        public ICommand OKCommand
        {
            get { return new RelayCommand(() => { this.CloseWindow(); }); }
        }
        
        // FUNCTIONS

        private void CloseWindow()
        {
            CloseAction();
        }
        public void IdentifyLight(int n)
        {
            // Does nothing when no controller is given, the controller does not implement
            // IIdentify, or no device is set; the address is sent in Uint8 mode.
            if ((_ccd != null) && (_ccd as IIdentify != null) && (_device != null))
            {
                (_ccd as IIdentify).Identify(_device.Address, n, DestinationMode.Uint8);
            }
        }
    }
}
