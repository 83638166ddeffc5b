/*
 * Unit tests that run Choreo at chosen clock times, with the default 30-second scenes, and check
 * what it returns: frames, timeline, palette, beat and tint helpers. Later tests check Q and Curve
 * directly, using Choreo.Rot to apply turns. Each test builds its own Choreo through Show. Where
 * one test calls the same Choreo at several times, the order of those calls is part of what it
 * checks, as when the kind buffers grow. Frame copies each result, so frames taken earlier stay as
 * they were.
 */
using System;
using System.Linq;
using Xunit;

namespace ShamrockSaver
{
    // The jobs in ../shared/jobs.md, each through Choreo as the program joins it, then the
    // rules they rest on.
    public class ChoreoTests
    {
        /// <summary>
        /// Equals Renderer.Aspect, 96 / (2 × 27), which Program passes to Choreo, so the counts
        /// here match the drawn show.
        /// </summary>
        const float ASPECT = 16f / 9f;          // the renderer stand-in's picture

        /// <summary>
        /// A null argument means the defaults, DensityScale 1 and SceneSeconds 30, which the times
        /// below assume.
        /// </summary>
        static Choreo Show(Settings st = null) { return new Choreo(ASPECT, st ?? new Settings()); }

        /// <summary>
        /// The out array can hold more slots than n, so callers read only Take(n). The clone keeps
        /// a frame fixed even if a later Evaluate writes into the same array.
        /// </summary>
        static Pose[] Frame(Choreo c, double t, out int n, out float swoop)
        {
            Pose[] p;
            n = c.Evaluate(t, out p, out swoop);
            return (Pose[])p.Clone();
        }

        static Pose[] Frame(Choreo c, double t, out int n) { float s; return Frame(c, t, out n, out s); }

        /// <summary>
        /// Rounds a tint down to its even whole code: 4.85 gives floor(2.425) × 2 = 4, and 2.85
        /// gives 2.
        /// </summary>
        static int Code(float tint) { return (int)Math.Floor(tint / 2f) * 2; }

        [Fact]
        public void ScenesTakeTurnsOneSceneLengthEach()
        {
            Choreo c = Show();
            // Time 30k + 10 falls 10 s into scene k. Scenes cycle 0, 1, 2, so k = 3 and 4 come
            // back to 0 and 1.
            int[] expect = { 0, 1, 2, 0, 1 };
            for (int k = 0; k < expect.Length; k++)
            {
                int sc; float lt, bl;
                c.Timeline(30 * k + 10, out sc, out lt, out bl);
                Assert.Equal(expect[k], sc);
                Assert.Equal(10f, lt, 3);
                Assert.Equal(0f, bl);
            }
            // 27.75 is halfway from 25.5 to the scene's end at 30, and the blend there is 0.5. At
            // 25.5 no blend has begun.
            int s; float l, b;
            c.Timeline(25.5, out s, out l, out b);
            Assert.Equal(0f, b);
            c.Timeline(27.75, out s, out l, out b);
            Assert.Equal(0.5f, b, 3);
        }

        [Fact]
        public void RainbowArcsDriftAroundAPointBelowThePicture()
        {
            Choreo c = Show();
            int n;
            // The centre expected below sits at x = 0.15 × 16/9 × sin(0.15) ≈ 0.040, y = −1.3.
            // Frame q at 3.5 only shows that the first shape has moved.
            Pose[] p = Frame(c, 3, out n), q = Frame(c, 3.5, out n);
            // the first arc: nine shapes at radius 0.62 over 1.25π, centred straight up
            V3 centre = new V3(0.15f * ASPECT * (float)Math.Sin(0.05 * 3), -1.3f, 0);
            // Nine shapes 0.3 apart span 2.7 units of arc. Divided by the radius 0.62 that is
            // about 4.35 rad, so each shape may lie up to about 2.18 rad either side of straight
            // up.
            float half = 9 * 0.3f / 0.62f / 2;
            for (int i = 0; i < 9; i++)
            {
                V3 d = p[i].P - centre;
                Assert.InRange(Math.Sqrt(d.X * d.X + d.Y * d.Y), 0.56, 0.68);
                // Atan2 takes x before y here, so the angle is measured from straight up and the
                // allowed band is symmetric about it.
                Assert.InRange(Math.Atan2(d.X, d.Y), -half - 0.01, half + 0.01);
                Assert.True(p[i].S > 0);
            }
            Assert.NotEqual(p[0].P.X, q[0].P.X);
        }

