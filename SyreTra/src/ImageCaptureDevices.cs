/*
 * Finds video sources and streams frames from one of them as WPF images. A static registry is
 * built when the first instance is created. Local DirectShow devices go in under keys from 0, and
 * network cameras found by a background UDP broadcast search are added later under keys from 100.
 * An instance connects to one entry, converts each frame to a frozen BitmapImage and passes it
 * asynchronously to OnNewFrame. Capture marks the next frame to be kept as CapturedBitmapImage and
 * reported through OnNewSnapshot.
 */
using System;
using System.Windows.Media.Imaging;
using AForge.Video;
using AForge.Video.DirectShow;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SyreTra.UserControls;

namespace SyreTra
{
    /// <summary>
    /// The constructor used decides Type and which of Info, Ip and the URLs are filled; Connect
    /// reads only the members its Type needs.
    /// </summary>
    public class VideoDeviceData
    {
        public int ID { get; private set; }
        public VideoDeviceType Type { get; private set; }
        public string JpegStreamUrl { get; set; }
        public string[] SnapshotUrl { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Shows the name followed by the address in parentheses when Ip is set; local devices have
        /// no address and show the name alone.
        /// </summary>
        public string NameAndIP
        {
            get
            {
                if (Ip != null)
                    return Name + " (" + Ip.ToString() + ")";
                else
                    return Name;
            }
        }
        
        public IPAddress Ip { get; set; }
        public FilterInfo Info { get; private set; }

        public VideoDeviceData(int _id, VideoDeviceType _type, String _name)
        {
            ID = _id;
            Type = _type;
            Name = _name;
        }

        /// <summary>
        /// Local capture device: Info supplies the moniker string Connect opens, and Name stays
        /// null when no Info is given.
        /// </summary>
        public VideoDeviceData(int _id, FilterInfo _info)
        {
            ID = _id;
            Type = VideoDeviceType.DIRECTSHOW;
            Info = _info;
            if (_info != null)
            {
                Name = _info.Name;
            }
        }

        /// <summary>
        /// Network camera from the broadcast search: login and password are read from the settings
        /// once and URL-escaped into the stream URL and both snapshot URLs, so later settings
        /// changes do not reach an existing entry.
        /// </summary>
        public VideoDeviceData(int _id, string _name, IPAddress _ip)
        {
            ID = _id;
            Type = VideoDeviceType.MJPEG;
            Name = _name;
            Ip = _ip;
            SnapshotUrl = new string[2];
            string usr = Uri.EscapeDataString(Evvarix.Helpers.Settings.GetInstance().Read<string>("Camera", "Login", "admin"));
            string pwd = Uri.EscapeDataString(Evvarix.Helpers.Settings.GetInstance().Read<string>("Camera", "Password", "YOUR_PASSWORD"));
            JpegStreamUrl = "http://" + Ip.ToString() + "/cgi-bin/hi3510/mjpegstream.cgi?-chn=11&-usr=" + usr + "&-pwd=" + pwd;
            SnapshotUrl[0] = "http://" + Ip.ToString() + "/tmpfs/snap.jpg?usr=" + usr + "&pwd=" + pwd;
            SnapshotUrl[1] = "http://" + Ip.ToString() + "/tmpfs/auto.jpg?usr=" + usr + "&pwd=" + pwd;
        }

        public VideoDeviceData(int _id, string _name, Uri _snapshoturl)
        {
            ID = _id;
            Type = VideoDeviceType.MJPEG;
            Name = _name;
            // Resolves the URL's host through DNS and keeps only the first address, from which the
            // stream URL is built; a host that does not resolve throws here.
            Ip = Dns.GetHostAddresses(_snapshoturl.Host)[0];
            SnapshotUrl = new string[1];
            SnapshotUrl[0] = _snapshoturl.ToString();
            string usr = Uri.EscapeDataString(Evvarix.Helpers.Settings.GetInstance().Read<string>("Camera", "Login", "admin"));
            string pwd = Uri.EscapeDataString(Evvarix.Helpers.Settings.GetInstance().Read<string>("Camera", "Password", "YOUR_PASSWORD"));
            JpegStreamUrl = "http://" + Ip.ToString() + "/cgi-bin/hi3510/mjpegstream.cgi?-chn=11&-usr=" + usr + "&-pwd=" + pwd;
        }
    }

    public class ImageCaptureDevices
    {
        /// <summary>
        /// Shared by every instance and replaced as a whole by each FindWebCams call, so a
        /// reference taken earlier keeps the old contents.
        /// </summary>
        public static System.Collections.Concurrent.ObservableConcurrentDictionary<int, VideoDeviceData> Devices { get { return _devices; } }

