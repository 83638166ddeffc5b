using System;

namespace ShamrockSaver
{
    // The show plan: a deterministic pseudo-random scene direction. The same settings give
    // the same direction. Three scenes play in turn and blend into each other: scene 0 is
    // a rainbow of drifting arcs, scene 1 is seven rings growing outward, and scene 2 is
    // the clover quilt, which lifts onto a looping ribbon and settles back. Every pose is
    // a function of time alone, so a seek or a lost frame never strands a shape.
    sealed class Choreo
    {
        public const float CAM_D      = 3.0f;
        public const int   KINDS      = 10;
        const float        TRANS      = 4.5f;   // both scenes' shapes are simulated while they overlap
        public const float BAR        = 2.4f;
        public float Aspect;
        readonly float dens, sceneLen;
        Pose[] a = new Pose[0], b = new Pose[0];
        public int[] Kind = new int[0];
        static readonly float[] KWEIGHT = { .09f,.10f,.15f,.11f,.14f,.08f,.09f,.08f,.07f,.09f };
        static readonly float[] KSIZE   = { 1.25f,1.05f,.85f,1f,1.05f,1.35f,.95f,.95f,1.1f,.72f };

        public Choreo(float aspect, Settings st)
        {
            Aspect = aspect; dens = st.DensityScale; sceneLen = st.SceneSeconds;
            BuildCurves();
        }

        // --- deterministic pseudo-random ---
        static float Hash(int i, int salt) { double x = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453; return (float)(x - Math.Floor(x)); }
        static float Smooth(float x) { x = Math.Max(0f, Math.Min(1f, x)); return x * x * (3 - 2 * x); }
        static float Sin(double x) { return (float)Math.Sin(x); }
        static float Cos(double x) { return (float)Math.Cos(x); }
        /// <summary>
        /// Unlike the % operator this always returns a value in [0, m) for positive m, so negative
        /// times still land inside the bar or cycle.
        /// </summary>
        static float Mod(float x, float m) { float r = x % m; return r < 0 ? r + m : r; }
        /// <summary>
        /// Zero before the step; after it the rise and exponential decay multiply, peaking shortly
        /// after 0.06 s.
        /// </summary>
        static float Env(float x) { return x < 0f ? 0f : Smooth(x / 0.06f) * (float)Math.Exp(-x / 0.26f); }

        // a beat at the dance's own time: six steps to the bar, a strong pulse on the first,
        // a second accent halfway through and quiet steps between
        public static float Beat(float t)
        {
            // The six steps sit 0.4 s apart within a 2.4 s bar; each adds a pulse that rises over
            // about 0.06 s and decays with a 0.26 s time constant, so tails overlap the next step.
            float u = Mod(t, BAR), step = BAR / 6f;
            float[] dip = { 1.0f, 0.16f, 0.16f, 0.6f, 0.16f, 0.16f };
            float v = 0f;
            for (int s = 0; s < 6; s++) v += dip[s] * Env(u - s * step);
            return v;
        }

        // --- kind drawn by weight ---
        static int PickKind(float h)
        {
            float acc = 0f;
            // The weights sum to 1.0, so a hash in [0, 1) always finds a kind; the fallback only
            // covers rounding at the top end.
            for (int k = 0; k < KINDS; k++) { acc += KWEIGHT[k]; if (h < acc) return k; }
            return KINDS - 1;
        }

        void Ensure(int n)
        {
            if (a.Length >= n) return;
            // Growth at least doubles, so repeated small increases stay amortised; both pose
            // buffers always keep the same length as Kind.
            int m = Math.Max(n, a.Length * 2);
            Array.Resize(ref a, m); Array.Resize(ref b, m);
            int old = Kind.Length; Array.Resize(ref Kind, m);
            // Only new slots are drawn, and from the slot index alone, so a slot keeps its kind
            // across growth.
            for (int i = old; i < m; i++) Kind[i] = PickKind(Hash(i, 1));
            // Rewritten on every growth, since the scene code relies on these two slots.
            Kind[0] = 0;                                 // slot 0 always holds kind 0
            if (m > 1) Kind[1] = 1;                      // slot 1 always holds kind 1
        }

