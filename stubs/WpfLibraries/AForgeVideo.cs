// Stands in for AForge.Video and AForge.Video.DirectShow (AForge.NET video sources) and for the cameras behind them.
// Own code, written from the app's callers (ImageCaptureDevices, ImageCaptureTaskBase, ImageCaptureViewModel,
// SelectVideoDevice). There is no camera here: each source delivers, on its own thread at [Camera] FrameRate, the image
// file named by [Camera] Image, or without one a plain [Camera] Color of Width x Height (an image that cannot be read
// is a VideoSourceError); the DirectShow device list is [Camera] Devices (names separated by ';').
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

namespace AForge.Video
{
    /// <summary>Arguments of <see cref="IVideoSource.NewFrame"/>; the frame is valid only during the handler.</summary>
    public class NewFrameEventArgs : EventArgs
    {
        /// <summary>Creates the arguments.</summary>
        public NewFrameEventArgs(Bitmap frame) { Frame = frame; }
        /// <summary>The frame.</summary>
        public Bitmap Frame { get; }
    }

    /// <summary>Handler of a new frame.</summary>
    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

    /// <summary>Arguments of <see cref="IVideoSource.VideoSourceError"/>.</summary>
    public class VideoSourceErrorEventArgs : EventArgs
    {
        /// <summary>Creates the arguments.</summary>
        public VideoSourceErrorEventArgs(string description) { Description = description; }
        /// <summary>What went wrong.</summary>
        public string Description { get; }
    }

    /// <summary>Handler of a video source error.</summary>
    public delegate void VideoSourceErrorEventHandler(object sender, VideoSourceErrorEventArgs eventArgs);

    /// <summary>Why a video source stopped.</summary>
    public enum ReasonToFinishPlaying { StoppedByUser, VideoSourceError }

    /// <summary>Handler of the end of playing.</summary>
    public delegate void PlayingFinishedEventHandler(object sender, ReasonToFinishPlaying reason);

    /// <summary>A source of video frames.</summary>
    public interface IVideoSource
    {
        /// <summary>Raised on the capture thread for every frame.</summary>
        event NewFrameEventHandler NewFrame;
        /// <summary>Raised on the capture thread when the source fails.</summary>
        event VideoSourceErrorEventHandler VideoSourceError;
        /// <summary>Raised when the capture thread ends.</summary>
        event PlayingFinishedEventHandler PlayingFinished;
        /// <summary>True while the capture thread runs.</summary>
        bool IsRunning { get; }
        /// <summary>Starts the capture thread.</summary>
        void Start();
        /// <summary>Asks the capture thread to stop, without waiting.</summary>
        void SignalToStop();
        /// <summary>Waits until the capture thread has ended.</summary>
        void WaitForStop();
    }

    /// <summary>
    /// The common stand-in camera: a thread that delivers the configured frame at the configured frame rate.
    /// </summary>
    public abstract class StandInVideoSource : IVideoSource
    {
        private Thread _thread;
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);

        /// <summary>The device moniker, stream URL or address the source was created with.</summary>
        public string Source { get; }

        /// <summary>Creates a source for <paramref name="source"/>.</summary>
        protected StandInVideoSource(string source) { Source = source; }

        /// <inheritdoc/>
        public event NewFrameEventHandler NewFrame;
        /// <inheritdoc/>
        public event VideoSourceErrorEventHandler VideoSourceError;
        /// <inheritdoc/>
        public event PlayingFinishedEventHandler PlayingFinished;

        /// <inheritdoc/>
        public bool IsRunning => _thread != null && _thread.IsAlive;

        /// <inheritdoc/>
        public void Start()
        {
            if (IsRunning)
                return;
            _stop.Reset();
            _thread = new Thread(Run) { IsBackground = true, Name = "Video source " + Source };
            _thread.Start();
        }

        /// <inheritdoc/>
        public void SignalToStop() => _stop.Set();

        /// <inheritdoc/>
        public void WaitForStop() => _thread?.Join();