        private static System.Collections.Concurrent.ObservableConcurrentDictionary<int, VideoDeviceData> _devices;
        private IVideoSource _videoSource;
        public OnNewFrameDelegate OnNewFrame;
        public OnNewFrameDelegate OnNewSnapshot;
        public VideoSourceErrorEventHandler OnVideoError;

        /// <summary>
        /// Written by the background search task and read by its continuation; stays null until a
        /// search assigns it.
        /// </summary>
        private static System.Collections.Generic.Dictionary<IPAddress, string> _remoteCams;

        public bool IsRunning
        {
            get
            {
                if (_videoSource == null)
                    return false;
                else
                    return _videoSource.IsRunning;
            }
        }
        public BitmapImage CapturedBitmapImage { get; private set; }

        private bool _doCapture;

        public ImageCaptureDevices()
        {
            if (ImageCaptureDevices.Devices == null)
                FindWebCams();
        }
        public static void FindWebCams()
        {
            _devices = new System.Collections.Concurrent.ObservableConcurrentDictionary<int, VideoDeviceData>();
            FilterInfoCollection VideoCaptureDeviceList = new FilterInfoCollection(FilterCategory.VideoInputDevice);

            for (int i = 0; i < VideoCaptureDeviceList.Count; i++)
            {
                _devices.Add(i, new VideoDeviceData(i, VideoCaptureDeviceList[i]));
            }
            // FindWebCams returns with only local devices present, and network cameras appear in
            // the observable registry when the continuation runs. That can be up to about 42
            // seconds later: ten rounds of at most 4 s waiting plus 200 ms pause.
            Task.Factory.StartNew(() => _remoteCams = Find())
                .ContinueWith(antecedent => { AddRemote(); return;} );
        }

        private static Dictionary<IPAddress, string> Find()
        {
            Dictionary<IPAddress, string> result = new Dictionary<IPAddress, string>(3);

            // we'll need a udp client
            System.Net.Sockets.UdpClient sendClient = new System.Net.Sockets.UdpClient();
            // and one that does the receving
            System.Net.Sockets.UdpClient receiveClient = new System.Net.Sockets.UdpClient();
            try
            {
                // Both sockets use this port: the query goes to the broadcast address on it, and
                // replies are received on it on any local interface.
                int port = 12222;
                string data = "SEARCH * HDS/1.0\r\nCSeq:1\r\nClient-ID:mPqKWauENayoNucfuSYFDZgFAmPAcpxB\r\nAccept-Type:text/HDP\r\nContent-Length:0\r\n\r\n";
                byte[] senddata = Encoding.ASCII.GetBytes(data);

                IPEndPoint endPoint = new IPEndPoint(IPAddress.Broadcast, port);
                sendClient.EnableBroadcast = true;

                // we'll receive all here
                IPEndPoint localEP = new IPEndPoint(IPAddress.Any, port);
                // A receive waiting longer than 4000 ms throws, and the empty catch turns that
                // into the normal end of the search, returning the replies gathered so far.
                receiveClient.Client.ReceiveTimeout = 4000;
                receiveClient.Client.Bind(localEP);
                List<IPAddress> localIPAdressList = GetAllLocalIPv4();

                // return how many?
                int cnt = 0;

                // Each round sends the query again and reads one reply, so at most ten replies are
                // examined; a round in which nothing arrives within the timeout ends the loop
                // early.
                while (cnt++ < 10)
                {
                    sendClient.Send(senddata, senddata.Length, endPoint);

                    // and wait for the specified time until we receive
                    byte[] recv = receiveClient.Receive(ref localEP);
                    // Receive overwrote localEP with the sender's endpoint, so from here
                    // localEP.Address is the replying device rather than the bound address.
                    string response = Encoding.ASCII.GetString(recv);

                    // drop results we've seen already
                    if (!result.ContainsKey(localEP.Address) && !localIPAdressList.Contains(localEP.Address))
                        result.Add(localEP.Address, response);

                    // don't receive too fast
                    Thread.Sleep(200);
                    System.Console.WriteLine(string.Format("{0}: {1}", cnt, localEP.Address.ToString()));
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Both sockets are closed on every exit, including the timeout that normally ends
                // the search.
                sendClient.Close();
                receiveClient.Close();
            }
            return result;
        }

        /// <summary>
        /// Numbers discovered cameras consecutively from 100 in dictionary enumeration order and
        /// names each from its reply text; a search that found nothing adds no entries.
        /// </summary>
        private static void AddRemote()
        {
            if (_remoteCams != null)
            {
                int startIndex = 100;
                foreach (KeyValuePair<IPAddress, string> kvp in _remoteCams)
                {
                    string name = ExtractName(kvp.Value);
                    _devices.Add(startIndex, new VideoDeviceData(startIndex, name, kvp.Key));
                    startIndex = startIndex + 1;
                }
            }
        }
        /// <summary>
        /// Takes the text after the first "Device-Name=" up to the next CRLF, so a reply containing
        /// "Device-Name=Hall\r\n" yields "Hall"; without a match the name stays "IP-Camera".
        /// </summary>
        public static string ExtractName(string response)
        {
            string deviceName = "IP-Camera";
            try
            {
                System.Text.RegularExpressions.MatchCollection mc = System.Text.RegularExpressions.Regex.Matches(response, "Device-Name=(.*?)\\r\\n");
                if (mc.Count > 0 && mc[0].Groups.Count >= 2)
                    deviceName = mc[0].Groups[1].Value;
            }
            catch (Exception)
            {
            }
            return deviceName;
        }
        /// <summary>
        /// Collects the IPv4 unicast addresses of interfaces that are up; Find uses them to discard
        /// replies coming from this machine.
        /// </summary>
        private static List<IPAddress> GetAllLocalIPv4()
        {
            List<IPAddress> ipAddrList = new List<IPAddress>();
            foreach (System.Net.NetworkInformation.NetworkInterface item in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                {
                    foreach (System.Net.NetworkInformation.UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ipAddrList.Add(ip.Address);
                        }
                    }
                }
            }
            return ipAddrList;
        }