        // which scene plays and how far through it, for any time on the clock, and how far
        // the blend toward the next scene has gone
        public void Timeline(double t, out int scene, out float local, out float blend)
        {
            float len = sceneLen;
            double st = t / len;
            // Scenes cycle 0, 1, 2 by whole scene lengths; for a scene length of 30 s, t = 70
            // gives scene 2 at local 10.
            scene = (int)Math.Floor(st) % 3;
            local = (float)(t - Math.Floor(st) * len);
            // The blend runs only over the last TRANS seconds of a scene, eased from 0 to 1; with
            // 30 s scenes it starts at local 25.5.
            blend = local > len - TRANS ? Smooth((local - (len - TRANS)) / TRANS) : 0f;
        }

        // background and accent colours for any time on the clock, blended across scene changes
        public float[] Palette(double t)
        {
            int sc; float lt, bl;
            Timeline(t, out sc, out lt, out bl);
            float[][] palettes = {
                new[]{0.10f,1.00f,0.25f,1f,0.72f,0.18f,0.010f,0.070f,0.030f},
                new[]{1.00f,0.78f,0.28f,0.40f,1.0f,0.18f,0.010f,0.060f,0.050f},
                new[]{0.05f,0.90f,0.40f,1.00f,0.55f,0.10f,0.020f,0.080f,0.020f}
            };
            // Each palette lerps toward the next scene's nine values with the same blend that
            // moves the shapes, so colour and motion change together.
            float[] p1 = palettes[sc], p2 = palettes[(sc + 1) % 3];
            float[] pal = new float[9];
            for (int i = 0; i < 9; i++) pal[i] = p1[i] + (p2[i] - p1[i]) * bl;
            return pal;
        }

        // --- a four-leaf clover silhouette: radius per angle ---
        // four leaves meeting at a narrow neck, each with a notch in the middle of its tip
        static float LeafR(double th)
        {
            const double H = Math.PI / 2;
            double ph = th - Math.PI / 4;
            // Folds the angle into one quarter, centred on a leaf axis, so all four leaves share
            // the same profile.
            ph -= Math.Floor(ph / H + 0.5) * H;                                    // folded to |ph| ≤ H/2
            // Falls to 0 where two leaves meet; the 0.12 floor below keeps a narrow neck rather
            // than a point.
            double d = Math.Max(0.0, 1.0 - Math.Pow(4.0 * ph / Math.PI, 2.0));
            // The Gaussian dip at the leaf's centre line cuts the notch in the tip, up to 30 %
            // deep.
            return (float)(0.12 + 0.88 * Math.Pow(d, 0.55) * (1.0 - 0.30 * Math.Exp(-Math.Pow(ph * 7.5, 2.0))));
        }

        // the leaf outline sampled as a closed curve, starting at the top
        const float CYC = 19f;                  // one quilt cycle, in seconds
        static Curve clover;

        static void BuildCurves()
        {
            // The curve is static and shared by every instance, so it is built once.
            if (clover != null) return;
            const int SAMPLES = 720;
            float[] p = new float[2 * SAMPLES];
            for (int k = 0; k < SAMPLES; k++)
            {
                // Starting at 90° puts the first sample, and so parameter 0 of the curve, at the
                // top.
                double ang = Math.PI / 2 + k * 2 * Math.PI / SAMPLES;
                double r = LeafR(ang);
                p[2 * k] = (float)(r * Math.Cos(ang)); p[2 * k + 1] = (float)(r * Math.Sin(ang));
            }
            clover = new Curve(p, 0.95f, 0f);
        }

        // 1 when a point lies within the (slightly enlarged) leaf outline or on the curved
        // stem below it; edge tells how far inside it lies
        static int CloverCell(V3 g, float rr, out float edge)
        {
            const float SETDOWN = 0.12f;
            // The outline is lowered a little so the stem below it fits within the same cell test.
            float rx = g.X, ry = g.Y - SETDOWN * rr;
            float ir = (float)Math.Sqrt(rx * rx + ry * ry) / rr;
            float lr = LeafR(Math.Atan2(ry, rx));
            // The 0.08 margin enlarges the outline slightly; edge is positive inside, in units of
            // rr.
            edge = lr + 0.08f - ir;
            if (edge > 0) return 1;
            float yy = -ry / rr;                                                  // distance below the centre
            if (yy > 0.1f && yy < 1.05f)
            {
                // A parabola bending sideways as it goes down gives the stem its curve.
                float mx = 0.1f * yy + 0.28f * yy * yy;                           // midline of the stem
                float ex = Math.Abs(rx / rr - mx);
                if (ex < 0.07f) { edge = 0.07f - ex; return 1; }                  // stem
            }
            return 0;
        }

