// Stands in for the maker's helper library: the daytime colour-temperature cycle. The CCT follows the
// elevation of the sun: 2000 K below civil twilight (-6°), rising to 3000 K at the horizon and to
// 6500 K at 60° and above. Local clock time (less one hour in daylight saving time) is taken as solar time.
using System;
using System.Threading;

namespace Evvarix.Helpers
{
    #region Types
    /// <summary>
    /// How the daytime cycle finds the sun: <see cref="base2000"/> is a fixed standard day (the sun of
    /// the equator at the equinox, on every date and everywhere); <see cref="Luminer"/> is the sun of the
    /// date at <see cref="DaytimeCCT.latitude"/>.
    /// </summary>
    public enum DTAlgorithm { base2000, Luminer }

    /// <summary>
    /// A special moment of the day reported with a new CCT.
    /// </summary>
    public enum DaySpecialEvent { NONE, CIVILTWILIGHT_BEGIN, CIVILTWILIGHT_END }

    /// <summary>
    /// Receives the cycle's colour temperature at <paramref name="ActualTime"/> (simulated time in time-lapse).
    /// </summary>
    public delegate void OnNewCCTDelegate(object sender, int NewCCT, DateTime ActualTime, DaySpecialEvent dayEvent);
    #endregion

    /// <summary>
    /// Timer-driven daytime cycle: while enabled, it hands every change of the colour temperature and the
    /// civil twilight events to <see cref="OnNewCCT"/>, from a timer thread.
    /// </summary>
    public class DaytimeCCT : IDisposable
    {
        #region Fields
        private const double CivilTwilight = -6, FullDay = 60;
        private static readonly TimeSpan RealPeriod = TimeSpan.FromMinutes(1), LapsePeriod = TimeSpan.FromMilliseconds(100), LapseStep = TimeSpan.FromMinutes(1);
        private readonly object _sync = new object();
        private Timer _timer;
        private DateTime _lapseTime;
        private double _lastElevation;
        private int _lastCCT;

        /// <summary>
        /// Called with each new CCT (event NONE) and at civil twilight begin and end.
        /// </summary>
        public OnNewCCTDelegate OnNewCCT;
        #endregion

        #region Properties
        /// <summary>True while the cycle runs in real time.</summary>
        public bool IsEnabled { get; private set; }

        /// <summary>True while the cycle runs in time-lapse (one simulated minute every 100 ms).</summary>
        public bool IsTimeLapse { get; private set; }

        /// <summary>Latitude in degrees (north positive), used by <see cref="DTAlgorithm.Luminer"/>.</summary>
        public double latitude { get; set; }

        /// <summary>The algorithm; <see cref="DTAlgorithm.base2000"/> by default.</summary>
        public DTAlgorithm algorithm { get; set; }

        private DateTime Now => IsTimeLapse ? _lapseTime : DateTime.Now;
        #endregion

        #region Construction
        /// <summary>
        /// Creates a stopped cycle.
        /// </summary>
        public DaytimeCCT() { _timer = new Timer(Tick); }

