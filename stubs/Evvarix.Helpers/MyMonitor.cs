// Stands in for the maker's helper library: tints the screen to a colour temperature through the
// display gamma ramp (gdi32 Get/SetDeviceGammaRamp; Windows only, a no-op elsewhere).
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Evvarix.Helpers
{
    /// <summary>
    /// Follows the daylight CCT with the monitor's gamma ramp and restores the original ramp.
    /// </summary>
    public static class MyMonitor
    {
        #region Native
        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        private static extern bool GetDeviceGammaRamp(IntPtr hDC, [Out] ushort[] ramp);

        [DllImport("gdi32.dll")]
        private static extern bool SetDeviceGammaRamp(IntPtr hDC, [In] ushort[] ramp);
        #endregion

        #region Fields
        private static readonly object _sync = new object();
        private static readonly ushort[] _original = new ushort[3 * 256];
        #endregion

        #region Members
        /// <summary>
        /// True while the screen's original gamma ramp is saved and replaced.
        /// </summary>
        public static bool isActive { get; private set; }

        /// <summary>
        /// True when the f.lux tool runs (it would fight over the gamma ramp).
        /// </summary>
        public static bool isfluxRunning()
        {
            try { return Process.GetProcessesByName("flux").Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Scales the red, green and blue ramps to the white of a Planckian radiator at <paramref name="cct"/> K.
        /// </summary>
        public static void SetCCTBrightness(int cct)
        {
            RGB white = Photometric.xy2RGB(Photometric.CCT2xy(cct), RGBWorkingSpace.sRGB);
            double[] factor = { white.R / 255.0, white.G / 255.0, white.B / 255.0 };
            ushort[] ramp = new ushort[3 * 256];
            for (int c = 0; c < 3; c++)
                for (int i = 0; i < 256; i++)
                    ramp[c * 256 + i] = (ushort)Math.Min(65535, i * 257 * factor[c]);
            lock (_sync)
                WithScreen(dc =>
                {
                    if (!isActive)
                        isActive = GetDeviceGammaRamp(dc, _original);
                    if (isActive)
                        SetDeviceGammaRamp(dc, ramp);
                });
        }

        /// <summary>
        /// Puts the original gamma ramp back.
        /// </summary>
        public static void Restore()
        {
            lock (_sync)
                WithScreen(dc =>
                {
                    if (isActive && SetDeviceGammaRamp(dc, _original))
                        isActive = false;
                });
        }

        private static void WithScreen(Action<IntPtr> action)
        {
            try
            {
                IntPtr dc = GetDC(IntPtr.Zero);
                try { action(dc); }
                finally { ReleaseDC(IntPtr.Zero, dc); }
            }
            catch (Exception ex)
            {
                Logger.GetInstance().Error($"MyMonitor: {ex.Message}");
            }
        }
        #endregion
    }
}
