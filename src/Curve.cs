using System;

namespace ShamrockSaver
{
    /// <summary>
    /// A closed curve through samples in the plane, joined by straight lines, the last back to
    /// the first, scaled and set at a fixed height.
    /// </summary>
    sealed class Curve
    {
        readonly float[] xy;                    // x and y of each sample in turn
        readonly float scale, z;

        public Curve(float[] xy, float scale, float z) { this.xy = xy; this.scale = scale; this.z = z; }

        // the point a fraction u of the way round from the first sample; u wraps
        public V3 At(float u)
        {
            int n = xy.Length / 2;
            float f = (u - (float)Math.Floor(u)) * n;
            int i = (int)f % n, j = (i + 1) % n;
            float k = f - (int)f;
            return new V3((xy[2 * i] + (xy[2 * j] - xy[2 * i]) * k) * scale,
                          (xy[2 * i + 1] + (xy[2 * j + 1] - xy[2 * i + 1]) * k) * scale, z);
        }
    }
}
