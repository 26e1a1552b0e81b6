/*
 * Measures light colour from a camera image for groups of lamps. The constructor reads its
 * settings and picks an IP camera (absolute http/https URL) or a USB DirectShow device (matching
 * moniker). The USB source is opened in DoBeforeRun and closed in DoAfterStop or DoOnError. Each
 * doWork can first set the groups to a neutral colour temperature through the colour-control
 * device and waits one second. It then fetches one image: over HTTP, or by raising _doCapture and
 * waiting for NewFrame on the camera thread to store a frame in the shared _lastImage. For every
 * group it averages the pixels of a region, converts the average to chromaticity and CCT, and
 * raises OnNewImageCaptured through the UI dispatcher.
 */
using System;
using System.Net;
using AForge.Video;
using AForge.Video.DirectShow;
using PILEDControl;
using System.Threading;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Evvarix.Helpers;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Drawing.Imaging;
using Newtonsoft.Json;
using BitmapImage = System.Windows.Media.Imaging.BitmapImage;

namespace SyreTra
{
    public class ImageCaptureTaskBase : TaskBase
    {
        /// <summary>
        /// Stays at its default value unless the constructor or the Videodevice setter finds a
        /// usable URL or device.
        /// </summary>
        public CameraType CameraType;

        protected IVideoSource _videoSource;
        /// <summary>
        /// Handshake with NewFrame: doWork sets it to ask for a frame, and NewFrame clears it after
        /// storing one in _lastImage.
        /// </summary>
        protected bool _doCapture = false;
        /// <summary>
        /// The image that all colour averaging reads; every method that replaces it disposes the
        /// previous bitmap first.
        /// </summary>
        protected Bitmap _lastImage = null;

        protected string _monikerString; //Hardware Dependent
        protected Uri _url; //IP Address
        protected VideoDeviceData _videodevicedata = null;
        public ColorControlDevice ccd;
        public System.Text.StringBuilder LogString = null;

        private int _neutralCCT = 0;

        protected ImageCaptureTaskData _imagetaskData;
        protected CCTDuv _cctduv;
        protected CIECoords _cie;
        protected RGB _rgb;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="t">Task related object AsynctaskData</param>
        public ImageCaptureTaskBase (AsyncTaskData t) : base (t)
        {
           
            // Must run first because it creates _imagetaskData, which everything below reads.
            Deserialize();
            // An empty settings dictionary marks a new task, which gets a default name.
            if (t.data.Count == 0) Name = "New camera";

            // A non-empty URL takes precedence: the USB moniker is looked at only when no URL text
            // is stored. A URL that does not parse, or is not http/https, leaves the camera unset.
            if (_imagetaskData.Url != null && _imagetaskData.Url.Length > 0)                    
            {
                if (Uri.TryCreate(_imagetaskData.Url, UriKind.Absolute, out _url))
                {
                    if (_url.Scheme == Uri.UriSchemeHttp || _url.Scheme == Uri.UriSchemeHttps)
                    {
                        CameraType = CameraType.IP;
                        _videodevicedata = new VideoDeviceData(100, t.Name, _url);
                     }
                }
            }    
            else if (_imagetaskData.USBMonikerString != null && _imagetaskData.USBMonikerString.Length > 0)
            {
                _monikerString = _imagetaskData.USBMonikerString;
                // Lists DirectShow video input devices and matches the stored moniker by
                // substring; if several match, the last one wins and its full moniker replaces the
                // stored text.
                FilterInfoCollection infos = new FilterInfoCollection(FilterCategory.VideoInputDevice);
                for (int i = 0; i < infos.Count; i++)
                {
                    string moniker = infos[i].MonikerString;
                    if (moniker.Contains(_monikerString))
                    {
                        CameraType = CameraType.USB;
                        _monikerString = moniker;
                    }
                }
            }

            _neutralCCT = _imagetaskData.NeutralCCT;

            //check if we have something to do
            if (_imagetaskData.GroupData.Count > 0 && CameraType != CameraType.NONE)
                IsValid = true;
            else
                _log.Error("Error ImageCaptureTaskBase: No camera found");            
            
            LogString = new System.Text.StringBuilder(100);
            
        }