        public void Connect(int id)
        {
            if (!_devices.ContainsKey(id))
                return;

            // Acts as a toggle: while a source is running, the call only stops it and returns
            // without opening the requested device, so switching devices takes a second Connect.
            if (_videoSource != null && _videoSource.IsRunning)
            {
                Disconnect();
                return;
            }
            if (_videoSource == null)
            {
                if (_devices[id].Type == VideoDeviceType.DIRECTSHOW)
                {
                    // Snapshot delivery is enabled so the device's snapshot frames arrive through
                    // SnapshotFrame alongside ordinary frames.
                    _videoSource = new VideoCaptureDevice(_devices[id].Info.MonikerString);
                    (_videoSource as VideoCaptureDevice).ProvideSnapshots = true;
                    (_videoSource as VideoCaptureDevice).SnapshotFrame += SnapshotFrame;
                }
                else if (_devices[id].Type == VideoDeviceType.MJPEG)
                {
                    _videoSource = new MJPEGStream(_devices[id].JpegStreamUrl);
                    (_videoSource as MJPEGStream).Login = Evvarix.Helpers.Settings.GetInstance().Read<string>("Camera", "Login", "admin");
                    (_videoSource as MJPEGStream).Password = Evvarix.Helpers.Settings.GetInstance().Read<string>("Camera", "Password", "YOUR_PASSWORD");
                }
                else if (_devices[id].Type == VideoDeviceType.JPEG)
                {
                    // JPEGStream receives only the address text as its source; a Type not matched
                    // above leaves no source, and no handlers are attached.
                    _videoSource = new JPEGStream(_devices[id].Ip.ToString());
                    (_videoSource as JPEGStream).Login = Evvarix.Helpers.Settings.GetInstance().Read<string>("Camera", "Login", "admin");
                    (_videoSource as JPEGStream).Password = Evvarix.Helpers.Settings.GetInstance().Read<string>("Camera", "Password", "YOUR_PASSWORD");
                }
                if (_videoSource != null)
                {
                    _videoSource.NewFrame += NewFrame;
                    _videoSource.PlayingFinished += PlayingFinished;
                    _videoSource.VideoSourceError += VideSourceError;
                    _videoSource.Start();
                }
            }
        }
        /// <summary>
        /// Blocks until the source has stopped, then detaches every handler so no further frames
        /// reach this instance, and clears the source so Connect can open a new one.
        /// </summary>
        public void Disconnect()
        {
            if (_videoSource != null)
            {
                _videoSource.SignalToStop();
                _videoSource.WaitForStop();

                _videoSource.NewFrame -= NewFrame;
                _videoSource.PlayingFinished -= PlayingFinished;
                _videoSource.VideoSourceError -= VideSourceError;

                if (_videoSource is VideoCaptureDevice)
                {
                    (_videoSource as VideoCaptureDevice).SnapshotFrame -= SnapshotFrame;
                }

                _videoSource = null;
            }
        }

        /// <summary>
        /// Only sets a flag, and only when a source is held: the next frame in NewFrame, or a
        /// device snapshot, becomes CapturedBitmapImage.
        /// </summary>
        public void Capture()
        {
            if (_videoSource != null)
            {
                _doCapture = true;
            }
        }

