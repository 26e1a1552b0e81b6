using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace SyreTra
{
    #region Enums
    /// <summary>
    /// The company whose branding (icon, brushes, logo) the app shows; stored by name in [SyreTra] Company.
    /// </summary>
    public enum CompanyType { Unknown, Evvarix, Rendavex }

    /// <summary>
    /// The mode the tray app starts in: CCT and RGB show the main window, EXPERT the CIE chart.
    /// </summary>
    public enum SyreTraMode { NONE, CCT, RGB, EXPERT }

    /// <summary>
    /// The kind of camera an image-capture task uses; NONE (0) marks a task without camera.
    /// </summary>
    public enum CameraType { NONE = 0, USB, IP }

    /// <summary>
    /// How a capture area is measured. The values are the Tags of the shape menu in ImagePreview.xaml;
    /// the rectangle averages its pixels, so RECT and AVERAGE are one value.
    /// </summary>
    public enum CaptureAlgorithm { RECT = 0, AVERAGE = 0, CIRCLE = 1, ELLIPSE = 2, POINT = 3 }

    /// <summary>
    /// The source of a video device: a DirectShow camera, or an IP camera's MJPEG or JPEG stream.
    /// </summary>
    public enum VideoDeviceType { DIRECTSHOW, MJPEG, JPEG }

    /// <summary>
    /// The command for the conveyor that the scanner relay task drives.
    /// </summary>
    public enum ConveyorCommand { STOP, START }
    #endregion

    #region Delegates
    /// <summary>
    /// A new frame of a video device.
    /// </summary>
    public delegate void OnNewFrameDelegate(object sender, BitmapImage image);

    /// <summary>
    /// An image-capture task has measured one of its areas.
    /// </summary>
    public delegate void OnNewImageCapturedDelegate(object sender, ImageCaptureGroupData data);

    /// <summary>
    /// A snapshot was saved to the given file.
    /// </summary>
    public delegate void OnNewImageDelegate(object sender, string pathToImage);

    /// <summary>
    /// The scanner sent a code, with its line ending trimmed.
    /// </summary>
    public delegate void OnNewScannerDataDelegate(object sender, string scannedData);
    #endregion

    #region NativeMethods
    /// <summary>
    /// Calls into the Windows API.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// Tells Windows whether the system or display must stay awake; returns the previous state, 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint SetThreadExecutionState(uint esFlags);
    }
    #endregion
}