        public IVideoSource VideoSource
        {
            get
            {
                return _videoSource;
            }
        }
        public event OnNewFrameDelegate NewVideoFrame;
        public object OnVideoError { get; private set; }


        /// <summary>
        /// For USB cameras
        /// </summary>
        public string USBMonikerString
        {
            get
            {
                return _monikerString;
            }
            set
            {
                _monikerString = value;
            }
        }
        /// <summary>
        /// FOR jpeg/mjpeg camera
        /// </summary>
        public Uri Url
        {
            get
            {
                return _url;
            }
            set
            {
                _url = value;
            }
        }


        [DisplayName("Videodevice"), Description("Select camera device")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(6)]
        [System.ComponentModel.Editor(typeof(SelectVideodeviceEditor), typeof(SelectVideodeviceEditor))]
        public VideoDeviceData Videodevice
        {
            get { return _videodevicedata; }
            // Clears both sources, then fills in the one matching the device type. For a null
            // value or another type, both stay cleared while CameraType keeps its previous value.
            set
            {
                _monikerString = string.Empty;
                _url = null;
                _videodevicedata = value;
                if (_videodevicedata != null)
                {
                    if (_videodevicedata.Type == VideoDeviceType.DIRECTSHOW)
                    {
                        CameraType = CameraType.USB;

                        _monikerString = _videodevicedata.Info.MonikerString;
                        _imagetaskData.USBMonikerString = _monikerString;
                    }
                    else if (_videodevicedata.Type == VideoDeviceType.JPEG || _videodevicedata.Type == VideoDeviceType.MJPEG)
                    {
                        // Only the first snapshot URL is used, and it is accepted only as an
                        // absolute http/https address.
                        if (_videodevicedata.SnapshotUrl[0].Length > 0)
                        {
                            if (Uri.TryCreate(_videodevicedata.SnapshotUrl[0], UriKind.Absolute, out _url))
                            {
                                if (_url.Scheme == Uri.UriSchemeHttp || _url.Scheme == Uri.UriSchemeHttps)
                                {
                                    CameraType = CameraType.IP;
                                    _imagetaskData.Url = _videodevicedata.SnapshotUrl[0];
                                }
                            }
                        }
                    }
                }

            }
        }



        [DisplayName("NeutralCCT"), Description("CCT before image is made\r\n(0 means CCT will not be changed)")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(5)]
        public int NeutralCCT
        {
            get { return _neutralCCT; }
            set { _neutralCCT = value; }
        }




        public ImageCaptureTaskData ImagetaskData { get { return _imagetaskData; } }
        public CCTDuv CCTDuv { get { return _cctduv; } }
        public CIECoords Cie { get { return _cie; } }
        public RGB Rgb { get { return _rgb; } }

        //***************************************************************************************************************************

        protected object _locker = new object();


        /// <summary>
        /// Deserialize ImageCaptureTaskData from t.data
        /// </summary>
        protected void Deserialize ()
        {
            // Builds a new settings object on each call: a missing key gives null, 0 or an empty
            // collection, and a NeutralCCT that is not an integer makes int.Parse throw.
            _imagetaskData = new ImageCaptureTaskData();
            if (_data.data != null)
            {

                _imagetaskData.Url = (_data.data.ContainsKey("Url") && _data.data["Url"] != null) ? _data.data["Url"].ToString() : null;
                _imagetaskData.USBMonikerString = _data.data.ContainsKey("USBMonikerString") && _data.data["USBMonikerString"] != null ? _data.data["USBMonikerString"].ToString() : null;
                _imagetaskData.NeutralCCT = _data.data.ContainsKey("NeutralCCT") && _data.data["NeutralCCT"] != null ? int.Parse(_data.data["NeutralCCT"].ToString()) : 0;


                if (_data.data.ContainsKey("GroupData") && _data.data["GroupData"] != null)
                {
                    // GroupData is read as JSON text into a collection of group settings.
                    _imagetaskData.GroupData = JsonConvert.DeserializeObject<ObservableCollection<ImageCaptureGroupData>>(_data.data["GroupData"].ToString());
                }
                else
                {
                    _imagetaskData.GroupData = new ObservableCollection<ImageCaptureGroupData>();
                }
                // Gives each group a back-reference to this task.
                foreach (var g in _imagetaskData.GroupData)
                    g.Parent = this;
            }
        }




       