        // --- scene 0: rainbow. Concentric arcs of shapes around a point below the picture,
        //     each arc drifting along itself at its own speed, with a beat washing out from
        //     a wandering point.
        int SceneRainbow(bool toB, float t)
        {
            float asp = Aspect;
            V3 center = new V3(0.15f * asp * Sin(0.05 * t), -1.3f, 0);
            float step0 = 0.26f * dens, wspacing = 0.3f * dens; float r0 = 0.62f;
            // Enough arcs for the outermost to reach past the far corner of the picture from a
            // centre 1.3 below it.
            int W = (int)Math.Ceiling(((float)Math.Sqrt((asp + 0.3f) * (asp + 0.3f) + 2.45f * 2.45f) - r0) / step0) + 1;
            int[] cum = new int[W + 1];
            // Each arc holds as many shapes as fit at the set spacing over 1.25π of its
            // circumference; cum keeps prefix sums so slot i maps to arc and position.
            for (int w = 0; w < W; w++) cum[w + 1] = cum[w] + (int)Math.Ceiling(Math.PI * 1.25 * (r0 + w * step0) / wspacing);
            int N = cum[W];
            Ensure(N);
            Pose[] dst = toB ? b : a;
            V3 scCenter = new V3(0.7f * asp * Sin(0.09 * t + 1), -0.75f, 0);
            for (int w = 0; w < W; w++)
            {
                int count = cum[w + 1] - cum[w];
                float rad = r0 + w * step0, wlen = count * wspacing / rad;
                float drift = (0.11f + 0.05f * Hash(w, 3)) / rad;
                for (int k = 0; k < count; k++)
                {
                    int i = cum[w] + k;
                    // The angle wraps within the arc's own length and is centred on π/2, so shapes
                    // leaving one end of the arc re-enter at the other.
                    float u = Mod(k * wspacing / rad - t * drift + Hash(w, 5) * wlen, wlen) - (wlen - (float)Math.PI) / 2;
                    float tn = 1 + 0.025f * Sin(t * 0.3 + w * 0.7);
                    float rr = rad * tn + 0.04f * Sin(u * 3 - t * 0.6 + w);
                    V3 ray = new V3(Cos(u), Sin(u), 0);
                    V3 plane = center + ray * rr;
                    float beat = Beat(t - (plane - scCenter).Len * 0.45f);          // a beat washes past on a diagonal
                    plane = plane + new V3(0, 0, 0.14f * beat - 0.05f + 0.05f * Sin(t * 0.5 + i));
                    float th = u - (float)Math.PI / 2;
                    Q ori = Q.Axis(new V3(0, 0, 1), 0.30f * (u - (float)Math.PI / 2)) *
                            Q.Axis(new V3(0, 1, 0), 0.30f * Sin(t * 0.33 + i * 0.9)) *
                            Q.Axis(new V3(1, 0, 0), 0.12f * Cos(t * 0.41 + i) - 0.12f * beat);
                    // Kind 5 skips the sway and tilt and only leans with its place along the arc.
                    if (Kind[i] == 5) ori = Q.Axis(new V3(0, 0, 1), 0.85f * th * 0.5f) * Q.Axis(new V3(1, 0, 0), -0.10f * beat);
                    dst[i].P = plane;
                    dst[i].R = ori;
                    dst[i].S = 0.105f / dens * (1f + 0.12f * beat) * (0.92f + 0.16f * Hash(i, 9));
                    dst[i].Glow = 0.9f * beat; dst[i].Calm = 0.4f;
                }
            }
            return N;
        }

