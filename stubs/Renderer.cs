using System;
using System.Text;

namespace ShamrockSaver
{
    // A stand-in for the GPU renderer, which is not part of this source. Instead of drawing
    // each shape with its kind's Mesh it prints the current frame as text, at most about once
    // a second: a character picture of the screen, then the clock, the shape count, the swoop
    // and the palette as three colours.
    sealed class Renderer
    {
        const int COLS = 96, ROWS = 27;
        // a character cell is twice as tall as it is wide
        public readonly float Aspect = COLS / (2f * ROWS);
        // marks for the tint codes 2 (inside the clover), 4 (outside) and 6 (near its edge)
        const string MARKS = " #.+";
        double last = double.NegativeInfinity;

        public void Frame(double t, Pose[] poses, int n, int[] kind, float[] pal, float swoop)
        {
            if (t - last < 1.0) return;
            last = t;
            char[] pic = new string(' ', COLS * ROWS).ToCharArray();
            float[] depth = new float[COLS * ROWS];
            Array.Fill(depth, float.NegativeInfinity);
            for (int i = 0; i < n; i++)
            {
                Pose p = poses[i];
                if (p.S <= 0f || p.P.Z >= Choreo.CAM_D) continue;
                // the camera sits at CAM_D on the z axis looking at the origin, so the plane
                // z = 0 spans x from -Aspect to Aspect and y from -1 to 1
                float f = Choreo.CAM_D / (Choreo.CAM_D - p.P.Z);
                int c = (int)Math.Floor((p.P.X * f / Aspect + 1f) * 0.5f * COLS);
                int r = (int)Math.Floor((1f - p.P.Y * f) * 0.5f * ROWS);
                if (c < 0 || c >= COLS || r < 0 || r >= ROWS || depth[r * COLS + c] > p.P.Z) continue;
                depth[r * COLS + c] = p.P.Z;
                // the tint's whole code, as TintScale reads it, and whether any strength is left
                float code = Choreo.TintScale(p.Tint, 0f);
                pic[r * COLS + c] = code > 0 && p.Tint > code ? MARKS[(int)code / 2] : (char)('0' + kind[i]);
            }
            StringBuilder sb = new StringBuilder();
            for (int r = 0; r < ROWS; r++) sb.Append(pic, r * COLS, COLS).Append('\n');
            sb.AppendFormat("t {0,7:F1} s  shapes {1}  swoop {2:F2}  colours", t, n, swoop);
            for (int k = 0; k < 9; k += 3) sb.AppendFormat(" ({0:F2} {1:F2} {2:F2})", pal[k], pal[k + 1], pal[k + 2]);
            Console.WriteLine(sb.Append('\n').ToString());
        }
    }
}
