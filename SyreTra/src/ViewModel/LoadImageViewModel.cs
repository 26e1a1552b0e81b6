/*
 * Backs a WPF window that shows an image in an ImageColorPicker, turns a picked RGB color into
 * CCT, duv and CIE x/y, and sends one of those values to the light client held in syreTra. An
 * image can come from the open-file dialog, from a file dropped on the picker, or from the
 * ImageCapture preview window's OnNewImage event, and all three paths end in ApplyImage. Color
 * state lives in the three-byte _rgb array. The R, G and B setters change one element and then
 * reassign the array, so the rgb setter recomputes the derived values. Brightness reads and writes
 * the client directly, so syreTra must be set before those bindings are used.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using MvvmFoundation.Wpf;
using ColorPickerControls;
using GongSolutions.Wpf.DragDrop;
using PILEDControl;
using Evvarix.Helpers;

namespace SyreTra.ViewModel {
    /// <summary>
    /// Implements IDropTarget, so drag-and-drop on the window is routed to DragOver and Drop at the
    /// end of the class.
    /// </summary>
    class LoadImageViewModel : ObservableObject, IDropTarget
    {
        private Group _currentGroup;
        private Int32 _cct;
        private double _duv;
        private float _X;
        private float _Y;
        private bool _isBusy;
        /// <summary>
        /// Public and not assigned in this class; until it is set, ApplyImage loads nothing and
        /// ImageWidth and ImageHeight report their fixed fallback sizes.
        /// </summary>
        public ImageColorPicker _colorPicker;
        public TextBlock _tbAverage;
        /// <summary>
        /// Set only when the client's device is a ColorControlDeviceGroups; for any other device it
        /// keeps whatever value it held before.
        /// </summary>
        private ColorControlDeviceGroups _ccd;

        public Action CloseAction { get; set; }

        public Group CurrentGroup
        {
            get { return this._currentGroup; }
            set
            {
                this._currentGroup = value;
                RaisePropertyChanged("CurrentGroup");
            }
        }

        public int CCT
        {
            get { return this._cct; }
            set
            {
                this._cct = value;
                RaisePropertyChanged("CCT");
            }
        }

        public double duv
        {
            get { return this._duv; }
            set
            {
                this._duv = value;
                RaisePropertyChanged("duv");
            }
        }

        public float X
        {
            get { return this._X; }
            set
            {
                this._X = value;
                RaisePropertyChanged("X");
            }
        }

        public float Y
        {
            get { return this._Y; }
            set
            {
                this._Y = value;
                RaisePropertyChanged("Y");
            }
        }

        private byte[] _rgb = new byte[3];

        public byte[] rgb
        {
            get { return this._rgb; }
            set
            {
                this._rgb = value;
                // Every assignment runs this conversion, including the ones the R, G and B setters
                // make with the same array. GetCCT fills cctduv and xy by ref, and the results go
                // through the CCT, duv, X and Y setters, so each of them raises its own
                // notification.
                CCTDuv cctduv = new CCTDuv();
                CIECoords xy = new CIECoords(0.0, 0.0);
                ImageCaptureTaskBase.GetCCT(new Evvarix.Helpers.RGB(_rgb[0], _rgb[1], _rgb[2]), ref cctduv, ref xy);
                
                // The cast truncates toward zero: 4567.9 K is shown as 4567.
                this.CCT = (int)cctduv.CCT;
                this.duv = cctduv.duv;
                this.X = (float)xy.x;
                this.Y = (float)xy.y;
                
                // R, G and B read the array and have no fields of their own, so they are raised by
                // hand here; no notification is raised for rgb itself.
                this.RaisePropertyChanged("R");
                this.RaisePropertyChanged("G");
                this.RaisePropertyChanged("B");
            }
        }

        public byte R
        {
            get { return this._rgb[0]; }
            set
            {
                // The element is changed in place, then the same array goes through the rgb setter
                // so that CCT, duv and x/y follow the new channel value.
                this._rgb[0] = value;
                this.rgb = this._rgb;
            }
        }

        public byte G
        {
            get { return this._rgb[1]; }
            set
            {
                this._rgb[1] = value;
                this.rgb = this._rgb;
            }
        }

        public byte B
        {
            get { return this._rgb[2]; }
            set
            {
                this._rgb[2] = value;
                this.rgb = this._rgb;
            }
        }

        public Int32 ImageWidth
        {
            get
            {
                // Reports the size of the current Source; without a picker the view gets a default
                // of 420 by 500.
                if (this._colorPicker != null)
                {
                    return (Int32)this._colorPicker.Source.Width;
                }
                return 420;
            }
        }

        public Int32 ImageHeight
        {
            get
            {
                if (this._colorPicker != null)
                {
                    return (Int32)this._colorPicker.Source.Height;
                }
                return 500;
            }
        }

        public Int32 Brightness
        {
            // There is no backing field: the value lives on the client, so syreTra must be set
            // first. The byte cast keeps only the low byte, so 300 is stored as 44.
            get { return this._syreTra.brightness; }
            set
            {
                this._syreTra.brightness = (byte)value;
                this.RaisePropertyChanged("Brightness");
                this.RaisePropertyChanged("BrightnessPercent");
            }
        }

        public Int32 BrightnessPercent
        {
            // Both directions truncate: setting 50 % stores (byte)127.5 = 127, which reads back as
            // (int)49.8 = 49, so a round trip can lose one percent.
            get { return (int)(this._syreTra.brightness / 255.0 * 100.0); }
            set
            {
                this._syreTra.brightness = (byte)((value / 100.0) * 255.0);
                this.RaisePropertyChanged("BrightnessPercent");
                this.RaisePropertyChanged("Brightness");
            }
        }

        public Boolean IsBusy
        {
            get
            {
                return this._isBusy;
            }
            private set
            {
                this._isBusy = value;
                this.RaisePropertyChanged("IsBusy");
            }
        }

        public double FontSize { get; private set; }

        private Evvarix.SyreTra _syreTra;
        public Evvarix.SyreTra syreTra { 
            get { return this._syreTra; } 
            set { 
                if(this._syreTra != null)
                {
                    // The handler is detached from the old client before the reference is
                    // replaced or dropped.
                    this._syreTra.PropertyChanged -= new PropertyChangedEventHandler(this.PropertyChangedHandler);
                }
                this._syreTra = value;
                if (this._syreTra != null)
                {
                    // The handler is attached only for a ColorControlDeviceGroups device but is
                    // detached above in every case; removing a handler that was never added has no
                    // effect on a standard event.
                    if (this._syreTra.AssignedColorControlDevice is ColorControlDeviceGroups)
                    {
                        this._ccd = this._syreTra.AssignedColorControlDevice as ColorControlDeviceGroups;
                        this._syreTra.PropertyChanged += new PropertyChangedEventHandler(this.PropertyChangedHandler);
                    }
                    // The window binds before syreTra is set: every value read through it is new now.
                    RaisePropertyChanged(string.Empty);
                }
            } 
        }

        /// <summary>
        /// Initializes a new instance of the LoadImageViewModel class.
        /// </summary>
        public LoadImageViewModel()
        {
            this._isBusy = false;
            // Read once, from section "SyreTra" and key "FontSize", with 14.0 when no value is
            // stored.
            this.FontSize = Evvarix.Helpers.Settings.GetInstance().Read<double>("SyreTra", "FontSize", 14.0);
        }

        private void PropertyChangedHandler(Object sender, PropertyChangedEventArgs args)
        {
        }

        public ICommand LoadCommand
        {
            get { return new RelayCommand(() => this.LoadImage()); }
        }
        public ICommand ApplyCCTCommand
        {
            get { return new RelayCommand(() => this.ApplySettings(1)); }
        }
        public ICommand ApplyXYCommand
        {
            get { return new RelayCommand(() => this.ApplySettings(2)); }
        }
        public ICommand ApplyRGBCommand
        {
            get { return new RelayCommand(() => this.ApplySettings(3)); }
        }
        public ICommand ShowPreviewCommand
        {
            get { return new RelayCommand(() => this.ShowPreview()); }
        }
        public ICommand SaveCurrentImageCommand
        {
            get { return new RelayCommand(() => this.SaveCurrentImage()); }
        }
        

        private void LoadImage()
        {
            // The start folder is built from the entry assembly's file name: for App.exe it is
            // CommonApplicationData\App\images.
            String appName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            String appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), appName, "images");

            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            // Each filter entry offers a single file type, so only one format is listed at a time.
            dlg.Filter = "JPEG Files (*.jpg)|*.jpg|PNG Files (*.png)|*.png|GIF Files (*.gif)|*.gif";
            dlg.InitialDirectory = appDataDir;

            // Display OpenFileDialog by calling ShowDialog method
            if (dlg.ShowDialog() == true)
            {
                // ShowDialog returns a nullable bool, and only an explicit true loads a file;
                // cancel returns false.
                this.ApplyImage(dlg.FileName);
            }                
        }

        /// <summary>
        /// This is the common end point for dialog, drop and preview images. It raises ImageHeight
        /// and ImageWidth after loading so the view picks up the new bitmap's size. Any load
        /// failure is shown in a message box, and IsBusy is cleared in finally whether or not
        /// loading worked.
        /// </summary>
        private void ApplyImage(String filename)
        {
            try
            {
                if (this._colorPicker != null)
                {
                    this.IsBusy = true;
                    this._colorPicker.Source = new BitmapImage(new Uri(filename));
                    this.RaisePropertyChanged("ImageHeight");
                    this.RaisePropertyChanged("ImageWidth");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        private void SaveCurrentImage()
        {
            String appName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            String appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), appName, "images");

            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            // Only JPEG is offered, which matches the JpegBitmapEncoder used in SaveImage.
            dlg.Filter = "JPEG Files (*.jpg)|*.jpg";

            if (dlg.ShowDialog() == true)
            {
                this.SaveImage(dlg.FileName);
            }
        }

        private void SaveImage(String filename)
        {
            try
            {
                // The picker's Source is read through an as-cast to BitmapImage and wrapped so
                // that it can be encoded as a single JPEG frame.
                WriteableBitmap wBitmap = new WriteableBitmap(this._colorPicker.Source as BitmapImage);

                // FileMode.Create replaces an existing file of the same name. Any failure while
                // building the bitmap or writing the file is reported in a message box.
                using (var fileStream = new FileStream(filename, FileMode.Create))
                {
                    JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(wBitmap));
                    encoder.Save(fileStream);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// mode chooses which derived value is sent. 1 sends the CCT only when it is above 0. 2
        /// sends x and y unless either is NaN. 3 sends the RGB array. Any other mode, or a missing
        /// client, does nothing.
        /// </summary>
        private void ApplySettings(Int32 mode)
        {
            if (this._syreTra != null)
            {
                if (mode == 1 && this._cct > 0)
                {
                    this._syreTra.cct = this._cct;
                }
                else if (mode == 2)
                {
                    if (!Double.IsNaN(this.X) && !Double.IsNaN(this.Y))
                    {
                        this._syreTra.x = this.X;
                        this._syreTra.y = this.Y;
                    }
                }
                else if (mode == 3)
                {
                    this._syreTra.rgb = this._rgb;
                }
            }
        }

        /// <summary>
        /// Holds at most one preview window; PreviewWindowClosed clears it, so the next ShowPreview
        /// builds a new window.
        /// </summary>
        private ImageCapture PreviewWindow;
        
        private void ShowPreview()
        {
            // Handlers are attached only when the window is created, so showing a window that
            // already exists again does not subscribe NewImage a second time.
            if(this.PreviewWindow == null)
            {
                PreviewWindow = new ImageCapture();
                PreviewWindow.FontSize = Evvarix.Helpers.Settings.GetInstance().Read<double>("SyreTra", "FontSize", 14.0);
                // Places the preview at the top-left corner of the screen.
                PreviewWindow.Left = 0.0;
                PreviewWindow.Top = 0.0;
                PreviewWindow.Closed += this.PreviewWindowClosed;
                (PreviewWindow.DataContext as ImageCaptureViewModel).OnNewImage += this.NewImage;
            }
            this.PreviewWindow.Show();
        }

        private void PreviewWindowClosed(Object sender, EventArgs e)
        {
            this.PreviewWindow = null;
        }

        private void NewImage(Object sender, String pathToImage)
        {
            // When this runs on a thread other than the UI thread, it calls itself again through
            // the dispatcher and waits for that call. The second call passes CheckAccess, so
            // ApplyImage touches the picker on the UI thread.
            if (!System.Windows.Application.Current.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => this.NewImage(sender, pathToImage));
                return;
            }
            this.ApplyImage(pathToImage);
        }

        public void ClosePreview()
        {
            if (this.PreviewWindow != null)
            {
                // Closing raises Closed, and PreviewWindowClosed then sets PreviewWindow to null.
                this.PreviewWindow.Close();
            }
        }

        #region IDropTarget Members

        void IDropTarget.DragOver(IDropInfo dropInfo)
        {
            try
            {
                if (dropInfo != null)
                {
                    dropInfo.DestinationText = "???";
                    // The default handler runs first; the check below then replaces its Effects
                    // with Copy when files are dragged over the picker.
                    GongSolutions.Wpf.DragDrop.DragDrop.DefaultDropHandler.DragOver(dropInfo);

                    if (dropInfo.VisualTarget is ImageColorPicker)
                    {
                        if ((dropInfo.Data as DataObject).GetDataPresent(DataFormats.FileDrop))
                        {
                            dropInfo.Effects = DragDropEffects.Copy;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The message box shows the Error resource as its title; whether the user clicks
                // OK or Cancel is ignored.
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Stop);
            }
        }

        

        void IDropTarget.Drop(IDropInfo dropInfo)
        {
            try
            {
                if (dropInfo != null)
                {
                    if (dropInfo.VisualTarget is ImageColorPicker)
                    {
                        // Only the first dropped file is loaded; any other files are ignored.
                        String[] files = (String[])(dropInfo.Data as DataObject).GetData(DataFormats.FileDrop);
                        if (files.Length > 0)
                        {
                            this.ApplyImage(files[0]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Stop);
            }
        }
        #endregion IDropTarget Member
    }
}