        // --- scene 1: rings. Seven rings of shapes, each bent by the leaf outline, grow
        //     outward from a wandering hub and fade at the far edge. Slots 0 and 1 hold two
        //     larger shapes beside the hub.
        int SceneRings(bool toB, float t)
        {
            float asp = Aspect;
            V3 c0 = new V3(0.18f * asp * Sin(0.07 * t), 0.10f * Sin(0.11 * t + 1), 0);
            const float Rin = 0.42f;
            // The outer radius reaches past the corners for any aspect, so rings are faded out
            // before they leave the picture.
            float Rout = (float)Math.Sqrt(asp * asp + 1f) + 0.25f * asp + 0.35f;
            float rr = Rin + 0.55f * (Rout - Rin);                                  // radius used to count shapes per ring
            // Every ring has the same count, fixed from a radius 55 % of the way out, with at
            // least 8 shapes.
            int M = Math.Max(8, (int)Math.Round(2 * Math.PI * rr / (0.27f * dens)));
            // Two slots for the hub shapes come first, then seven rings of M.
            int N = 2 + 7 * M;
            Ensure(N);
            Pose[] dst = toB ? b : a;
            float beat = Beat(t);
            // slot 0 sits at the hub, slot 1 just beside it
            dst[0].P = c0 + new V3(-0.06f, 0, 0.2f);
            dst[0].R = Q.Axis(new V3(0, 1, 0), 0.28f * Sin(t * 0.4)) * Q.Axis(new V3(1, 0, 0), 0.06f * Sin(t * 0.3));
            dst[0].S = 0.34f * (1f + 0.04f * beat); dst[0].Glow = beat; dst[0].Calm = 1;
            dst[1].P = c0 + new V3(0.3f, -0.22f, 0.32f);
            dst[1].R = Q.Axis(new V3(1, 0, 0), 0.25f) * Q.Axis(new V3(0, 1, 0), 0.4f * Sin(t * 0.25));
            dst[1].S = 0.13f * (1f + 0.06f * beat); dst[1].Glow = 0.6f + beat; dst[1].Calm = 1;
            for (int w = 0; w < 7; w++)
            {
                // The seven rings are spaced evenly through a 16.8 s cycle, so a new ring is born
                // every 2.4 s, one bar.
                float cyc = 16.8f, uu = Mod(t + w * cyc / 7, cyc) / cyc;
                // Counts completed cycles, so each ring gets a fresh phase and turning direction
                // every time it restarts.
                int cycN = (int)Math.Floor((t + w * cyc / 7) / cyc);
                float e = 1 - (float)Math.Pow(1 - uu, 1.6);                          // ease outward
                float cr = Rin + (Rout - Rin) * e;
                float dir = (cycN + w) % 2 == 0 ? 1f : -1f;                          // neighbouring rings turn oppositely
                float phase = Hash(cycN * 7 + w, 7) * 6.283f + dir * 0.07f * t;
                float beatW = Beat(t - 0.25f * cr);                                  // the beat travels outward
                // Size fades in over the first 12 % of a ring's life and out over the last 18 %,
                // so rings appear and vanish without a pop.
                float at = Smooth(uu / 0.12f) * (1f - Smooth((uu - 0.82f) / 0.18f));
                for (int k = 0; k < M; k++)
                {
                    int i = 2 + w * M + k;
                    float ang = (float)k / M * (float)(2 * Math.PI);
                    float rad = cr * (0.55f + 0.45f * LeafR(ang - phase)) * (1 + 0.02f * beatW);
                    V3 ray = new V3(Cos(ang), Sin(ang), 0);
                    float bl = Sin(t * 0.9 + k * 0.9 + w);
                    dst[i].P = c0 + ray * rad + new V3(0, 0.02f * bl, 0.3f * Sin(Math.PI * e) + 0.1f * beatW);
                    dst[i].R = Q.Axis(new V3(0, 0, 1), 0.22f * dir * Sin(ang + t * 0.25)) *
                               Q.Axis(new V3(-ray.Y, ray.X, 0), -0.35f * (1 - e) - 0.10f * beatW) *
                               Q.Axis(new V3(0, 1, 0), dir * 0.25f + 0.20f * Sin(t * 0.45 + k * 1.3 + w));
                    dst[i].S = 0.105f / dens * at * (0.75f + 0.35f * e) * (0.9f + 0.25f * LeafR(ang - phase)) * (1 + 0.1f * beatW) * (0.92f + 0.16f * Hash(i, 9));
                    dst[i].Glow = beatW + 0.5f * (1 - Smooth(uu / 0.2f));
                    dst[i].Calm = 0.55f;
                }
            }
            return N;
        }