        /// <summary>
        /// Stops the timer.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                IsEnabled = IsTimeLapse = false;
                _timer?.Dispose();
                _timer = null;
            }
        }
        #endregion

        #region Control
        /// <summary>
        /// Starts (real time, or time-lapse from <paramref name="start"/>, default now) or stops the
        /// cycle. The first callback comes one period later.
        /// </summary>
        public void Enable(bool enable, bool timeLapse, DateTime? start = null)
        {
            lock (_sync)
            {
                IsEnabled = enable && !timeLapse;
                IsTimeLapse = enable && timeLapse;
                _lapseTime = start ?? DateTime.Now;
                _lastElevation = Elevation(Now);
                _lastCCT = CCTAt(_lastElevation);
                _timer?.Change(enable ? Period : Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
        }

        private TimeSpan Period => IsTimeLapse ? LapsePeriod : RealPeriod;

        private void Tick(object state)
        {
            int cct;
            DateTime now;
            DaySpecialEvent dayEvent = DaySpecialEvent.NONE;
            bool changed;
            lock (_sync)
            {
                if (!IsEnabled && !IsTimeLapse)
                    return;
                if (IsTimeLapse)
                    _lapseTime += LapseStep;
                now = Now;
                double h = Elevation(now);
                if (_lastElevation < CivilTwilight && h >= CivilTwilight)
                    dayEvent = DaySpecialEvent.CIVILTWILIGHT_BEGIN;
                else if (_lastElevation >= CivilTwilight && h < CivilTwilight)
                    dayEvent = DaySpecialEvent.CIVILTWILIGHT_END;
                cct = CCTAt(h);
                changed = cct != _lastCCT;
                _lastElevation = h;
                _lastCCT = cct;
            }
            try
            {
                if (changed)
                    OnNewCCT?.Invoke(this, cct, now, DaySpecialEvent.NONE);
                if (dayEvent != DaySpecialEvent.NONE)
                    OnNewCCT?.Invoke(this, cct, now, dayEvent);
            }
            catch (Exception ex)
            {
                Logger.GetInstance().Error($"DaytimeCCT: {ex}");
            }
            lock (_sync)
                if (IsEnabled || IsTimeLapse)
                    _timer?.Change(Period, Timeout.InfiniteTimeSpan);
        }
        #endregion

        #region Values
        /// <summary>
        /// The colour temperature in K for the cycle's current time (simulated time in time-lapse).
        /// </summary>
        public int getCCT()
        {
            lock (_sync)
                return CCTAt(Elevation(Now));
        }

        /// <summary>
        /// Two colour temperatures and dim levels (0..1) for the current time: [0] direct light (the
        /// cycle's CCT, dimmed with the sun's height), [1] indirect sky light (bluer, dimmed with twilight).
        /// </summary>
        public void getDirectIndirect(ref int[] cct, ref double[] dim)
        {
            double h;
            lock (_sync)
                h = Elevation(Now);
            if (cct == null || cct.Length < 2) cct = new int[2];
            if (dim == null || dim.Length < 2) dim = new double[2];
            cct[0] = CCTAt(h);
            cct[1] = (int)Math.Min(10000, 2000 + (cct[0] - 2000) * 1.75);
            dim[0] = Math.Max(0, Math.Min(1, Math.Sin(Rad(h)) / Math.Sin(Rad(FullDay))));
            dim[1] = Math.Max(0, Math.Min(1, (h - CivilTwilight) / (2 * -CivilTwilight)));
        }

        private static double Rad(double degrees) => degrees * Math.PI / 180;

        /// <summary>
        /// Sun elevation in degrees at the local time <paramref name="t"/>.
        /// </summary>
        private double Elevation(DateTime t)
        {
            bool real = algorithm == DTAlgorithm.Luminer;
            double lat = Rad(real ? latitude : 0);
            double decl = real ? Rad(23.44 * Math.Sin(2 * Math.PI * (284 + t.DayOfYear) / 365)) : 0;
            double hours = t.TimeOfDay.TotalHours - (TimeZoneInfo.Local.IsDaylightSavingTime(t) ? 1 : 0);
            double sinH = Math.Sin(lat) * Math.Sin(decl) + Math.Cos(lat) * Math.Cos(decl) * Math.Cos(Rad(15 * (hours - 12)));
            return Math.Asin(Math.Max(-1, Math.Min(1, sinH))) * 180 / Math.PI;
        }

        private static int CCTAt(double h)
        {
            if (h < CivilTwilight)
                return 2000;
            if (h < 0)
                return (int)Math.Round(2000 + 1000 * (h - CivilTwilight) / -CivilTwilight);
            return (int)Math.Round(3000 + 3500 * Math.Min(1, Math.Sin(Rad(h)) / Math.Sin(Rad(FullDay))));
        }
        #endregion
    }
}