        /// <summary>
        /// Serialize *this into the task data
        /// </summary>
        public override void Serialize()
        {
            if (_data.data != null)
            {
                // Clears the dictionary, so only these four keys remain; the Url value is the Uri
                // object itself, or null.
                _data.data.Clear();
                _data.AddData("USBMonikerString", _monikerString);
                _data.AddData("Url", _url);
                _data.AddData("NeutralCCT", _neutralCCT);
                _data.AddData("GroupData", _imagetaskData.GroupData);
            }
        }



        public override void doWork()
        {

            ////// set neutral CCT via PILED
            //
            if (_neutralCCT > 0)
            {
                foreach (var item in _imagetaskData.GroupData)
                {
                    if (ccd != null &&
                        item.Groups.Count > 0 && ccd is IColorControl)
                    {
                        foreach (int gr in item.Groups)
                        {
                            (ccd as IColorControl).setCCT((UInt32)gr, _neutralCCT, 0, DestinationMode.Persistent, 255);
                        }
                    }
                }
            }

            // The one-second pause runs on every call, even when no CCT was sent.
            Thread.Sleep(1000);

            ////// Aquire image
            
            if (CameraType == CameraType.IP)
            {
                // Replaces _lastImage with the downloaded snapshot; download and decode errors are
                // not caught here, so they leave doWork.
                DownloadImage(_videodevicedata.SnapshotUrl[0], ref _lastImage);
            }
            else if (CameraType == CameraType.USB)
            {
                // NewFrame clears _doCapture once it has stored a frame, so this loop blocks until
                // one frame arrives or the camera stops; a camera that stopped without a frame
                // fails the run.
                _doCapture = true;
                while (_doCapture && _videoSource != null && _videoSource.IsRunning)
                {
                    Thread.Sleep(20);
                }
                if (_doCapture)
                    throw new InvalidOperationException("USB camera delivered no image");
            }


            //calculate cct for all groups as RGB, 
            foreach (var item in _imagetaskData.GroupData)
            {
                // The group's own fields are passed by ref, so each group keeps its results; a
                // failed calculation leaves them unchanged.
                CalcCCT(item, ref item.ActualRGB, ref item.ActualCCTDuv, ref item.ActualCIECoords);
            }

            //show result on ui
            foreach (var item in _imagetaskData.GroupData)
            {
                //do the job
                DoOnNewImageCaptured(this, item);
            }
        
        }






        /// <summary>
        /// Open usb camera
        /// </summary>
        protected override void DoBeforeRun()
        {
          
            // Re-enters itself through the dispatcher, so the camera is opened on the UI thread.
            if (!System.Windows.Application.Current.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    DoBeforeRun();
                });
                return ;
            }