        // a vector turned by a unit quaternion
        public static V3 Rot(Q q, V3 v)
        {
            // The standard two-cross-product form of q v q*; it holds only for a unit q.
            V3 u = new V3(q.X, q.Y, q.Z);
            V3 d = V3.Cross(u, v) * 2f;
            return v + d * q.W + V3.Cross(u, d);
        }

        // the ribbon the quilt gathers onto: a wobbling loop that morphs into the clover
        // outline and sways slowly, less so once it has become the clover
        static V3 Loop(float th, float morph, float t)
        {
            float s = Sin(th), c = Cos(th);
            V3 free = new V3(1.55f * c,
                             0.62f * s * (1f + 0.2f * Sin(2f * th + t * 0.6)) + 0.1f * Sin(3f * th - t * 0.8),
                             0.42f * Sin(2f * th) + 0.15f * Cos(3f * th + t * 0.5));
            // The clover curve takes a fraction of a turn, so the angle is divided by 2π.
            V3 e = clover.At(th / (2f * (float)Math.PI));
            V3 leaf = new V3(e.X, e.Y, 0.15f * Sin(4f * th));
            V3 p = V3.Lerp(free, leaf, morph);
            return Rot(Q.Axis(new V3(0.3f, 1f, 0.1f), 0.3f * Sin(t * 0.17) * (1f - 0.7f * morph)) *
                       Q.Axis(new V3(1f, 0f, 0f), 0.2f * Sin(t * 0.13 + 1) * (1f - 0.7f * morph)) *
                       Q.Axis(new V3(0f, 0f, 1f), 0.25f * Sin(t * 0.15) * morph), p);
        }

        // how far the ribbon has become the clover, over one quilt cycle
        static float Morph(float c)
        {
            // The ribbon stays free for the first 8 s of the 19 s cycle, then takes the clover
            // shape over 2.5 s.
            if (c < 8f) return 0f;
            if (c < 10.5f) return Smooth((c - 8f) / 2.5f);
            return 1f;
        }

        // how far the quilt has swooped up onto the ribbon, over one quilt cycle
        public float SwoopAmount(float lt)
        {
            // The quilt rests on the grid until 2.5 s, rises over 3 s, rides the ribbon until 13.5
            // s and settles back over 3 s.
            float c = Mod(lt, CYC);
            if (c < 2.5f) return 0f;
            if (c < 5.5f) return Smooth((c - 2.5f) / 3f);
            if (c < 13.5f) return 1f;
            if (c < 16.5f) return 1f - Smooth((c - 13.5f) / 3f);
            return 0f;
        }

