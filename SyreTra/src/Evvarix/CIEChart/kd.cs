using System.Drawing;

namespace Evvarix.CIEChart
{
    public struct kd
    {
        public float k;     // steepness
        public float d;     // Offset on Y axis

        public kd(PointF p1, PointF p2)
        {
            this.k = (float)(p2.Y - p1.Y) / (float)(p2.X - p1.X);
            this.d = (float)p2.Y - (this.k * (float)p2.X);
        }

        // Halfway Constructor
        public kd(PointF p1, float k1)
        {
            float ktmp;
            ktmp = 1.0f / k1;                                          // invert the steepness

            this.k = ktmp;

            this.d = (float)p1.X - (this.k * (float)p1.Y);
        }
    }
}