        [Fact]
        public void RingsGrowOutwardBesideTheHub()
        {
            Choreo c = Show();
            // 33.6 is 3.6 s into scene 1. There the hub centre works out to about (0.227, −0.100).
            const float t = 33.6f;                  // ring 0 is being born
            int n;
            Pose[] p = Frame(c, t, out n);
            // Two hub shapes come first, then seven rings of m slots each, so n − 2 must divide by
            // 7.
            Assert.Equal(0, (n - 2) % 7);
            int m = (n - 2) / 7;
            V3 hub = new V3(0.18f * ASPECT * (float)Math.Sin(0.07 * t), 0.10f * (float)Math.Sin(0.11 * t + 1), 0);
            Assert.Equal(0f, (p[0].P - (hub + new V3(-0.06f, 0, 0.2f))).Len, 4);
            Assert.True(p[0].S > 0.3f && p[1].S > 0.12f);
            Assert.Equal(0, c.Kind[0]);
            Assert.Equal(1, c.Kind[1]);
            double last = 0;
            for (int w = 0; w < 7; w++)
            {
                Pose[] ring = p.Skip(2 + w * m).Take(m).ToArray();
                // Ring 0 has zero size at this moment. Each later ring's mean distance from the
                // hub must exceed the one before.
                if (w == 0) { Assert.All(ring, s => Assert.Equal(0f, s.S, 4)); continue; }
                double r = ring.Average(s => { V3 d = s.P - hub; return Math.Sqrt(d.X * d.X + d.Y * d.Y); });
                Assert.True(r > last);
                last = r;
            }
        }

        [Fact]
        public void QuiltShowsTheCloverAndSwoopsOntoTheRibbon()
        {
            Choreo c = Show();
            int n; float swoop;
            // at rest: 14 by 8 cells, tinted by where they stand
            Pose[] rest = Frame(c, 72.5, out n, out swoop);
            Assert.Equal(14 * 8, n);
            Assert.Equal(0f, swoop);
            // The cell nearest the origin must stand inside the clover (code 2), and cell 0
            // outside it (code 4).
            int mid = Enumerable.Range(0, n).OrderBy(i => rest[i].P.X * rest[i].P.X + rest[i].P.Y * rest[i].P.Y).First();
            Assert.Equal(2, Code(rest[mid].Tint));
            Assert.Equal(4, Code(rest[0].Tint));
            Assert.Contains(rest.Take(n), s => Code(s.Tint) == 6);
            // the lift begins at the centre while the corner still rests
            Pose[] lift = Frame(c, 77.5, out n, out swoop);
            Assert.InRange(swoop, 0.01f, 0.2f);
            Assert.True(lift[mid].Tint < rest[mid].Tint - 0.05f);
            Assert.Equal(rest[0].Tint, lift[0].Tint, 4);
            // on the ribbon: a wide free loop, then the narrower clover outline
            Frame(c, 62, out n, out swoop);
            Assert.Equal(1f, swoop);
            // the swoop runs on across the start of the scene, as the quilt's clock does
            float blendEnd;
            // blendEnd holds the swoop just before scene 2 begins. At 60 the swoop may only rise,
            // and by at most 0.01.
            Frame(c, 59.99, out n, out blendEnd);
            Frame(c, 60, out n, out swoop);
            Assert.InRange(swoop - blendEnd, 0f, 0.01f);
            // reach takes the largest |x| among every third shape (slots 2, 5, 8 and so on). It
            // compares the loop's width at 62 with the outline's at 67.5.
            Func<double, float> reach = t => Frame(c, t, out n).Take(n).Where((s, i) => i % 3 == 2).Max(s => Math.Abs(s.P.X));
            Assert.True(reach(62) > 1.3f);
            Assert.True(reach(67.5) < 1.1f);
        }