        // --- scene 2: clover quilt. A grid covers the picture; cells inside the clover
        //     outline stand raised and tinted, the others twinkle. In each cycle the grid
        //     lifts away, centre first, onto a looping ribbon that morphs into the clover
        //     outline, and then settles back. ---
        int SceneQuilt(bool toB, float t, float lt)
        {
            float asp = Aspect;
            float vert = 1f, edge = 0.255f * dens;
            // Enough columns and rows to cover the full picture width 2·aspect and height 2 at the
            // set spacing.
            int ncol = (int)Math.Ceiling(2f * asp / edge), nrow = (int)Math.Ceiling(2f * vert / edge);
            int N = ncol * nrow;
            Ensure(N);
            Pose[] dst = toB ? b : a;
            // Ceiling division, so with N not a multiple of three the last place still has a spot.
            int slots = (N + 3 - 1) / 3;                      // places along the ribbon, three shapes each
            float ltCyc = Mod(lt, CYC), mor = Morph(ltCyc);
            float diag = (float)Math.Sqrt(asp * asp + vert * vert);
            for (int i = 0; i < N; i++)
            {
                int col = i % ncol, row = i / ncol;
                V3 gp = new V3((col - (ncol - 1) * 0.5f) * edge, (row - (nrow - 1) * 0.5f) * edge, 0f);
                // The distance ratio delays lift-off for cells farther from the centre.
                float xi = gp.Len / diag;                             // 0 at the centre, 1 at a corner
                float inset;
                bool inClover = CloverCell(gp, 1.02f, out inset) == 1, tip = inClover && inset < 0.13f;    // near the outline's edge

                float beat = Beat(t - gp.Len * 0.6f);
                float fa = (gp.X + asp) / (2f * asp);
                float dn = Sin(fa * 6.0 - t * 1.3 + gp.Y * 1.7), gl = Cos(fa * 6.0 - t * 1.3 + gp.Y * 1.7);
                float fl = inClover ? 0f : (float)Math.Pow(0.5 + 0.5 * Math.Sin(t * 2.0 + Hash(i, 12) * 40.0), 6.0);
                Pose grid = default;
                grid.P = gp + new V3(0, 0.02f * dn, (inClover ? 0.12f : 0f) + 0.09f * dn + 0.05f * beat);
                grid.R = Q.Axis(new V3(0, 1, 0), -0.3f * gl) * Q.Axis(new V3(1, 0, 0), 0.1f * Sin(t * 0.5 + i));
                grid.S = 0.105f / dens * (inClover ? (1.08f + 0.08f * beat) : (0.92f + 0.12f * fl));
                grid.Glow = inClover ? (0.45f + 0.50f * beat) : (0.15f + 0.9f * fl); grid.A = 0;
                // Codes 6, 2 and 4 mark edge, inside and outside cells; 0.85 is the strength
                // fraction TintScale scales.
                grid.Tint = (tip ? 6f : inClover ? 2f : 4f) + 0.85f;               // edge, inside or outside the clover

                // gather: three shapes per place along the ribbon; two of them circle it
                int layer = i % 3;
                float cSpot = (float)(i / 3) / slots;                              // where this place sits along the ribbon
                float ap = (float)(cSpot * 2 * Math.PI + t * 0.16);
                V3 spot = Loop(ap, mor, t);
                // the ribbon's direction here, and two axes across it
                V3 gt = Loop(ap + 0.01f, mor, t) - spot, tan = gt.Norm;
                V3 uu = V3.Cross(tan, new V3(0, 0, 1)).Norm, vv = V3.Cross(tan, uu);
                if (layer < 2)
                {
                    const float CIRCLE_R = 0.18f;
                    float cang = ap * 6 + t * 0.8f + layer * 3.14159f;
                    // The two circling shapes sit opposite each other; the circle tightens as the
                    // ribbon becomes the clover.
                    spot = spot + (uu * Cos(cang) + vv * Sin(cang)) * (CIRCLE_R - 0.15f * mor);
                }
                Pose gth = default;
                gth.P = new V3(spot.X * 1.05f, spot.Y, spot.Z - 0.15f);
                gth.R = Q.Axis(new V3(0, 0, 1), -0.2f * (float)Math.Atan2(tan.Y, tan.X) * (1 - mor)) *
                       Q.Axis(new V3(0, 1, 0), 0.4f * Sin(ap * 2 + t * 0.4)) * Q.Axis(new V3(1, 0, 0), 0.15f * Sin(t * 0.5 + i));
                gth.S = (layer < 2 ? 0.12f : 0.105f) * (1 - 0.25f * mor) / dens;
                gth.Glow = 0.35f + 0.65f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(ap * 4 - t * 1.6 + layer), 4);
                gth.A = 0; gth.Tint = 0;

                // how far each shape has moved from the grid onto the ribbon: the centre
                // leaves first, and each shape returns at its own moment
                float ctlTarget;
                if (ltCyc < 2.5f) ctlTarget = 0;
                else if (ltCyc < 13.5f) ctlTarget = Smooth((ltCyc - 2.5f - 1.4f * xi) / 1.6f);
                else ctlTarget = 1 - Smooth((ltCyc - 13.5f - 1.3f * Hash(i, 13)) / 1.7f);
                // The sine adds a hop toward the viewer while a shape travels, zero at both ends.
                dst[i].P = V3.Lerp(grid.P, gth.P, ctlTarget) + new V3(0, 0, 0.6f * (float)Math.Sin(Math.PI * ctlTarget));
                dst[i].R = Q.Slerp(grid.R, gth.R, ctlTarget);
                dst[i].S = grid.S + (gth.S - grid.S) * ctlTarget;
                dst[i].Glow = grid.Glow + (gth.Glow - grid.Glow) * ctlTarget;
                dst[i].Calm = 0.45f;
                // Tint fades as the shape leaves the grid and is absent on the ribbon.
                dst[i].Tint = TintScale(grid.Tint, 1 - ctlTarget);
            }
            return N;
        }

