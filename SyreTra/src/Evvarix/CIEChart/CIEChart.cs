using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Evvarix.Helpers;
using PointF = System.Drawing.PointF;

namespace Evvarix.CIEChart
{
    /// <summary>
    /// Draws the CIE 1931 xy chromaticity chart on a canvas: the spectral locus, the Planckian locus,
    /// the lamp's colour triangle and a marker for the chosen point. One canvas pixel is 1/Scale of
    /// x or y; x=0 lies at OffsetX, y=0 at OffsetY.
    /// </summary>
    public static class CIEChart
    {
        #region Constants
        const double Scale = 420, OffsetX = 40, OffsetY = 390;

        /// <summary>
        /// The lamp's primaries red, green and blue; the app sends RGB as sRGB, so these are the sRGB primaries.
        /// </summary>
        static readonly CIECoords[] Primaries = new[] { new RGB(255, 0, 0), new RGB(0, 255, 0), new RGB(0, 0, 255) }
            .Select(c => Photometric.RGB2xy(c, RGBWorkingSpace.sRGB)).ToArray();
        #endregion

        #region Properties
        /// <summary>
        /// The point last set, after it was moved into the lamp's triangle.
        /// </summary>
        public static CIECoords ActualCie { get; private set; } = new CIECoords(0.3333, 0.3333);
        #endregion

        #region Drawing
        /// <summary>
        /// Draws the spectral locus (380-700 nm, from an analytic fit of the CIE 1931 2° colour-matching
        /// functions) and the Planckian locus from 1500 K to 20000 K.
        /// </summary>
        public static void DrawPlanck(Canvas c)
        {
            var spectral = new Polygon { Stroke = Brushes.Black, StrokeThickness = 1 };
            for (double l = 380; l <= 700; l += 5)
            {
                double x = Cmf(l, 1.056, 599.8, 37.9, 31.0) + Cmf(l, 0.362, 442.0, 16.0, 26.7) + Cmf(l, -0.065, 501.1, 20.4, 26.2);
                double y = Cmf(l, 0.821, 568.8, 46.9, 40.5) + Cmf(l, 0.286, 530.9, 16.3, 31.1);
                double z = Cmf(l, 1.217, 437.0, 11.8, 36.0) + Cmf(l, 0.681, 459.0, 26.0, 13.8);
                spectral.Points.Add(ToPixel(new CIECoords(x / (x + y + z), y / (x + y + z))));
            }
            c.Children.Add(spectral);

            var planck = new Polyline { Stroke = Brushes.DarkOrange, StrokeThickness = 2 };
            for (double t = 1500; t <= 20000; t *= 1.05)
                planck.Points.Add(ToPixel(Photometric.CCT2xy(t)));
            c.Children.Add(planck);
        }

        /// <summary>
        /// Draws the triangle of the lamp's primaries: the colours it can show.
        /// </summary>
        public static void DrawPILedTriangle(Canvas c)
        {
            c.Children.Add(new Polygon { Stroke = Brushes.Gray, StrokeThickness = 1, Points = new PointCollection(Primaries.Select(ToPixel)) });
        }

        /// <summary>
        /// Moves the marker to xy; a point outside the lamp's triangle goes to the triangle's edge on the
        /// line towards its centre. The result is kept in ActualCie.
        /// </summary>
        public static void SetPoint(Canvas c, CIECoords xy)
        {
            ActualCie = ClampToTriangle(xy);
            c.Children.Remove<Ellipse>();
            Point p = ToPixel(ActualCie);
            var marker = new Ellipse { Width = 10, Height = 10, Stroke = Brushes.Black, StrokeThickness = 2 };
            Canvas.SetLeft(marker, p.X - 5);
            Canvas.SetTop(marker, p.Y - 5);
            c.Children.Add(marker);
        }

        /// <summary>
        /// Moves the marker to the xy of a canvas pixel.
        /// </summary>
        public static void SetPoint(Canvas c, PointF pixel) => SetPoint(c, PixelToXY(pixel));

        /// <summary>
        /// The xy coordinates of a canvas pixel.
        /// </summary>
        public static CIECoords PixelToXY(PointF pixel) => new CIECoords((pixel.X - OffsetX) / Scale, (OffsetY - pixel.Y) / Scale);
        #endregion

        #region Helpers
        static Point ToPixel(CIECoords xy) => new Point(OffsetX + xy.x * Scale, OffsetY - xy.y * Scale);

        /// <summary>
        /// One lobe of a colour-matching function: a Gaussian with a different width on each side of mu.
        /// </summary>
        static double Cmf(double l, double a, double mu, double s1, double s2)
        {
            double t = (l - mu) / (l < mu ? s1 : s2);
            return a * Math.Exp(-0.5 * t * t);
        }

        /// <summary>
        /// Where the line from the triangle's centre to xy leaves the triangle, if it does before xy.
        /// </summary>
        static CIECoords ClampToTriangle(CIECoords xy)
        {
            double cx = Primaries.Average(p => p.x), cy = Primaries.Average(p => p.y), dx = xy.x - cx, dy = xy.y - cy, f = 1;
            for (int i = 0; i < 3; i++)
            {
                CIECoords a = Primaries[i], b = Primaries[(i + 1) % 3];
                double ex = b.x - a.x, ey = b.y - a.y, den = dx * ey - dy * ex;
                if (Math.Abs(den) < 1e-12)
                    continue;
                double t = ((a.x - cx) * ey - (a.y - cy) * ex) / den, u = ((a.x - cx) * dy - (a.y - cy) * dx) / den;
                if (t > 0 && u >= 0 && u <= 1)
                    f = Math.Min(f, t);
            }
            return f < 1 ? new CIECoords(cx + f * dx, cy + f * dy) : xy;
        }
        #endregion
    }
}
