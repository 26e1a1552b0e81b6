/*
 * Runs video capture devices for a capture window. A shared device list and a current device drive
 * connect, disconnect and capture, which go through ImageCaptureDevices. Live frames from its
 * events replace ImageSource. A snapshot is saved as a JPEG file, and its path goes to the
 * OnNewImage subscriber. Video errors are logged and shown in a message box.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace SyreTra
{
    class ImageCaptureViewModel : MvvmFoundation.Wpf.ObservableObject
    {
        string _errorText;
        ImageCaptureDevices _devices;

        #region actions
        public Action CloseAction { get; set; }
        #endregion
        /// <summary>
        /// The subscriber receives the full path of each saved snapshot file.
        /// </summary>
        public OnNewImageDelegate OnNewImage;

        #region properties

        #region videodevices
        public string ErrorText
        {
            get
            {
                return _errorText;
            }

            set
            {
                _errorText = value;
                // Every assignment opens a modal error box, even when the same text is set again.
                MessageBox.Show(_errorText, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        public ObservableConcurrentDictionary<int, VideoDeviceData> VideoDevices
        {
            get
            {
                // The device collection is static on ImageCaptureDevices, so every instance shares
                // it.
                return ImageCaptureDevices.Devices;
            }
            
        }

        public IEnumerable<KeyValuePair<int, VideoDeviceData>> DevicesSorted
        {
           get {
                    // The query is evaluated again on every read. Refresh only needs to raise the
                    // change for the sorted list to pick up new devices.
                    return (from i in VideoDevices orderby i.Value.NameAndIP select i);
               }
        }

        private VideoDeviceData _currentVideoDevice = null;
        public VideoDeviceData CurrentVideoDevice
        {
            get
            {
                return _currentVideoDevice;
            }

            // No change notification is raised here. The value is only read by the commands.
            set
            {
                if (_currentVideoDevice != value)
                {
                    _currentVideoDevice = value;
                }
            }
        }
        #endregion

        
        public bool IsRunning
        {
            get
            {
                return _devices.IsRunning;
            }
        }

        public bool IsNotRunning
        {
            get
            {
                return !_devices.IsRunning;
            }
        }

        /// <summary>
        /// The field is public, and writing it directly skips the change notification that the
        /// ImageSource setter raises.
        /// </summary>
        public BitmapImage _imageSource=null;
        public BitmapImage ImageSource
        {
            get { return _imageSource; }
            private set
            {
                _imageSource = value;
                RaisePropertyChanged("ImageSource");
            }
        }

        #endregion

        private Evvarix.Helpers.Logger _log;

        public ImageCaptureViewModel()
        {
            _devices = new ImageCaptureDevices();
            _devices.OnNewFrame += NewFrame;
            _devices.OnNewSnapshot += NewSnapShot;
            _devices.OnVideoError += VideoError;
            _log = Evvarix.Helpers.Logger.GetInstance();
        }

        #region commands
        public ICommand ConnectCommand
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(
                    () => Connect()
                );
            }
        }
        public ICommand DisconnectCommand
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(
                    () => Disconnect()
                );
            }
        }

        public ICommand CaptureCommand
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(
                    () => Capture()
                );
            }
        }

        public ICommand RefreshCommand
        {
            get
            {
                return new MvvmFoundation.Wpf.RelayCommand(
                    () => Refresh()
                );
            }
        }

        #endregion

        #region private methods

        public void Connect()
        {
            if (_currentVideoDevice != null)
            {
                _devices.Connect(_currentVideoDevice.ID);
                // IsRunning and IsNotRunning are computed, so their changes are raised here after
                // the device calls.
                RaisePropertyChanged("IsRunning");
                RaisePropertyChanged("IsNotRunning");
            }
        }

        public void Disconnect()
        {
            // Nothing happens without a selected device, even if a device is running.
            if (_currentVideoDevice != null)
            {
                _devices.Disconnect();
                RaisePropertyChanged("IsRunning");
                RaisePropertyChanged("IsNotRunning");
            }
        }

        public void Capture()
        {
            if (_currentVideoDevice != null)
            {
                _log.Debug("Capture");
                // The image arrives later, through the OnNewSnapshot event that NewSnapShot
                // handles.
                _devices.Capture();
            }
        }

        public void Refresh()
        {
            RaisePropertyChanged("DevicesSorted");
            RaisePropertyChanged("VideoDevices");
        }

        private void NewFrame(object Sender, BitmapImage img)
        {
            ImageSource = img;
        }

        private void NewSnapShot(object Sender, BitmapImage img)
        {
            _log.Debug("NewSnapshot");

            // The folder is named after the entry assembly's file name under
            // CommonApplicationData. Example: SyreTra.exe gives …\SyreTra\images.
            string ProductName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            // The folder is created on the first snapshot if it is missing.
            String ImagePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName, "images");

            _log.Debug("ImagePath:" + ImagePath);

            if (!Directory.Exists(ImagePath))
                Directory.CreateDirectory(ImagePath);

            var encoder = new JpegBitmapEncoder();
            // Names have one-second resolution. A second snapshot in the same second overwrites
            // the first, because the file is opened with FileMode.Create.
            string fname = string.Format("{0:yyyyMMdd_HHmmss}.jpg", DateTime.Now);

            _log.Debug("fname:" + fname);

            String uri = Path.Combine(ImagePath, fname);

            encoder.Frames.Add(BitmapFrame.Create(img));
            using (var stream = new FileStream(uri, FileMode.Create))
            {
                encoder.Save(stream);
                stream.Flush();
            }

            if (OnNewImage!=null)
            {
                _log.Debug("OnNewImage");
                OnNewImage(this, uri);
            }
        }

        /// <summary>
        /// The error is logged first. Setting ErrorText then blocks in a message box.
        /// </summary>
        private void VideoError(object Sender, AForge.Video.VideoSourceErrorEventArgs eventArgs)
        {
            _log.Error("VideoError:" + eventArgs.Description);
            ErrorText = eventArgs.Description;
        }

        #endregion
    }


}