        private void Run()
        {
            Bitmap frame;
            int rate;
            try
            {
                var settings = Evvarix.Helpers.Settings.GetInstance();
                string image = settings.Read<string>("Camera", "Image", "");
                rate = Math.Max(1, settings.Read<int>("Camera", "FrameRate", 10));
                // A camera delivers 24-bit RGB at 96 dpi, so a picture file is redrawn into such a frame.
                using (Image picture = image.Length > 0 ? Image.FromFile(image) : null)
                {
                    frame = new Bitmap(picture?.Width ?? Math.Max(1, settings.Read<int>("Camera", "Width", 640)), picture?.Height ?? Math.Max(1, settings.Read<int>("Camera", "Height", 480)), PixelFormat.Format24bppRgb);
                    frame.SetResolution(96, 96);
                    using (Graphics g = Graphics.FromImage(frame))
                        if (picture != null)
                            g.DrawImage(picture, 0, 0, picture.Width, picture.Height);
                        else
                            g.Clear(ColorTranslator.FromHtml(settings.Read<string>("Camera", "Color", "Gray")));
                }
            }
            catch (Exception ex)
            {
                VideoSourceError?.Invoke(this, new VideoSourceErrorEventArgs(ex.Message));
                PlayingFinished?.Invoke(this, ReasonToFinishPlaying.VideoSourceError);
                return;
            }
            using (frame)
            {
                do
                {
                    NewFrame?.Invoke(this, new NewFrameEventArgs(frame));
                }
                while (!_stop.WaitOne(1000 / rate));
            }
            PlayingFinished?.Invoke(this, ReasonToFinishPlaying.StoppedByUser);
        }
    }

    /// <summary>A stand-in MJPEG stream camera.</summary>
    public class MJPEGStream : StandInVideoSource
    {
        /// <summary>Creates the source for a stream URL.</summary>
        public MJPEGStream(string source) : base(source) { }
        /// <summary>The user name for the camera.</summary>
        public string Login { get; set; }
        /// <summary>The password for the camera.</summary>
        public string Password { get; set; }
    }

    /// <summary>A stand-in JPEG snapshot camera.</summary>
    public class JPEGStream : StandInVideoSource
    {
        /// <summary>Creates the source for an address.</summary>
        public JPEGStream(string source) : base(source) { }
        /// <summary>The user name for the camera.</summary>
        public string Login { get; set; }
        /// <summary>The password for the camera.</summary>
        public string Password { get; set; }
    }
}

namespace AForge.Video.DirectShow
{
    using AForge.Video;

    /// <summary>A video input device.</summary>
    public class FilterInfo
    {
        /// <summary>Creates the entry of the device named <paramref name="name"/>.</summary>
        public FilterInfo(string name)
        {
            Name = name;
            MonikerString = @"@device:pnp:\\?\" + name;
        }
        /// <summary>The device name.</summary>
        public string Name { get; }
        /// <summary>The string that identifies the device.</summary>
        public string MonikerString { get; }
    }

    /// <summary>Device categories.</summary>
    public static class FilterCategory
    {
        /// <summary>Video input devices.</summary>
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
    }

    /// <summary>The devices of a category: the names the settings list in [Camera] Devices.</summary>
    public class FilterInfoCollection : CollectionBase
    {
        /// <summary>Lists the devices of <paramref name="category"/>.</summary>
        public FilterInfoCollection(Guid category)
        {
            if (category == FilterCategory.VideoInputDevice)
                foreach (string name in Evvarix.Helpers.Settings.GetInstance().Read<string>("Camera", "Devices", "Camera 1").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    InnerList.Add(new FilterInfo(name.Trim()));
        }
        /// <summary>The device at <paramref name="index"/>.</summary>
        public FilterInfo this[int index] => (FilterInfo)InnerList[index];
    }

    /// <summary>A stand-in local (DirectShow) camera.</summary>
    public class VideoCaptureDevice : StandInVideoSource
    {
        /// <summary>Creates the source for a device moniker.</summary>
        public VideoCaptureDevice(string deviceMoniker) : base(deviceMoniker) { }
        /// <summary>Whether snapshots are provided; they come only on a trigger, which the app never sends.</summary>
        public bool ProvideSnapshots { get; set; }
#pragma warning disable CS0067
        /// <summary>Raised for a triggered snapshot (never, as nothing triggers one).</summary>
        public event NewFrameEventHandler SnapshotFrame;
#pragma warning restore CS0067
    }
}
