using System;

namespace ShamrockSaver
{
    /// <summary>
    /// A rotation as a unit quaternion: X, Y, Z the vector part, W the scalar part.
    /// </summary>
    struct Q
    {
        public float X, Y, Z, W;

        public Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        // no turn at all
        public static readonly Q Id = new Q(0, 0, 0, 1);

        // a turn of angle radians about the axis, which need not be of unit length
        public static Q Axis(V3 axis, float angle)
        {
            V3 v = axis.Norm * (float)Math.Sin(angle / 2);
            return new Q(v.X, v.Y, v.Z, (float)Math.Cos(angle / 2));
        }

        // turns by b and then by a
        public static Q operator *(Q a, Q b)
        {
            return new Q(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                         a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                         a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                         a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }

        // from a at 0 to b at 1 along the shorter arc
        public static Q Slerp(Q a, Q b, float t)
        {
            float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
            // q and -q are the same turn; the one nearer a gives the shorter arc
            if (d < 0) { b = new Q(-b.X, -b.Y, -b.Z, -b.W); d = -d; }
            float ka = 1 - t, kb = t;
            // nearly equal turns are blended along the chord, which the normalising below keeps unit
            if (d < 0.9995f)
            {
                double th = Math.Acos(d), s = Math.Sin(th);
                ka = (float)(Math.Sin((1 - t) * th) / s); kb = (float)(Math.Sin(t * th) / s);
            }
            Q r = new Q(a.X * ka + b.X * kb, a.Y * ka + b.Y * kb, a.Z * ka + b.Z * kb, a.W * ka + b.W * kb);
            float n = (float)Math.Sqrt(r.X * r.X + r.Y * r.Y + r.Z * r.Z + r.W * r.W);
            return new Q(r.X / n, r.Y / n, r.Z / n, r.W / n);
        }
    }
}