        /// <summary>
        /// Encodes as BMP into a memory stream that is left open because, with CacheOption None,
        /// the image reads from it; Freeze lets the image be used outside the capture thread that
        /// creates it.
        /// </summary>
        public static BitmapImage Bitmap2BitmapImage(System.Drawing.Bitmap bitmap)
        {
            var memory = new System.IO.MemoryStream();
            bitmap.Save(memory, ImageFormat.Bmp);

            memory.Seek(0, System.IO.SeekOrigin.Begin);

            var bitmapimage = new BitmapImage();
            bitmapimage.BeginInit();
            bitmapimage.CacheOption = BitmapCacheOption.None;
            bitmapimage.StreamSource = memory;
            bitmapimage.EndInit();
            bitmapimage.Freeze();

            return bitmapimage;
        }

        /// <summary>
        /// Round-trips through a BMP stream; the final copy makes the result independent of the
        /// stream, which GDI+ otherwise needs kept open and which is disposed on return.
        /// </summary>
        public static System.Drawing.Bitmap BitmapImage2Bitmape(BitmapImage bi)
        {
            using (var outStream = new System.IO.MemoryStream())
            {
                var enc = new BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bi));
                enc.Save(outStream);
                using (var bmp = new System.Drawing.Bitmap(outStream))
                    return new System.Drawing.Bitmap(bmp);
            }
        }

        public static System.Drawing.Bitmap BitmapSourceToBitmap(BitmapSource srs)
        {
            // Converting to Bgra32 fixes 4 bytes per pixel, whose byte order matches the GDI
            // Format32bppArgb layout used below.
            srs = new FormatConvertedBitmap(srs, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int width = srs.PixelWidth;
            int height = srs.PixelHeight;
            // Rounds bits per pixel up to whole bytes; for Bgra32 at width 640, (32 + 7) / 8 = 4
            // and the stride is 2560, so the buffer holds height × 2560 bytes.
            int stride = width * ((srs.Format.BitsPerPixel + 7) / 8);
            IntPtr ptr = IntPtr.Zero;

            try
            {
                ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(height * stride);
                srs.CopyPixels(new System.Windows.Int32Rect(0, 0, width, height), ptr, height * stride, stride);
                using (var btm = new System.Drawing.Bitmap(width, height, stride, System.Drawing.Imaging.PixelFormat.Format32bppArgb, ptr))
                {
                    // Clone the bitmap so that we can dispose it and
                    // release the unmanaged memory at ptr
                    return new System.Drawing.Bitmap(btm);
                }
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Runs on the video source's thread for each frame. The frame is cloned and converted
        /// before use, and subscribers are called through BeginInvoke so they do not hold up the
        /// stream. Any exception is swallowed, so a failing frame never reaches the source.
        /// </summary>
        private void NewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            try
            {
                BitmapImage bitmapImage;
                using (var frame = (System.Drawing.Bitmap)eventArgs.Frame.Clone())
                    bitmapImage = Bitmap2BitmapImage(frame);
                if (_doCapture)
                {
                    CapturedBitmapImage = bitmapImage;
                    _doCapture = false;

                    if (OnNewSnapshot != null)
                        OnNewSnapshot.BeginInvoke(this, CapturedBitmapImage, null, null);
                }
                if (OnNewFrame != null)
                    OnNewFrame.BeginInvoke(this, bitmapImage, null, null);
            }
            catch { }
        }
        private void PlayingFinished(object sender, ReasonToFinishPlaying eventArgs)
        {
        }
        /// <summary>
        /// Errors are logged and forwarded only when a subscriber exists; without one they are
        /// dropped.
        /// </summary>
        private void VideSourceError(object sender, VideoSourceErrorEventArgs eventArgs)
        {
            if (OnVideoError != null)
            {
                System.Console.WriteLine("Error:" + eventArgs.Description);
                OnVideoError.Invoke(this, eventArgs);
            }
        }
        /// <summary>
        /// Receives the DirectShow snapshots enabled in Connect, replaces CapturedBitmapImage and
        /// clears any pending Capture request before notifying OnNewSnapshot asynchronously.
        /// </summary>
        private void SnapshotFrame(object sender, NewFrameEventArgs eventArgs)
        {
            using (var frame = (System.Drawing.Bitmap)eventArgs.Frame.Clone())
                CapturedBitmapImage = Bitmap2BitmapImage(frame);
            _doCapture = false;

            if (OnNewSnapshot != null)
                OnNewSnapshot.BeginInvoke(this, CapturedBitmapImage, null, null);
        }
    }

}
