using System;
using System.Linq;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using AForge.Video;
using AForge.Video.DirectShow;

namespace SyreTra.UserControls
{
    /// <summary>
    /// Interaction logic for SelectVideoDevice.xaml
    /// </summary>
    public partial class SelectVideoDevice : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Setting this always shows a modal error box, even when the text is unchanged.
        /// </summary>
        string _errorText;
        public string ErrorText
        {
            get => _errorText;
            set
            {
                _errorText = value;
                MessageBox.Show(
                    _errorText,
                    SyreTra.Properties.Resources.Error,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand
                    );
            }
        }
        #region INotifyPropertyChanged Members  
  
        public event PropertyChangedEventHandler PropertyChanged;  
  
        // Create the RaisePropertyChanged method to raise the event  
        protected void RaisePropertyChanged(string propertyName = "")  
        {  
            PropertyChangedEventHandler handler = PropertyChanged;  
            if (handler != null)  
            {  
                handler(this, new PropertyChangedEventArgs(propertyName));  
            }  
        }  
        #endregion  //INotifyPropertyChanged Members
        ImageCaptureDevices _devices;
        public System.Collections.Concurrent.ObservableConcurrentDictionary<int, VideoDeviceData> VideoDevices
        {
            get { return ImageCaptureDevices.Devices; }
        }

        VideoDeviceData _currentVideoDevice;
        public VideoDeviceData CurrentVideoDevice 
        {
            get { return _currentVideoDevice;}
            // Tag mirrors the selection for code that reads it from outside. The empty name
            // refreshes every binding, including IsRunning and IsNotRunning.
            set
            {
                if (_currentVideoDevice != value)
                {
                    _currentVideoDevice = value;
                    this.Tag = value;
                    RaisePropertyChanged("");
                }
            }
        }
        public bool IsRunning => _devices.IsRunning;
        public bool IsNotRunning => !_devices.IsRunning;

        public bool ShowConnect
        {
            get;
            set;
        }
        public bool AllowEdit
        {
            get;
            set;
        }

        private Evvarix.Helpers.Logger _log;
        ImagePreview _imagePreview;
        public SelectVideoDevice()
        {
            _log = Evvarix.Helpers.Logger.GetInstance();
            ShowConnect = true;
            AllowEdit = false;
            _devices = new ImageCaptureDevices();
            _devices.OnVideoError += new AForge.Video.VideoSourceErrorEventHandler(VideoError);

            InitializeComponent();

            if (!ShowConnect)
            {
                btnConnect.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        /// <summary>
        /// This repeats the collapse check from the default constructor, because ShowConnect is
        /// changed only after that constructor has run.
        /// </summary>
        public SelectVideoDevice(TaskSetupViewModel t, bool showConnect, bool allowEdit) : this()
        {
            _tvm = t;
            ShowConnect = showConnect;
            AllowEdit = allowEdit;
            if (!ShowConnect)
            {
                btnConnect.Visibility = System.Windows.Visibility.Collapsed;
            }
            _task = t.CurrentTask as ImageCaptureTaskBase;
            SetVideoDevice();
        }
        ImageCaptureTaskBase _task;
        TaskSetupViewModel _tvm;
        /// <summary>
        /// Null is ignored, so an assigned task cannot be cleared through this setter.
        /// </summary>
        public ImageCaptureTaskBase Task
        {
            get { return _task; }
            set {
                if (value != null)
                {
                    _task = value;
                    SetVideoDevice();
                }
            }
        }
        /// <summary>
        /// Chooses the device the task already names. A non-empty Url takes precedence, and the USB
        /// moniker is tried only when Url is empty. An IP matches if it is the Url's host, and the
        /// first match wins. If nothing matches, the current selection is left unchanged.
        /// </summary>
        private void SetVideoDevice()
        {
            if (_task != null)
            {
                // Returning here also skips the USB branch when an IP device matched.
                if (_task.ImagetaskData.Url != null && _task.ImagetaskData.Url.Length > 0)
                {
                    var devs = ImageCaptureDevices.Devices.Where(d =>
                         d.Value.Ip != null && Uri.TryCreate(_task.ImagetaskData.Url, UriKind.Absolute, out Uri u) && u.Host == d.Value.Ip.ToString());
                    if (devs != null && devs.Count() > 0)
                    {
                        CurrentVideoDevice = devs.First().Value;
                        return;
                    }
                }
                else if (_task.ImagetaskData.USBMonikerString != null && _task.ImagetaskData.USBMonikerString.Length > 0)
                {
                    var devs = ImageCaptureDevices.Devices.Where(d =>
                        d.Value.Info != null && d.Value.Info.MonikerString != null && _task.ImagetaskData.USBMonikerString.Equals(d.Value.Info.MonikerString));
                    if (devs != null && devs.Count() > 0)
                    {
                        CurrentVideoDevice = devs.First().Value;
                    }

                }
            }
        }
        public void Connect()
        {
            if (_currentVideoDevice != null)
            {
                _devices.Connect(_currentVideoDevice.ID);
                // Frames are wired to a preview only once, when it is created, so repeated calls
                // do not stack handlers.
                if (_imagePreview == null)
                {
                    _imagePreview = new ImagePreview(_task, AllowEdit);
                    _imagePreview.Closed += new EventHandler( PreviewWindowClosed);
                    _devices.OnNewFrame += new OnNewFrameDelegate(_imagePreview.NewFrame);
                }

                // ShowDialog is modal, so this call returns only after the preview closes and
                // PreviewWindowClosed has run.
                _imagePreview.ShowDialog();
            }
        }

        /// <summary>
        /// Removing a new delegate still works because delegates compare by target and method.
        /// Clearing the field makes the next Connect build a fresh preview, since a closed window
        /// cannot be shown again.
        /// </summary>
        private void PreviewWindowClosed(object sender, EventArgs e)
        {
            _devices.OnNewFrame -= new OnNewFrameDelegate(_imagePreview.NewFrame);
            Disconnect();
            _imagePreview = null;
        }
        public void Disconnect()
        {
            if (_currentVideoDevice != null)
            {
                _devices.Disconnect();
            }
        }

        /// <summary>
        /// VideoDevices returns the shared device collection, so this only makes bindings re-read
        /// it.
        /// </summary>
        public void Refresh()
        {
            RaisePropertyChanged("DevicesSorted");
            RaisePropertyChanged("VideoDevices");
        }

        void VideoError(Object Sender, VideoSourceErrorEventArgs eventArgs)
        {
            _log.Error("VideoError:" + eventArgs.Description);
            ErrorText = eventArgs.Description;
        }

        private void VideoDeviceSelector_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.F5)
            {
                Refresh();
            }
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            Connect();
        }
    }
}
