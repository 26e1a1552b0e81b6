/*
 * Stores a straight line as slope k and offset d, so y = k·x + d; for example, points (0,1) and
 * (2,5) give k = 2 and d = 1.
 */
using System.Drawing;

namespace Evvarix.CIEChart
{
    public struct kd
    {
        public float k;     // steepness
        public float d;     // Offset on Y axis

        public kd(PointF p1, PointF p2)
        {
            this.k = (p2.Y - p1.Y) / (p2.X - p1.X);
            this.d = p2.Y - (this.k * p2.X);
        }

        // Halfway Constructor
        public kd(PointF p1, float k1)
        {
            this.k = 1.0f / k1;                                        // invert the steepness

            // With X and Y swapped, d places p1 on x = k·y + d; a k1 of zero makes k infinite
            // under float arithmetic.
            this.d = p1.X - (this.k * p1.Y);
        }
    }
}