        [Fact]
        public void CrossingEndsOnTheNextScenesPosesWithoutMixingTints()
        {
            Choreo c = Show();
            int na, nb;
            // With the defaults, 60 starts scene 2. So before is the last frame of the crossing
            // from the rings, and after is the quilt's first. Each of the quilt's nb slots must
            // already match in place and size, and the extra slots must have shrunk to zero.
            Pose[] before = Frame(c, 60 - 1e-4, out na), after = Frame(c, 60, out nb);
            Assert.True(na > nb);
            for (int i = 0; i < na; i++)
            {
                Assert.Equal(0f, (before[i].P - (i < nb ? after[i].P : before[i].P)).Len, 2);
                Assert.Equal(i < nb ? after[i].S : 0f, before[i].S, 3);
            }
            // mid-crossing, the slots the quilt lacks shrink out from the rings and grow in toward
            // the rainbow, in place, each at its own moment; the other show has no crossing then
            foreach (float[] k in new[] { new[] { 58f, 40f }, new[] { 88f, 100f } })
            {
                int n, nr;
                // With 40 s scenes, 58 lies 18 s into scene 1. With 100 s scenes, 88 lies 88 s
                // into scene 0. Both are clear of a crossing, so other gives the plain rings or
                // rainbow pose to compare with.
                Pose[] mid = Frame(c, k[0], out n), other = Frame(Show(new Settings { SceneSeconds = k[1] }), k[0], out nr);
                Assert.Equal(nr, n);
                for (int i = nb; i < n; i++)
                {
                    Assert.Equal(other[i].P.X, mid[i].P.X, 4);
                    Assert.InRange(mid[i].S, 0f, other[i].S);
                }
                // The ratio of size to full size must differ across the extra slots, so they do
                // not all scale together.
                Assert.True(Enumerable.Range(nb, n - nb).Select(i => Math.Round(mid[i].S / other[i].S, 3)).Distinct().Count() > 1);
            }
            // into the quilt: every tint keeps the code its cell has at rest
            int m;
            Pose[] rest = Frame(c, 72.5, out m);
            // Nine frames from 55.6 to 59.6 s. Slots with tint 0 are skipped.
            for (double t = 55.6; t < 60; t += 0.5)
            {
                Pose[] p = Frame(c, t, out m);
                for (int i = 0; i < m; i++)
                    if (p[i].Tint > 0) Assert.Equal(Code(rest[i].Tint), Code(p[i].Tint));
            }
        }

        [Fact]
        public void PaletteBlendsTowardTheNextScene()
        {
            Choreo c = Show();
            Assert.Equal(0.10f, c.Palette(10)[0]);
            Assert.Equal(1.00f, c.Palette(40)[0]);
            // 0.55 at 27.75 is the mean of scene 0's 0.10 and scene 1's 1.00 at blend 0.5.
            // Likewise 0.075 at 87.75 is halfway between the quilt's value and 0.10, which puts
            // the quilt's first component at 0.05.
            Assert.Equal(0.55f, c.Palette(27.75)[0], 3);
            Assert.Equal(0.075f, c.Palette(87.75)[0], 3);   // the quilt blends back to the rainbow
        }