            // Only a USB camera is opened here; IP images are downloaded on each doWork. If a
            // source was still running, Connect only stops it, so this check throws.
            if (CameraType == CameraType.USB)
            {
                Connect(_monikerString);
                if (_videoSource == null || !_videoSource.IsRunning)
                    throw new InvalidOperationException("USB camera could not be opened");
            }
            if (OnBeforeRun != null)
                OnBeforeRun(this);
        }




        /// <summary>
        /// Close usb camera
        /// </summary>
        protected override void DoAfterStop()
        {
            // With no WPF application, the cleanup runs on the calling thread.
            if (System.Windows.Application.Current != null)
            {
                if (!System.Windows.Application.Current.CheckAccess())
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        DoAfterStop();
                    });
                    return;
                }
            }


            if (CameraType == CameraType.USB)
                Disconnect();

            if (OnAfterRun != null)
                OnAfterRun(this);
        }

        protected override void DoOnError(Exception ex)
        {
            if (System.Windows.Application.Current != null)
            {
                if (!System.Windows.Application.Current.CheckAccess())
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        DoOnError(ex);
                    });
                    return;
                }
            }

            // On error the USB camera is released before OnTaskError is raised, synchronously on
            // the UI thread.
            if (CameraType == CameraType.USB)
                Disconnect();

            if (OnTaskError != null)
                OnTaskError(this, ex);
        }


        /// <summary>
        /// Calc cct from image
        /// </summary>
        /// <param name="bmp">image</param>
        /// <param name="rgb">calced</param>
        /// <param name="cctduv">calced</param>
        /// <param name="cie">calced</param>
        public bool CalcCCT(BitmapImage bmp, ImageCaptureGroupData data, ref RGB rgb, ref CCTDuv cctduv, ref CIECoords cie )
        {
            // Lets a caller supply an image: the BitmapImage is converted and becomes _lastImage,
            // replacing and disposing the old one. Returns false when either argument is null.
            bool returnvalue = false;
            if (bmp != null && data != null)
            {
                if (_lastImage != null) _lastImage.Dispose();
                _lastImage = ImageCaptureDevices.BitmapImage2Bitmape(bmp);

                returnvalue = CalcCCT(data, ref rgb, ref cctduv, ref cie);
            }

            return returnvalue;
        }
        /// <summary>
        /// Returns false while no image has been taken; the log line uses a 12-hour clock and the
        /// group's own LogString.
        /// </summary>
        protected bool CalcCCT(ImageCaptureGroupData data, ref RGB rgb, ref CCTDuv cctduv, ref CIECoords cie)
        {
            bool returnvalue = false;
            if (_lastImage != null)
            {
                rgb = GetAverageColor2(data);
                if (rgb != null)
                {
                    GetCCT(rgb, ref cctduv, ref cie);

                    data.LogString.Clear();
                    data.LogString.AppendFormat("{0:hh:mm:ss} {1}({2}/{3}): CCT:{4:0} duv:{5:0.0000}\r\n",
                            DateTime.Now, Name, data.Algorithm, data.Name, cctduv.CCT, cctduv.duv);
                    _log.Debug(data.LogString.ToString());

                    returnvalue = true;

                }
            }
            return returnvalue;
        }
        protected RGB GetAverageColor(ImageCaptureGroupData data)
        {
            
            // Any exception is logged, and the averages stay 0,0,0 because they are computed only
            // after all pixels are read.
            RGB r_avg = new RGB(0, 0, 0);
            Int32 pixelCnt = 0;
            double r = 0, g = 0, b = 0;
            int x = 0, y = 0;
            try
            {

            
            if (data.Algorithm == CaptureAlgorithm.POINT)
            {
                // POINT checks each axis on its own and falls back to the image centre for that
                // axis; e.g. for a 640x480 image with Rect.X 700 and Rect.Y 100, the pixel read is
                // (320,100).
                x = _lastImage.Width / 2;
                if(data.Rect.X >= 0)
                    if(data.Rect.X < _lastImage.Width)
                        x = data.Rect.X;
                y = _lastImage.Height / 2;
                if (data.Rect.Y >= 0)
                 if(data.Rect.Y < _lastImage.Height)
                        y = data.Rect.Y;

                
                var color = _lastImage.GetPixel(x, y);
                r = color.R;
                g = color.G;
                b = color.B;
                pixelCnt = 1;



            }
            else if (data.Algorithm == CaptureAlgorithm.RECT)
            {
                // Only the right and bottom edges are clipped to the image; a negative Left or Top
                // makes GetPixel throw, and the catch then returns black.
                int w = _lastImage.Width > data.Rect.Right ? data.Rect.Right : _lastImage.Width;
                int h = _lastImage.Height > data.Rect.Bottom ? data.Rect.Bottom : _lastImage.Height;

                for (x = data.Rect.Left; x < w; x++)
                {
                    for (y = data.Rect.Top; y < h; y++)
                    {
                        var color = _lastImage.GetPixel(x, y);
                        r += color.R;
                        g += color.G;
                        b += color.B;
                        pixelCnt++;
                    }
                }

            }
            else if (data.Algorithm == CaptureAlgorithm.CIRCLE)
            {
                int rad = 0;
                int deg = 0;
                for (rad = 0; rad <= data.Rect.Height; rad++)
                {
                    for (deg = 0; deg < 360; deg++)
                    {
                        // Each ring of radius rad is centred at (Rect.X+rad, Rect.Y+rad);
                        // out-of-image points are skipped, and points hit more than once are
                        // counted each time, e.g. radius 0 adds one pixel 360 times.
                        x = data.Rect.X + rad + (int)(rad * System.Math.Cos(deg * System.Math.PI / 180));
                        y = data.Rect.Y + rad + (int)(rad * System.Math.Sin(deg * System.Math.PI / 180));
                        if (x >= 0 && x < _lastImage.Width && y >= 0 && y < _lastImage.Height)
                        {
                            var color = _lastImage.GetPixel(x, y);
                            r += color.R;
                            g += color.G;
                            b += color.B;
                            pixelCnt++;
                        }
                    }
                }

            }
            else
            {
                // Every other algorithm averages the whole image.
                int w = _lastImage.Width; 
                int h = _lastImage.Height; 

                Rectangle rect = new Rectangle(0, 0, w, h);

                for (x = rect.Left; x < rect.Right; x++)
                {
                    for (y = rect.Top; y < rect.Bottom; y++)
                    {
                        var color = _lastImage.GetPixel(x, y);
                        r += color.R;
                        g += color.G;
                        b += color.B;
                        pixelCnt++;
                    }
                }
            }

                if (pixelCnt > 0)
                {
                    // The casts truncate; e.g. a red sum of 509 over 2 pixels gives 254.
                    r_avg.R = (byte)(r / pixelCnt);
                    r_avg.G = (byte)(g / pixelCnt);
                    r_avg.B = (byte)(b / pixelCnt);
                }
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
            }

            return r_avg;
        }

        /// <summary>
        /// The averaging CalcCCT uses. It reads raw bytes through one LockBits call in the image's
        /// native format instead of per-pixel GetPixel calls, and GetPixel skips any point outside
        /// the image.
        /// </summary>
        protected RGB GetAverageColor2(ImageCaptureGroupData data)
        {
            
            RGB r_avg = new RGB(0, 0, 0);
            Int32 pixelCnt = 0;
            double r = 0, g = 0, b = 0;
            int actualX = 0, actualY = 0;
            BitmapData bitmapData = _lastImage.LockBits(
                    new Rectangle(0, 0, _lastImage.Width, _lastImage.Height),
                    ImageLockMode.ReadOnly,
                    _lastImage.PixelFormat);

            // Bytes per pixel come from the format; e.g. 24 bits per pixel gives 3 and 32 gives 4.
            int bytesPerPixel = Image.GetPixelFormatSize(_lastImage.PixelFormat) / 8;

            if (data.Algorithm == CaptureAlgorithm.POINT)
            {
                actualX = _lastImage.Width / 2;
                if (data.Rect.X >= 0)
                    if (data.Rect.X < _lastImage.Width)
                        actualX = data.Rect.X;
                actualY = _lastImage.Height / 2;
                if (data.Rect.Y >= 0)
                    if (data.Rect.Y < _lastImage.Height)
                        actualY = data.Rect.Y;


                GetPixel(bitmapData, bytesPerPixel, actualX, actualY, ref r, ref g, ref b);
                pixelCnt = 1;

            }
            else if (data.Algorithm == CaptureAlgorithm.RECT)
            {
                // No clipping here: a rectangle partly outside the image counts only the pixels
                // inside it.
                for (actualX = data.Rect.Left; actualX < data.Rect.Right; actualX++)
                {
                    for (actualY = data.Rect.Top; actualY < data.Rect.Bottom; actualY++)
                    {
                        if (GetPixel(bitmapData, bytesPerPixel, actualX, actualY, ref r, ref g, ref b))
                            pixelCnt++;
                    }
                }

            }
            else if (data.Algorithm == CaptureAlgorithm.CIRCLE)
            {
                int rad = 0;
                int deg = 0;
                // Samples 360 points on each ring from radius 1 up to Height/2-1 around the
                // rectangle's centre; the width only moves the centre. E.g. a 100x40 rect at
                // (10,10) has centre (60,30) and 19 rings, which gives 6840 samples, and the
                // centre pixel itself is not read.
                int radX = data.Rect.Left + data.Rect.Width / 2;
                int radY = data.Rect.Top + data.Rect.Height / 2;              


                for (rad = 1; rad < data.Rect.Height/2; rad++)
                {
                    for (deg = 0; deg < 360; deg++)
                    {
                        double angle = deg * System.Math.PI / 180;
                        actualX = radX + (int)(rad * System.Math.Cos(angle));
                        actualY = radY + (int)(rad * System.Math.Sin(angle));
                        if (GetPixel(bitmapData, bytesPerPixel, actualX, actualY, ref r, ref g, ref b))
                            pixelCnt++;
                    }
                }

            }
            else if (data.Algorithm == CaptureAlgorithm.ELLIPSE)
            {
                int rad = 0;
                int ellipsA = data.Rect.Width/2;
                int ellipsB = data.Rect.Height/2;
                int deg = 0;
                int radX = data.Rect.Left + data.Rect.Width / 2;
                int radY = data.Rect.Top + data.Rect.Height / 2;

                // For each rad from 1 to Width/2-1, the points lie on an ellipse with horizontal
                // semi-axis rad and vertical semi-axis Height/2.
                for (rad = 1; rad < ellipsA; rad++)
                {
                    for (deg = 0; deg < 360; deg++)
                    {
                        double angle = deg * System.Math.PI / 180;
                        actualX = (int)(radX + rad  * System.Math.Cos(angle));
                        actualY = (int)(radY + ellipsB * System.Math.Sin(angle));
                        if (GetPixel(bitmapData, bytesPerPixel, actualX, actualY, ref r, ref g, ref b))
                            pixelCnt++;
                    }
                }

            }
            else
            {
                int w = _lastImage.Width;
                int h = _lastImage.Height;

                Rectangle rect = new Rectangle(0, 0, w, h);

                for (actualX = rect.Left; actualX < rect.Right; actualX++)
                {
                    for (actualY = rect.Top; actualY < rect.Bottom; actualY++)
                    {
                        if (GetPixel(bitmapData, bytesPerPixel, actualX, actualY, ref r, ref g, ref b))
                            pixelCnt++;
                    }
                }
            }

            // Must follow all reads, because GetPixel uses the locked Scan0 pointer.
            _lastImage.UnlockBits(bitmapData);
            if (pixelCnt > 0)
            {
                r_avg.R = (byte)(r / pixelCnt);
                r_avg.G = (byte)(g / pixelCnt);
                r_avg.B = (byte)(b / pixelCnt);
            }

            return r_avg;
        }

        /// <summary>
        /// Needs bits locked by LockBits. It adds one pixel's bytes to the running sums and returns
        /// true only when the point lies inside the bitmap.
        /// </summary>
        private unsafe static bool GetPixel(
            BitmapData bitmapData,
            int bytesPerPixel,
            int actualX,
            int actualY,
            ref double r,
            ref double g,
            ref double b)
        {
            bool returnvalue = false;
            try
            {
                if (actualX >= 0 && actualY >= 0 && actualX < bitmapData.Width && actualY < bitmapData.Height)
                {
                    byte* bitmapArr = (byte*)bitmapData.Scan0.ToPointer();
                    // Rows are Stride bytes apart and the bytes are in blue, green, red order;
                    // e.g. x=2, y=1, Stride 1920 and 3 bytes per pixel read offsets 1926, 1927 and
                    // 1928.
                    byte* row = bitmapArr + (actualY * bitmapData.Stride);
                    int index = actualX * bytesPerPixel;
                    b += row[index];
                    g += row[index + 1];
                    r += row[index + 2];
                    returnvalue = true;
                }
            }
            catch (Exception)
            {
            }
            return returnvalue;
        }

        public static void GetCCT(RGB _rgb, ref CCTDuv cctduv, ref CIECoords cie)
        {
            // Converts the average sRGB colour to CIE xy chromaticity, then to CCT and duv.
            cie = Photometric.RGB2xy(new RGB(_rgb.R, _rgb.G, _rgb.B), RGBWorkingSpace.sRGB);

            cctduv = Photometric.xy2CCTDuv(cie, Observer.D2, true);

            // A NaN CCT falls back to a fixed value picked by the single largest channel, and 3000
            // when no channel is strictly largest. Otherwise the CCT is clamped to 2000..10000,
            // e.g. 1500 becomes 2000. duv is set to 0 in both branches.
            if ((double.IsNaN(cctduv.CCT)))
            {
                if (_rgb.R > _rgb.G && _rgb.R > _rgb.B)
                    cctduv.CCT = 2500;
                else if (_rgb.G > _rgb.R && _rgb.G > _rgb.B)
                    cctduv.CCT = 4000;
                else if (_rgb.B > _rgb.R && _rgb.B > _rgb.G)
                    cctduv.CCT = 7000;
                else cctduv.CCT = 3000;

                cctduv.duv = 0;
            }
            else
            {
                if (cctduv.CCT < 2000)
                    cctduv.CCT = 2000;
                else if (cctduv.CCT > 10000)
                    cctduv.CCT = 10000;

                cctduv.duv = 0;
            }
        }

        /// <summary>
        /// Download a jpg or mjpg image from a webserver via uri
        /// </summary>
        public static bool DownloadImage(string uri, ref System.Drawing.Bitmap bitmap)
        {
            bool returnvalue = false;
            

            // The decoded image is copied into a new Bitmap, so the result does not depend on the
            // stream that is disposed here. The old bitmap is replaced only when the image has a
            // non-zero size, and download or decode errors reach the caller.
            using (WebClient client = new WebClient())
            {
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream(client.DownloadData(uri)))
                {
                    using (var img = System.Drawing.Image.FromStream(ms))
                    {
                        if (img.Size.Height > 0)
                        {
                            if (img.Size.Width > 0)
                            {
                                if(bitmap != null) bitmap.Dispose();
                                bitmap = new System.Drawing.Bitmap(img);
                                
                                returnvalue = true;
                            }
                        }
                    }
                }
            }

            return returnvalue;
        }
        protected void VideSourceError(object sender, VideoSourceErrorEventArgs eventArgs)
        {
        }




        /// <summary>
        /// Runs on the video source's thread under _locker. The stored image and the preview each
        /// use their own clone of the frame, and any exception is swallowed.
        /// </summary>
        protected void NewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            try
            {

                lock (_locker)
                {
                    if (_doCapture)
                    {
                        if (_lastImage != null) _lastImage.Dispose();
                        _lastImage = (Bitmap)eventArgs.Frame.Clone();

                        _doCapture = false;
                    }

                    if (NewVideoFrame != null)
                    {
                        BitmapImage bm;
                        using (var frame = (Bitmap)eventArgs.Frame.Clone())
                            bm = ImageCaptureDevices.Bitmap2BitmapImage(frame);
                        // The preview goes to NewVideoFrame handlers asynchronously on a
                        // thread-pool thread, so the camera thread does not wait for them.
                        NewVideoFrame.BeginInvoke(this, bm, null, null); 

                    }


                }


            }
            catch { }

        }
        public void Connect(string monikerString)
        {
            try
            {
                // If a source is already running, this call only stops and releases it and returns
                // without starting a new one; a second Connect is needed to start again.
                if (_videoSource != null)
                {
                    if (_videoSource.IsRunning)
                    {
                        Disconnect();
                        return;
                    }
                }

                // A source that exists but is not running is left as it is and is not started.
                if (_videoSource == null)
                {
                    if (CameraType == CameraType.USB)
                    {
                        _videoSource = new VideoCaptureDevice(monikerString);
                        (_videoSource as VideoCaptureDevice).ProvideSnapshots = true;
                    }
                    else if (CameraType == CameraType.IP)
                    {
                        if (_videodevicedata.Type == VideoDeviceType.MJPEG)
                        {
                            _videoSource = new MJPEGStream(_videodevicedata.JpegStreamUrl);

                            (_videoSource as MJPEGStream).Login = Settings.GetInstance().Read<string>("Camera", "Login", "admin");
                            (_videoSource as MJPEGStream).Password = Settings.GetInstance().Read<string>("Camera", "Password", "<password>");
                        }
                        else if (_videodevicedata.Type == VideoDeviceType.JPEG)
                        {
                            
                            _videoSource = new JPEGStream(_videodevicedata.Ip.ToString());
                            (_videoSource as JPEGStream).Login = Settings.GetInstance().Read<string>("Camera", "Login", "admin");
                            (_videoSource as JPEGStream).Password = Settings.GetInstance().Read<string>("Camera", "Password", "<password>");
                        }
                    }


                    if (_videoSource != null)
                    {


                        _videoSource.NewFrame += new NewFrameEventHandler(NewFrame);
                        _videoSource.VideoSourceError += new VideoSourceErrorEventHandler(VideSourceError);
                        _videoSource.Start();

                       
                    }
                }
            }
            catch (Exception ce)
            {
                // Failures are logged, not thrown; callers such as DoBeforeRun detect them through
                // IsRunning.
                Console.WriteLine("Error:" + ce.Message);
                Logger.GetInstance().Error(ce.Message);
            }
        }
        public void Disconnect()
        {
            if (_videoSource != null)
            {
                // WaitForStop blocks until the source's thread has ended, so no NewFrame call is
                // still running once the handlers are removed.
                _videoSource.SignalToStop();
                _videoSource.WaitForStop();

                // Removing a newly created delegate works because delegates with the same target
                // and method compare equal.
                _videoSource.NewFrame -= new NewFrameEventHandler(NewFrame);
                _videoSource.VideoSourceError -= new VideoSourceErrorEventHandler(VideSourceError);

                // Cleared so that the next Connect creates a new source.
                _videoSource = null;
            }


   
        }

        //////////*****************************************************************************************
        public OnNewImageCapturedDelegate OnNewImageCaptured;
        protected virtual void DoOnNewImageCaptured(object sender, ImageCaptureGroupData data)
        {

            // Without a WPF application nothing is raised. Otherwise the call moves to the UI
            // thread, and handlers then run on a thread-pool thread through BeginInvoke.
            if (System.Windows.Application.Current != null)
            {
                if (!System.Windows.Application.Current.CheckAccess())
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        DoOnNewImageCaptured(sender, data);
                    });
                    return;
                }


                if (OnNewImageCaptured != null) OnNewImageCaptured.BeginInvoke(sender, data, null, null);
            }
        }

    }
}