        // a tint is a whole code plus a strength fraction: the strength is scaled by k,
        // and codes below 2 mean no tint at all
        public static float TintScale(float w, float k)
        {
            float mesh = (float)Math.Floor(w / 2f);
            // For w = 4.85 and k = 0.5 this gives 4 + 0.85·0.5 = 4.425; the whole code part is
            // never scaled.
            return mesh > 0 ? (mesh * 2 + (w - mesh * 2) * Math.Max(0f, Math.Min(1f, k))) : 0f;
        }

        int Scene(int id, bool toB, float t, float lt)
        {
            Pose[] dst = toB ? b : a;
            // Scenes write only the Tint they use, so stale values must not survive from a
            // previous scene.
            for (int i = 0; i < dst.Length; i++) dst[i].Tint = 0f;     // cleared per scene; the quilt alone sets them
            if (id == 0) return SceneRainbow(toB, t);
            if (id == 1) return SceneRings(toB, t);
            return SceneQuilt(toB, t, lt);
        }

        public int Evaluate(double time, out Pose[] outp, out float swoop)
        {
            int s1; float lt, blend;
            Timeline(time, out s1, out lt, out blend);
            float t = (float)time;
            int s2 = (s1 + 1) % 3;
            // During the blend into the quilt its clock started TRANS seconds before the scene
            // began, so its own clock here keeps counting from there.
            float lt1 = s1 == 2 ? lt + TRANS : 0f;                           // continues the clock begun during the blend in
            // The incoming quilt's clock starts at zero when the blend begins.
            float lt2 = s2 == 2 ? Math.Max(0f, lt - (sceneLen - TRANS)) : 0f;
            int Na = Scene(s1, false, t, lt1);
            // The swoop fades in as the quilt blends in, and out as it blends into the next scene.
            swoop = s1 == 2 ? SwoopAmount(lt1) * (1f - blend) : s2 == 2 ? SwoopAmount(lt2) * blend : 0f;
            // With no blend only buffer a is filled, and Finish works on it directly.
            if (blend <= 0f) { Finish(Na, t); outp = a; return Na; }
            int Nb = Scene(s2, true, t, lt2);
            int n = Math.Max(Na, Nb);
            Ensure(n);
            for (int i = 0; i < n; i++)
            {
                // A slot missing from one scene takes its pose from the other but with size 0, so
                // it grows in or shrinks out in place.
                Pose pa = i < Na ? a[i] : b[i], pb = i < Nb ? b[i] : a[i];
                float sa = i < Na ? pa.S : 0f, sb = i < Nb ? pb.S : 0f;
                // Each slot starts its crossing at its own moment, up to 0.35 into the blend, and
                // always finishes by blend 1.
                float dly = Smooth((blend - 0.35f * Hash(i, 17)) / 0.65f);
                // The sine lifts shapes up and toward the viewer mid-crossing, zero at both ends.
                a[i].P = V3.Lerp(pa.P, pb.P, dly) + new V3(0, 0.18f * Sin(Math.PI * dly), 0.5f * Sin(Math.PI * dly));
                a[i].R = Q.Slerp(pa.R, pb.R, dly);
                a[i].S = sa + (sb - sa) * dly;
                a[i].Glow = pa.Glow + (pb.Glow - pa.Glow) * dly;
                a[i].Calm = pa.Calm + (pb.Calm - pa.Calm) * dly;
                float qa = i < Na ? pa.Tint : 0f, qb = i < Nb ? pb.Tint : 0f;
                // Tints never mix codes: the old one fades out over the first half and the new one
                // fades in over the second.
                a[i].Tint = dly < 0.5f ? TintScale(qa, 1 - 2 * dly) : TintScale(qb, 2 * dly - 1);
            }
            Finish(n, t);
            outp = a; return n;
        }