        [Fact]
        public void BeatKindsAndTheirGestures()
        {
            // Beat is 0 at time 0 and about 0.794 at 0.06, and it repeats every BAR in both
            // directions. 0.46 and 1.26 lie 0.4 and 1.2 after 0.06, and both must come out lower,
            // 0.46 the lowest.
            Assert.Equal(0f, Choreo.Beat(0));
            Assert.Equal(0.794f, Choreo.Beat(0.06f), 3);
            Assert.Equal(Choreo.Beat(0.06f), Choreo.Beat(0.06f + Choreo.BAR), 3);
            Assert.Equal(Choreo.Beat(0.06f), Choreo.Beat(0.06f - Choreo.BAR), 3);
            float accent = Choreo.Beat(1.26f), quiet = Choreo.Beat(0.46f);
            Assert.True(quiet < accent && accent < Choreo.Beat(0.06f));

            // kinds stay when the buffers grow from the quilt's count to the rainbow's
            Choreo grown = Show(), fresh = Show();
            int n;
            // grown first sizes its buffers for the quilt's 112 slots, then for the rainbow's
            // larger count at t = 3. The first 112 kinds must survive, and all kinds must equal
            // those of a Choreo that went straight to t = 3.
            Frame(grown, 72.5, out n);
            int[] small = (int[])grown.Kind.Clone();
            Pose[] p = Frame(grown, 3, out n);
            Frame(fresh, 3, out n);
            Assert.Equal(small, grown.Kind.Take(small.Length));
            Assert.Equal(fresh.Kind.Take(n), grown.Kind.Take(n));
            // only kinds 0 and 3 carry an animation value
            for (int i = 0; i < n; i++)
                if (grown.Kind[i] != 0 && grown.Kind[i] != 3) Assert.Equal(0f, p[i].A);
            Assert.Contains(Enumerable.Range(0, n), i => grown.Kind[i] == 3 && p[i].A > 0);
            Assert.Equal(1.35f, grown.KindSize(5));
        }

        [Fact]
        public void KindsAreDrawnByWeight()
        {
            // The smaller DensityScale is chosen for a larger count of shapes. The ten weights sum
            // to 1, and each kind's share may miss its weight by 0.03.
            Choreo c = Show(new Settings { DensityScale = 0.25f });
            int n;
            Frame(c, 3, out n);
            float[] weight = { .09f, .10f, .15f, .11f, .14f, .08f, .09f, .08f, .07f, .09f };
            for (int k = 0; k < Choreo.KINDS; k++)
                Assert.InRange(c.Kind.Take(n).Count(x => x == k) / (float)n, weight[k] - 0.03f, weight[k] + 0.03f);
        }

        [Fact]
        public void SettingsAndAspectShapeTheShow()
        {
            int n, dense;
            Choreo c = Show();
            Pose[] p = Frame(c, 72.5, out n);
            Pose[] q = Frame(Show(new Settings { DensityScale = 0.5f }), 72.5, out dense);
            // Halving DensityScale doubles the quilt's cells each way, from 14 × 8 to 28 × 16.
            Assert.Equal(28 * 16, dense);
            Assert.InRange(q.Take(dense).Max(s => s.S) / p.Take(n).Max(s => s.S), 1.8f, 2.2f);
            // Aspect is set on a Choreo already in use and takes effect on the next frame. At
            // aspect 1 the columns fall from 14 to 8, and the rows stay 8.
            c.Aspect = 1f;
            Frame(c, 72.5, out n);
            Assert.Equal(8 * 8, n);

            int sc; float lt, bl;
            // With 10 s scenes, 25 s is 2.5 scene lengths, which gives scene 2 at 5 s in.
            Show(new Settings { SceneSeconds = 10 }).Timeline(25, out sc, out lt, out bl);
            Assert.Equal(2, sc);
            Assert.Equal(5f, lt, 3);

            // Two fresh Choreos at the same time must give equal poses, so no frame depends on
            // run-to-run chance.
            Pose[] one = Frame(Show(), 47.3, out n), two = Frame(Show(), 47.3, out n);
            for (int i = 0; i < n; i++) Assert.Equal(one[i], two[i]);
        }

