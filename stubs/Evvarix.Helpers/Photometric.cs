// Stands in for the maker's helper library: colour types and colour maths (CIE 1931 2° observer):
// Planckian locus by the cubic spline of Kim et al., CCT and Duv from xy by a nearest-point search on
// that locus in the CIE 1960 uv plane (Duv signed as in ANSI C78.377), sRGB (IEC 61966-2-1) <-> XYZ <-> xy.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Evvarix.Helpers
{
    #region Colour types
    /// <summary>
    /// CIE 1931 chromaticity coordinates (x, y), each in 0..1.
    /// </summary>
    [TypeConverter(typeof(CIECoordsConverter))]
    public class CIECoords
    {
        /// <summary>Creates (0, 0).</summary>
        public CIECoords() { }

        /// <summary>Creates the chromaticity (x, y).</summary>
        public CIECoords(double x, double y) { this.x = x; this.y = y; }

        /// <summary>CIE 1931 x.</summary>
        public double x { get; set; }

        /// <summary>CIE 1931 y.</summary>
        public double y { get; set; }

        /// <inheritdoc/>
        public override string ToString() => FormattableString.Invariant($"({x:0.0000}, {y:0.0000})");
    }

    /// <summary>
    /// Correlated colour temperature in kelvin (NaN when there is none) and the signed distance Duv
    /// from the Planckian locus in the CIE 1960 uv plane (positive above the locus).
    /// </summary>
    public struct CCTDuv
    {
        /// <summary>Correlated colour temperature in K, or NaN.</summary>
        public double CCT { get; set; }

        /// <summary>Signed distance from the Planckian locus.</summary>
        public double duv { get; set; }
    }

    /// <summary>
    /// A gamma-encoded colour of 8 bits per channel; R/G/B and r/g/b name the same channels.
    /// </summary>
    [TypeConverter(typeof(RGBConverter))]
    public class RGB
    {
        /// <summary>Creates black.</summary>
        public RGB() { }

        /// <summary>Creates the colour (r, g, b).</summary>
        public RGB(byte r, byte g, byte b) { R = r; G = g; B = b; }

        /// <summary>Red.</summary>
        public byte R { get; set; }
        /// <summary>Green.</summary>
        public byte G { get; set; }
        /// <summary>Blue.</summary>
        public byte B { get; set; }
        /// <summary>Red (same channel as R).</summary>
        public byte r { get => R; set => R = value; }
        /// <summary>Green (same channel as G).</summary>
        public byte g { get => G; set => G = value; }
        /// <summary>Blue (same channel as B).</summary>
        public byte b { get => B; set => B = value; }
    }

    /// <summary>Reads and writes a <see cref="CIECoords"/> as the text "x,y" (e.g. "0.3127,0.3290"), so editors can set it.</summary>
    public class CIECoordsConverter : TypeConverter
    {
        /// <inheritdoc/>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        /// <inheritdoc/>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (!(value is string s))
                return base.ConvertFrom(context, culture, value);
            double[] v = s.Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            if (v.Length != 2)
                throw new FormatException("x,y expected");
            return new CIECoords(v[0], v[1]);
        }

        /// <inheritdoc/>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) =>
            destinationType == typeof(string) && value is CIECoords c ? FormattableString.Invariant($"{c.x:0.0000},{c.y:0.0000}") : base.ConvertTo(context, culture, value, destinationType);
    }

    /// <summary>Reads and writes an <see cref="RGB"/> as the text "r,g,b" (e.g. "255,0,0"), so editors can set it.</summary>
    public class RGBConverter : TypeConverter
    {
        /// <inheritdoc/>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        /// <inheritdoc/>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (!(value is string s))
                return base.ConvertFrom(context, culture, value);
            byte[] v = s.Split(',').Select(p => byte.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            if (v.Length != 3)
                throw new FormatException("r,g,b expected");
            return new RGB(v[0], v[1], v[2]);
        }

        /// <inheritdoc/>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) =>
            destinationType == typeof(string) && value is RGB c ? $"{c.R},{c.G},{c.B}" : base.ConvertTo(context, culture, value, destinationType);
    }

    /// <summary>
    /// Standard observer; all three names denote the CIE 1931 2° observer.
    /// </summary>
    public enum Observer { OBSERVER2, e2Function, D2 }

    /// <summary>
    /// RGB working space of an <see cref="RGB"/> value.
    /// </summary>
    public enum RGBWorkingSpace { sRGB }
    #endregion

    /// <summary>
    /// Colour conversions: Planckian locus, CCT/Duv, sRGB and chromaticity.
    /// </summary>
    public static class Photometric
    {
        #region Fields
        /// <summary>Range of the locus spline in K.</summary>
        private const double MinCCT = 1667, MaxCCT = 25000;
        private const double MiredStep = 2;
        private static double[] _u, _v;
        // sRGB (D65) linear RGB -> XYZ, rows X, Y, Z; and its inverse.
        private static readonly double[] ToXYZ = { 0.4124564, 0.3575761, 0.1804375, 0.2126729, 0.7151522, 0.0721750, 0.0193339, 0.1191920, 0.9503041 };
        private static readonly double[] FromXYZ = { 3.2404542, -1.5371385, -0.4985314, -0.9692660, 1.8760108, 0.0415560, 0.0556434, -0.2040259, 1.0572252 };
        #endregion

        #region Planckian locus
        /// <summary>
        /// Builds the table of the Planckian locus (uv every 2 mired from 25000 K to 1667 K).
        /// </summary>
        public static void Init()
        {
            if (_u != null)
                return;
            int n = (int)((1e6 / MinCCT - 1e6 / MaxCCT) / MiredStep) + 1;
            double[] u = new double[n], v = new double[n];
            for (int i = 0; i < n; i++)
                LocusUV(1e6 / (1e6 / MaxCCT + i * MiredStep), out u[i], out v[i]);
            _v = v;
            _u = u;
        }

        /// <summary>
        /// Chromaticity of a Planckian radiator at <paramref name="cct"/> K (Kim et al. cubic spline;
        /// a temperature outside 1667..25000 K is clamped to the range, NaN gives NaN).
        /// </summary>
        public static CIECoords CCT2xy(double cct, Observer observer = Observer.OBSERVER2)
        {
            double t = Math.Max(MinCCT, Math.Min(MaxCCT, cct)), t2 = t * t, t3 = t2 * t;
            double x = t <= 4000
                ? -0.2661239e9 / t3 - 0.2343589e6 / t2 + 0.8776956e3 / t + 0.179910
                : -3.0258469e9 / t3 + 2.1070379e6 / t2 + 0.2226347e3 / t + 0.240390;
            double y = t <= 2222 ? Cubic(x, -1.1063814, -1.34811020, 2.18555832, -0.20219683)
                : t <= 4000 ? Cubic(x, -0.9549476, -1.37418593, 2.09137015, -0.16748867)
                : Cubic(x, 3.0817580, -5.87338670, 3.75112997, -0.37001483);
            return new CIECoords(x, y);
        }

        private static double Cubic(double x, double a, double b, double c, double d) => ((a * x + b) * x + c) * x + d;

        private static void UV(double x, double y, out double u, out double v)
        {
            double d = -2 * x + 12 * y + 3;
            u = 4 * x / d;
            v = 6 * y / d;
        }

        private static void LocusUV(double cct, out double u, out double v)
        {
            CIECoords c = CCT2xy(cct);
            UV(c.x, c.y, out u, out v);
        }

        private static double Distance(double mired, double u, double v)
        {
            LocusUV(1e6 / mired, out double lu, out double lv);
            return Math.Sqrt((u - lu) * (u - lu) + (v - lv) * (v - lv));
        }

        /// <summary>
        /// Correlated colour temperature and Duv of a chromaticity: the nearest point of the Planckian
        /// locus in the CIE 1960 uv plane. CCT is NaN when the nearest point is an end of the locus
        /// range, or when |Duv| exceeds 0.05 (the CIE limit), or 0.02 when <paramref name="strict"/>
        /// (near-white points only).
        /// </summary>
        public static CCTDuv xy2CCTDuv(CIECoords xy, Observer observer, bool strict = false)
        {
            Init();
            CCTDuv result = new CCTDuv { CCT = double.NaN, duv = double.NaN };
            if (xy == null || double.IsNaN(xy.x) || double.IsNaN(xy.y) || -2 * xy.x + 12 * xy.y + 3 <= 0)
                return result;
            UV(xy.x, xy.y, out double u, out double v);
            int best = 0;
            double bestDist = double.MaxValue;
            for (int i = 0; i < _u.Length; i++)
            {
                double d = (u - _u[i]) * (u - _u[i]) + (v - _v[i]) * (v - _v[i]);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            if (best == 0 || best == _u.Length - 1)
                return result;
            // Golden-section search between the neighbours of the nearest table point.
            double a = 1e6 / MaxCCT + (best - 1) * MiredStep, b = a + 2 * MiredStep, r = (Math.Sqrt(5) - 1) / 2;
            for (int k = 0; k < 40; k++)
            {
                double c = b - r * (b - a), e = a + r * (b - a);
                if (Distance(c, u, v) < Distance(e, u, v)) b = e; else a = c;
            }
            double mired = (a + b) / 2;
            LocusUV(1e6 / mired, out double lu, out double lv);
            result.duv = (v < lv ? -1 : 1) * Distance(mired, u, v);
            if (Math.Abs(result.duv) <= (strict ? 0.02 : 0.05))
                result.CCT = 1e6 / mired;
            return result;
        }
        #endregion

        #region RGB
        /// <summary>
        /// Chromaticity of a gamma-encoded RGB colour (sRGB to linear to XYZ to xy); black gives the
        /// white point of the working space.
        /// </summary>
        public static CIECoords RGB2xy(RGB rgb, RGBWorkingSpace ws)
        {
            double[] lin = { Decode(rgb.R), Decode(rgb.G), Decode(rgb.B) }, xyz = new double[3];
            if (lin[0] + lin[1] + lin[2] == 0)
                lin[0] = lin[1] = lin[2] = 1;
            for (int i = 0; i < 3; i++)
                xyz[i] = ToXYZ[3 * i] * lin[0] + ToXYZ[3 * i + 1] * lin[1] + ToXYZ[3 * i + 2] * lin[2];
            double sum = xyz[0] + xyz[1] + xyz[2];
            return new CIECoords(xyz[0] / sum, xyz[1] / sum);
        }

        /// <summary>
        /// The brightest gamma-encoded RGB colour of the chromaticity <paramref name="xy"/>; channels
        /// that the working space cannot show are clipped to 0.
        /// </summary>
        public static RGB xy2RGB(CIECoords xy, RGBWorkingSpace ws)
        {
            double[] xyz = { xy.x / xy.y, 1, (1 - xy.x - xy.y) / xy.y }, lin = new double[3];
            for (int i = 0; i < 3; i++)
                lin[i] = Math.Max(0, FromXYZ[3 * i] * xyz[0] + FromXYZ[3 * i + 1] * xyz[1] + FromXYZ[3 * i + 2] * xyz[2]);
            double max = Math.Max(lin[0], Math.Max(lin[1], lin[2]));
            if (double.IsNaN(max) || max <= 0)
                return new RGB();
            return new RGB(Encode(lin[0] / max), Encode(lin[1] / max), Encode(lin[2] / max));
        }

        private static double Decode(byte c)
        {
            double s = c / 255.0;
            return s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }

        private static byte Encode(double c) => (byte)Math.Round(255 * (c <= 0.0031308 ? 12.92 * c : 1.055 * Math.Pow(c, 1 / 2.4) - 0.055));
        #endregion
    }
}