        // shared idle sway, phased per slot, and now and then a full eased turn about the
        // vertical axis, on the slot's own clock
        static Q Spin(int i, float t)
        {
            Q spin = Q.Axis(new V3(0,1,0), 0.36f * Sin(t * (0.42 + 0.33 * Hash(i,21)) + i)) *
                     Q.Axis(new V3(1,0,0), 0.11f * Sin(t * (0.38 + 0.28 * Hash(i,22)) + 2*i)) *
                     Q.Axis(new V3(0,0,1), 0.08f * Sin(t * (0.33 + 0.28 * Hash(i,31)) + 3*i));
            float period = 9f + 8f * Hash(i, 26);
            float L = t / period + Hash(i, 27) * 7f;
            // Each slot's clock is cut into cycles of 9–17 s with its own offset; each cycle draws
            // afresh whether to turn.
            int cyc = (int)Math.Floor(L); float u = L - cyc;
            int seed = cyc * 7919 + i * 31;
            float dur = (2.8f + 1.4f * Hash(seed, 28)) / period, chance = Hash(seed, 29);
            // About 35 % of cycles carry a full turn, lasting 2.8–4.2 s and eased at both ends.
            if (chance < 0.35f && u < dur)
            {
                float e = 0.5f - 0.5f * Cos(Math.PI * u / dur);
                spin = spin * Q.Axis(new V3(0,1,0), e * 2 * (float)Math.PI * (Hash(seed,34) < 0.5f ? -1 : 1));
            }
            return spin;
        }

        // an occasional short wiggle, 0 the rest of the time
        static float Wave(int i, float t)
        {
            // The wiggle lasts 2.6 s out of every 4.5–7.5 s, eased in and out over 0.4 s.
            float cyc = TRANS + 3f * Hash(i, 46), u = Mod(t + Hash(i, 47) * cyc, cyc);
            if (u > 2.6f) return 0;
            return Smooth(u / 0.4f) * Smooth((2.6f - u) / 0.4f) * Sin(u * 6);
        }

        // per-kind gesture on top of the shared motion. `n` is the slot count that carries poses.
        void Finish(int n, float t)
        {
            for (int i = 0; i < n; i++)
            {
                int k = Kind[i];
                Q spin = Spin(i, t);
                // the idle spin is damped by the pose's calm, more so for some kinds
                float calm = Math.Max(a[i].Calm, 0.3f);
                if (k == 0 || k == 5 || k == 4) calm = Math.Max(calm, 0.6f);
                else if (k == 8 || k == 6) calm = Math.Max(calm, 0.5f);
                spin = Q.Slerp(spin, Q.Id, calm);
                a[i].R = a[i].R * spin;
                if (k == 2)   // a steady turn about the vertical axis at its own speed
                    a[i].R = a[i].R * Q.Axis(new V3(0,1,0), t*(0.9f+0.6f*Hash(i,52)) + Hash(i,53)*6.28f);
                else if (k == 9) // a slow steady turn, tilted
                    a[i].R = a[i].R * Q.Axis(new V3(0,1,0), t*0.5f + Hash(i,54)*6.28f) * Q.Axis(new V3(1,0,0), 0.25f);
                else if (k == 6) // a gentle rock in the picture plane
                    a[i].R = a[i].R * Q.Axis(new V3(0,0,1), 0.22f * Sin(t*0.8 + Hash(i,55)*6.28));
                // Only kinds 0 and 3 carry an animation value: the wiggle or the beat.
                a[i].A = k == 0 ? Wave(i, t) : k == 3 ? Beat(t + Hash(i, 50) * 0.3f) : 0f;
            }
        }

        public float KindSize(int k) { return KSIZE[k]; }
    }
}