        [Fact]
        public void TintScaleScalesTheStrengthAlone()
        {
            // The whole code stays and only the fraction scales: 4.85 at 0.5 keeps 4 and turns
            // 0.85 into 0.425.
            Assert.Equal(4.425f, Choreo.TintScale(4.85f, 0.5f), 4);
            Assert.Equal(6.85f, Choreo.TintScale(6.85f, 2f), 4);
            // A negative factor leaves the bare code 2, and a tint below 2 reads as 0.
            Assert.Equal(2f, Choreo.TintScale(2.85f, -1f), 4);
            Assert.Equal(0f, Choreo.TintScale(1.5f, 1f));
        }

        [Fact]
        public void SwoopRisesRidesAndSettlesEachCycle()
        {
            Choreo c = Show();
            Assert.Equal(0.5f, c.SwoopAmount(4f), 4);
            Assert.Equal(0.5f, c.SwoopAmount(15f), 4);
            Assert.Equal(0f, c.SwoopAmount(17f));
            // 29 and −9 lie 38 s apart, and both give a full swoop of 1.
            Assert.Equal(1f, c.SwoopAmount(19f + 10f));
            Assert.Equal(1f, c.SwoopAmount(-9f));
        }

        [Fact]
        public void TurnsComposeAndBlendAlongTheShorterArc()
        {
            V3 x = new V3(1, 0, 0), v = new V3(0.3f, -0.5f, 0.8f);
            // the axis need not be of unit length
            Assert.Equal(0f, (Choreo.Rot(Q.Axis(new V3(0, 0, 2), (float)Math.PI / 2), x) - new V3(0, 1, 0)).Len, 5);
            Q a = Q.Axis(new V3(0.3f, 1f, 0.1f), 0.7f), b = Q.Axis(new V3(1, 0, 0), 1.1f);
            // a * b must act as b first and then a.
            Assert.Equal(0f, (Choreo.Rot(a * b, v) - Choreo.Rot(a, Choreo.Rot(b, v))).Len, 5);
            Q z1 = Q.Axis(new V3(0, 0, 1), 1f), far = new Q(-z1.X, -z1.Y, -z1.Z, -z1.W);
            // far is −z1, the same 1 rad turn about z. The midpoint from the identity must be the
            // 0.5 rad turn the short way, not the long way round.
            Assert.Equal(0f, (Choreo.Rot(Q.Slerp(Q.Id, far, 0.5f), x) - Choreo.Rot(Q.Axis(new V3(0, 0, 1), 0.5f), x)).Len, 5);
            Assert.Equal(0f, (Choreo.Rot(Q.Slerp(a, b, 0f), v) - Choreo.Rot(a, v)).Len, 5);
            Assert.Equal(0f, (Choreo.Rot(Q.Slerp(a, b, 1f), v) - Choreo.Rot(b, v)).Len, 5);
        }

        [Fact]
        public void CurveJoinsItsSamplesRoundAndWraps()
        {
            // Four samples on the unit diamond, scaled by 2 and set at height 0.5.
            Curve sq = new Curve(new float[] { 0, 1, 1, 0, 0, -1, -1, 0 }, 2f, 0.5f);
            Assert.Equal(new V3(0, 2, 0.5f), sq.At(0));
            // u = 0.125 gives f = 0.5, halfway from sample 0 (0, 1) to sample 1 (1, 0). That point
            // is (0.5, 0.5), which the scale doubles to (1, 1).
            Assert.Equal(new V3(1, 1, 0.5f), sq.At(0.125f));
            Assert.Equal(new V3(-1, 1, 0.5f), sq.At(0.875f));       // the last sample joins the first
            // Whole turns added to u drop out under the floor, and −0.125 wraps to 0.875.
            Assert.Equal(sq.At(0.125f), sq.At(3.125f));
            Assert.Equal(sq.At(0.875f), sq.At(-0.125f));
        }
    }
}
